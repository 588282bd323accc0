/*
 * Queries a job's status from the cluster and stores it in job history. The cluster is contacted
 * only for an active job with a runtime staging directory; in other cases the persisted status is
 * returned, with a warning logged when the job is neither Failed nor New. DoTaskOperation polls a
 * status getter, records a successful status in history, and on failure logs the messages and
 * returns the persisted status. The query does not wait for other operations and is rejected,
 * returning the persisted status, when an abort or another status query is tracked for the job.
 * Exceptions are wrapped and rethrown unless the CatchAllStatusExceptions setting is on.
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
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal class StatusAsyncResult : AbstractJobBasedAsyncResult<IStatusResult>, IStatusAsyncResult
    {
        private readonly IJobInteractionFactory _interactionFactory;
        /// <summary>
        /// Read once per process. When true, exceptions during the query become a logged warning
        /// and a failed result instead of a thrown exception.
        /// </summary>
        private static bool CatchAllStatusExceptions = GlobalProperties.TryGetAppSetting("CatchAllStatusExceptions", false);

        internal StatusAsyncResult(Id jobId,
                                   IJobHistoryManager jobHistoryManager,
                                   IJobInteractionFactory interactionFactory,
                                   IFileHandlerFactory fileHandlerFactory) : base(jobId, jobHistoryManager, fileHandlerFactory)
        {
            _interactionFactory = interactionFactory ?? new DefaultInteractionFactory();
        }

        protected override JobOperation Operation
        {
            get { return new JobOperation(OperationType.Status, null, this); }
        }

        protected override bool ShouldWaitForOtherOperations
        {
            get { return false; }
        }

        protected override bool ShouldRejectOperation
        {
            get
            {
                // An abort or another status query already in progress on the job rejects this
                // one.
                return OperationTracker.HasOperation(JobId, new JobOperation(OperationType.Abort, null, this))
                       || OperationTracker.HasOperation(JobId, new JobOperation(OperationType.Status, null, this));
            }
        }

        protected override IStatusResult DoRejectOperation()
        {
            // A rejected query returns the stored status without contacting the cluster.
            return JobHistory.GetPersistedStatus(JobId);
        }

        protected override bool IsOperationRequired(out IStatusResult result)
        {
            result = null;
            if (CancellationTokenSource.IsCancellationRequested)
            {
                // The Cancelled flag is set on the persisted status object itself, which is then
                // returned.
                result = PersistedStatus;
                PersistedStatus.Cancelled = true;
                return false;
            }

            // Both conditions are needed before the cluster is queried.
            if (PersistedStatus.IsJobActive && !String.IsNullOrEmpty(JobDefinition.RuntimeStagingDirectory))
            {
                return true;
            }

            result = PersistedStatus;
            // Failed and New jobs return their persisted status without writing a log
            // entry.
            if (PersistedStatus.JobStatus == JobStatus.Failed)
            {
                return false;
            }

            if (PersistedStatus.JobStatus == JobStatus.New)
            {
                return false;
            }

            // New has already returned above, so only the last two messages can be chosen
            // here.
            string reason = PersistedStatus.JobStatus == JobStatus.New ? SystemMessage.Format("Submission is not complete.") :
                String.IsNullOrEmpty(JobId.RealId) ? SystemMessage.Format("Cluster Job ID is not set. Cannot query cluster.") :
                    SystemMessage.Format("Status query received, but job status is terminal. No need to query cluster.");
            // The warning type is combined with None, and the message goes only to the job log.
            var skipStatusMessage = new List<ILogMessage>
                                        {
                                            new
                                                LogMessage(LogMessageType.Warning
                                                           | LogMessageType.None,
                                                           LogMessageSource.Manager, 0,
                                                           reason)
                                        };
            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, skipStatusMessage);
            return false;
        }

        protected override IStatusResult DoTaskOperation()
        {
            // The result starts out failed with the default JobStatus, so a missing reply is
            // treated as a failure.
            var result = new StatusResult(false, default(JobStatus), false);
            try
            {
                int port = GetUserProxyPort(JobDefinition.ClusterConfiguration.SubmitHost);
                IStatusResult statusResult;
                using (IOperationInteracter<IStatusAsyncResult> getter = _interactionFactory.CreateStatusGetter(port, JobId, JobDefinition))
                {
                    IStatusAsyncResult request = getter.InvokeAsync();
                    // Polls in rounds of the factory's timeout. Cancellation triggers
                    // CancelAndWait, but the loop runs until the request reports done.
                    while (!request.WaitUntilDone(_interactionFactory.AsyncResultPollingTimeoutMs, out statusResult))
                    {
                        if (CancellationTokenSource.IsCancellationRequested)
                            request.CancelAndWait();
                    }
                }

                // A null reply leaves result failed, so the code below logs its messages and
                // returns the persisted status.
                if (statusResult != null)
                {
                    result.Success = statusResult.Success;
                    result.JobStatus = statusResult.JobStatus;
                    result.AddMessages(statusResult.LogMessages);
                }

                // A cancelled query returns the cluster's answer without writing it to history.
                if (CancellationTokenSource.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    return result;
                }

                if (result.Success)
                {
                    // Only a successful query changes the stored status; it also records the
                    // messages.
                    JobHistory.UpdateStatus(JobId, result.JobStatus, result.LogMessages);
                }
                else
                {
                    Utilities.Utilities.UpdateJobLog(JobHistory, JobId, result.LogMessages);
                    // On failure the messages are still logged, but the caller gets the persisted
                    // status.
                    result = PersistedStatus;
                }


            }
            catch (Exception e)
            {
                if (!CatchAllStatusExceptions)
                {
                    // The wrapped exception carries the partial result built so far.
                    throw CreateOperationException(Message.Format("Exception getting job status from cluster."), result, e);
                }

                result.AddMessage(new LogMessage(LogMessageType.Warning, LogMessageSource.Manager, 0,
                                                        Message.Format("WARNING: Ignoring exception during status query.")));
                result.AddMessages(LogMessageType.Warning, e.Messages());
                Utilities.Utilities.UpdateJobLog(JobHistory, JobId, result.LogMessages);
                // Returns a new failed result that keeps only the persisted released flag, not the
                // persisted status object.
                return new StatusResult(false, default(JobStatus),
                                        PersistedStatus.IsJobReleased);
            }

            return result;
        }
    }
}
