using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Locale = Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Remoting;

namespace Melmedex.Rsm.StorageManagement.UserProxy
{
    /// <summary>
    /// Provides a centralized service to provide hi-level operations on local or remote files.
    /// </summary>
    internal abstract class UserProxyStorageProvider : AbstractStorageProvider
    {
        #region Constructors
        /// <summary>
        /// Constructor for the AbstractStorageProvider class.
        /// </summary>
        /// <param name="id">Thread identifier.</param>
        /// <param name="package">File package info.</param>
        /// <param name="addMessagesCallback">Callback function to add messages in the main thread.</param>
        /// <param name="threadDoneCallback">Callback function that handles final processing of the file transfer operation.</param>
        protected UserProxyStorageProvider(int id, TransferPackage package, 
            AddMessagesCallback addMessagesCallback, 
            ThreadDoneCallback threadDoneCallback)
            : base(id, package, addMessagesCallback, threadDoneCallback)
        {
            // The server is resolved in the constructor, so a provider never exists without a
            // reachable transfer server.
            this.TransferServer = GetNewTransferServer(_package.Machine, _package.Port);
            if (this.TransferServer == null)
            {
                // The error is recorded before throwing so that the base class state still marks
                // the target as not reached.
                _error = TransferError.NotReached;
                throw new InvalidOperationException(
                    Locale.Message.Format("Failed to get remote TransferServer object at {0}:{1}", 
                                          _package.Machine, _package.Port));
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the transfer server object.
        /// </summary>
        protected ITransferServer TransferServer { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Obtains the remote expanded path.
        /// </summary>
        /// <param name="remotePath">Remote path to expand.</param>
        /// <returns>Expanded remote path.</returns>
        protected override string DoGetRemoteExpandedPath(string remotePath)
        {
            // The path is expanded by the transfer server, so variables resolve on the machine
            // that holds the files.
            return this.TransferServer.GetExpandedPath(remotePath);
        }

        /// <summary>
        /// Transfers files between local storage and remote storage on the OS or the named UserProxy.
        /// </summary>
        /// <returns>The number of files transferred.</returns>
        protected override long DoTransfer()
        {
            return DoProviderTransfer();
        }

        /// <summary>
        /// Performs the class-specific aspects of file tranfer between the UserProxy and the server.
        /// </summary>
        /// <returns>The number of files transferred.</returns>
        protected abstract long DoProviderTransfer();

        /// <summary>
        /// Obtains package size, in number of files and folders, by traversing
        /// all the files registered in package.
        /// </summary>
        /// <param name="package">File transfer package.</param>
        /// <returns>RemotePackageSize object containing the number of files and folders in the package.</returns>
        protected static long GetLocalPackageSize(TransferPackage package)
        {
            // Some files may be directories; if so, we need to get the listing of files from the directory.
            // package.Files.Count may not represent the number of files accurately.

            if (!Directory.Exists(package.RemotePath))
            {
                // The existence check comes first so a missing folder gives a clear exception
                // instead of a failure inside the size count.
                throw new DirectoryNotFoundException(
                    Locale.Message.Format("Directory not found: {0}", package.RemotePath));
            }

            return Utilities.GetPackageSize(package);
        }

        /// <summary>
        /// Obtains the list of files matching the specified file list and location.
        /// </summary>
        /// <param name="server">Transfer server to use to obtain the file list.</param>
        /// <param name="package">Transfer package.</param>
        /// <param name="addMessageCallback">Callback function to add messages back in the main thread.</param>
        /// <returns>List of files matching the specified file list and location.</returns>
        protected static IEnumerable<string> GetListOfFiles(
            ITransferServer server, 
            TransferPackage package, AddMessageCallback addMessageCallback)
        {
            // Without a server only a directory that exists on this machine can be listed, so a
            // missing one is an error.
            if (server == null && !Directory.Exists(package.RemotePath))
            {
                throw new DirectoryNotFoundException(Locale.Message.Format("Directory not found: {0}",
                    package.RemotePath));
            }
            // When the directory exists here it is listed directly even if a server is available,
            // which avoids a remote call.
            ReadOnlyCollection<string> files = Directory.Exists(package.RemotePath) ?
                Utilities.GetLocalMatchingFiles(package, package.RemotePath, true, true) // makeRelative, excludePreviouslyUploadedFiles
                : server.GetMatchingFiles(package);

            // No matches is only a warning, and the empty collection is still returned.
            if (files.Count == 0)
            {
                addMessageCallback(new LogMessage(
                    LogMessageType.Warning,
                    LogMessageSource.UserProxy,
                    0,
                    SystemMessage.Format("No matching files found")));
            }
            else
            {
                // The header names the remote path, then each file follows on its own offset line.
                addMessageCallback(new LogMessage(
                    LogMessageType.Information,
                    LogMessageSource.UserProxy,
                    0,
                    string.Format(CultureInfo.CurrentCulture, "{0}",
                        SystemMessage.Format("Files to be downloaded from {0}:", 
                            package.RemotePath))));

                foreach (string remoteFile in files)
                {
                    addMessageCallback(new LogMessage(
                        LogMessageType.Information,
                        LogMessageSource.UserProxy,
                        0,
                        MsgOffset + remoteFile));
                }
            }
            return files;
        }

        #region Static helper methods

        /// <summary>
        /// Gets a new transfer server object.
        /// </summary>
        /// <param name="machine">Machine name.</param>
        /// <param name="port">Port number.</param>
        /// <returns>Object that implements the ITransferServer interface.</returns>
        static ITransferServer GetNewTransferServer(string machine, int port)
        {
            // A machine name is required even for the local case because it decides between local
            // and remote activation.
            if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentNullException("machine");
            }

            // A remote UserProxy needs an explicit port; port zero is allowed only for the local
            // machine.
            if (!NetworkUtilities.IsLocalMachine(machine))
                if (port == 0)
                {
                    throw new ArgumentOutOfRangeException("port", "port number for remote UserProxy must be greater can zero");
                }

            try
            {
                return GetTransferServerActivated(machine, port);
            }
            catch (Exception exception)
            {
                // The failure is logged and then rethrown unchanged, so callers keep the original
                // exception.
                LogService.Log(LogLevel.Error,
                                    SystemMessage.Format(
                                        "Exception getting TransferServer interface: {0}", exception.Message));
                throw;
            }
        }

        /// <summary>
        /// Gets a new transfer server.
        /// </summary>
        /// <param name="machine">Machine name.</param>
        /// <param name="port">Port number.</param>
        /// <returns>Object that implements the ITransferServer interface.</returns>
        private static ITransferServer GetTransferServerActivated(string machine, int port)
        {
            // The process ids are compared to decide whether the UserProxy runs inside this
            // process.
            int currentProcessId = Process.GetCurrentProcess().Id;
            // A local machine with port zero is treated as this process, and no UserProxy lookup
            // is made.
            int userProxyProcessId =
                NetworkUtilities.IsLocalMachine(machine) && port == 0
                    ? currentProcessId
                    : UserProxyHelper.GetUserProxy(machine, port).ProcessId;
            // In the same process the server is built directly, which avoids remoting to itself.
            if (userProxyProcessId == currentProcessId)
            {
                // UserProxy and StorageProvider are in the same process, always in the Windows case
                return new TransferServer2();
            }
            else
            {
                string trace;
                try
                {
                    // Otherwise the server is activated through .NET Remoting at the given machine
                    // and port under the JobManagementService name.
                    return RemotingUtilities.ActivateRemoteObject<TransferServer2>("JobManagementService", null, machine, port);
                }
                catch (Exception exception)
                {
                    trace = SystemMessage.Format(
                        "Remote Transfer at {0}:{1} not activated: {2}", machine, port, exception.Message);
                    LogService.Log(LogLevel.Error, trace);
                    // Activation errors are wrapped in a RemotingException that carries the
                    // machine, port and the original exception.
                    throw new System.Runtime.Remoting.RemotingException(trace, exception);
                }
            }
        }

        #endregion

        #endregion
    }
}
