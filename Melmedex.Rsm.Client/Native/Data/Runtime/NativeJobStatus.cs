/*
 * Wraps a job-management status result and answers each state question by comparing its JobStatus
 * with one enum value or by reading its released, terminal and active flags. Every property reads
 * the wrapped result on each call, so nothing is cached and answers follow that object. IsTerminal
 * builds on Exists, and RunningOrLaterState combines Running, IsTerminal and Aborted.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.Client.Native.Data.Runtime
{
    /// <summary>
    /// JobManagement based job status runtime result.
    /// </summary>
    internal class NativeJobStatus : IJobStatusAdvanced
    {
        private readonly IStatusResult _statusResult;

        /// <summary>
        /// The result is stored as given, and JobManagementStatusResult hands back this same
        /// object.
        /// </summary>
        internal NativeJobStatus(IStatusResult statusResult)
        {
            _statusResult = statusResult;
        }

        #region Public Overridden Helpers
        public bool Running
        {
            get { return _statusResult.JobStatus == JobStatus.Running; }
        }

        public bool Queued
        {
            get { return _statusResult.JobStatus == JobStatus.Queued; }
        }

        public bool Pending
        {
            // Only the New status counts as pending, so a queued job reads Queued true and Pending
            // false.
            get { return _statusResult.JobStatus == JobStatus.New; }
        }

        public bool RunningOrLaterState
        {
            // For example, a NotFound job gives true here through IsTerminal, because Exists is
            // false.
            get
            {
                // Aborted is included on its own, besides whatever IsTerminal reports.
                return Running ||
                       IsTerminal ||
                       Aborted;
            }
        }

        public bool IsReleased
        {
            get { return _statusResult.IsJobReleased; } 
        }

        public bool IsTerminal
        {
            // A job that is not found counts as terminal.
            get { return _statusResult.IsJobTerminal || !this.Exists; }
        }

        public bool IsActive
        {
            // An undefined status counts as active.
            get { return _statusResult.IsJobActive || _statusResult.JobStatus == JobStatus.Unknown; }
        }

        public bool Failed
        {
            get { return _statusResult.JobStatus == JobStatus.Failed; }
        }

        public bool Successful
        {
            get { return _statusResult.JobStatus == JobStatus.Finished; }
        }

        public bool Aborted
        {
            get { return _statusResult.JobStatus == JobStatus.Aborted; }
        }

        public bool Exists
        {
            get { return _statusResult.JobStatus != JobStatus.NotFound; }
        }

        #endregion
        #region Internal Implementation
        /// <summary>
        /// Returns the object passed to the constructor, unchanged.
        /// </summary>
        internal IStatusResult JobManagementStatusResult
        {
            get { return _statusResult; }
        }
        #endregion
    }
}
