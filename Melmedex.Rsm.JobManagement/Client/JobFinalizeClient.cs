/*
 * Ends the life of jobs: finalizing, releasing one or several jobs, reading the final result and
 * purging released history. Each asynchronous method builds an operation over the base class's
 * history manager and factories, starts it and returns it already running. The single-job methods
 * first reject ids that are empty or carry a cluster id. Release is expected to follow a
 * successful finalize unless the history is being cleared.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.JobManagement.Client
{
    public class JobFinalizeClient : JobClientBase, IJobFinalizeClient
    {
        public JobFinalizeClient()
        {
        }

        internal JobFinalizeClient(string configurationDirectory)
            : base(configurationDirectory)
        {
        }

        #region IJobFinalizeClient Implementation

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or has <c>RealId</c>.</exception>
        public IFinalizeAsyncResult FinalizeAsync(Id jobId, IStatusResult status)
        {
            ValidateClientJobId(jobId);

            var op = new FinalizeAsyncResult(jobId, status, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or has <c>RealId</c>.</exception>
        /// <exception cref="ArgumentException">Job was not successfully finalized.</exception>
        public IReleaseAsyncResult ReleaseAsync(Id jobId, IFinalizeResult finalizeResult, bool clearHistory)
        {
            ValidateClientJobId(jobId);
            // With clearHistory false, a null or failed finalize result throws. With clearHistory
            // true the result is not checked at all, so a job whose finalize failed can still be
            // released and purged.
            if (!clearHistory && (finalizeResult == null || !finalizeResult.Success))
                throw new ArgumentException("Job was not successfully finalized.");

            var op = new ReleaseAsyncResult(jobId, clearHistory, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        /// <exception cref="ArgumentException"><c>jobId</c> is <c>null</c> or has <c>RealId</c>.</exception>
        public IReleaseAsyncResult ReleaseWithoutFinalizeAsync(Id jobId, bool clearHistory)
        {
            // The same release operation as ReleaseAsync, but no finalize result is needed
            // whatever clearHistory is.
            ValidateClientJobId(jobId);

            var op = new ReleaseAsyncResult(jobId, clearHistory, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        public IReleaseJobsAsyncResult ReleaseJobsAsync(IEnumerable<Id> jobIds, bool clearHistory)
        {
             // The ids are not validated one by one here; the sequence goes to the operation as
             // given.
             var op = new ReleaseJobsAsyncResult(jobIds, clearHistory, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
             op.Start();

            return op;
        }

        public IFinalJobResult FinalStatus(Id jobId)
        {
            ValidateClientJobId(jobId);
            // The answer comes from the status persisted in history, not from a fresh query of the
            // cluster; a non-terminal status throws InvalidOperationException.
            StatusResult lastStatus = JobHistoryManager.GetPersistedStatus(jobId);

            if (!lastStatus.IsJobTerminal)
                throw new InvalidOperationException(Message.Format("Job is not in a terminal state."));

            var exitCodes = JobHistoryManager.GetExitCodes(jobId);
            // Combines the persisted job status and release flag with the exit codes kept in
            // history.
            return new FinalJobResult(lastStatus.JobStatus, lastStatus.IsJobReleased, exitCodes);
        }

        public void CleanupReleasedJobHistory()
        {
            JobHistoryManager.CleanupReleasedJobs();
        }

        #endregion
    }
}
