/*
 * Handles an abort or interrupt request for one job as an asynchronous operation.
 * IsOperationRequired reads the persisted status; for a job that is no longer active, it fills in
 * a finished result and returns false. For an active job, DoTaskOperation does the stop. It may
 * first upload cancel files. It then drives a stopper from the interaction factory until it
 * completes, copies the stopper's flags into a TerminateResult and writes a final job status to
 * history. A cancellation through the shared token source is checked at each stage and yields a
 * Cancelled result.
 */
namespace Melmedex.Rsm.JobManagement.Core
{
    using Client;
    using Factories;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Remoting;
    using ManagementUtilities;
    using ManagementUtilities.History;
    using ManagementUtilities.Jobs;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

    internal class TerminateAsyncResult : AbstractJobBasedAsyncResult<ITerminateResult>, ITerminateAsyncResult
    {
        #region Private Initialized State

        private readonly TerminateType _terminateType;
        private readonly IJobInteractionFactory _interactionFactory;

        #endregion

        #region Internal Constructor

        internal TerminateAsyncResult(Id jobId, TerminateType type, IJobHistoryManager jobHistoryManager,
                                      IJobInteractionFactory interactionFactory, IFileHandlerFactory fileHandlerFactory) :
            base(jobId, jobHistoryManager, fileHandlerFactory)
        {
            _terminateType = type;
            // A null factory falls back to DefaultInteractionFactory, which builds stoppers in
            // process or through remoting, depending on the port.
            _interactionFactory = interactionFactory ?? new DefaultInteractionFactory();
        }

        #region Overrides of AbstractJobBasedAsyncResult<ITerminateResult,Operation>

        /// <summary>
        /// Abort maps to OperationType.Abort and every other terminate type to Interrupt; each read
        /// builds a new JobOperation.
        /// </summary>
        protected override JobOperation Operation =>
            new JobOperation(_terminateType == TerminateType.Abort
                ? OperationType.Abort
                : OperationType.Interrupt, null, this);

        /// <summary>
        /// Only an interrupt waits for the job's other operations; an abort instead cancels them in
        /// DoTaskOperation.
        /// </summary>
        protected override bool ShouldWaitForOtherOperations =>
            _terminateType == TerminateType.Interrupt;

