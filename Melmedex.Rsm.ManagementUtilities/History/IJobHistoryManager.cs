using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ManagementUtilities.History
{
    ///<summary>
    /// Extensions to the standard IHistoryManager for job-related operations.
    ///</summary>
    internal interface IJobHistoryManager : IHistoryManager
    {
        /// <summary>
        /// Update the jobId to indicate that the entire job is submitted.
        /// </summary>
        /// <param name="jobId">A job id for which the complete job submission did occur.</param>
        /// <returns>The job ID identified (this case forces the allocation of a new ID)</returns>
        Id UpdateJobIdIfNeeded(Id jobId);

        /// <summary>
        /// Collection of all jobs the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> AllJobs { get; }

        /// <summary>
        /// Collection of all queued jobs the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all queued jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> QueuedJobs { get; }

        /// <summary>
        /// Collection of all running jobs the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all running jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> RunningJobs { get; }

        /// <summary>
        /// Collection of all released jobs the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all released jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> ReleasedJobs { get; }
        
        /// <summary>
        /// Collection of all finished jobs the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all finished jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> FinishedJobs { get; }

        /// <summary>
        /// Collection of all failed jobs  the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all failed jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> FailedJobs { get; }

        /// <summary>
        /// Collection of all Cancelled jobs  the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all Cancelled jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> CancelledJobs { get; }

        /// <summary>
        /// Collection of all terminal jobs the history manager knows about.
        /// </summary>
        /// <returns>A read-only collection containing all terminal jobs the history manager knows about.</returns>
        ReadOnlyCollection<Id> TerminalJobs { get; }

        /// <summary>
        /// Get the last definition given to the job manager for this job ID.
        /// </summary>
        /// <param name="jobId">The job ID to look up.</param>
        /// <returns>The last definition given to the job manager, or null if not found.</returns>
        JobDefinition GetJobDefinition(Id jobId);

        /// <summary>
        /// Get the last known status of a job.
        /// </summary>
        /// <param name="jobId">Job ID in question.</param>
        /// <returns>The last status, or null if the job ID is unknown or no status has been reported yet.</returns>
        StatusResult GetPersistedStatus(Id jobId);

        /// <summary>
        /// Remember that a job with this job definition will run.  This job has not yet been given to
        /// the job provider but is in the queue waiting to be run.
        /// </summary>
        /// <param name="jobDefinition">Job definition from which to create the job.</param>
        /// <returns>Job ID assigned to the job.</returns>
        Id CreateJob(JobDefinition jobDefinition);

        /// <summary>
        /// Once a job has been submitted, the job ID has changed.  This method allows a job manager to
        /// update the database to reflect the fact that the job has been updated.  Until this method is called,
        /// the management utilities have no knowledge of the ID currently assigned to the job.
        /// </summary>
        /// <param name="jobId">Job ID prior to the actual job submission.</param>
        /// <param name="jobDefinition">Job definition with updated Job ID assigned (post-job-submission).</param>
        /// <param name="status">The (initial) status of the submitted job.</param>
        void UpdateSubmittedJob(Id jobId, JobDefinition jobDefinition, JobStatus status);

        /// <summary>
        /// Release the job with the given job id.
        /// </summary>
        /// <param name="jobId">Job ID to release.</param>
        /// <param name="logMessages">Additional log messages to record before the job is released.</param>
        /// <returns>True if the job was released, false otherwise.</returns>
        bool ReleaseJob(Id jobId, IEnumerable<ILogMessage> logMessages);

        /// <summary>
        /// Determine whether a job is in a finalized state (denoting that all exit codes have already
        /// been determined).
        /// </summary>
        /// <param name="jobId">Job ID to test.</param>
        /// <returns>True if the job is finalized, false otherwise.</returns>
        bool IsJobFinalized(Id jobId);

        /// <summary>
        /// Finalize a job.  This method should be called once the job is done running, but when exit
        /// codes may not yet be known.
        /// </summary>
        /// <param name="jobId">Job ID of job in question.</param>
        /// <param name="exitCodes">Exit codes of the job.</param>
        /// <param name="logMessages">Additional log messages to record before the job is released.</param>
        /// <returns>True if the job was finalized, false otherwise.</returns>
        bool FinalizeJob(Id jobId, IEnumerable<int> exitCodes, IEnumerable<ILogMessage> logMessages);

        /// <summary>
        /// Get the unsorted list of all jobs the history manager knows about.
        /// </summary>
        /// <returns>A list of job IDs and corresponding status.</returns>
        EquatableList<JobState> AllJobsWithStatus { get; }
    }
}
