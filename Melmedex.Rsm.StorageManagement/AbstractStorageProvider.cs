namespace Melmedex.Rsm.StorageManagement
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    /// Logic for different storage providers.
    /// This class handles logging in one place for all providers.
    /// Derived classes handle transfer specific logic.
    /// </summary>
    internal abstract class AbstractStorageProvider : IStorageProvider
    {
        /// <summary>
        /// Initializes a new, empty instance of the <class>AbstractStorageProvider</class> class.
        /// </summary>
        /// <param name="id">An Id to associate with the package.</param>
        /// <param name="package">The package to transfer.</param>
        /// <param name="addMessagesCallback">A callback to call to send messages from the transfer to the requestor.</param>
        /// <param name="threadDoneCallback">A callback to call when the thread is done (used by the queue).</param>
        /// <exception cref="ArgumentNullException">
        /// If the package is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// If the package does not specify a machine.
        /// </exception>
        protected AbstractStorageProvider(int id, TransferPackage package, AddMessagesCallback addMessagesCallback, ThreadDoneCallback threadDoneCallback)
        {
            // Both checks run before any field is set, so an instance never exists without a
            // package and a machine.
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (string.IsNullOrEmpty(package.Machine))
            {
                throw new ArgumentException("package's Machine is not set");
            }

            _package = package;
            _id = id;
            _threadDoneCallback = threadDoneCallback;
            _messages = new MessageCollection();
            _addMessagesCallback = addMessagesCallback;
            _error = TransferError.NoError;
            _cancelEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Gets the ID of the package being transferred.
        /// </summary>
        public int Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Gets the percentage of the transfer complete between 0 and 100.
        /// </summary>
        public int Progress { get; protected set; }

        /// <summary>
        /// Gets the time when this transfer was completed.
        /// </summary>
        public DateTime TimeCompleted
        {
            get { return _timeCompleted; }
        }

        /// <summary>
        /// Gets the total size of all files in the package. This may be different than SizeTransferred,
        /// since files could be fully or partially transferred.
        /// </summary>
        public long PackageSize { get; protected set; }

        /// <summary>
        /// Gets the total size of all files transferred.
        /// </summary>
        public long SizeTransferred { get; private set; }

        /// <summary>
        /// Gets the transfer error or TransferError.NoError if no error occured.
        /// </summary>
        public TransferError Error
        {
            get { return _error; }
        }

        /// <summary>
        /// Gets a collection of informational, warning, and error messages that were created during the transfer.
        /// </summary>
        /// <remarks>
        /// The messages are stored in a list and can be retrieved by the requestor at any time . When this list is
        /// read, the oldest messages are removed.
        /// </remarks>
        public MessageCollection Messages
        {
            get { return _messages; }
        }

        /// <summary>
        /// Gets a value indicating whether the thread should be cancelled.
        /// </summary>
        protected bool IsCancelled
        {
            // Zero timeout polls the event without blocking; once Cancel sets it, this stays true
            // because a manual reset event is never reset here.
            get { return _cancelEvent.WaitOne(0); }
        }

        /// <summary>
        /// Adds a message to the collection and calls the callback if the collection is close to being full.
        /// </summary>
        /// <param name="message">The message to add.</param>
        protected void AddMessage(ILogMessage message)
        {
            // Messages are pushed to the requestor in batches once the count exceeds the
            // configured buffer size; with the default of 2 the callback fires on the third
            // message. With no callback the collection only grows until read.
            lock (_messages)
            {
                _messages.Add(message);
                if (_addMessagesCallback != null && _messages.Count > _transferMessageBufferSize)
                {
                    _addMessagesCallback(_messages);
                    _messages.Clear();
                }
            }
        }

        /// <summary>
        /// Creates storage at the given locator. Not supported by default.
        /// </summary>
        public virtual string CreateStorage(string locator)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes the storage at the given location. Not supported by default.
        /// </summary>
        public virtual void DeleteStorage(string location)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finds the files matching the given package. Not supported by default.
        /// </summary>
        public virtual ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finds a location from the given paths and mappings. Not supported by default.
        /// </summary>
        public virtual string FindLocation(IEnumerable<string> uncPaths, IEnumerable<string> mappings, string markerName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stops the file transfer. This method does not return until the thread that is transferring data is either
        /// killed or stopped.
        /// </summary>
        public void Cancel()
        {
            // The event is set before joining so the transfer thread can see the cancellation and
            // exit; joining first would wait for a full transfer.
            _cancelEvent.Set();

            if (_fileTransferThread != null)
            {
                // Null when cancelled before Start created the thread, in which case there is
                // nothing to wait for.
                _fileTransferThread.Join();
            }
        }

        /// <summary>
        /// Starts and wait until the job is complete (status is set to 100% complete).
        /// </summary>
        /// <param name="cancelHandle">The wait handle used to cancel execution this call.</param>
        /// <returns>false if operation was cancelled; true if it completed normally</returns>
        public bool StartAndWaitUntilComplete(WaitHandle cancelHandle)
        {
            // Start returns once the background thread is launched; completion is detected only by
            // Progress reaching 100, which EnsurePackageFinished guarantees on every exit path of
            // the thread.
            Start();

            while (Progress < 100)
            {
                if (cancelHandle != null)
                {
                    // Waiting on the cancel handle doubles as the 250 ms poll interval, so the
                    // plain sleep below is used only when no handle is given.
                    if (cancelHandle.WaitOne(250))
                    {
                        Cancel();
                        if (_addMessagesCallback != null)
                        {
                            _addMessagesCallback(new List<ILogMessage>
                            {
                                new LogMessage(
                                    LogMessageType.Info,
                                    LogMessageSource.RsmFramework,
                                    0,
                                    SystemMessage.Format("Cancelled storage provider file transfer"))
                            });
                        }
                        return false;
                    }

                    // Skips the sleep because WaitOne already waited.
                    continue;
                }

                Thread.Sleep(250);
            }

            return true;
        }

        /// <summary>
        /// Starts the file transfer process.
        /// </summary>
        public void Start()
        {
            try
            {
                InternalStart();
            }
            catch (ThreadAbortException tae)
            {
                // A cancellation before the thread starts must still mark the package finished, or
                // StartAndWaitUntilComplete would poll forever.
                _error = TransferError.Cancelled;
                EnsurePackageFinished();
                LogService.Log(LogLevel.Info, "Transfer aborted for package {0} before starting background thread", _id);
                AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.RsmFramework, 0,
                    Message.Format("File transfer cancelled: {0}", tae.Message)));
            }
            catch (Exception ex)
            {
                // An error code set earlier, such as InvalidOperation, is kept rather than
                // overwritten with the generic one.
                if (_error == TransferError.NoError)
                {
                    _error = TransferError.Exception;
                }

                EnsurePackageFinished();
                AddMessage(new LogMessage(LogMessageType.Exception, LogMessageSource.RsmFramework, 0,
                    Message.Format("File transfer failed: {0}", ex.Message)));
                AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0,
                    ex.StackTrace));
                // Unlike failures on the transfer thread, failures while starting are rethrown to
                // the caller after being recorded.
                throw;
            }
        }

        void InternalStart()
        {
            LogService.Log(LogLevel.Debug, "Transferring package {0}", _id);

            if (_package == null)
            {
                EnsurePackageFinished();
                _error = TransferError.InvalidOperation;
                throw new InvalidOperationException("No upload package");
            }

            // Paths are expanded and made absolute once, in place on the package, before logging
            // and transfer, so both see the final paths.
            _package.RemotePath = DoGetRemoteExpandedPath(_package.RemotePath);
            _package.LocalPath = PathHelper.ExpandEnvironmentVariables(_package.LocalPath, true);
            _package.LocalPath = Path.GetFullPath(_package.LocalPath);

            LogTransferPackage();

            Transfer();
        }

        void LogTransferPackage()
        {
            AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0, string.Format(null, "File Transfer Package: {0} {1} {2}:{3}", _package.Direction, _package.Direction == TransferDirection.Upload ? "to" : "from", _package.Machine, _package.Port)));
            AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0, string.Format(null, "    Local Path: {0}", _package.LocalPath)));
            AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0, string.Format(null, "    Remote Path: {0}", _package.RemotePath)));
            AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0, string.Format(null, "    Files: {0}", MiscUtilities.EnumerableToString(_package.Files))));
            AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0, string.Format(null, "    Exclude: {0}", MiscUtilities.EnumerableToString(_package.Exclusions))));
            if (_package.CompressionThreshold > 0)
            {
                AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0, string.Format(null, "    Compression Threshold: {0}", _package.CompressionThreshold)));
            }
            if (!_package.TrackUploadFiles)
            {
                AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0, string.Format(null, "    NOT Tracking Uploaded Files")));
            }
        }

        #region start transfer

        void Transfer()
        {
            // The transfer runs on its own thread so Start returns at once; Cancel joins this
            // thread.
            _fileTransferThread = new Thread(() => TransferThreadFunc())
            {
                Name = _package.Direction == TransferDirection.Upload
                    ? "UserProxy.TransferClient Upload Thread"
                    : "UserProxy.TransferClient Download Thread"
            };
            _fileTransferThread.Start();
        }

        void TransferThreadFunc()
        {
            try
            {
                // Covers Cancel being called between Start and the thread running.
                if (IsCancelled)
                {
                    LogService.Log(LogLevel.Info, "Transfer {0} Cancelled", _id);
                    AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.RsmFramework, 0,
                        Message.Format("File transfer cancelled: {0}", _id)));
                    _error = TransferError.Cancelled;
                    return;
                }
                CheckPackageAndSendFiles();
            }
            catch (ThreadAbortException tae)
            {
                LogService.Log(LogLevel.Info, "Transfer aborted for package {0}", _id);
                _error = TransferError.Cancelled;
                AddMessage(new LogMessage(LogMessageType.Error, LogMessageSource.RsmFramework, 0,
                    Message.Format("File transfer cancelled: {0}", tae.Message)));
            }
            catch (Exception ex)
            {
                if (_error == TransferError.NoError)
                {
                    _error = TransferError.Exception;
                }

                AddMessage(new LogMessage(LogMessageType.Exception, LogMessageSource.RsmFramework, 0,
                    Message.Format("File transfer failed: {0}", ex.Message)));
                AddMessage(new LogMessage(LogMessageType.Verbose, LogMessageSource.RsmFramework, 0,
                    ex.StackTrace));
            }
            finally
            {
                // Runs on every exit, including cancellation and failure, so Progress always
                // reaches 100 and the queue is always told the thread is done.
                EnsurePackageFinished();
                if (_threadDoneCallback != null)
                {
                    _threadDoneCallback(_id);
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets a list of messages starting at the specified index.
        /// </summary>
        /// <param name="startFrom">The index where messages should start.</param>
        /// <returns>A list of messages starting from the specified index.</returns>
        public List<ILogMessage> MessagesFrom(int startFrom)
        {
            // Throws if startFrom is negative or greater than the message count.
            lock (_messages)
            {
                return _messages.GetRange(startFrom, _messages.Count - startFrom);
            }
        }

        /// <summary>
        /// Gets the messages and clears the collection.
        /// </summary>
        /// <returns>A list of the messages that were in the collection.</returns>
        public List<ILogMessage> GetMessagesAndClear()
        {
            // Copies before clearing so the returned list is unaffected by the clear.
            lock (_messages)
            {
                List<ILogMessage> messages = _messages.GetRange(0, _messages.Count);
                _messages.Clear();
                return messages;
            }
        }

        /// <summary>
        /// Sets Progress to 100 and _timeCompleted to the current time.
        /// </summary>
        protected void EnsurePackageFinished()
        {
            Progress = 100;
            _timeCompleted = DateTime.Now;
        }

        #region send files
        void CheckPackageAndSendFiles()
        {
            if (_package == null)
            {
                _error = TransferError.InvalidOperation;
                throw new InvalidDataException("No upload package");
            }

            DateTime startTime = DateTime.Now;

            SizeTransferred = DoTransfer();

            // Statistics are skipped for transfers of 1000 bytes or less. Example: 250000 bytes in
            // 2 s gives 250 KB and 125 KB/sec.
            if (SizeTransferred > 1000L)
            {
                TimeSpan elapsedTime = DateTime.Now - startTime;
                double ktransferred = SizeTransferred / 1000.0;
                double throughput = ktransferred / elapsedTime.TotalSeconds;

                string info = string.Format(
                    CultureInfo.CurrentCulture,
                    "{0:#.##} KB, {1:#.##} sec ({2:#.##} KB/sec)",
                    ktransferred,
                    elapsedTime.TotalSeconds,
                    throughput);

                AddMessage(new LogMessage(LogMessageType.Info, LogMessageSource.RsmFramework, 0, info));

                LogService.Log(LogLevel.Debug, "[PERF] " + info);
            }
        }

        #endregion

        /// <summary>
        /// Calculates the total size of all the files for download/upload.
        /// </summary>
        /// <param name="files">A list of local files in the packet.</param>
        /// <returns>The total size of all the existing files.</returns>
        internal static long GetLocalPackageSize(IEnumerable<string> files)
        {
            // Missing files add nothing rather than throwing, so the size counts only files that
            // exist now.
            long size = 0;
            foreach (string filePath in files)
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    size += fileInfo.Length;
                }
            }
            return size;
        }

        protected static int PercentTransferred(long sizeTransferred, long totalSize)
        {
            // Truncates toward zero, so 999 of 1000 bytes gives 99, not 100. A zero total gives
            // NaN or infinity before the cast.
            double resultF = ((double)sizeTransferred / totalSize) * 100.0;
            return (int)resultF;
        }

        #region Dispose

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AbstractStorageProvider()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _cancelEvent.Dispose();
                }
            }
            // Set outside the check, so repeated calls do nothing after the first.
            _disposed = true;
        }

        #endregion

        // Protected
        protected const string MsgOffset = "        ";
        protected readonly int _id;
        protected readonly TransferPackage _package;
        protected readonly ThreadDoneCallback _threadDoneCallback;
        protected readonly ManualResetEvent _cancelEvent;
        protected Thread _fileTransferThread;
        protected TransferError _error;
        protected DateTime _timeCompleted;
        /// <summary>
        /// Read once per process from user proxy settings; the defaults are 1 retry, no delay and a
        /// buffer of 2 messages.
        /// </summary>
        protected readonly static int _maxRetries = Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("FileTransferMaxRetries", 1);
        protected readonly static int _artificialTransferDelayMs = Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("ArtificialTransferDelayMs", 0);
        protected readonly static int _transferMessageBufferSize = Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("TransferMessageBufferSize", 2);

        protected abstract long DoTransfer();
        protected abstract string DoGetRemoteExpandedPath(string remotePath);

        // Private
        readonly MessageCollection _messages;
        readonly AddMessagesCallback _addMessagesCallback;
        private bool _disposed;
    }
}
