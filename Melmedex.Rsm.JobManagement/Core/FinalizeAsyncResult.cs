/*
 * Finalizes a job that has reached a terminal state. Finalizing records the job's exit codes in
 * its history, then fetches or lists the output files chosen by a tag. The constructor picks that
 * tag from the status. The class overrides hooks of its job-based async base class. Those hooks
 * decide whether to reject the request or skip it, for example after a failed submission or an
 * already released job. When work is needed, DoTaskOperation reuses exit codes from history or
 * runs a cluster finalizer that it polls and can cancel. It then runs DownloadFiles. Every step
 * shares _tag, JobHistory, PersistedStatus and the base's CancellationTokenSource, and checks for
 * cancellation between stages.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal class FinalizeAsyncResult : AbstractJobBasedAsyncResult<IFinalizeResult>, IFinalizeAsyncResult
    {
        /// <summary>
        /// Set once in the constructor to "normal", "cancel" or "failure". It is passed into every
        /// FinalizeResult, selects the download search patterns and matches local files.
        /// </summary>
        private readonly string _tag;
        private readonly IJobInteractionFactory _interactionFactory;

        internal FinalizeAsyncResult(Id jobId, IStatusResult status, IJobHistoryManager jobHistoryManager, IJobInteractionFactory interactionFactory, IFileHandlerFactory fileHandlerFactory)
            : base(jobId, jobHistoryManager, fileHandlerFactory)
        {
            // Precondition: only a status that reports terminal can be finalized. Otherwise
            // construction fails before any field is set.
            if (!status.IsJobTerminal)
            {
                throw new ArgumentException(Message.Format("Job is not in Terminal state."));
            }
            // The tag selects which file patterns are downloaded: Finished gives "normal",
            // Aborted gives "cancel", and every other terminal status gives "failure".
            if (status.JobStatus == JobStatus.Finished)
            {
                _tag = "normal";
            }
            else if (status.JobStatus == JobStatus.Aborted)
            {
                _tag = "cancel";
            }
            else
            {
                _tag = "failure";
            }

            // A null factory falls back to DefaultInteractionFactory, so _interactionFactory is
            // never null after construction.
            _interactionFactory = interactionFactory ?? new DefaultInteractionFactory();
        }

        protected override JobOperation Operation
        {
            // A new JobOperation of type Finalize, tied to this instance, is built on every read.
            // The tracker check below relies on it.
            get { return new JobOperation(OperationType.Finalize, null, this); }
        }

        protected override bool ShouldWaitForOtherOperations
        {
            get { return true; }
        }


        protected override bool ShouldRejectOperation
        {
            // The request is rejected when the tracker already reports this operation for the job.
            // DoRejectOperation then supplies the result.
            get { return OperationTracker.HasOperation(JobId, Operation); }
        }

        protected override IFinalizeResult DoRejectOperation()
        {
            // A rejected request yields an unsuccessful result with no files, but it still carries
            // the tag.
            return new FinalizeResult(false, null, _tag);
        }


        protected override bool IsOperationRequired(out IFinalizeResult result) 
        {
            result = null;
            // Cancellation before any work gives a result with no files that is flagged Cancelled,
            // and false is returned with it.
            if (CancellationTokenSource.IsCancellationRequested)
            {
                result = new FinalizeResult(null, _tag) { Cancelled = true };
                return false;
            }
            var logs = new List<ILogMessage>();
            // A job that is terminal, or still New, and has no RealId never reached the cluster.
            // It is finalized locally with the single submission-failure exit code and a
            // successful result.
            if ((PersistedStatus.IsJobTerminal || PersistedStatus.JobStatus == JobStatus.New) && string.IsNullOrEmpty(JobId.RealId))
            {
                var codes = new[] { GlobalProperties.SubmissionFailureExitCode};
                result = new FinalizeResult(true, PersistedStatus.JobStatus, codes, null, _tag);
                logs.Add(new LogMessage(LogMessageType.Information, LogMessageSource.Manager, 0, SystemMessage.Format("Finalize not required since submission failed or aborted.")));
                // A job left in New is first marked Failed, so its history shows a terminal
                // state before it is finalized.
                if (PersistedStatus.JobStatus == JobStatus.New)
                {
                    JobHistory.UpdateSubmittedJob(JobId, JobDefinition, JobStatus.Failed);
                }

                // The return value of FinalizeJob is not checked on this path. In
                // FinalizeWithCluster, a false return throws instead.
                JobHistory.FinalizeJob(JobId, codes, logs);
                return false;
            }
            // This is the only case that returns true: the job exists, is terminal and has not
            // been released. The request is logged to history before the work starts.
            if (PersistedStatus.JobStatus != JobStatus.NotFound && !PersistedStatus.IsJobReleased && PersistedStatus.IsJobTerminal)
            {
                logs.Add(new LogMessage(LogMessageType.Information, LogMessageSource.Manager, 0, SystemMessage.Format("Finalize request received.")));
                Utilities.Utilities.UpdateJobLog(JobHistory, JobId, logs);
                return true;
            }
            // Every other case (job not found, already released, or not terminal) logs the reason.
            // It returns an unsuccessful result with the persisted status, no exit codes and no
            // files.
            logs.Add(PersistedStatus.JobStatus == JobStatus.NotFound
                ? new LogMessage(LogMessageType.Information, LogMessageSource.Manager, 0, SystemMessage.Format("Job not found."))
                : new LogMessage(LogMessageType.Information, LogMessageSource.Manager, 0, SystemMessage.Format("Job not in state for finalize operation.")));
            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, logs);
            result = new FinalizeResult(false, PersistedStatus.JobStatus, null, null, _tag);
            return false;
        }

        protected override IFinalizeResult DoTaskOperation()
        {
            // If history already shows the job as finalized, the stored exit codes are reused and
            // the cluster is not contacted again. Otherwise the cluster finalizer runs.
            FinalizeResult result = JobHistory.IsJobFinalized(JobId)
                    ? new FinalizeResult(true, PersistedStatus.JobStatus, JobHistory.GetExitCodes(JobId), null, _tag)
                    : FinalizeWithCluster();
            // Failed or cancelled results skip the file download entirely.
            if (result.Failed || result.Cancelled)
            {
                return result;
            }
            DownloadFiles(result);
            return result;
        }

        private void DownloadFiles(FinalizeResult returnResult)
        {
            try
            {
                // The "UseStorageManagement" setting defaults to false when it is absent.
                var useStorageManagement = AppSettingsConfiguration.JobManagementSettings.TryGet("UseStorageManagement", false);

                var transferRequired = ClusterConfiguration.IsFileTransferRequired(JobDefinition.ClusterConfiguration);

                // With storage management on, a transfer happens even when the cluster is
                // configured for no file transfer.
                if (useStorageManagement && JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None)
                {
                    transferRequired = true;
                }
                
                ITransferResult transferResult = null;
                if (transferRequired)
                {
                    // The download takes the patterns for this job's tag and leaves out whatever
                    // matches the "exclude" patterns.
                    var filePatterns = JobDefinition.FileHandlingDefinition.GetSearchPatterns(new List<string> { _tag }, FileTransferDirection.Download);
                    var excepts = JobDefinition.FileHandlingDefinition.GetSearchPatterns("exclude", FileTransferDirection.Download);
                    transferResult = TransferFiles(filePatterns, excepts, FileTransferDirection.Download, true, false);
                }

                // Cancellation is checked after the transfer. A cancelled run returns before the
                // transfer's success, logs or file lists are recorded.
                if (CancellationTokenSource.IsCancellationRequested)
                {
                    returnResult.Cancelled = true;
                    return;
                }
                if (transferResult != null)
                {
                    // The transfer's outcome overwrites Success, so a failed download turns a
                    // successful finalize into a failed result.
                    returnResult.Success = transferResult.Success;
                    Utilities.Utilities.UpdateJobLog(JobHistory, JobId, transferResult.LogMessages);
                    // Files already reported by the cluster finalizer take precedence. The
                    // transfer's list is used only when the finalizer reported none.
                    if (returnResult.FilesTransferred.Count == 0)
                    {
                        returnResult.AddTransferredFiles(transferResult.FilesTransferred);
                    }
                }
                // Downloadable files are the transferred ones. If there are none, the fallback is
                // files in the client directory that match the tag's patterns.
                if (returnResult.FilesTransferred.Count > 0)
                {
                    returnResult.AddDownloadableFiles(returnResult.FilesTransferred);
                }
                else
                {
                    var handler = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory, "not used", "not used", 0);
                    returnResult.AddDownloadableFiles(handler.GetMatchingLocalFiles(JobDefinition.FileHandlingDefinition, new List<string> { _tag }));
                }
            }
            catch (Exception e)
            {
                // Any failure is wrapped together with the partly filled result, so the caller
                // still sees what was set before the error.
                throw CreateOperationException(Message.Format("Exception while downloading files."), returnResult, e);
            }
        }

        private FinalizeResult FinalizeWithCluster()
        {
            FinalizeResult result = null;
            try
            {
                // The proxy port is looked up for the cluster's submit host and handed to the
                // finalizer.
                int userProxyPort = GetUserProxyPort(JobDefinition.ClusterConfiguration.SubmitHost);
                IFinalizeResult doneResult;
                using (var operationHandler = _interactionFactory.CreateFinalizer(userProxyPort, JobId, JobDefinition, new List<string> { _tag }))
                {
                    var ar = operationHandler.InvokeAsync();
                    // The loop polls in slices of AsyncResultPollingTimeoutMs. A cancellation
                    // request triggers CancelAndWait, and the loop only ends once WaitUntilDone
                    // reports the operation done.
                    while (!ar.WaitUntilDone(_interactionFactory.AsyncResultPollingTimeoutMs, out doneResult))
                    {
                        if (CancellationTokenSource.IsCancellationRequested)
                        {
                            ar.CancelAndWait();
                        }
                    }
                }
                // doneResult can be null, for example after a cancelled run. The result takes its
                // status from PersistedStatus, not from the finalizer.
                if (doneResult != null)
                {
                    result = new FinalizeResult(doneResult.Success, PersistedStatus.JobStatus, doneResult.ExitCodes, doneResult.FilesTransferred, _tag);
                    // A false return means history was already finalized. The exception thrown
                    // here is caught below and rewrapped.
                    if (!JobHistory.FinalizeJob(JobId, doneResult.ExitCodes, doneResult.LogMessages))
                    {
                        throw new InvalidOperationException(SystemMessage.Format("Attempted to finalize already finalized job."));
                    }
                }
                // Cancellation wins even if the finalizer completed. A missing result becomes an
                // unsuccessful one, and both are flagged Cancelled.
                if (CancellationTokenSource.IsCancellationRequested)
                {
                    if (result == null)
                    {
                        result = new FinalizeResult(false, null, _tag);
                    }
                    result.Cancelled = true;
                    return result;
                }
            }
            catch (Exception e)
            {
                // This catch also covers the already-finalized exception above. The wrapped result
                // is unsuccessful and has no files.
                result = new FinalizeResult(false, null, _tag);
                throw CreateOperationException(Message.Format("Exception during cluster finalize."), result, e);
            }
            // A null doneResult without cancellation ends as an unsuccessful result with no files.
            return result ?? new FinalizeResult(false, null, _tag);
        }
    }
}
