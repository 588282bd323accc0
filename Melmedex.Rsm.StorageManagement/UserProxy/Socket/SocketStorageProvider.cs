/*
 * Moves a transfer package's files between a local directory and a remote transfer server over
 * sockets, and makes remoting calls that create, delete and look up directories on the server.
 * Each direction runs two passes: files that get compressed in the first pass are queued under a
 * compressed name and sent in the second pass. For each file, a retry loop calls a socket method
 * that asks the server to open a port, streams the file through a SocketTransferer connected to
 * that port, and closes the port in a finally block whenever one was assigned. The results -1
 * (skipped or missing) and -2 (compressed) travel from the socket methods up to the list loops,
 * which add only real byte counts to the total and hold Progress below 100. A failure on one file
 * is logged and the list loop moves on to the next file; the first error code set in _error is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Compression;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Remoting;
using Melmedex.Rsm.Utilities.Unix;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    /// <summary>
    /// All remote work goes through the inherited TransferServer proxy or a TransferServer2 object
    /// activated through remoting. Results reach the caller through AddMessage, Progress,
    /// PackageSize and _error.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
    internal class SocketStorageProvider : UserProxyStorageProvider
    {
        /// <summary>
        /// Buffer size in bytes, passed to the server when a socket is opened and to each
        /// SocketTransferer. It is read from the UserProxy settings once, when the type
        /// initializes, and defaults to 100*1000 = 100000 bytes.
        /// </summary>
        private static readonly int _bufferSize =
            Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet<int>(
                "FileTransferBufferSize", 100*1000);

        /// <summary>
        /// When true, a FileNotFoundException during the download pre-check sets _error to
        /// FileNotFound and logs a warning. By default the missing file is only skipped with -1.
        /// </summary>
        private static readonly bool _reportFileNotFoundAsError =
            Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet<bool>(
                "ReportFileNotFoundAsError", false);

        public SocketStorageProvider(int id, TransferPackage package, AddMessagesCallback addMessagesCallback,
            ThreadDoneCallback threadDoneCallback)
            : base(id, package, addMessagesCallback, threadDoneCallback)
        {
        }

        /// <summary>
        /// Returns the total bytes moved in the package's direction. Any direction other than
        /// Upload or Download records InvalidOperation in _error before throwing, so the error code
        /// stays set even if a caller catches the exception.
        /// </summary>
        protected override Int64 DoProviderTransfer()
        {
            //Upload package files
            if (_package.Direction == TransferDirection.Upload)
            {
                return UploadFiles();
            }
            
            //Download package files
            if (_package.Direction == TransferDirection.Download)
            {
                return DownloadFiles();
            }

            //nothing valid specified if got to here
            _error = TransferError.InvalidOperation;
            throw new InvalidOperationException("Unknown Direction Not allowed");
        }

        /// <summary>
        /// Asks the target server to create a uniquely named directory under location and returns
        /// that name. The remoting object lives only for this call and is disposed after the log
        /// message is queued.
        /// </summary>
        public override string CreateStorage(string location)
        {
            string uniqueDir;
            using (
                TransferServer2 transferServer = RemotingUtilities.ActivateRemoteObject<TransferServer2>(
                    "JobManagementService",
                    null,
                    _package.Target.Machine, _package.Target.Port))
            {
                uniqueDir = transferServer.CreateUniqueDirectory(location);
                AddMessage(
                    new LogMessage(
                        LogMessageType.FileHandling,
                        Message.Format("Created storage directory {0} on {1}:{2}",
                            uniqueDir, _package.Target.Machine, _package.Target.Port)));
            }

            return uniqueDir;
        }

        /// <summary>
        /// The log entry is written only after the remote delete returns, so a delete that throws
        /// leaves no log entry here.
        /// </summary>
        public override void DeleteStorage(string location)
        {
            using (
                TransferServer2 transferServer = RemotingUtilities.ActivateRemoteObject<TransferServer2>(
                    "JobManagementService",
                    null,
                    _package.Target.Machine, _package.Target.Port))
            {
                transferServer.DeleteDirectory(location, true);
                AddMessage(new LogMessage(LogMessageType.FileHandling,
                    Message.Format("Deleted storage directory {0} on {1}:{2}",
                        location, _package.Target.Machine, _package.Target.Port)));
            }
        }

        /// <summary>
        /// Unlike the other remoting calls in this class, this one connects to the machine and port
        /// of packageToMatch rather than the current package's target.
        /// </summary>
        public override ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch)
        {
            using (
                TransferServer2 transferServer = RemotingUtilities.ActivateRemoteObject<TransferServer2>(
                    "JobManagementService",
                    null,
                    packageToMatch.Machine, packageToMatch.Port))
            {
                return transferServer.GetMatchingFiles(packageToMatch);
            }
        }

        /// <summary>
        /// Passes the paths, mappings and marker name to the target server and returns the
        /// directory the server reports; nothing is checked locally.
        /// </summary>
        public override string FindLocation(IEnumerable<string> networkPaths, IEnumerable<string> mappings,
            string markerName)
        {
            using (
                TransferServer2 transferServer = RemotingUtilities.ActivateRemoteObject<TransferServer2>(
                    "JobManagementService",
                    null,
                    _package.Target.Machine, _package.Target.Port))
            {
                return transferServer.FindWorkingDirectory(networkPaths, mappings, markerName);
            }
        }

        #region Upload

        /// <summary>
        ///     Upload Files from Package
        /// </summary>
        /// <returns>Return Files transferred in number of bytes</returns>
        private long UploadFiles()
        {
            string localDir = _package.LocalPath; //client dir

            // PackageSize is computed from the local file list before anything is sent, so the
            // percentages in UploadFileList share a fixed denominator.
            ReadOnlyCollection<string> localfiles = Utilities.GetLocalMatchingFiles(_package, localDir, false, false);
            PackageSize = GetLocalPackageSize(localfiles);

            // The first pass fills this list with the compressed copies of files that UploadFile
            // compressed instead of sending. The second pass gets null, so no file is queued
            // twice.
            var compressedFiles = new List<string>();
            long numberOfBytesTransferred = UploadFileList(localfiles, compressedFiles);

            // On cancel the second pass is skipped: the compressed copies queued above are not
            // uploaded, and the partial byte count is returned.
            if (IsCancelled)
            {
                AddMessage(new LogMessage(LogMessageType.Info, LogMessageSource.UserProxy,
                    SystemMessage.Format("Transfer cancelled")));
                return numberOfBytesTransferred;
            }

            numberOfBytesTransferred += UploadFileList(compressedFiles, null);
            return numberOfBytesTransferred;
        }

        /// <summary>
        /// Sizes of 0 or more are added to the total. A -2 result queues the file name plus the
        /// compressed input extension when a list is given, while -1 (already on the server) is
        /// neither counted nor queued.
        /// </summary>
        private long UploadFileList(IEnumerable<string> files, List<string> compressedFiles)
        {
            long numberOfBytesTransferred = 0;

            foreach (string file in files)
            {
                try
                {
                    long size = UploadFile(file);

                    if (size == -2 && compressedFiles != null)
                        compressedFiles.Add(file + Melmedex.Rsm.Utilities.Compression.Utilities.CompressedInputFileExtension);
                    else if (size >= 0)
                    {
                        numberOfBytesTransferred += size;
                        // A percentage of 100 or more is stored as 99, so Progress stays below 100
                        // while this loop runs.
                        int pct = PercentTransferred(numberOfBytesTransferred, PackageSize);
                        Progress = pct >= 100 ? 99 : pct;
                    }
                }
                catch (ThreadAbortException)
                {
                    //either cancelled by sender (stop transfer) or original thread cancelled (stop transfer)
                }
                catch (Exception ex) // catch exceptions and try to continue transfer
                {
                    // Only the first error code is kept. ConnectionLost or NotReached set deeper
                    // in the call stays in place, and Exception is recorded only when nothing was
                    // set yet.
                    if (_error == TransferError.NoError)
                        _error = TransferError.Exception;
                    AddMessage(new LogMessage(LogMessageType.Exception, LogMessageSource.UserProxy,
                        Message.Format("Exception uploading file: {0}", ex.Message)));
                    AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                        ex.StackTrace));
                }

                // Cancellation is checked after every file, including one that threw, so at most
                // the current file finishes before the loop stops.
                if (IsCancelled)
                    break;
            }
            return numberOfBytesTransferred;
        }

        /// <summary>
        ///     Uploads a file to the users home directory.
        /// </summary>
        /// <param name="localFilePath">Path of file on client</param>
        /// <returns>The number of bytes transferred. -2 if the file was compressed.</returns>
        private long UploadFile(string localFilePath)
        {
            // A file above the package's compression threshold is compressed to the same path plus
            // the compressed input extension. On success the original is not sent, and -2 tells
            // the caller to queue the compressed copy.
            CompressionResult result = Utilities.CompressFile(localFilePath,
                Melmedex.Rsm.Utilities.Compression.Utilities.CompressedInputFileExtension, _package.CompressionThreshold, false, AddMessage);

            if (result == CompressionResult.Success)
                return -2;

            long numberOfBytesTransferred = 0;
            int retry = 0;

            // Convert relative to full path
            localFilePath = Path.GetFullPath(localFilePath);

            // Each pass makes one attempt. With _maxRetries at 3, attempts run with retry 0, 1 and
            // 2, and a failure on retry 2 throws. With _maxRetries at 0 or below nothing is tried
            // and 0 is returned.
            while (retry < _maxRetries)
            {
                if (IsCancelled)
                    break;

                bool retryUpload = false;

                try
                {
                    if (retry == 0)
                        AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                            Message.Format("Uploading file: {0}", localFilePath)));

                    long remoteFileSize;
                    // A result of -1 means the server reported that the file already exists and
                    // overwrite is off. That counts as finished and is not retried.
                    numberOfBytesTransferred = DoUploadFile(localFilePath, out remoteFileSize);

                    //for testing only
                    if (_artificialTransferDelayMs > 0)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(_artificialTransferDelayMs));
                    }

                    // The local length is read after the transfer. A cancelled transfer returns 0,
                    // and the IsCancelled test below keeps that from triggering a retry.
                    long localFileSize = new FileInfo(localFilePath).Length;

                    // remoteFileSize is always 0 from DoUploadFile, so this message reports a
                    // remote size of 0.
                    if (numberOfBytesTransferred == -1)
                    {
                        AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                            SystemMessage.Format(
                                "        File already exists. Local size: {0} bytes. Remote size {1}.",
                                localFileSize, remoteFileSize)));
                    }
                    else
                    {
                        // A short count, for example 4096 of 10000 bytes, leads to another attempt
                        // rather than an error.
                        AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                            SystemMessage.Format("        File size: {0} bytes,  transferred: {1} bytes.",
                                localFileSize, numberOfBytesTransferred)));

                        //Verify file sizes after transfer but only if operation was not cancelled
                        if (localFileSize != numberOfBytesTransferred && !IsCancelled)
                            retryUpload = true;
                    }
                }
                catch (ThreadAbortException)
                {
                    //either cancelled by sender (stop transfer) or original thread cancelled (stop transfer)
                }
                catch (Exception ex) // catch exceptions and try to retry transfer
                {
                    // Any other failure, including an unreachable server, is retried until the
                    // attempt limit is reached.
                    retryUpload = true;
                    AddMessage(new LogMessage(LogMessageType.Exception, LogMessageSource.UserProxy,
                        Message.Format("Exception uploading file: {0}", ex.Message)));
                    AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                        Diagnostics.FullExceptionTrace(ex)));
                }
                finally
                {
                    // Cleanup runs only on the final pass for this file, whether it succeeded or
                    // was the last failed attempt. A compressed copy therefore stays on disk
                    // between retries and is deleted afterward; files without the compressed input
                    // extension are left in place.
                    if (!retryUpload || retry + 1 >= _maxRetries) // last iteration
                    {
                        string ext = Path.GetExtension(localFilePath);
                        if (!String.IsNullOrEmpty(ext) && ext.Equals(Melmedex.Rsm.Utilities.Compression.Utilities.CompressedInputFileExtension))
                            File.Delete(localFilePath);
                    }
                }

                if (!retryUpload)
                    break;

                // At the limit, ConnectionLost is recorded and the exception goes to
                // UploadFileList. That loop logs it and keeps this code, because _error is no
                // longer NoError.
                if (retry + 1 >= _maxRetries)
                {
                    _error = TransferError.ConnectionLost;
                    throw new InvalidOperationException(
                        Message.Format(
                            "Failed transfer of {0} after trying {1} times", localFilePath,
                            _maxRetries));
                }

                // The log shows the number of the attempt about to run, so the second attempt
                // prints 2.
                retry++;
                AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                    SystemMessage.Format("        Retrying upload of {0}, {1} times", localFilePath, retry + 1)));
            }
            return numberOfBytesTransferred;
        }

        /// <summary>
        ///     Upload a file to the user proxy.
        /// </summary>
        /// <param name="localFilePath">Local (client-side) file to upload</param>
        /// <param name="remoteFileSize">
        ///     Receives the size of the remote (user proxy side) file; always set to 0
        /// </param>
        /// <remarks>
        /// This method will block until the transfer is complete.
        /// </remarks>
        private long DoUploadFile(string localFilePath, out long remoteFileSize)
        {
            // Nothing here asks the server for its size, so remoteFileSize stays 0. The relative
            // path is taken against _package.LocalPath, and the server receives it together with
            // the package's RemotePath.
            remoteFileSize = 0;
            string remoteRelativePath = PathHelper.StripOffBaseDirectory(_package.LocalPath, localFilePath);

            return UploadFileSocketMethod(remoteRelativePath, _bufferSize);
        }

        /// <summary>
        /// Returns the bytes sent, -1 when the server refuses to overwrite an existing file, or 0
        /// after a thread abort. Other exceptions go up to UploadFile's retry loop.
        /// </summary>
        private long UploadFileSocketMethod(string relativeFilename, int bufferSize)
        {
            ITransferServer server = null;
            bool abortConnection = false;

            // The default value has Port 0, which finally treats as no socket to close. A failure
            // before OpenUploadSocket returns therefore skips CloseSocket.
            var status = new SocketOpenResult();

            try
            {
                server = TransferServer;

                if (server == null)
                {
                    _error = TransferError.NotReached;
                    throw new InvalidOperationException(
                        Message.Format("Failed to reach remote TransferServer at {0}:{1}",
                            _package.Machine, _package.Port));
                }

                string fullRemotePath = UnixPath.Combine(_package.RemotePath, relativeFilename);

                // The bufferSize argument goes to the server and the _bufferSize field goes to the
                // transferer. DoUploadFile passes the field, so both sides use the same size.
                status = server.OpenUploadSocket(_package.RemotePath, relativeFilename, bufferSize,
                    _package.Overwrite);
                //Log error, if file is not allow to be overwritten ...
                if (status.Status == FileOpenStatus.FileAlreadyExists)
                {
                    // Returning here still runs finally, which closes the port if the server
                    // assigned one.
                    AddMessage(new LogMessage(LogMessageType.Warning, LogMessageSource.UserProxy,
                        Message.Format("File already exists: {0}", fullRemotePath)));
                    return -1;
                }

                SocketMessageUtilities.LogSocketMessage(LogLevel.Trace, "Uploading {0}...",
                    Path.Combine(_package.LocalPath, relativeFilename));
                //start upload
                using (
                    var transferer = new SocketTransferer(SocketTransferMode.Send, _package.LocalPath, relativeFilename,
                        _package.Machine, status.Port,
                        _bufferSize))
                {
                    // The transferer connects to _package.Machine on the port the server opened.
                    // It is disposed when TransferFileOverSocket returns or throws.
                    return TransferFileOverSocket(server, transferer,
                        SocketTransferMode.Send,
                        _cancelEvent);
                }
            }
            catch (ThreadAbortException)
            {
                //either cancelled by sender (stop transfer) or original thread cancelled (stop transfer)
            }
            catch (Exception ex)
            {
                AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.UserProxy,
                    Message.Format("Exception uploading file: {0}", ex.Message)));
                SocketMessageUtilities.LogSocketException("Exception uploading file", ex);
                // Passes abort=true to CloseSocket and tells finally not to let a close error hide
                // this exception.
                abortConnection = true;
                throw;
            }
            finally
            {
                try
                {
                    // A close error is rethrown only when no upload exception is already in
                    // flight; otherwise the original exception wins. _package.TrackUploadFiles is
                    // passed on every close.
                    if (server != null && status.Port != 0)
                        server.CloseSocket(status.Port, abortConnection, _package.TrackUploadFiles);
                }
                catch (Exception ex)
                {
                    AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.UserProxy,
                        SystemMessage.Format("Exception closing socket: {0}", ex.Message)));
                    SocketMessageUtilities.LogSocketException("Exception closing socket", ex);
                    if (!abortConnection) //don't suppress the original exception, if there is one
                        throw;
                }
            }
            // Reached only after a thread abort is caught above.
            return 0;
        }

        /// <summary>
        /// Drives one socket transfer to its end. It connects, starts sending in Send mode, then
        /// waits in slices of the keep-alive interval until the transferer reports closed or
        /// cancelled. It returns FileSizeTransferred on completion, or 0 if the cancel handle is
        /// found set after a wait that returned false.
        /// </summary>
        internal static long TransferFileOverSocket(ITransferServer server, SocketTransferer transferer,
            SocketTransferMode mode, WaitHandle cancelHandle)
        {
            // Read from the settings on every call, defaulting to 10000 ms. With the default, a
            // transfer that closes after 35 seconds runs the loop body three times.
            int keepAliveInterval =
                Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet<int>(
                    "SocketTransferServerKeepAliveMilliseconds", 10000);

            transferer.Connect();
            if (mode == SocketTransferMode.Send) // server doesn't know size unless it's sending
                transferer.StartSending();

            while (!transferer.WaitUntilClosedOrCancelled(cancelHandle, keepAliveInterval))
            {
                // An inactive server only produces a warning; the transfer keeps waiting.
                if (!server.IsActive)
                {
                    LogService.Log(LogLevel.Warning,
                        "TransferServer doesn't think it is active during Socket transfer");
                }
                // WaitOne(0) polls without blocking. The 0 returned after a cancel adds nothing in
                // either list loop and skips the size checks in the callers.
                if (cancelHandle.WaitOne(0))
                {
                    transferer.Cancel();
                    return 0;
                }
            }

            SocketMessageUtilities.LogSocketMessage(LogLevel.Trace, "Transfer completed");
            return transferer.FileSizeTransferred;
        }

        #endregion

        #region Download

        /// <summary>
        ///     Downloads the files associated with the package.
        /// </summary>
        /// <returns>Number of bytes transferred.</returns>
        private long DownloadFiles()
        {
            string localDir = _package.LocalPath;

            // Create server proxy object
            ITransferServer transferServer = TransferServer;
            // Fails fast with NotReached when no server proxy is available, before any size or
            // list query is made.
            if (transferServer == null)
            {
                _error = TransferError.NotReached;
                throw new InvalidOperationException(
                    Message.Format("Could not reach UserProxy at {0}:{1}", _package.Machine,
                        _package.Port));
            }

            // PackageSize comes from the server's view of the package and is the denominator for
            // Progress in DownloadFileList.
            PackageSize = transferServer.GetPackageSize(_package);
            IEnumerable<string> relativeFilePaths = GetListOfFiles(transferServer, _package, AddMessage);

            // The first pass queues names with the compressed output extension for files the
            // server compressed. The second pass downloads them and gets null, so nothing is
            // queued again.
            var compressedFiles = new List<string>();
            long numberOfBytesTransferred = DownloadFileList(localDir, relativeFilePaths, compressedFiles);

            if (IsCancelled)
            {
                AddMessage(new LogMessage(LogMessageType.Info, LogMessageSource.UserProxy,
                    SystemMessage.Format("Transfer cancelled")));
                return numberOfBytesTransferred;
            }

            numberOfBytesTransferred += DownloadFileList(localDir, compressedFiles, null);
            return numberOfBytesTransferred;
        }

        /// <summary>
        /// Unlike the upload loop, only positive sizes are counted here. A zero-length file or a
        /// missing one (-1) adds nothing and leaves Progress unchanged.
        /// </summary>
        private long DownloadFileList(string clientDir, IEnumerable<string> relativeFiles, List<string> compressedFiles)
        {
            long numberOfBytesTransferred = 0;

            foreach (string relativeFileName in relativeFiles)
            {
                try
                {
                    long size = DownloadFile(clientDir, relativeFileName);
                    if (size > 0)
                    {
                        numberOfBytesTransferred += size;
                        int pct = PercentTransferred(numberOfBytesTransferred, PackageSize);
                        Progress = pct >= 100 ? 99 : pct;
                    }
                    else if (size == -2 && compressedFiles != null)
                        compressedFiles.Add(relativeFileName + Melmedex.Rsm.Utilities.Compression.Utilities.CompressedOutputFileExtension);
                }
                catch (ThreadAbortException)
                {
                    //either cancelled by sender (stop transfer) or original thread cancelled (stop transfer)
                }
                catch (Exception ex) // catch exceptions and try to continue transfer
                {
                    // Keeps an earlier code, such as ConnectionLost from DownloadFile's retry
                    // limit.
                    if (_error == TransferError.NoError)
                        _error = TransferError.Exception;
                    AddMessage(new LogMessage(LogMessageType.Exception, LogMessageSource.UserProxy,
                        Message.Format("Exception downloading file: {0}", ex.Message)));
                    AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                        ex.StackTrace));
                }

                if (IsCancelled)
                    break;
            }

            return numberOfBytesTransferred;
        }

        /// <summary>
        ///     Downloads the file.
        /// </summary>
        /// <param name="clientDir">The client dir.</param>
        /// <param name="relativeFile">The relative file.</param>
        /// <returns>The total number of bytes transferred. -1 if no file was downloaded. -2 if the file was compressed.</returns>
        private long DownloadFile(string clientDir, string relativeFile)
        {
            // Empty strings are rejected as well as null, both with ArgumentNullException.
            if (String.IsNullOrEmpty(clientDir))
                throw new ArgumentNullException("clientDir");
            if (String.IsNullOrEmpty(relativeFile))
                throw new ArgumentNullException("relativeFile");

            string localFilePath = UnixPath.Combine(clientDir, relativeFile);
            // A relativeFile such as ../x resolves outside clientDir and is refused.
            // DownloadFileList then logs the exception and moves on to the next file.
            if (!IsWithinDirectory(clientDir, localFilePath))
                throw new InvalidOperationException(
                    Message.Format("File {0} is outside of the local directory {1}", relativeFile, clientDir));

            // Starting at -1 means a cancel before the first attempt returns -1, which
            // DownloadFileList does not count.
            long numberOfBytesTransferred = -1;
            int retry = 0;

            while (retry < _maxRetries)
            {
                if (IsCancelled)
                    break;

                bool downloadFailed = false;

                try
                {
                    // Parent folders are created before each attempt so that nested relative paths
                    // can be written.
                    string directory = Path.GetDirectoryName(localFilePath);
                    if (directory != null && !Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    // Only the first attempt logs the start and a possible overwrite; retries are
                    // logged at the end of the loop.
                    if (retry == 0)
                    {
                        AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                            Message.Format("Downloading file: {0}", localFilePath)));
                        if (File.Exists(localFilePath))
                            AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                                Message.Format("Overwriting local file.")));
                    }

                    // The result is -1 for a missing remote file, -2 when the server compressed
                    // it, or else the bytes received. Both -1 and -2 end the loop without a retry.
                    numberOfBytesTransferred = DoDownloadFile(clientDir, relativeFile);

                    //for testing only
                    if (_artificialTransferDelayMs > 0)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(_artificialTransferDelayMs));
                    }

                    if (numberOfBytesTransferred == -1)
                    {
                        AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                            SystemMessage.Format("        Remote file does not exist: {0}",
                                UnixPath.Combine(_package.RemotePath, relativeFile))));
                    }
                    else if (numberOfBytesTransferred == -2)
                    {
                        AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                            SystemMessage.Format("        File has been compressed and will be transferred later.")));
                    }
                    else
                    {
                        //Verify file sizes after transfer but only if operation was not cancelled
                        try
                        {
                            // A null server throws here, but the catch below only logs it. The
                            // download is kept while _error stays NotReached.
                            ITransferServer transferServer = TransferServer;

                            if (transferServer == null)
                            {
                                _error = TransferError.NotReached;
                                throw new InvalidOperationException(
                                    Message.Format("Could not reach UserProxy at {0}:{1}", _package.Machine,
                                        _package.Port));
                            }

                            string filePath = UnixPath.Combine(_package.RemotePath, relativeFile);
                            // If the remote path can also be opened as a local file, its size is
                            // read directly; otherwise the server is asked.
                            long remoteFileSize = File.Exists(filePath)
                                ? Utilities.GetFileSize(filePath)
                                : transferServer.GetFileSize(filePath);

                            // A size of -1 is treated as unknown and replaced by the received
                            // count, so the comparison below passes.
                            if (remoteFileSize == -1)
                            {
                                AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                                    SystemMessage.Format(
                                        "Remote file {0} appears to not exist. Must be in hidden directory. Assuming correct size.",
                                        filePath)));
                                remoteFileSize = numberOfBytesTransferred;
                            }

                            AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                                SystemMessage.Format("        File size: {0} bytes,  transferred: {1} bytes.",
                                    remoteFileSize, numberOfBytesTransferred)));

                            // If the file size doesn't match and the file is not marked as volatile and the user
                            // has not cancelled then the file should be downloaded again. For volatile files size
                            // may not always match as the content is being updated. In such case we'll take what
                            // we get...
                            if (remoteFileSize != numberOfBytesTransferred && !IsCancelled)
                            {
                                // For example, with a remote size of 5000 and 4800 bytes received,
                                // a non-volatile package deletes the file in finally and retries,
                                // while a volatile one keeps the 4800 bytes.
                                if (!_package.Volatile)
                                    downloadFailed = true;
                                else
                                    AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                                        SystemMessage.Format(
                                            "        NOTE: Remote file size is different than downloaded file.")));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Verification errors are only logged. downloadFailed stays false, so
                            // the received file is accepted.
                            AddMessage(new LogMessage(LogMessageType.Error | LogMessageType.Debug,
                                LogMessageSource.UserProxy,
                                SystemMessage.Format("Exception verifying file size: {0}.", ex.Message)));
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    //either cancelled by sender (stop transfer) or original thread cancelled (stop transfer)
                }
                catch (Exception ex) // catch exceptions and try to retry transfer
                {
                    // Transfer errors mark the attempt failed, so the local file is deleted and
                    // the loop retries. This includes the length check in
                    // DownloadFileSocketMethod.
                    downloadFailed = true;
                    AddMessage(new LogMessage(LogMessageType.Exception, LogMessageSource.UserProxy,
                        Message.Format("Exception downloading file: {0}", ex.Message)));
                    AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                        ex.StackTrace));
                }
                finally
                {
                    try
                    {
                        // Removes a partial file so that none is left behind after a failed
                        // attempt. A delete error is only logged.
                        if (downloadFailed && File.Exists(localFilePath))
                            File.Delete(localFilePath);
                    }
                    catch (Exception ex)
                    {
                        AddMessage(
                            new LogMessage(LogMessageType.Error | LogMessageType.Debug, LogMessageSource.UserProxy,
                                SystemMessage.Format("Exception deleting local file after transfer error: {0}.",
                                    ex.Message)));
                    }
                }

                if (!downloadFailed)
                    break;

                // After the last failed attempt the error becomes ConnectionLost. The exception
                // reaches DownloadFileList, which logs it and continues.
                if (retry + 1 >= _maxRetries)
                {
                    _error = TransferError.ConnectionLost;
                    throw new InvalidOperationException(
                        Message.Format(
                            "Failed transfer of {0} after trying {1} times", localFilePath,
                            _maxRetries));
                }

                retry++;
                AddMessage(new LogMessage(LogMessageType.FileHandling, LogMessageSource.UserProxy,
                    SystemMessage.Format("        Retrying downloading file {0}, {1} times", localFilePath, retry + 1)));
            }

            return numberOfBytesTransferred;
        }

        /// <summary>
        /// One separator is added to the normalized base so that a sibling with the same prefix
        /// fails: base C:\out becomes C:\out\, and C:\output\a.txt does not match. The comparison
        /// ignores case, and a path equal to the base itself returns false.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            string fullBase = Path.GetFullPath(baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Before any socket is opened, this gets the server proxy and, when CompressionThreshold
        /// is above 0, lets the server compress the remote file, returning -2 so the caller queues
        /// the compressed name. Only a FileNotFoundException from this pre-check is mapped to -1;
        /// other errors go up to DownloadFile's retry loop.
        /// </summary>
        private long DoDownloadFile(string clientDir, string relativeFile)
        {
            ITransferServer transferServer;
            string localFilePath = UnixPath.Combine(clientDir, relativeFile);

            // Pre-check

            try
            {
                transferServer = TransferServer;

                if (transferServer == null)
                {
                    _error = TransferError.NotReached;
                    throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture,
                        Message.Format("Failed to reach remote TransferServer at {0}:{1}", _package.Machine,
                            _package.Port)));
                }

                // If compression is enabled, see if we need to compress the file on the server
                if (_package.CompressionThreshold > 0 &&
                    transferServer.CompressFileIfNeeded(_package.RemotePath, relativeFile,
                        _package.CompressionThreshold))
                {
                    return -2; // indicator for compression
                }
            }
            catch (FileNotFoundException)
            {
                // The missing file is skipped with -1 either way. The setting only decides whether
                // _error is set and a warning is logged.
                if (_reportFileNotFoundAsError)
                {
                    _error = TransferError.FileNotFound;
                    AddMessage(new LogMessage(LogMessageType.Warning, LogMessageSource.UserProxy,
                        Message.Format("File not found: {0}", UnixPath.Combine(_package.RemotePath, relativeFile))));
                }
                return -1;
            }
            // transferServer is always assigned here, because every path that leaves it unassigned
            // has returned or thrown above.
            return DownloadFileSocketMethod(transferServer, clientDir, localFilePath, _package.RemotePath, relativeFile);
        }

        /// <summary>
        /// Receives one remote file into localDirectory under relativeFileName, closing the port in
        /// finally whenever one was assigned. Returns the bytes received, -1 when the server
        /// reports the file missing, or 0 after a cancel or thread abort.
        /// </summary>
        private long DownloadFileSocketMethod(ITransferServer server, string localDirectory, string localFilePath,
            string remoteDirectory, string relativeFileName)
        {
            long numberOfBytesTransferred = 0;
            bool abortConnection = false;

            // Port 0 marks that no socket was opened, so finally skips CloseSocket if
            // OpenDownloadSocket throws.
            var status = new SocketOpenResult();
            try
            {
                // Open a socket for transferring response files output
                status = server.OpenDownloadSocket(remoteDirectory, relativeFileName, _bufferSize);

                // Deal with a situation when a file does not exist on UserProxy machine
                // This case is valid and reported as success
                if (status.Status == FileOpenStatus.FileDoesNotExist)
                {
                    // -1 is returned before any transfer. finally still closes the port if one was
                    // assigned, and DownloadFile treats this as finished, not failed.
                    AddMessage(new LogMessage(LogMessageType.Warning, LogMessageSource.UserProxy,
                        Message.Format("File not found: {0}",
                            UnixPath.Combine(_package.RemotePath, relativeFileName))));
                    return -1;
                }

                SocketMessageUtilities.LogSocketMessage(LogLevel.Trace, "Downloading {0}...", localFilePath);
                // Start the transfer
                using (
                    var transferer = new SocketTransferer(SocketTransferMode.Receive, localDirectory, relativeFileName,
                        _package.Machine, status.Port,
                        _bufferSize))
                {
                    // Receive mode skips StartSending. The count is whatever FileSizeTransferred
                    // reports once the socket closes.
                    numberOfBytesTransferred = TransferFileOverSocket(server, transferer,
                        SocketTransferMode.Receive,
                        _cancelEvent);
                }
            }
            catch (ThreadAbortException)
            {
                //either cancelled by sender (stop transfer) or original thread cancelled (stop transfer)
            }
            catch (Exception ex)
            {
                AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.UserProxy,
                    Message.Format("Exception downloading file: {0}", ex.Message)));
                SocketMessageUtilities.LogSocketException("Exception downloading file", ex);
                abortConnection = true;
                throw;
            }
            finally
            {
                // Unlike the upload path, server is not null-checked here, because DoDownloadFile
                // only calls this method with a non-null proxy.
                try
                {
                    // Signal UserProxy that the socket can be closed.
                    // Exception thrown when UserProxy shuts down.
                    if (status.Port != 0)
                        server.CloseSocket(status.Port, abortConnection, _package.TrackUploadFiles);
                }
                catch (Exception ex)
                {
                    AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.UserProxy,
                        SystemMessage.Format("Exception closing socket: {0}", ex.Message)));
                    SocketMessageUtilities.LogSocketException("Exception closing socket", ex);
                    if (!abortConnection) //don't suppress the original exception, if there is one
                        throw;
                }
            }


            // This runs only when no exception escaped. A zero count (cancel or abort) skips the
            // check; any other mismatch with the file's length on disk throws, so DownloadFile
            // deletes the file and retries.
            var localFile = new FileInfo(localFilePath);
            if (numberOfBytesTransferred != 0 && numberOfBytesTransferred != localFile.Length)
            {
                // just double-checking to make sure we wrote all the bits
                throw new InvalidOperationException(
                    "File size and size transferred over socket do not match");
            }
            return numberOfBytesTransferred;
        }

        #endregion
    }
}
