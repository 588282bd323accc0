using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.ManagementUtilities.Jobs
{
    /// <summary>
    /// A comparer that sorts job id status pairs in ascending job id order. 
    /// </summary>
    public class JobIdStatusPairComparer : IComparer<JobState>
    {
        /// <summary>
        /// Delegates to CompareTo, so a null x throws NullReferenceException and ordering is by job
        /// Id only.
        /// </summary>
        public int Compare(JobState x, JobState y)
        {
            return x.CompareTo(y);
        }
    }

    /// <summary>
    /// A Tuple containing jobId, its status and whether the job is released
    /// </summary>
    public class JobState : Tuple<Id, JobStatus, bool>, IEquatable<JobState>, IComparable
    {
        /// <summary>
        /// Exit codes take no part in equality, hashing or ordering.
        /// </summary>
        private readonly List<int> _exitCodes = new List<int>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jobId">Job id</param>
        /// <param name="status">Job status</param>
        /// <param name="isReleased">Whether the job is released</param>
        public JobState(Id jobId, JobStatus status, bool isReleased)
            : base(jobId, status, isReleased)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jobId">Job id</param>
        /// <param name="status">Job status</param>
        /// <param name="isReleased">Whether the job is released</param>
        /// <param name="exitCodes">List of exit codes</param>
        public JobState(Id jobId, JobStatus status, bool isReleased, IEnumerable<int> exitCodes)
            : base(jobId, status, isReleased)
        {
            _exitCodes.AddRange(exitCodes);
        }

        public int CompareTo(object obj)
        {
            // Casting throws InvalidCastException for other types and a null obj throws on the
            // next line.
            var other = (JobState)obj;
            return Item1.CompareTo(other.Item1);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((JobState)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the Id alone, which stays consistent with Equals since equal states share an
            // Id.
            return Item1.GetHashCode();
        }

        public bool Equals(JobState other)
        {
            // Equality also needs matching status and release flag, while CompareTo looks at the
            // Id only, so states can compare 0 yet be unequal.
            return Item1.Equals(other.Item1)
                && Item2 == other.Item2
                && Item3 == other.Item3;
        }
    }
}
