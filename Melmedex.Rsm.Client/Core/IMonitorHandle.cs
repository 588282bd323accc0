using System;
using System.Threading;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// Represents a job monitor, which will raise configured events on a job
    /// until the point where the handle is disposed or the job terminates.
    /// </summary>
    public interface IMonitorHandle : IDisposable
    {
        /// <summary>
        /// Returns the job which the handle is monitoring
        /// </summary>
        IPersistableId PersistableId { get; }

        /// <summary>
        /// True if the monitor is polling the job.
        /// This is the same as the negation of StopStopComplete.
        /// </summary>
        Boolean Active { get; }

        /// <summary>
        /// A synchronization object which will be triggered when
        /// the job monitor stops polling for this job.
        /// This doesn't mean the job is complete--just that monitoring has ended.
        /// </summary>
        WaitHandle StopComplete { get; }

        /// <summary>
        /// Tells the monitor to stop polling on an job--after a few seconds
        /// the StopComplete synchronization object will be set and the active
        /// state for the monitor will be false
        /// </summary>
        void StopPolling();
    }
}
