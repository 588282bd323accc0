using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ManagementUtilities.History
{
    /// <summary>
    /// Manages the history state for a job provider.
    /// </summary>
    /// <remarks>
    /// Management Utilities provide a threading-based model, where each connection to the job provider must be
    /// operated within a single thread. However, the implementation provided by this interface must ensure that
    /// all interactions between different threads are thread-safe.
    /// </remarks>
    public interface IHistoryManager
    {
        /// <summary>
        /// Create a history entry for the given jobId and cluster configuration.
        /// </summary>
        /// <remarks>
        /// This function call must be made prior to calling into the history to perform any other actions.
        /// If the history item already exists, nothing happens.
        /// </remarks>
        /// <param name="id">The jobId to create an entry for.</param>
        /// <param name="clusterConfig">The cluster configuration for the given jobId.</param>
        void CreateHistory(Id id, ClusterDefinition clusterConfig);

        /// <summary>
        /// Create a history item for this definition.
        /// </summary>
        /// <param name="clusterConfig">Cluster configuration information for a new job history.</param>
        /// <returns>Returns the unique identifier associated with this history element.</returns>
        /// <remarks>The job ID is assigned by the management utilities.  Call this to create the history in advance of use.
        /// For instance, this is used to get a unique identifier in advance of running the job.</remarks>
        Id CreateHistory(ClusterDefinition clusterConfig);

        /// <summary>
        /// Update a remembered job's status.
        /// </summary>
        /// <param name="jobId">The job ID to update.</param>
        /// <param name="status">The current job status.</param>
        /// <param name="messages">More information about the current status.</param>
        void UpdateStatus(Id jobId, JobStatus status, IEnumerable<ILogMessage> messages);

        /// <summary>
        /// Remove all information about this job.  Implementations should also make the
        /// jobId available for reuse.
        /// </summary>
        /// <param name="jobId">The job ID to forget.</param>
        /// <returns>True if it was removed, false if not.</returns>
        bool Remove(Id jobId);

        /// <summary>
        /// Add messages to the job's log.
        /// </summary>
        /// <param name="jobId">The job ID corresponding to the log.</param>
        /// <param name="messages">The messages to add to the log.</param>
        void UpdateLog(Id jobId, IEnumerable<ILogMessage> messages);

        /// <summary>
        /// Get the log since the last client request.
        /// </summary>
        /// <param name="logState">State of the log when it was last accessed by the requestor.</param>
        /// <returns>A log containing all messages since the last time the requestor read it.</returns>
        JobLog GetLog(Id jobId, LogState logState);

        /// <summary>
        /// Erase all information about which messages have been read.  This is used
        /// to support a failover case.  Previously the job manager erased its data structures.
        /// Now, it just erases the read state of the log.
        /// </summary>
        /// <returns>State of the log corresponding to jobId.</returns>
        LogState GetLogState(Id jobId);

        /// <summary>
        /// Get the collection of exit codes for this job.
        /// </summary>
        /// <returns>Collection of codes; may be empty but never null.</returns>
        ReadOnlyCollection<int> GetExitCodes(Id jobId);

        /// <summary>
        /// Perform cleanup when a job is released from the queue (for instance).
        /// </summary>
        /// <returns>The number of items cleaned up.</returns>
        int CleanupReleasedJobs();

        /// <summary>
        /// Retrieve cached data associated with a proxy for this job.
        /// </summary>
        /// <param name="jobId">Job ID.</param>
        /// <returns>The cached proxy data for this job, or null.</returns>
        Tuple<int, string> GetCachedProxyData(Id jobId);

        /// <summary>
        /// Remember the given proxy data for this jobId.
        /// </summary>
        /// <param name="jobId">Job ID.</param>
        /// <param name="port">Port number to remember.</param>
        /// <param name="data">Data to remember.</param>
        void SetCachedProxyData(Id jobId, int port, string data);
    }
}
