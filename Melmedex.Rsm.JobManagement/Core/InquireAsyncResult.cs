/*
 * Runs an inquire on a job: it asks the cluster side for files by tag or by name, then makes sure
 * those files are available on the client and reports which ones can be downloaded.
 * InquireAsyncResult overrides the hooks of its job-based base class: ShouldRejectOperation and
 * DoRejectOperation turn down clashing requests, IsOperationRequired skips jobs with nothing to
 * fetch, and DoTaskOperation does the work. DoTaskOperation has two phases, an inquire through an
 * interacter from the interaction factory and then a download. Both phases fill one InquireResult
 * and write a shared list of log messages into the job history.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal class InquireAsyncResult : AbstractJobBasedAsyncResult<IInquireResult>, IInquireAsyncResult
    {
        private readonly IJobInteractionFactory _interactionFactory;
        private readonly InquireType _inquireType;
        private readonly ReadOnlyCollection<string> _tagsOrNames;

        /// <summary>
        /// The tags or names are copied into a read-only list, so later changes to the caller's
        /// sequence do not reach this operation; a null sequence makes ToList throw. A null
        /// interaction factory falls back to a DefaultInteractionFactory.
        /// </summary>
        internal InquireAsyncResult(Id jobId, InquireType inquireType, IEnumerable<string> tagsOrNames, IJobHistoryManager jobHistoryManager, IJobInteractionFactory interactionFactory, IFileHandlerFactory fileHandlerFactory)
            : base(jobId, jobHistoryManager, fileHandlerFactory)
        {
            _inquireType = inquireType;
            _tagsOrNames = tagsOrNames.ToList().AsReadOnly();
            _interactionFactory = interactionFactory ?? new DefaultInteractionFactory();
        }

        protected override JobOperation Operation
        {
            get
            {
                // The payload joins the tags or names with no separator, starting from null. For
                // example, ["a.txt", "b.txt"] gives "a.txtb.txt", and an empty list leaves the
                // payload null.
                var payload = _tagsOrNames.Aggregate<string, string>(null, (current, tagOrName) => current + tagOrName);
                return new JobOperation(OperationType.Inquire, payload, this);
            }
        }

        protected override bool ShouldWaitForOtherOperations
        {
            get { return true; }
        }

        protected override bool ShouldRejectOperation
        {
            get
            {
                // A request is rejected if the job already tracks an equal inquire (same type and
                // payload under JobOperation equality) or any transfer, finalize, interrupt or
                // abort operation. The Operation getter builds a fresh JobOperation on each
                // comparison.
                return OperationTracker.GetOperations(JobId).Any(operation =>
                  operation.Equals(Operation) ||
                  operation.Item1 == OperationType.Transfer ||
                  operation.Item1 == OperationType.Finalize ||
                  operation.Item1 == OperationType.Interrupt ||
                  operation.Item1 == OperationType.Abort);
            }
        }

        protected override IInquireResult DoRejectOperation()
        {
            // The rejected result carries Success false and no files, but it keeps the requested
            // tags or names.
            return new InquireResult(false, null, _tagsOrNames);
        }

        /// <summary>
        /// When it returns false, result already holds the final answer: either a cancelled result,
        /// or a failed result for an inactive job. When it returns true, result stays null and the
        /// real operation follows.
        /// </summary>
        protected override bool IsOperationRequired(out IInquireResult result)
        {
            result = null;
            InquireResult finalResult = new InquireResult(null, _tagsOrNames);

            if (CancellationTokenSource.IsCancellationRequested)
            {
                finalResult.Cancelled = true;
                result = finalResult;
                return false;
            }

            // Goes ahead only for a running job, or for a terminal job that has not been
            // released. A released job has nothing left to fetch.
            if ((PersistedStatus.JobStatus == JobStatus.Running) || (PersistedStatus.IsJobTerminal && !PersistedStatus.IsJobReleased))
            {
                return true;
            }

            // For an inactive job, an information message goes to the job log, so the history
            // shows why nothing was fetched.
            finalResult = new InquireResult(false, null, _tagsOrNames);
            List<ILogMessage> clusterMessages = new List<ILogMessage>
              {
                new LogMessage(LogMessageType.Information, LogMessageSource.Manager, 0,
                  SystemMessage.Format("Job is not active. No need to proceed with inquire operation."))
              };

            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, clusterMessages);
            result = finalResult;
            return false;
        }

        protected override IInquireResult DoTaskOperation()
        {
            // A single result object collects the outcome of both phases. It is also handed to
            // CreateOperationException, so a failure still reports whatever was gathered up to
            // that point.
            InquireResult result = new InquireResult(null, _tagsOrNames);

            string inquireString = _inquireType == InquireType.ByName
                ? Message.Format("Inquiring for files by Name: {0}", MiscUtilities.EnumerableToString(_tagsOrNames))
                : Message.Format("Inquiring for files by Tag: {0}", MiscUtilities.EnumerableToString(_tagsOrNames));
            List<ILogMessage> clusterMessages = new List<ILogMessage>
            {
              new LogMessage(LogMessageType.Debug, LogMessageSource.Manager, 0, inquireString)
            };

            #region Inquire

            try
            {
                int userProxyPort = GetUserProxyPort(JobDefinition.ClusterConfiguration.SubmitHost);
                using (IOperationInteracter<IInquireAsyncResult> inquirer = _interactionFactory.CreateInquirer(userProxyPort, JobId, JobDefinition, _inquireType, _tagsOrNames))
                {
                    IInquireAsyncResult inquireResult = inquirer.InvokeAsync();
                    IInquireResult innerResult;
                    // The inner result is polled in timeout-sized slices, so that cancellation is
                    // checked between waits. After CancelAndWait the loop keeps going until
                    // WaitUntilDone reports completion, which means innerResult is only read once
                    // the inner operation has finished.
                    while (!inquireResult.WaitUntilDone(_interactionFactory.AsyncResultPollingTimeoutMs, out innerResult))
                    {
                        if (CancellationTokenSource.IsCancellationRequested)
                        {
                            inquireResult.CancelAndWait();
                        }
                    }
                    // The inner result can be null, and then the success flag and file list are
                    // left as they were.
                    if (innerResult != null)
                    {
                        result.Success = innerResult.Success;
                        result.AddTransferredFiles(innerResult.FilesTransferred);
                        clusterMessages.AddRange(innerResult.LogMessages);
                    }
                }
                // The log is written after the inquire phase and the list is then cleared, so the
                // write after the download phase does not record these messages again.
                Utilities.Utilities.UpdateJobLog(JobHistory, JobId, clusterMessages);
                clusterMessages.Clear();

                // A cancellation at this point returns before the download phase, so no files are
                // transferred or listed.
                if (CancellationTokenSource.IsCancellationRequested) { result.Cancelled = true; return result; }
            }
            catch (Exception ex)
            {
                throw CreateOperationException(Message.Format("Exception during cluster inquire."), result, ex);
            }

            #endregion

            #region Download

            try
            {
                // For InquireTag, a file download filter containing the reserved tag is not allowed
                if ((_inquireType == InquireType.ByTag) && _tagsOrNames.Any(FileHandlingDefinition.IsReservedTag))
                {
                    throw new InvalidOperationException(
                        SystemMessage.Format("Do not inquire for reserved tags normal, failure, cancel, exclude"));
                }

                ITransferResult transferResult = null;
                // When inquiring by name, the names are used directly as remote search patterns.
                // When inquiring by tag, each tag is mapped to the download search patterns in the
                // job's file-handling definition.
                var taggedFilesRemoteSearchPatterns = _inquireType == InquireType.ByName
                                                        ? _tagsOrNames
                                                        : JobDefinition.FileHandlingDefinition.GetSearchPatterns(
                                                            _tagsOrNames, FileTransferDirection.Download);

                // When the cluster configuration needs no file transfer, transferResult stays null
                // and only local files are considered below.
                if (ClusterConfiguration.IsFileTransferRequired(JobDefinition.ClusterConfiguration))
                {
                    transferResult = TransferFiles(taggedFilesRemoteSearchPatterns, null, FileTransferDirection.Download, false, true);
                }

                if (transferResult != null)
                {
                    result.Success = transferResult.Success;
                    clusterMessages.AddRange(transferResult.LogMessages);
                    // Files from the transfer are added only if the inquire phase reported none,
                    // so the same files are not listed twice.
                    if (result.FilesTransferred.Count == 0)
                    {
                        result.AddTransferredFiles(transferResult.FilesTransferred);
                    }
                }

                // Downloadable files come from the first source that applies. The transferred
                // files are used if there are any. Otherwise, for an inquire by name, the result
                // lists the names that exist as files under the client directory. Otherwise, for
                // an inquire by tag, it lists the local files that match the tags, provided the
                // client directory exists.
                if (result.FilesTransferred.Count > 0)
                {
                    result.AddDownloadableFiles(result.FilesTransferred);
                }
                else if (_inquireType == InquireType.ByName)
                {
                    var existingFiles = _tagsOrNames.Where(name => File.Exists(Path.Combine(JobDefinition.ClientDirectory, name))).ToList();
                    result.AddDownloadableFiles(existingFiles);
                }
                else
                {
                    var fileHandler = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory, "not used", "not used", 0);
                    if (Directory.Exists(JobDefinition.ClientDirectory))
                    {
                        result.AddDownloadableFiles(fileHandler.GetMatchingLocalFiles(JobDefinition.FileHandlingDefinition, _tagsOrNames));
                    }
                }

                Utilities.Utilities.UpdateJobLog(JobHistory, JobId, clusterMessages);
                // A cancellation during the download phase still returns the files collected so
                // far, but the result is marked as cancelled.
                if (CancellationTokenSource.IsCancellationRequested) { result.Cancelled = true; }
                return result;
            }
            catch (Exception ex)
            {
                throw CreateOperationException(Message.Format("Exception during inquire file download."), result, ex);
            }
            #endregion
        }
    }

    /// <summary>
    /// Marked serializable. Its explicit interface members only pass through to the base class's
    /// file lists and tags or names.
    /// </summary>
    [Serializable]
    internal class InquireResult : OperationResultWithFiles, IInquireResult
    {
        ReadOnlyCollection<string> IOperationResultWithFiles.FilesTransferred
        {
            get
            {
                return base.FilesTransferred;
            }
        }

        ReadOnlyCollection<string> IOperationResultWithFiles.DownloadableFiles
        {
            get
            {
                return base.DownloadableFiles;
            }
        }

        ReadOnlyCollection<string> IOperationResultWithFiles.TagsOrNames
        {
            get
            {
                return base.TagsOrNames;
            }
        }

        /// <summary>
        /// This constructor leaves Success at whatever value the base constructor sets; the other
        /// one sets it explicitly.
        /// </summary>
        internal InquireResult(IEnumerable<string> files, IEnumerable<string> tagOrNames)
          : base(files, tagOrNames)
        {
        }

        internal InquireResult(bool success, IEnumerable<string> files, IEnumerable<string> tagOrNames)
          : base(success, files, tagOrNames)
        {
        }
    }
}
