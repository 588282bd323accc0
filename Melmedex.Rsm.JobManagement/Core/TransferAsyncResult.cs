/*
 * Runs one file copy for a job between its client directory and a path on a destination machine,
 * as an async operation. The constructor checks and stores the destination, direction, options and
 * patterns. IsOperationRequired stops early on cancellation. Otherwise DoTaskOperation finds the
 * user proxy port on the destination machine, creates a file handler for the two directories and
 * runs the transfer with the cancellation token's wait handle. The handler reports its log
 * messages through AddLogMessages into job history, and any exception is wrapped in a
 * ClusterInteractionException.
 */
namespace Melmedex.Rsm.JobManagement.Core
{
    using Factories;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Remoting;
    using ManagementUtilities;
    using ManagementUtilities.History;
    using ManagementUtilities.Jobs;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Logging;
    using Melmedex.Rsm.StorageManagement;

    /// <summary>
    /// Copies job files between the client directory and a destination machine without taking part
    /// in operation locking.
    /// </summary>
    internal class TransferAsyncResult : AbstractJobBasedAsyncResult<ITransferResult>, ITransferAsyncResult
    {
        #region Private Initialized State

        /// <summary>
        /// Serves both as the host whose user proxy port is looked up and as the target machine
        /// given to the file handler.
        /// </summary>
        private readonly string _destinationMachine;
        private readonly FileTransferDirection _direction;
        private readonly FileTransferOption _transferOption;
        /// <summary>
        /// Both pattern lists are copied with ToList at construction, so later changes to the
        /// caller's sequences do not alter what this transfer matches.
        /// </summary>
        private readonly List<string> _fileSearchPatterns;
        private readonly List<string> _exclusionPatterns;
        private readonly bool _volatileFiles;

        #endregion

        #region Public Constructor

        internal TransferAsyncResult(Id jobId,
                                     FileTransferDirection direction,
                                     bool volatileFiles,
                                     FileTransferOption transferOption,
                                     string destinationMachine,
                                     string destinationPath,
                                     IEnumerable<string> fileSearchPatterns,
                                     IEnumerable<string> exclusionPatterns,
                                     IJobHistoryManager jobHistoryManager,
                                     IFileHandlerFactory fileHandlerFactory
        ) :
            base(jobId, jobHistoryManager, fileHandlerFactory)
        {
            // A null or empty machine or path raises ArgumentNullException even when it is only
            // empty.
            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }

            if (String.IsNullOrEmpty(destinationMachine))
            {
                throw new ArgumentNullException("destinationMachine");
            }

            if (String.IsNullOrEmpty(destinationPath))
            {
                throw new ArgumentNullException("destinationPath");
            }

            _direction = direction;
            _volatileFiles = volatileFiles;
            _transferOption = transferOption;
            _destinationMachine = destinationMachine;
            // The only assignment of DestinationPath, since its setter is private, so the value
            // checked here is the one DoTaskOperation uses.
            DestinationPath = destinationPath;
            // fileSearchPatterns must not be null; exclusions default to an empty list.
            _fileSearchPatterns = fileSearchPatterns.ToList();
            _exclusionPatterns = exclusionPatterns != null ? exclusionPatterns.ToList() : new List<string>();
        }

        #endregion

        #region Internal Properties

        internal string DestinationPath { get; private set; }

        #endregion
        
        #region Overrides of OperationAsyncResultBase<TransferResult,JobOperation>

        /// <summary>
        /// A new Transfer-typed JobOperation is built on each read, with this instance as its
        /// owner.
        /// </summary>
        protected override JobOperation Operation => new JobOperation(OperationType.Transfer, null, this);

        /// <summary>
        /// Returning false here and in ShouldLockOutOtherOperations opts the transfer out of both
        /// waiting on and blocking other job operations.
        /// </summary>
        protected override bool ShouldWaitForOtherOperations => false;

        protected override bool ShouldLockOutOtherOperations => false;

        /// <summary>
        /// Transfers are not tracked, so they neither block nor get cancelled by other operations.
        /// </summary>
        protected override void AddOperation()
        {
            //For Transfer, we do not add or remove the operation
        }

        protected override void RemoveOperation()
        {
            //For Transfer, we do not add or remove the operation
        }

        /// <summary>
        /// A cancellation already requested yields a finished result with Success and Cancelled
        /// both true, wrapping a null transfer result. Otherwise result stays null and true tells
        /// the caller the transfer must still run.
        /// </summary>
        protected override bool IsOperationRequired(out ITransferResult result)
        {
            if (CancellationTokenSource.IsCancellationRequested)
            {
                var transferResult = new TransferResult(null) {Success = true};
                transferResult.Cancelled = true;
                result = transferResult;
                return false;
            }
            else
            {
                result = null;
                return true;
            }
        }

        protected override ITransferResult DoTaskOperation()
        {
            if (String.IsNullOrEmpty(DestinationPath))
            {
                throw new System.InvalidOperationException("DestinationPath is empty");
            }

            // Copying a directory onto itself is refused.
            if (JobDefinition.ClientDirectory == DestinationPath)
            {
                throw new InvalidOperationException("ClientDirectory equals DestinationPath.");
            }

            IFileHandler fileTransferer = null;
            try
            {
                // The port belongs to the proxy on the destination machine, unlike
                // TerminateAsyncResult, which asks for the cluster's submit host.
                var port = GetUserProxyPort(_destinationMachine);

                fileTransferer = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory, DestinationPath,
                                                                      _destinationMachine, port, AddLogMessages);
                // The token's wait handle lets the handler stop mid-transfer on cancellation.
                var result =
                    fileTransferer.TransferFiles(_direction, _volatileFiles, _transferOption,
                                                 _fileSearchPatterns,
                                                 _exclusionPatterns, CancellationTokenSource.Token.WaitHandle);

                // Success depends only on whether the handler returned a result. Cancellation is
                // checked afterwards and adds Cancelled without clearing Success, so a transfer
                // cancelled partway that still returned a result reports both as true.
                var transferResult = new TransferResult(result) {Success = result != null};// null means failure

                if (CancellationTokenSource.IsCancellationRequested)
                {
                    transferResult.Cancelled = true;
                }

                return transferResult;
            }
            catch (Exception ex)
            {
                // Log messages gathered so far are carried in the exception when the handler was
                // created.
                throw new ClusterInteractionException("File transfer failed.", ex,
                                                      fileTransferer != null ? fileTransferer.LogMessages : null);
            }
        }

        /// <summary>
        /// Passed to the handler as its logging callback, so each batch of messages it reports is
        /// appended to this job's log in history.
        /// </summary>
        private void AddLogMessages(IEnumerable<ILogMessage> messages)
        {
            JobManagement.Utilities.Utilities.UpdateJobLog(JobHistory, JobId, messages);
        }

        #endregion
    }
}
