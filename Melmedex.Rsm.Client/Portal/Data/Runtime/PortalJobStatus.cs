/*
 * Wraps a web-service JobStatus value, together with a released flag, and answers the client's
 * status questions from it. New, Queued and Running count as active, and every other value counts
 * as terminal, including NotFound. CreateFrom builds an instance from a web result after
 * PortalUtilities.ThrowIfException has checked it, and it rejects cancelled results.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Web.Data.Results;
using System;
using Melmedex.Rsm.Web.Data.Results.Generic;

namespace Melmedex.Rsm.Client.Portal.Data.Runtime
{
    /// <summary>
    /// The portal's version of <see cref="IJobStatusAdvanced"/>
    /// </summary>
    internal class PortalJobStatus : IJobStatusAdvanced
    {
        private readonly JobStatus _jobStatus;
        private readonly bool _isReleased;

        internal PortalJobStatus(JobStatus jobStatus) : this(jobStatus, false) { }

        internal PortalJobStatus(JobStatus jobStatus, bool isReleased)
        {
            _isReleased = isReleased;
            _jobStatus = jobStatus;
        }

        public bool Running { get { return _jobStatus == JobStatus.Running; } }

        public bool Queued { get { return _jobStatus == JobStatus.Queued; } }
        
        /// <summary>
        /// The web status New is what the client calls pending.
        /// </summary>
        public bool Pending { get { return _jobStatus == JobStatus.New; } }

        /// <summary>
        /// Only New and Queued give false here: Running is tested directly, and any status outside
        /// New, Queued and Running is terminal, which also covers Aborted.
        /// </summary>
        public bool RunningOrLaterState { get { return Running || IsTerminal || Aborted; } }

        public bool IsReleased { get { return _isReleased; } }

        /// <summary>
        /// For example, NotFound is neither active nor existing, so it is terminal even though
        /// Failed, Successful and Aborted are all false for it.
        /// </summary>
        public bool IsTerminal { get { return !IsActive || !Exists; } }

        public bool IsActive
        {
            get
            {
                switch (_jobStatus)
                {
                    case JobStatus.New:
                    case JobStatus.Queued:
                    case JobStatus.Running:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool Failed { get { return _jobStatus == JobStatus.Failed; } }

        public bool Successful { get { return _jobStatus == JobStatus.Finished; } }

        public bool Aborted { get { return _jobStatus == JobStatus.Aborted; } }

        public bool Exists { get { return _jobStatus != JobStatus.NotFound; } }

        internal JobStatus WebJobStatus { get { return _jobStatus; } }

        internal static PortalJobStatus CreateFrom(IWebResult<IJobState> statusWebResult)
        {
            PortalUtilities.ThrowIfException(statusWebResult);
            // A cancelled outcome is rejected with InvalidOperationException before Data is read.
            if (statusWebResult.Outcome == ServiceCallOutcome.Cancelled)
            {
                throw new InvalidOperationException("Should never try to create a result when the web result was cancelled");
            }

            return new PortalJobStatus(statusWebResult.Data.JobStatus, statusWebResult.Data.IsReleased);
        }
    }
}
