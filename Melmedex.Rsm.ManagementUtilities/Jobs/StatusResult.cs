/*
 * Reports the outcome of a job status query: the base success flag plus the job's status and
 * whether it is released, with two derived views of that status.
 */
using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ManagementUtilities.Jobs
{
    [Serializable]
    public class StatusResult : OperationResult, IStatusResult
    {
        internal StatusResult() { }

        public StatusResult(bool success, JobStatus status, bool isReleased)
            : base(success)
        {
            JobStatus = status;
            IsJobReleased = isReleased;
        }

        public JobStatus JobStatus { get; internal set; }

        public bool IsJobTerminal
        {
            get
            {
                // The terminal and active lists do not overlap: Unknown counts as active, and a
                // status in neither list makes both false.
                return (JobStatus == JobStatus.Finished || JobStatus == JobStatus.Failed || JobStatus == JobStatus.Aborted || JobStatus == JobStatus.NotFound);
            }
        }

        public bool IsJobReleased { get; internal set; }

        public bool IsJobActive
        {
            get
            {
                return (JobStatus == JobStatus.Running || JobStatus == JobStatus.Queued || JobStatus == JobStatus.Unknown);
            }
        }
    }
}
