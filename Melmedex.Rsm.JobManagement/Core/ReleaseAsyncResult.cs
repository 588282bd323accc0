/*
 * Releases one job: it decides from the persisted status whether a release is needed, aborts the
 * job first when its status is Aborted, asks the cluster to release it through a releaser from the
 * interaction factory, marks it released in job history and then deletes or hands back its staging
 * storage. The class fills in the base class's overridable members: the operation identity and
 * rejection check, a pre-check that can return a result without doing any work, and the work
 * itself in DoTaskOperation. The hard-release flag turns most failures into non-fatal ones and
 * removes the job from history at the end. Cancellation is checked between steps; a cancelled run
 * returns a Cancelled result after writing the messages gathered so far to the job log.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

using Jobs = Melmedex.Rsm.ManagementUtilities.Jobs;
namespace Melmedex.Rsm.JobManagement.Core
{
    internal class ReleaseAsyncResult : AbstractJobBasedAsyncResult<IOperationResult>, IReleaseAsyncResult
    {
        private readonly bool _hardRelease;
        private readonly IJobInteractionFactory _interactionFactory;

        /// <summary>
        /// Read once per process from the app settings. When positive, DoTaskOperation sleeps this
        /// many milliseconds just before it returns a result that reached the end; the default of 0
        /// skips the sleep.
        /// </summary>
        private static readonly int _artificialDelayMs = GlobalProperties.TryGetAppSetting("ArtificialReleaseDelayMs", 0);

        internal ReleaseAsyncResult(Id jobId,
                                    bool hardRelease,
                                    IJobHistoryManager jobHistoryManager,
                                    IJobInteractionFactory interactionFactory,
                                    IFileHandlerFactory fileHandlerFactory)
            : base(jobId, jobHistoryManager, fileHandlerFactory)
        {
            _hardRelease = hardRelease;
            // A null factory falls back to DefaultInteractionFactory. The same instance is handed
            // to the nested TerminateAsyncResult, so the abort and the release use the same
            // interactions.
            _interactionFactory = interactionFactory ?? new DefaultInteractionFactory();
        }

        protected override JobOperation Operation
        {
            // Builds a new Release JobOperation owned by this instance on every read.
            get { return new JobOperation(OperationType.Release, null, this); }
        }

        protected override bool ShouldWaitForOtherOperations
        {
            get { return true; }
        }

        protected override bool ShouldRejectOperation
        {
            // Rejects this release when the tracker already reports a matching operation for the
            // same job.
            get { return OperationTracker.HasOperation(JobId, Operation); }
        }

        protected override IOperationResult DoRejectOperation()
        {
            // A rejected release is a plain failure with no messages and no Cancelled flag.
            return new OperationResult
            {
                Success = false
            };
        }

        protected override bool IsOperationRequired(out IOperationResult result)
        {
            result = null;
            if (CancellationTokenSource.IsCancellationRequested)
            {
                // Cancellation before any work returns false with a failed, Cancelled result.
                result = new OperationResult(false) { Cancelled = true };
                return false;
            }

            // A hard release always goes ahead; a soft release goes ahead only when the stored
            // status is not released. For example, a soft release of an already released job logs
            // a debug line and returns false.
            if (_hardRelease || !PersistedStatus.IsJobReleased)
            {
                var releaseReceived = new List<ILogMessage>
                                          {
                                              new LogMessage(LogMessageType.Debug,
                                                             LogMessageSource.Manager, 0,
                                                             SystemMessage.Format("Release request received."))
                                          };
                Utilities.Utilities.UpdateJobLog(JobHistory, JobId, releaseReceived);

                return true;
            }

            var alreadyReleased = new List<ILogMessage>
                                      {
                                          new LogMessage(LogMessageType.Debug,
                                                         LogMessageSource.Manager, 0,
                                                         SystemMessage.Format(
                                                             "Job already released. No need to proceed with operation."))
                                      };
            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, alreadyReleased);
            // The stored status object itself becomes the result, so the caller gets the job's
            // persisted status instead of a fresh OperationResult.
            result = PersistedStatus;
            return false;
        }

        protected override IOperationResult DoTaskOperation()
        {
            JobHistory.CleanupReleasedJobs();
            OperationResult result = new OperationResult();

            Jobs.StatusResult status = PersistedStatus;
            // An aborted job is first run through a nested Abort terminate operation,
            // synchronously, before the cluster release.
            if (status.JobStatus == Jobs.JobStatus.Aborted)
            {
                try
                {
                    ITerminateResult terminateResult;
                    using (TerminateAsyncResult abortRequest = new TerminateAsyncResult(JobId, TerminateType.Abort, JobHistory, _interactionFactory, FileHandlerFactory))
                    {
                        abortRequest.Start();
                        // The wait ends when the abort finishes or the cancellation handle is
                        // signalled; a null terminateResult is taken as cancellation.
                        abortRequest.WaitUntilDone(CancellationTokenSource.Token.WaitHandle, out terminateResult);
                    }

                    if (terminateResult == null)
                    {
                        result.Cancelled = true;
                        Utilities.Utilities.UpdateJobLog(JobHistory, JobId, result.LogMessages);
                        return result;
                    }

                    result.Success = terminateResult.Success;
                    result.AddMessages(terminateResult.LogMessages);

                    // A failed abort ends a soft release with the abort's result and messages; a
                    // hard release carries on.
                    if (result.Failed && !_hardRelease)
                    {
                        return result;
                    }

                    status.JobStatus = Jobs.JobStatus.Aborted;
                }
                catch (Exception e)
                {
                    // The exception is wrapped together with the partial result. A soft release
                    // rethrows it, while a hard release ignores it and continues to the cluster
                    // step.
                    var opException = CreateOperationException(
                                                              Message.Format("Exception aborting jobs for release."),
                                                              result, e);
                    if (!_hardRelease)
                    {
                        throw opException;
                    }
                }
            }

            //Check for cancellation
            if (CancellationTokenSource.IsCancellationRequested)
            {
                result.Cancelled = true;
                Utilities.Utilities.UpdateJobLog(JobHistory, JobId, result.LogMessages);
                return result;
            }

            try
            {
                // The cluster is contacted only for a terminal job that has a cluster RealId. A
                // job that is still non-terminal, or has no RealId, counts as released without a
                // remote call.
                if (!status.IsJobTerminal
                    || String.IsNullOrEmpty(JobId.RealId))
                {
                    result.Success = true;
                }
                else //we only need to call the cluster if we had provided unique cluster id and job has potentially been submitted
                {
                    // The releaser talks to the user proxy on the cluster's submit host.
                    int port = GetUserProxyPort(JobDefinition.ClusterConfiguration.SubmitHost);
                    IReleaseAsyncResult releaseRequest;
                    IOperationResult releaseResult;
                    using (IOperationInteracter<IReleaseAsyncResult> releaser = _interactionFactory.CreateReleaser(port, JobId, JobDefinition, _hardRelease))
                    {
                        releaseRequest = releaser.InvokeAsync();
                        // Polls in rounds of AsyncResultPollingTimeoutMs. On cancellation it calls
                        // CancelAndWait but keeps looping until WaitUntilDone reports done.
                        while (!releaseRequest.WaitUntilDone(_interactionFactory.AsyncResultPollingTimeoutMs, out releaseResult))
                        {
                            if (CancellationTokenSource.IsCancellationRequested)
                                releaseRequest.CancelAndWait();
                        }
                    }

                    // A null release result leaves result untouched, with no success value or
                    // messages copied.
                    if (releaseResult != null)
                    {
                        result.Success = releaseResult.Success;
                        result.AddMessages(releaseResult.LogMessages);
                    }
                }

                // Cancellation after the remote step returns before the job is marked released in
                // history.
                if (CancellationTokenSource.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    Utilities.Utilities.UpdateJobLog(JobHistory, JobId, result.LogMessages);
                    return result;
                }

                //release the job history regardless of the remote release result
                JobHistory.ReleaseJob(JobId, result.LogMessages);
            }
            catch (Exception e)
            {
                // Covers failures from both the cluster call and ReleaseJob. A soft release
                // rethrows; a hard release continues to storage cleanup and history removal.
                var releaseJobFromClusterException =
                    CreateOperationException(Message.Format("Exception during cluster job release."), result, e);
                if (!_hardRelease)
                {
                    throw releaseJobFromClusterException;
                }
            }

            //If release failed and this is a soft release, don't do more
            //Storage Server may be able to release the staging area later
            if (false == result.Success && !_hardRelease)
            {
                return result;
            }

            try
            {
                try
                {
                    // Storage cleanup errors, including the ClientDirectory guard below, are only
                    // logged as warnings and do not change the result.
                    ReleaseStorage();
                }
                catch (Exception e)
                {
                    LogService.Log(LogLevel.Warning,
                                          SystemMessage.Format("Exception cleaning up staging directory: {0}", e.Message));
                }
            }
            finally
            {
                if (_hardRelease)
                {
                    JobHistory.Remove(JobId); //for hard release all we need to do is remove it from job history
                }
            }

            if (_artificialDelayMs > 0) System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(_artificialDelayMs)); //for testing
            return result;
        }

        /// <summary>
        /// Picks the cleanup path. It returns without cleanup when the cluster setting disables
        /// staging deletion, no transfer is required, or there is no runtime staging directory.
        /// With Storage Server management it releases by StorageId; otherwise it deletes the
        /// staging directory through a file handler.
        /// </summary>
        private void ReleaseStorage()
        {
            bool useStorageManagement = AppSettingsConfiguration.JobManagementSettings.TryGet("UseStorageManagement", false);
            bool clientStorageManagement = AppSettingsConfiguration.JobManagementSettings.TryGet("ClientStorageManagement", false);

            // Whether files were transferred comes from the cluster configuration. It is forced to
            // true when storage management is on and the transfer option is None.
            bool transferRequired = ClusterConfiguration.IsFileTransferRequired(JobDefinition.ClusterConfiguration);

            //treat "none" of StagingDirectory staging option same as useStorageManagement
            if (useStorageManagement &&
                JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None)
            {
                transferRequired = true;
            }

            //treat same staging option same as useStorageManagement
            if (useStorageManagement && JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None)
            {
                transferRequired = true;
            }

            //if it did not require staging, no staging directory to release
            if (!JobDefinition.ClusterConfiguration.DeleteStagingDirectory
                || !transferRequired
                || String.IsNullOrEmpty(JobDefinition.RuntimeStagingDirectory))
            {
                return;
            }

            //Storage is using Storage Server
            if (useStorageManagement && clientStorageManagement == false)
            {
                ReleaseStorage(JobDefinition.StorageId);
                return;
            }

            // Refuses to delete a staging directory that is the same path as the client directory,
            // by throwing.
            if (JobDefinition.ClientDirectory == JobDefinition.RuntimeStagingDirectory)
            {
                throw new InvalidOperationException(Message.Format("{0} equals StagingDirectory", "ClientDirectory"));
            }

            //Cleanup staging area
            int port = GetUserProxyPort(JobDefinition.RuntimeFileTransferDestinationMachine);
            // The handler connects to the user proxy on the file-transfer destination machine,
            // where the staging directory lives.
            IFileHandler handler = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory, JobDefinition.RuntimeStagingDirectory, JobDefinition.RuntimeFileTransferDestinationMachine, port);
            handler.DeleteDirectory(JobDefinition.RuntimeStagingDirectory);

            // The handler's messages from the delete are copied into the job log.
            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, handler.LogMessages);
        }

        /// <summary>
        /// Releases Storage Server storage: it resumes the storage id, reads its log, releases the
        /// storage and waits, reads the log again, removes the storage entry from history and
        /// copies the messages into the job log.
        /// </summary>
        private void ReleaseStorage(string storageId)
        {
            var storageManager = FileHandlerFactory.CreateStorageManagementClient();
            storageManager.HistoryManager = JobHistory;
            Id id = storageManager.ResumeId(storageId);
            // This first log read's state is passed to the second GetLog, so that read starts from
            // this point.
            var storageState = storageManager.GetLog(id, new ManagementUtilities.Log.LogState());
            var releaseStorage = storageManager.ReleaseStorageAsync(id);
            var result = releaseStorage.WaitUntilDone();
            storageState = storageManager.GetLog(id, storageState.State);
            // The storage entry is removed from history before the failure check, so it is also
            // removed when the release failed.
            storageManager.HistoryManager.Remove(id);

            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, storageState.Messages);
            // The storage messages are already in the job log when this throws, and the caller
            // logs the exception as a warning.
            if (result.Failed)
            {
                throw new InvalidOperationException(Message.Format("Release of Storage failed."));
            }
        }
    }
}