        protected override bool ShouldRejectOperation
        {
            get
            {
                // A request is rejected when the tracker already holds this operation for the job,
                // and DoRejectOperation then reports it as unsuccessful.
                if (OperationTracker.HasOperation(JobId, Operation))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        protected override ITerminateResult DoRejectOperation() => new TerminateResult {Success = false};

        #endregion

        #endregion

        #region Overrides of OperationAsyncResultBase<TerminateResult,Operation>

        /// <summary>
        /// Returns true only for an active job, after logging which request arrived. In every other
        /// case it sets result and returns false, so no stopper is created.
        /// </summary>
        protected override bool IsOperationRequired(out ITerminateResult result)
        {
            result = null;

            var terminateResult = new TerminateResult {Success = true};

            // A cancelled request is reported as successful with Cancelled set, and nothing is
            // written to the job log.
            if (CancellationTokenSource.IsCancellationRequested)
            {
                terminateResult.Cancelled = true;
                result = terminateResult;
                return false;
            }

            var logMessages = new List<ILogMessage>();

            if (PersistedStatus.IsJobActive)
            {
                var terminateTypeString = _terminateType == TerminateType.Abort
                    ? Message.Format("Abort")
                    : Message.Format("Interrupt");
                logMessages.Add(new LogMessage(LogMessageType.Warning,
                                               LogMessageSource.RSM,
                                               0,
                                               Message.Format("{0} request received.", terminateTypeString)));
                JobManagement.Utilities.Utilities.UpdateJobLog(JobHistory, JobId, logMessages);
                return true;
            }

            // If the job is not active but its status is still Running, it stopped during
            // submission. History then records it as Failed, and the result as Aborted.
            if (PersistedStatus.JobStatus == JobStatus.Running) //Job was killed before it completed
            {
                logMessages.Add(new LogMessage(LogMessageType.Warning,
                                               LogMessageSource.RSM,
                                               0,
                                               Message.Format("Job was terminated before submission was completed.")));
                JobHistory.UpdateSubmittedJob(JobId, JobDefinition, JobStatus.Failed);
                terminateResult.Aborted = true;
            }
            else
            {
                // Any other inactive status counts as already finished; the result stays
                // successful with AlreadyFinished set.
                logMessages.Add(new LogMessage(LogMessageType.Warning,
                                               LogMessageSource.RSM,
                                               0,
                                               Message.Format("Job finished before it could be terminated.")));
                terminateResult.AlreadyFinished = true;
            }

            JobManagement.Utilities.Utilities.UpdateJobLog(JobHistory, JobId, logMessages);
            result = terminateResult;
            return false;
        }

        /// <summary>
        /// Merges the stopper's outcome into a new result and records the job status. A
        /// RemotingException becomes an unsuccessful result, while any other exception is wrapped
        /// and thrown.
        /// </summary>
        protected override ITerminateResult DoTaskOperation()
        {
            var result = new TerminateResult();
            try
            {
                if (_terminateType == TerminateType.Abort)
                {
                    // An abort cancels all tracked operations for the job before the stopper runs.
                    OperationTracker.CancelAllOperations(JobId);
                }

                if ((_terminateType == TerminateType.Interrupt) &&
                    (ClusterConfiguration.IsFileTransferRequired(JobDefinition.ClusterConfiguration)))
                {
                    // For an interrupt on a cluster that needs file transfer, files matching the
                    // "cancel" upload patterns are sent first. A failed transfer is logged and
                    // returns early, leaving the job status unchanged.
                    var searchPatterns =
                        JobDefinition.FileHandlingDefinition.GetSearchPatterns(
                            new List<string> {"cancel"}, FileTransferDirection.Upload);
                    var transferResult = TransferFiles(searchPatterns, null,
                                                       FileTransferDirection.Upload, true, false);
                    if (null != transferResult)
                    {
                        result.Success = transferResult.Success;
                        JobManagement.Utilities.Utilities.UpdateJobLog(JobHistory, JobId, transferResult.LogMessages);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                }

                // The stopper is reached through the user proxy port on the submit host; with the
                // default factory, a port of zero gives an in-process JobStopper.
                var port = GetUserProxyPort(JobDefinition.ClusterConfiguration.SubmitHost);
                ITerminateResult child;
                using (var stopper = _interactionFactory.CreateStopper(port, JobId, JobDefinition, _terminateType))
                {
                    var asyncResult = stopper.InvokeAsync();
                    // Polls with the configured timeout until the stopper finishes. After
                    // cancellation, each further timeout calls CancelAndWait again, and child may
                    // still end up null.
                    while (!asyncResult.WaitUntilDone(_interactionFactory.AsyncResultPollingTimeoutMs, out child))
                    {
                        if (CancellationTokenSource.IsCancellationRequested)
                        {
                            asyncResult.CancelAndWait();
                        }
                    }
                }

                if (child != null)
                {
                    result.Success = child.Success;
                    result.Aborted = child.Aborted;
                    result.AlreadyFinished = child.AlreadyFinished;
                    result.InterruptInProgress = child.InterruptInProgress;
                    result.AddMessages(child.LogMessages);
                }

                // Status choice, traced: cancellation leaves Unknown. Otherwise the status starts
                // as Failed, and when result.Failed is false it changes as follows. Neither
                // Aborted nor AlreadyFinished gives Aborted, and InterruptInProgress also gives
                // Aborted. AlreadyFinished then overrides both with Unknown, so AlreadyFinished
                // and InterruptInProgress both true end as Unknown.
                var jobStatus = JobStatus.Unknown;

                if (CancellationTokenSource.IsCancellationRequested)
                {
                    result.Cancelled = true;
                }
                else
                {
                    jobStatus = JobStatus.Failed;
                    if (!result.Failed)
                    {
                        if (!result.Aborted && !result.AlreadyFinished)
                        {
                            jobStatus = JobStatus.Aborted;
                        }

                        if (result.InterruptInProgress)
                        {
                            jobStatus = JobStatus.Aborted;
                        }

                        if (result.AlreadyFinished)
                        {
                            jobStatus = JobStatus.Unknown;
                        }
                    }
                }

                JobHistory.UpdateStatus(JobId, jobStatus, result.LogMessages);

                return result;
            }
            catch (RemotingException remotingEx)
            {
                // Failures in remote activation or in the remote call land here. The stop is
                // reported unsuccessful and not aborted, with a warning, and the job is marked
                // Failed instead of the exception being thrown.
                result.AddMessage(new LogMessage(LogMessageType.Warning,
                                                 LogMessageSource.RSM,
                                                 0,
                                                 Message.Format(
                                                                "Abort of cluster job failed: {0}.  Cluster job may have to be manually aborted.",
                                                                remotingEx.Message)));
                result.Success = false;
                result.Aborted = false;
                JobHistory.UpdateStatus(JobId, JobStatus.Failed, result.LogMessages);
                return result;
            }
            catch (Exception ex)
            {
                // The thrown exception carries the original one, and the result passed along holds
                // whatever the stopper had already reported.
                throw CreateOperationException(
                    Message.Format("Exception during job abort."), result, ex);
            }
        }

        #endregion
    }
}
