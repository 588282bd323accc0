/*
 * Holds the per-job values a task needs: working directory, user and job type. The constructor
 * requires a non-blank working directory, while user and job type are stored as given, even if
 * null. Equality and hashing use all three strings, so two instances built from the same values
 * compare equal and hash alike. A default(TaskData) skips the constructor and keeps all three
 * properties null.
 */
using System;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// Used to hold Task Data
    /// </summary>
    public struct TaskData
    {

        /// <summary>
        /// Ctor
        /// </summary>
        public TaskData(string workingDirectory, string user, string jobType)
            : this()
        {
            // Null, empty and whitespace-only paths such as "  " are all rejected, with
            // ArgumentException rather than ArgumentNullException.
            if (string.IsNullOrWhiteSpace(workingDirectory))
                throw new ArgumentException(Message.Format("Working Directory can not be Null or Blank"));

            WorkingDirectory = workingDirectory;
            User = user;
            JobType = jobType;
        }

        /// <summary>
        ///  Working directory
        /// </summary>
        public string WorkingDirectory { get; private set; }

        /// <summary>
        /// User name
        /// </summary>
        public string User { get; private set; }

        /// <summary>
        ///  Job type
        /// </summary>
        public string JobType { get; private set; }
        
        /// <summary>
        /// Overloaded == operator
        /// </summary>
        public static bool operator ==(TaskData leftData, TaskData rightData)
        {
            // Delegates to the typed Equals, so == compares values, not identity.
            return leftData.Equals(rightData);
        }

        /// <summary>
        /// Overloaded != operator
        /// </summary>
        public static bool operator !=(TaskData leftData, TaskData rightData)
        {
            return !leftData.Equals(rightData);
        }

        /// <summary>
        /// Overriden Equals
        /// </summary>
        public bool Equals(TaskData other)
        {
            // string.Equals here is ordinal and case-sensitive, so "C:\Work" and "c:\work" are
            // different working directories.
            return string.Equals(WorkingDirectory, other.WorkingDirectory) && string.Equals(User, other.User) && string.Equals(JobType, other.JobType);
        }

        /// <summary>
        /// Override Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            // A boxed object of any other type returns false without a cast.
            return obj is TaskData && Equals((TaskData)obj);
        }

        /// <summary>
        /// Override GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            // unchecked lets hashCode*397 wrap on overflow instead of throwing when the build uses
            // checked arithmetic.
            unchecked
            {
                // A null string adds 0, so for default(TaskData) the result is 0: 0*397 ^ 0 = 0,
                // twice.
                int hashCode = WorkingDirectory != null ? WorkingDirectory.GetHashCode() : 0;
                hashCode = (hashCode*397) ^ (User != null ? User.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (JobType != null ? JobType.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
