/*
 * Runs file transfers one at a time and serves local and remote storage helpers from one shared
 * instance. TransferFiles asks the factory for a provider tagged with the next id, then starts it
 * at once or queues it. When OnTransferDone is called for the current provider, that provider
 * moves to the completed dictionary and the next queued provider is started. Status calls find a
 * provider by id in the current slot, the queue or the completed dictionary. Completed providers
 * are disposed when released, or on the next IsActive read once they are older than a minute. The
 * queue, current slot, completed dictionary and id counter change only under one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.StorageManagement.Factories;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Inherits MarshalByRefObject, so a caller in another application domain or a remoting client
    /// gets a proxy to this instance rather than a copy.
    /// </summary>
    public class TransferManager : MarshalByRefObject, ITransferManager, ILocalStorageManager, IRemoteStorageManager, ITransferManagerAdvanced
    {

        #region Fields

        /// <summary>
        /// Guards _transferQueue, _currentTransfer, _completeTransfers and _nextTransferId; each
        /// method that reads or changes them takes this lock first.
        /// </summary>
        private readonly object _syncroot;

        /// <summary>
        /// Providers waiting to start, in arrival order. It is filled only while _currentTransfer
        /// is set, so queued ids are always larger than the current id.
        /// </summary>
        private readonly Queue<IStorageProvider> _transferQueue;
        /// <summary>
        /// Finished providers keyed by id, kept so their status can still be read until they are
        /// released or trimmed.
        /// </summary>
        private readonly Dictionary<int, IStorageProvider> _completeTransfers;
        /// <summary>
        /// The single running provider, or null when nothing is running.
        /// </summary>
        private IStorageProvider _currentTransfer;

        /// <summary>
        /// Id for the next TransferFiles call; it starts at 1 and increments even when the start
        /// fails, so ids are never handed out twice.
        /// </summary>
        private int _nextTransferId = 1;

        /// <summary>
        /// Shared instance, created lazily by the static accessors below.
        /// </summary>
        private static TransferManager _singleton;

        #endregion

        #region Constructors

        /// <summary>
        /// Private, so instances come only through the static accessors; installs the default
        /// factory, which callers may replace through StorageProviderFactory.
        /// </summary>
        private TransferManager()
        {
            _syncroot = new object();
            _transferQueue = new Queue<IStorageProvider>();
            _completeTransfers = new Dictionary<int, IStorageProvider>();

            StorageProviderFactory = new StorageProviderFactory();
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Each accessor returns the same instance typed by a different interface, and whichever is
        /// read first creates it.
        /// </summary>
        public static ITransferManager TransferManagerInstance
        {
            get
            {
                if (_singleton == null)
                {
                    _singleton = new TransferManager();
                }
                
                return _singleton;
            }
        }

        public static ITransferManagerAdvanced TransferManagerAdvancedInstance
        {
            get
            {
                if (_singleton == null)
                {
                    _singleton = new TransferManager();
                }
                
                return _singleton;
            }
        }

        public static ILocalStorageManager LocalStorageInstance
        {
            get
            {
                if (_singleton == null)
                {
                    _singleton = new TransferManager();
                }
                
                return _singleton;
            }
        }

        /// <summary>
        /// Internal, so this remote storage view of the shared instance is reachable only inside
        /// this assembly.
        /// </summary>
        internal static IRemoteStorageManager RemoteStorageInstance
        {
            get
            {
                if (_singleton == null)
                {
                    _singleton = new TransferManager();
                }

                return _singleton;
            }
        }

        #endregion

        #region MarshalByRefObject Overrides

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the shared instance is not
        /// disconnected when a lease would time out.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion

        #region ITransferManager Implementation

        /// <summary>
        /// True while a provider is running, queued, or completed but not yet trimmed. A poller
        /// therefore sees true until a read happens more than a minute after the last completion,
        /// unless the packages are released.
        /// </summary>
        public bool IsActive
        {
            get
            {
                lock (_syncroot)
                {
                    // Trimming runs only here, so reading IsActive is also what disposes stale
                    // completed providers.
                    TrimCompletedPackages();

                    if (_currentTransfer != null)
                    {
                        LogService.Log(LogLevel.Debug, "Package currently transferring");
                        return true;
                    }

                    if (_transferQueue.Count > 0)
                    {
                        LogService.Log(LogLevel.Debug, "Queued packages: {0}", _transferQueue.Count);
                        return true;
                    }

                    if (_completeTransfers.Count > 0)
                    {
                        LogService.Log(LogLevel.Debug, "Completed transfers: {0}", _completeTransfers.Count);
                        return true;
                    }

                    return false;
                }
            }
        }

        #endregion

        #region IStorageProvider Implementation

        /// <summary>
        /// Used by every transfer and storage call to build providers; a replacement affects only
        /// providers created after it is set.
        /// </summary>
        public IStorageProviderFactory StorageProviderFactory { get; set; }

        #endregion

        #region ILocalStorageManager Implementation

        /// <summary>
        /// Takes a new path from PathHelper.GetUniquePath, creates it without a marker, and returns
        /// the GetUniquePath result itself; expansion happens inside the overload below.
        /// </summary>
        public string CreateDirectory(string baseDirectory)
        {
            string directory = PathHelper.GetUniquePath(baseDirectory, false);
            CreateDirectory(directory, null);
            return directory;
        }

        /// <summary>
        /// Creates the directory if it is missing, applies a Unix permission mask if one is
        /// configured, then writes an empty marker file. Failures other than the chmod are logged
        /// and rethrown.
        /// </summary>
        public void CreateDirectory(string directory, string marker)
        {
            try
            {
                string expandedDirectory = PathHelper.ExpandEnvironmentVariables(directory, true);
                TransferServer2.ValidateDirectoryArgument(expandedDirectory);

                // From here directory holds the expanded path; it is used below to place the
                // marker file.
                directory = GetExpandedPath(expandedDirectory);

                // Because we check whether it exists and only if it doesn't
                // attempt to create it, we avoid problems due to the
                // expected failure of CreateDirectory when the given path
                // already exists
                if (!Directory.Exists(expandedDirectory))
                {
                    Directory.CreateDirectory(expandedDirectory);
                }

                // The mask is applied whether or not the directory was just created. A failure
                // here is only logged, so the marker is still written.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    string permissionMask =
                        AppSettingsConfiguration.UserProxySettings.TryGet<string>("DirectoryPermissionMask", null);
                    if (!string.IsNullOrEmpty(permissionMask))
                    {
                        try
                        {
                            PathHelper.ChmodDirectoryLinux(expandedDirectory, permissionMask);
                        }
                        catch (Exception ex)
                        {
                            LogService.Log(LogLevel.Error, "Exception modifying directory permissions: {0}",
                                ex.Message);
                        }
                    }
                }

                // With no marker, the call ends once the directory exists.
                if (string.IsNullOrEmpty(marker))
                {
                    return;
                }

                string markerPath = Path.Combine(directory, marker);
                // FileMode.Create truncates any existing marker of the same name, and nothing is
                // written, so the marker is always an empty file.
                using (new FileStream(markerPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Nothing needed here
                }
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.CreateDirectory: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Does nothing if the expanded directory is absent. With recursive false, Directory.Delete
        /// throws on a non-empty directory; that error is logged and rethrown.
        /// </summary>
        public void DeleteDirectory(string directory, bool recursive)
        {
            try
            {
                directory = GetExpandedPath(directory);
                //Warning: In windows it is possible to delete a directory that has been shared
                //as it will only mark it as 'to be deleted when last file is closed'
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive);
                }
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.DeleteDirectory: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Rejects a null or empty directory and one missing after expansion, then returns whatever
        /// Utilities.DecompressFiles returns for the expanded directory and extension.
        /// </summary>
        public int DecompressFiles(string directory, string extension)
        {
            try
            {
                if (string.IsNullOrEmpty(directory))
                {
                    throw new ArgumentNullException("directory");
                }

                string expandedDirectory = GetExpandedPath(directory);
                if (!Directory.Exists(expandedDirectory))
                {
                    throw new ArgumentException("directory does not exist");
                }

                return Utilities.DecompressFiles(expandedDirectory, extension);
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.DecompressFiles: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Searches all subdirectories and returns the directory of the first file whose path ends
        /// with fileName in exact case. Returns null when the base directory is missing, no such
        /// file exists, or verifyWriteAccess is set and that directory is read-only.
        /// </summary>
        public string FindFileInDirectory(string baseDirectory, string fileName, bool verifyWriteAccess)
        {
            try
            {
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    throw new ArgumentNullException("baseDirectory");
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentNullException("fileName");
                }

                // Wildcards are rejected because the exact-case filter below compares the literal
                // fileName against the end of each path.
                if (fileName.Contains('*') || fileName.Contains('?'))
                {
                    throw new ArgumentException("Wildcards not allowed");
                }

                string expandedDirectory = GetExpandedPath(baseDirectory);
                // A missing base directory yields null rather than an exception.
                if (!Directory.Exists(expandedDirectory))
                {
                    return null;
                }

                var files = FileUtilities.TryDirectoryGetFiles(expandedDirectory, fileName, SearchOption.AllDirectories).ToList();

                // ** Search is case-insensitive, so filter down to exact matches only **
                string directory = files.Where(f => { return f.EndsWith(fileName, StringComparison.Ordinal); })
                                          .Select(f => Path.GetDirectoryName(f))
                                          .FirstOrDefault();
                
                if (string.IsNullOrEmpty(directory))
                {
                    return null;
                }

                // Only the first exact match is checked; if its directory is read-only, null is
                // returned without trying later matches.
                if (verifyWriteAccess && FileUtilities.IsReadOnly(directory))
                {
                    return null;
                }

                return directory;
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.FindFileInDirectory: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The local directory methods use this to expand environment variables before touching the
        /// disk.
        /// </summary>
        public string GetExpandedPath(string path)
        {
            return PathHelper.ExpandEnvironmentVariables(path, true);
        }

        /// <summary>
        /// Each entry in files is a search pattern applied to the expanded directory, and every
        /// match is deleted. The first failure stops the loop and is logged and rethrown; files
        /// already deleted stay deleted.
        /// </summary>
        public void DeleteFiles(string directory, IEnumerable<string> files)
        {
            try
            {
                directory = GetExpandedPath(directory);
                foreach (string pattern in files)
                {
                    string[] matchingFiles = FileUtilities.TryDirectoryGetFiles(directory, pattern);
                    foreach (string file in matchingFiles)
                    {
                        File.Delete(file);
                    }
                }
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.DeleteFiles: {0}", ex.Message);
                throw;
            }
        }
        #endregion

        #region IRemoteStorageManager Implementation

        /// <summary>
        /// Wraps the patterns and exclusions in an upload package that only carries them to
        /// Utilities.GetLocalMatchingFiles. The directory is passed on without expansion.
        /// </summary>
        public ReadOnlyCollection<string> FindMatchingFiles(string directory, IEnumerable<string> searchPatterns, IEnumerable<string> exclusions)
        {
            try
            {
                var match = new TransferPackage(TransferDirection.Upload);
                // A null searchPatterns makes ToList throw ArgumentNullException, which is logged
                // and rethrown.
                match.Files = searchPatterns.ToList();

                // The null check is needed because the Exclusions setter calls ToList on whatever
                // it is given.
                if (exclusions != null)
                    match.Exclusions = exclusions.ToList();

                return Utilities.GetLocalMatchingFiles(match, directory, true, true);
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.FindMatchingFiles: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// These four remote calls each build a fresh provider from the target alone. That provider
        /// gets no id, is not queued and is not tracked by the transfer state, and errors here are
        /// not logged.
        /// </summary>
        public string Create(TransferTarget target, string location)
        {
            IStorageProvider storageProvider = StorageProviderFactory.CreateStorageProvider(target, null);
            return storageProvider.CreateStorage(location);
        }

        public void Delete(TransferTarget target, string location)
        {
            IStorageProvider storageProvider = StorageProviderFactory.CreateStorageProvider(target, null);
            storageProvider.DeleteStorage(location);
        }

        public ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch)
        {
            var storageProvider = StorageProviderFactory.CreateStorageProvider(packageToMatch.Target, null);
            return storageProvider.FindMatchingFiles(packageToMatch);
        }

        public string FindLocation(TransferTarget target, IEnumerable<string> uncPaths, IEnumerable<string> mappings, string markerName)
        {
            IStorageProvider storageProvider = StorageProviderFactory.CreateStorageProvider(target, null);
            return storageProvider.FindLocation(uncPaths, mappings, markerName);
        }

        #endregion

        #region ITransferManagerAdvanced Implementation

        /// <summary>
        /// Allocates an id, then starts the provider now or queues it behind the running one;
        /// OnTransferDone is passed to the factory as the completion callback. Example: with
        /// nothing running, the first call gets id 1, starts it and sets isQueued false; a second
        /// call while 1 runs gets id 2, is queued and sets isQueued true.
        /// </summary>
        public int TransferFiles(TransferPackage packageToTransfer, out bool isQueued)
        {
            try
            {
                bool wasStarted = false;
                int id;
                lock (_syncroot)
                {
                    IStorageProvider provider = StorageProviderFactory.CreateStorageProvider(_nextTransferId, packageToTransfer, null, OnTransferDone);

                    id = _nextTransferId;
                    // The id is consumed before Start, so a failed start still advances the
                    // counter.
                    _nextTransferId++;

                    // If no current transfer, start immediately
                    if (_currentTransfer == null)
                    {
                        _currentTransfer = provider;
                        try
                        {
                            _currentTransfer.Start();
                            wasStarted = true;
                        }
                        catch (Exception)
                        {
                            // A failed start clears the slot so the next call can start
                            // immediately. The provider is neither queued nor recorded, so later
                            // lookups of its id throw.
                            _currentTransfer = null;
                            throw;
                        }
                    }
                    else
                    {
                        _transferQueue.Enqueue(provider);
                    }
                }
                isQueued = !wasStarted;
                return id;
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.TransferFiles: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns -1 until the provider reports Progress of 100; for example, Progress 40 gives -1
        /// and Progress 100 gives PackageSize. GetPackageSizeTransferred follows the same rule.
        /// </summary>
        public long GetPackageSize(int id)
        {
            try
            {
                IStorageProvider provider = GetActiveProvider(id);
                if (provider.Progress < 100)
                {
                    return -1;
                }

                return provider.PackageSize;
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.GetPackageSize: {0}", ex.Message);
                throw;
            }
        }

        public long GetPackageSizeTransferred(int id)
        {
            try
            {
                IStorageProvider provider = GetActiveProvider(id);
                if (provider.Progress < 100)
                {
                    return -1;
                }

                return provider.SizeTransferred;
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.GetPackageSizeTransferred: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Only asks the provider to cancel; this method does not remove it from the current slot,
        /// the queue or the completed list.
        /// </summary>
        public void CancelTransfer(int id)
        {
            try
            {
                IStorageProvider provider = GetActiveProvider(id);
                provider.Cancel();
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.CancelTransfer: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Cancels, then disposes the provider and drops it from the completed list. If the id is
        /// still current or queued, DisposeCompletedPackages throws after the cancel, and that
        /// error is logged and rethrown.
        /// </summary>
        public void ReleasePackage(int id)
        {
            try
            {
                IStorageProvider provider = GetActiveProvider(id);
                provider.Cancel();

                // Remove the active package, disposing any StorageProvider
                lock (_syncroot)
                {
                    DisposeCompletedPackages(new List<int> { id });
                }
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.ReleasePackage: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Any negative startFrom, not just -1, takes the GetMessagesAndClear path; zero and above
        /// go to MessagesFrom.
        /// </summary>
        public IEnumerable<ILogMessage> GetTransferMessages(int id, int startFrom)
        {
            try
            {
                IStorageProvider provider = GetActiveProvider(id);
                // Use -1 with first call to get messages since package started
                if (startFrom < 0)
                {
                    return provider.GetMessagesAndClear();
                }

                return provider.MessagesFrom(startFrom);
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.GetTransferMessages: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Like the other status calls, an unknown id makes GetActiveProvider throw
        /// InvalidOperationException, which is logged and rethrown.
        /// </summary>
        public int GetTransferProgress(int id)
        {
            try
            {
                IStorageProvider provider = GetActiveProvider(id);
                return provider.Progress;
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.GetTransferProgress: {0}", ex.Message);
                throw;
            }
        }

        public TransferError GetTransferError(int id)
        {
            try
            {
                IStorageProvider provider = GetActiveProvider(id);
                return provider.Error;
            }

            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "TransferClient.GetTransferError: {0}", ex.Message);
                throw;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Completion callback: files the current provider under its id, then starts queued
        /// providers in order until one starts. Example: if 2 finishes with 3 and 4 queued and 3's
        /// Start throws, 3 is filed as completed and 4 becomes current.
        /// </summary>
        private void OnTransferDone(int id)
        {
            lock (_syncroot)
            {
                // This shouldn't happen, but just in case lets
                // make sure the current job finished
                if (id != _currentTransfer.Id)
                {
                    LogService.Log(LogLevel.Error, "TransferDone event fired for wrong package");
                    throw new InvalidOperationException("TransferDone event fired for wrong package?");
                }

                LogService.Log(LogLevel.Debug, "Transfer {0} completed", id);

                // Move the package to complete list, and cleanup
                _completeTransfers.Add(id, _currentTransfer);
                // Clearing the slot lets the loop below run, and leaves the slot null when the
                // queue is empty.
                _currentTransfer = null;

                while (_currentTransfer == null && _transferQueue.Count > 0)
                {
                    _currentTransfer = _transferQueue.Dequeue();
                    // If the next Start throws, it is moved to the complete list (Start has marked it
                    // finished with its error) and the following queued one is tried.
                    try
                    {
                        _currentTransfer.Start();
                    }
                    catch (Exception ex)
                    {
                        LogService.Log(LogLevel.Error, "TransferClient.OnTransferDone: {0}", ex.Message);
                        _completeTransfers.Add(_currentTransfer.Id, _currentTransfer);
                        _currentTransfer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Looks in the current slot, then the queue, then the completed list, and returns the live
        /// provider, which callers use after the lock is released. Example: with 5 current and 6
        /// and 7 queued, id 7 is found in the queue, while id 3 skips the queue and must be in the
        /// completed list or InvalidOperationException is thrown.
        /// </summary>
        private IStorageProvider GetActiveProvider(int id)
        {
            lock (_syncroot)
            {
                if (_currentTransfer != null && _currentTransfer.Id == id)
                {
                    return _currentTransfer;
                }

                // Check if the package is in the queue
                if (_currentTransfer != null && id > _currentTransfer.Id)
                {
                    try
                    {
                        return _transferQueue.First(p => p.Id == id);
                    }
                    catch (InvalidOperationException) //must not be found in queue
                    {
                        // First throws InvalidOperationException when nothing matches; catching it
                        // lets the lookup fall through to the completed list.
                        LogService.Log(LogLevel.Warning, string.Format(System.Globalization.CultureInfo.CurrentCulture,"Package {0} not found in queue", id));
                    }
                }

                // Check if transfer is complete
                IStorageProvider package;
                if (_completeTransfers.TryGetValue(id, out package))
                {
                    return package;
                }

                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture,"Active transfer {0} not found", id));
            }
        }

        /// <summary>
        /// Disposes completed providers whose TimeCompleted is more than one minute before
        /// DateTime.Now. For example, one finished 61 seconds ago is removed and one finished 30
        /// seconds ago stays. Callers must hold _syncroot.
        /// </summary>
        private void TrimCompletedPackages()
        {
            // The keys are copied to a list first, because the dictionary cannot be changed while
            // it is being enumerated.
            List<int> remove = _completeTransfers
                .Where(pair => DateTime.Now - pair.Value.TimeCompleted > TimeSpan.FromMinutes(1.0))
                .Select((pair) => pair.Key)
                .ToList();

            DisposeCompletedPackages(remove);
        }

        /// <summary>
        /// Disposes and removes each id. An id missing from the completed list throws, and any ids
        /// handled before it stay removed. Callers hold _syncroot.
        /// </summary>
        private void DisposeCompletedPackages(IEnumerable<int> remove)
        {
            foreach (int id in remove)
            {
                if (!_completeTransfers.ContainsKey(id))
                {
                    throw new InvalidOperationException("Disposing ActivePackage that is not complete.");
                }

                IStorageProvider package = _completeTransfers[id];
                package.Dispose();
                _completeTransfers.Remove(id);
            }
        }

        #endregion

    }
}
