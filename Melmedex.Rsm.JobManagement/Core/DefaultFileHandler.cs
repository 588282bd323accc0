using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities;
using System.Threading;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// Interface implementation for client or agent specific file handling.
    /// </summary>
    internal class DefaultFileHandler : IFileHandler
    {
        /// <summary>
		/// Constructor
		/// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destinationPath"></param>
        /// <param name="machine"></param>
        /// <param name="remotePort"></param>
        internal DefaultFileHandler(string sourcePath, string destinationPath, string machine, int remotePort)
            : this(sourcePath, destinationPath, machine, remotePort, null)
        {
        }

	    private readonly MessageCollection _messages = new MessageCollection();
	    private readonly AddMessagesCallback _messagesCallback;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destinationPath"></param>
        /// <param name="machine"></param>
        /// <param name="remotePort"></param>
        /// <param name="messagesCallback"></param>
        internal DefaultFileHandler(string sourcePath, string destinationPath, string machine, int remotePort, AddMessagesCallback messagesCallback)
        {
            // All three values are required at construction, so the null or empty checks in
            // TransferFiles can fail only if a property is changed later.
            if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentNullException("machine");
            }
            if (string.IsNullOrEmpty(sourcePath))
            {
                throw new ArgumentNullException("sourcePath");
            }
            if (string.IsNullOrEmpty(destinationPath))
            {
                throw new ArgumentNullException("destinationPath");
            }
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
            DestinationMachine = machine;
            RemotePort = remotePort;
            _messagesCallback = messagesCallback;
        }


        /// <summary>
        /// Source path, usually local
        /// </summary>
        public string SourcePath { get; private set; }

        /// <summary>
        /// Destination path, usually remote
        /// </summary>
        public string DestinationPath { get; private set; }

        /// <summary>
        /// Destination machine
        /// </summary>
        public string DestinationMachine { get; private set; }

        /// <summary>
        /// Destination remote port for RSM controller
        /// </summary>
        public int RemotePort { get; private set; }

        /// <summary>
        /// Get messages collected during file transfer
        /// </summary>
        public IEnumerable<ILogMessage> LogMessages
        {
            get { return _messages; }
        }

        /// <summary>
        /// Perform file transfers
        /// </summary>
        /// <param name="direction">File transfer direction</param>
        /// <param name="volatileFiles">true if the files need to be uploaded if they already exist on the target</param>
        /// <param name="transferOption"></param>
        /// <param name="fileSearchPatterns">List of files to be transferred. Can contain wildcards</param>
        /// <param name="exclusionPatterns">List of files to be excluded from the transfer. Can contain wildcards</param>
        /// <param name="cancelHandle">WaitHandle signalling cancellation</param>
        /// <returns>List of transferred files</returns>
        public ReadOnlyCollection<string> TransferFiles(FileTransferDirection direction, bool volatileFiles, FileTransferOption transferOption,
            IEnumerable<string> fileSearchPatterns, IEnumerable<string> exclusionPatterns, WaitHandle cancelHandle)
        {

            if (string.IsNullOrEmpty(SourcePath))
            {
                throw new InvalidOperationException(Message.Format("SourcePath not set"));
            }

            if (string.IsNullOrEmpty(DestinationPath))
            {
                throw new InvalidOperationException(Message.Format("DestinationPath not set"));
            }

            if (string.IsNullOrEmpty(DestinationMachine))
            {
                throw new InvalidOperationException(Message.Format("DestinationMachine not set"));
            }

            // A remote machine needs a non-zero controller port. Local transfers may use port
            // zero.
            if (!NetworkUtilities.IsLocalMachine(DestinationMachine) && RemotePort == 0)
            {
                throw new InvalidOperationException(Message.Format("Using remote machine {0} but port is zero.", DestinationMachine));
            }

            // Only the two native options map to a storage architecture in the package below.
            if (transferOption != FileTransferOption.NativeOS && transferOption != FileTransferOption.NativeRsm)
            {
                throw new ArgumentException("transferOption can only be NativeRsm or NativeOS");
            }

            var package = new TransferPackage(direction == FileTransferDirection.Upload ? TransferDirection.Upload : TransferDirection.Download,
                transferOption == FileTransferOption.NativeRsm ? StorageArchitecture.RsmSocket : StorageArchitecture.LocalOS)
            {
                LocalPath = SourcePath,
                RemotePath = DestinationPath,
                Machine = DestinationMachine,
                Port = RemotePort,
                Files = fileSearchPatterns,
                Exclusions = exclusionPatterns,
                CompressionThreshold = GlobalProperties.CompressionThreshold,
                Volatile = volatileFiles
            };

            ITransferManager transferManager = TransferManager.TransferManagerInstance;

            // We call GetMatchingFiles before we do the transfer as the destination may get deleted after the files are transferred
            var matchingFiles = GetMatchingFiles(direction, package, DestinationMachine, RemotePort);

            // Transfer messages go to AddLogMessages, which adds them to this handler's own
            // message list and forwards them to the optional callback.
            var result = StorageManagement.Utilities.TransferFiles(transferManager, package, 1000, AddLogMessages, cancelHandle);
            if (result.Item1 != TransferError.NoError)
            {
                // Any transfer error yields null rather than a list of files, so callers must
                // check for null.
                return null;
            }

            return matchingFiles;
        }

        /// <summary>
        /// Gets the local files
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="tags"></param>
        /// <returns></returns>
        public ReadOnlyCollection<string> GetMatchingLocalFiles(FileHandlingDefinition definition, IEnumerable<string> tags)
        {
            // Both the included files and the "exclude" patterns use the Download direction's
            // search patterns.
            return TransferManager.LocalStorageInstance.FindMatchingFiles(SourcePath, definition.GetSearchPatterns(tags, FileTransferDirection.Download), definition.GetSearchPatterns("exclude", FileTransferDirection.Download));
        }

        /// <summary>
        /// Gets the matching files
        /// </summary>
        /// <param name="direction"></param>
        /// <param name="package"></param>
        /// <param name="machine"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        static ReadOnlyCollection<string> GetMatchingFiles(FileTransferDirection direction, TransferPackage package, string machine, int port)
        {
            // If the remote path exists as a directory from this machine, it is searched directly
            // with local storage even when the machine name differs.
            if (NetworkUtilities.IsLocalMachine(machine) || Directory.Exists(package.RemotePath))
            {
                // If the destination is the local machine we can use the local storage manager even if the architecture is native RSM.
                // This works also if the destination is the local machine with a different name.
                // Also, if the destination does not exist yet locally, it has not been uploaded to the 
                // destination machine yet because we re-check whether the destination exists before 
                // uploading/downloading.
                return TransferManager.LocalStorageInstance.FindMatchingFiles(direction == FileTransferDirection.Upload ? package.LocalPath : package.RemotePath, package.Files, package.Exclusions);
            }

            if (port == 0)
            {
                throw new InvalidOperationException(Message.Format("Using remote machine {0} but port is zero.", machine));
            }
            IRemoteStorageManager remoteStorageManager = TransferManager.RemoteStorageInstance;
            return remoteStorageManager.FindMatchingFiles(package);
        }

        /// <summary>
        /// Gets the remote directory
        /// </summary>
        /// <param name="networkPaths"></param>
        /// <param name="markerName"></param>
        /// <param name="mappingsList"></param>
        /// <returns></returns>
        public string FindRemoteDirectory(List<string> networkPaths, string markerName, IEnumerable<string> mappingsList)
        {
            if (string.IsNullOrEmpty(markerName))
            {
                throw new ArgumentNullException("markerName");
            }
            if (networkPaths == null)
            {
                throw new ArgumentNullException("networkPaths");
            }
            if (mappingsList == null)
            {
                throw new ArgumentNullException("mappingsList");
            }
            // This lookup is only for remote machines and always uses the native storage
            // architecture.
            if (NetworkUtilities.IsLocalMachine(DestinationMachine))
            {
                throw new NotSupportedException("FindWorkingDirectory meant for remote machine query");
            }
            if (RemotePort == 0)
            {
                throw new InvalidOperationException(Message.Format("Using remote machine {0} but port is zero.", DestinationMachine));
            }

            var target = new TransferTarget(StorageArchitecture.RsmSocket, DestinationMachine, RemotePort);

            var remoteStorageManager = TransferManager.RemoteStorageInstance;
            return remoteStorageManager.FindLocation(target, networkPaths, mappingsList, markerName);
        }


        /// <summary>
        /// Get a directory that does not exist on the client or remote machine
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public string CreateUniqueDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }
            if (string.IsNullOrEmpty(DestinationMachine))
            {
                throw new ArgumentException("DestinationMachine is not set");
            }

            // DestinationPath is overwritten even if creation then fails, so a failed call leaves
            // the requested path in place of the previous one.
            DestinationPath = directory;
            if (NetworkUtilities.IsLocalMachine(DestinationMachine))
            {
                // The storage manager returns the path it actually created, which may differ from
                // the requested base path. That returned value becomes the destination.
                DestinationPath = SetLocalDestinationPath(DestinationPath);
            }
            else
            {
                if (RemotePort == 0)
                {
                    throw new InvalidOperationException(Message.Format("Using remote machine {0} but port is zero.", DestinationMachine));
                }
                DestinationPath = SetRemoteDestinationPath(DestinationMachine, RemotePort, DestinationPath);
            }


            string message = Message.Format("Created working directory {0} on {1}", DestinationPath, DestinationMachine);
            // The message is recorded both in this handler's messages and in the service log.
            AddLogMessage(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0, message));
            LogService.Log(LogLevel.Info, message);
            return DestinationPath;
        }

        /// <summary>
        /// Log an error in case cleanup fails, but do not throw exception
        /// </summary>
        private static bool TryDeleteDirectory(string machine, int remotePort, string directory,
            Action<LogMessage> addMessageCallback)
        {
            // All errors, including a zero remote port, are logged and turned into a false return
            // value, so cleanup never throws.
            try
            {
                bool result;
                if (NetworkUtilities.IsLocalMachine(machine))
                {
                    result = DeleteLocalDirectory(directory);
                }
                else
                {
                    if (remotePort == 0)
                    {
                        throw new InvalidOperationException(Message.Format("Using remote machine {0} but port is zero.", machine));
                    }
                    result = DeleteRemoteDirectory(machine, remotePort, directory);
                }

                // The success message is logged only when no exception occurred during deletion.
                string message = Message.Format("Deleted working directory {0} on {1}", directory, machine);
                addMessageCallback(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0, message));
                LogService.Log(LogLevel.Info, message);

                return result;

            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format("{0} deleting working directory {1} on {2}", ex.GetType(), directory, machine));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
            }
            return false;
        }

        /// <summary>
        /// Delete the directory
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public bool DeleteDirectory(string directory)
        {
            if (string.IsNullOrEmpty(DestinationMachine))
            {
                throw new ArgumentException("DestinationMachine is not set");
            }
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }
            // Messages from deleting a directory are added only to this handler's own collection,
            // not passed to the transfer callback.
            return TryDeleteDirectory(DestinationMachine, RemotePort, directory, AddLogMessage);
        }

        private static bool DeleteRemoteDirectory(string machine, int port, string directory)
        {
            if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentException("machine is null or empty");
            }
            if (port == 0)
            {
                throw new ArgumentException("remote port is zero");
            }
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("directory is not valid");
            }
            var target = new TransferTarget(StorageArchitecture.RsmSocket, machine, port);

            IRemoteStorageManager remoteStorageManager = TransferManager.RemoteStorageInstance;

            // Failures are reported only by throwing. Reaching the return always means success.
            remoteStorageManager.Delete(target, directory);

            return true;
        }

        private static bool DeleteLocalDirectory(string directory)
        {
            ILocalStorageManager localStorageManager = TransferManager.LocalStorageInstance;

            // Deletes recursively, including all contents.
            localStorageManager.DeleteDirectory(directory, true);
            return true;
        }

        private static string SetRemoteDestinationPath(string machine, int port, string basePath)
        {
            if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentException("machine is null or empty");
            }
            if (port == 0)
            {
                throw new ArgumentException("remote port is zero");
            }
            if (string.IsNullOrEmpty(basePath))
            {
                throw new ArgumentException("basePath is not valid");
            }
            // The machine and port are set through properties here, whereas other targets pass
            // them to the constructor. Both describe the same native target.
            var target = new TransferTarget(StorageArchitecture.RsmSocket) { Machine = machine, Port = port };

            IRemoteStorageManager remoteStorageManager = TransferManager.RemoteStorageInstance;
            return remoteStorageManager.Create(target, basePath);
        }

        private static string SetLocalDestinationPath(string basePath)
        {
            if (string.IsNullOrEmpty(basePath))
            {
                throw new ArgumentException("basePath is not valid");
            }

            ILocalStorageManager localStorageManager = TransferManager.LocalStorageInstance;
            return localStorageManager.CreateDirectory(basePath);
        }

        private void AddLogMessage(ILogMessage logMessage)
        {
            _messages.Add(logMessage);
        }

        private void AddLogMessages(IEnumerable<ILogMessage> messages)
        {
            if (messages == null)
            {
                throw new ArgumentNullException("messages");
            }
            // Transfer messages are stored here and also forwarded to the optional callback.
            foreach (var message in messages)
            {
                AddLogMessage(message);
            }
            if (_messagesCallback != null)
            {
                _messagesCallback(messages);
            }
        }
    }
}
