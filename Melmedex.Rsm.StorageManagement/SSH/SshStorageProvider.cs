using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.ClusterOperations;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.StorageManagement.SSH
{
    /// <summary>
    /// hi-level operations on remote files using SSH
    /// </summary>
    internal class SshStorageProvider : AbstractStorageProvider, IClusterOperationsLogger 
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Thread identifier</param>
        /// <param name="package">Package of files and transfer metadata</param>
        /// <param name="addMessagesCallback">Callback function to put messages back on main thread</param>
        /// <param name="threadDoneCallback">Callback function notifying main thread the file transfer operation (upload or download) is complete</param>
        public SshStorageProvider(int id, TransferPackage package,
            AddMessagesCallback addMessagesCallback,
            ThreadDoneCallback threadDoneCallback)
            : base(id, package, addMessagesCallback, threadDoneCallback) 
        {
        }

        #endregion

        #region Methods
        /// <summary>
        /// Obtains the remote expanded path.
        /// </summary>
        /// <param name="remotePath">Remote path to expand.</param>
        /// <returns>Expanded remote path.</returns>
        protected override string DoGetRemoteExpandedPath(string remotePath)
        {
            // The path is returned unchanged; no expansion happens for SSH storage, any expansion
            // is left to the remote side.
            return remotePath;
        }

        /// <summary>
        /// Transfers files between local storage and remote storage on the OS or the named UserProxy.
        /// </summary>
        /// <returns>The number of files transferred.</returns>
        protected override long DoTransfer()
        {
            // The key file path comes only from the KEYPATH environment variable of this process,
            // so every SSH operation fails before contacting the remote machine when it is unset
            // or empty.
            string keyPath = Environment.GetEnvironmentVariable("KEYPATH");
            if (string.IsNullOrEmpty(keyPath))
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("KEYPATH not defined in environment") );
            }

            // The tracking file is excluded from upload because the remote job writes it;
            // uploading a local copy would overwrite the record of changed and added files.
            if (_package.TrackUploadFiles && _package.Direction == TransferDirection.Upload)
            {
                // the SBATCH script will create a file which contains the changed / added file names.
                // we need to exclude this file from being uploaded, and instead download it after
                // the uploading has completed

                List<string> currentExclusions = _package.Exclusions.ToList();
                currentExclusions.Add("UploadFileInfo.rsmxml");
                _package.Exclusions = currentExclusions;
            }

            // On download with tracking, the internal finalize and release files are excluded so
            // they are not copied back into the local job directory.
            if (_package.TrackUploadFiles && _package.Direction == TransferDirection.Download)
            {
                // the INTERNAL CMD files were uploaded to the server, and we need to clean them up
                List<string> currentExclusions = _package.Exclusions.ToList();

                currentExclusions.AddRange(RsmClusterConstantsAndFiles.RsmInternalFilesFinalize);
                currentExclusions.AddRange(RsmClusterConstantsAndFiles.RsmInternalFilesRelease);
                _package.Exclusions = currentExclusions;
            }

            // These variables are handed to the remote command through ClusterInfo; the lists are
            // joined with semicolons, so a file name that contains a semicolon would be split into
            // two entries.
            IDictionary<string, string> environment = new Dictionary<string, string>();

            environment.Add("RSM_HPC_FILEDIRECTION", _package.Direction == TransferDirection.Upload ? "UPLOAD" : "DOWNLOAD");
            environment.Add("RSM_HPC_FILECONTEXT", _package.Direction == TransferDirection.Upload ? "INPUTS" : "OUTPUTS");
            environment.Add("RSM_HPC_FILELIST", FileNameListToStringFormat(_package.Files));
            environment.Add("RSM_HPC_FILEEXCLUDE", FileNameListToStringFormat(_package.Exclusions));
            environment.Add("RSM_HPC_FILEUPLOADTRACKING", _package.TrackUploadFiles.ToString());

            // the platform where we will execute CLI commands is
            // in _package.Target.Account and _package.Machine
            // it does not make sense to execute transfer commands on one platform
            // and serve them to another login or submit node

            ClusterInfo cluster = new ClusterInfo(
                IdentityHelper.CurrentIdentity,
                "STORAGE_SSH",
                ClusterType.Undefined,
                environment,
                new HashSet<string>(), // fileTransferMethods,
                true, // onTarget,
                CommandPlatform.Linux,
                _package.Target.Account,
                _package.Machine,
                _package.LocalPath,
                _package.RemotePath,
                keyPath );

            // map "upload..." or "download..." into an actual command to executes through a UserProxy
            string operation = _package.Direction == TransferDirection.Upload ?
                                                "uploadToStorage" :
                                                    "downloadFromStorage";

            // do it
            ClusterOps ops = new ClusterOps();
            // The call runs under the cancel event of this provider, so a cancellation requested
            // on the transfer also stops the remote command.
            var ret = ops.RunGenericOperation(
                cluster,
                this,
                new ClusterJobHandle( _cancelEvent ),
                operation);

            // Any result other than Success becomes an exception, so callers never see a partial
            // count from a failed operation.
            if (ret.Item1 != ClusterOperationResult.Success)
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("{0} failed", operation) );
            }

            // The count is the number of entries the operation returned, not a value computed here
            // from the package.
            return ret.Item2.Count;
        }


        /// <summary>
        /// Create storage with the specified identifier.
        /// </summary>
        /// <param name="location">Fully qualified path to the storage.</param>
        /// <returns>Path to the new storage.</returns>
        public override string CreateStorage(string location)
        {
            // An empty location is rejected with the same exception type as a null one.
            if (string.IsNullOrEmpty(location))
            {
                throw new ArgumentNullException("location");
            }

            // KEYPATH is checked after the location, so a bad argument is reported before a
            // missing environment setting.
            string keyPath = Environment.GetEnvironmentVariable("KEYPATH");
            if (string.IsNullOrEmpty(keyPath))
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("KEYPATH not defined in environment") );
            }

            // Make sure the location path is unique
            location = PathHelper.GetUniquePath(location, true);

            // No RSM_HPC_ variables are set for creation; the target directory travels only as the
            // remote path of ClusterInfo.
            IDictionary<string, string> environment = new Dictionary<string, string>();

            // the platform where we will execute CLI commands is
            // in _package.Target.Account and _package.Machine
            // it does not make sense to execute transfer commands on one platform
            // and serve them to another login or submit node

            ClusterInfo cluster = new ClusterInfo(
                IdentityHelper.CurrentIdentity,
                "STORAGE_SSH",
                ClusterType.Undefined,
                environment,
                new HashSet<string>(), // fileTransferMethods,
                true, // onTarget,
                CommandPlatform.Linux,
                _package.Target.Account,
                _package.Machine,
                _package.LocalPath,
                location, // the action creates the remote storage location, which is now known
                keyPath );

            // do it
            ClusterOps ops = new ClusterOps();
            var ret = ops.RunGenericOperation(
                cluster,
                this,
                new ClusterJobHandle( _cancelEvent ),
                "createStorage");

            // On failure the unique location was chosen but no storage is returned, so the caller
            // has nothing to release.
            if (ret.Item1 != ClusterOperationResult.Success)
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("createStorage failed") );
            }

            // return the actual unique location
            return location;
        }

        /// <summary>
        /// Deletes the storage.
        /// </summary>
        /// <param name="location">Identifier of the storage to delete.</param>
        public override void DeleteStorage(string location)
        {
            // The directory deleted is the one named by the location argument.
            string keyPath = Environment.GetEnvironmentVariable("KEYPATH");
            if (string.IsNullOrEmpty(keyPath))
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("KEYPATH not defined in environment") );
            }

            // The environment stays empty because deletion needs only the remote path and the
            // login details.
            IDictionary<string, string> environment = new Dictionary<string, string>();

            // the platform where we will execute CLI commands is
            // in _package.Target.Account and _package.Machine
            // it does not make sense to execute transfer commands on one platform
            // and serve them to another login or submit node

            ClusterInfo cluster = new ClusterInfo(
                IdentityHelper.CurrentIdentity,
                "STORAGE_SSH",
                ClusterType.Undefined,
                environment,
                new HashSet<string>(), // fileTransferMethods,
                true, // onTarget,
                CommandPlatform.Linux,
                _package.Target.Account,
                _package.Machine,
                _package.LocalPath,
                location,
                keyPath );

            // do it
            ClusterOps ops = new ClusterOps();
            var ret = ops.RunGenericOperation(
                cluster,
                this,
                new ClusterJobHandle( _cancelEvent ),
                "deleteStorage");

            if (ret.Item1 != ClusterOperationResult.Success)
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("deleteStorage failed") );
            }
        }

        /// <summary>
        /// Returns the files that match the specified transfer package.
        /// </summary>
        /// <param name="packageToMatch">The transfer package holding the location, file names and exclusions to match.</param>
        public override ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch)
        {
            // The null check comes first so upload matching, which needs no key, still rejects a
            // missing package.
            if (packageToMatch == null)
            {
                throw new ArgumentNullException("packageToMatch");
            }

            // if the transfer direction is upload, we already know the list of files and location
            // that match the transfer package: it is in the transfer package
            if (packageToMatch.Direction == TransferDirection.Upload)
            {
                // Upload files are still on this machine, so they are matched locally and no SSH
                // session is opened.
                ILocalStorageManager localStorageManager = TransferManager.LocalStorageInstance;
                return localStorageManager.FindMatchingFiles(
                    packageToMatch.LocalPath,
                    packageToMatch.Files,
                    packageToMatch.Exclusions);
            }

            // From here on only download or undefined directions remain; their files exist only
            // remotely and must be listed over SSH.
            string keyPath = Environment.GetEnvironmentVariable("KEYPATH");
            if (string.IsNullOrEmpty(keyPath))
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("KEYPATH not defined in environment") );
            }

            IDictionary<string, string> environment = new Dictionary<string, string>();
            environment.Add("RSM_HPC_FILELIST", FileNameListToStringFormat(packageToMatch.Files));
            environment.Add("RSM_HPC_FILEEXCLUDE", FileNameListToStringFormat(packageToMatch.Exclusions));

            // the platform where we will execute CLI commands is
            // in _package.Target.Account and _package.Machine
            // it does not make sense to execute transfer commands on one platform
            // and serve them to another login or submit node

            ClusterInfo cluster = new ClusterInfo(
                IdentityHelper.CurrentIdentity,
                "STORAGE_SSH",
                ClusterType.Undefined,
                environment,
                new HashSet<string>(), // fileTransferMethods,
                true, // onTarget,
                CommandPlatform.Linux,
                _package.Target.Account,
                _package.Machine,
                _package.LocalPath,
                packageToMatch.RemotePath,
                keyPath );

            // do it
            ClusterOps ops = new ClusterOps();
            // The remote listing uses the account and machine of this provider's own package, with
            // the remote path, file names and exclusions of packageToMatch.
            var ret = ops.RunGenericOperation(
                cluster,
                this,
                new ClusterJobHandle( _cancelEvent ),
                "listStorageContents");

            // A failed listing throws instead of returning an empty collection, so empty means the
            // remote directory really has no match.
            if (ret.Item1 != ClusterOperationResult.Success)
            {
                throw new InvalidOperationException(
                    Locale.Message.Format("listStorageContents failed") );
            }

            return ret.Item2;
        }

        /// <summary>
        /// Adds a message to the AbstractStorageProvider Message collection
        /// </summary>
        /// <param name="message">The message to add</param>
        public new void AddMessage(string message)
        {
            // Plain text messages are wrapped with the LogMessage defaults of the one-argument
            // constructor.
            base.AddMessage(new LogMessage(message));
        }

        /// <summary>
        /// Adds a message to the AbstractStorageProvider Message collection
        /// </summary>
        /// <param name="type">Message type</param>
        /// <param name="source">The source for the message (Client/Server)</param>
        /// <param name="messageId">The message Id</param>
        /// <param name="message">The message to add</param>
        public new void AddMessage(LogMessageType type, LogMessageSource source, int messageId, string message)
        {
            base.AddMessage(new LogMessage(type, source, messageId, message));
        }

        /// <summary>
        /// Clears AbstractStorageProvider Messages collection
        /// </summary>
        public new void ClearMessages()
        {
            // This clears the collection directly instead of calling the base method that it
            // hides.
            Messages.Clear();
        }

        /// <summary>
        /// Converts a list of filenames such as:
        /// "file1.txt", "file2.txt", "file3.txt"
        /// Into a string:
        /// "file1.txt;file2.txt;file3.txt"
        /// </summary>
        /// <param name="fileNames">Filenames in string list</param>
        /// <returns>Filenames in string format</returns>
        static private string FileNameListToStringFormat(IEnumerable<string> fileNames)
        {
            // A null list gives an empty string, the same value as an empty list, so the remote
            // side cannot tell them apart.
            if (fileNames == null)
                return string.Empty;

            string fileNamesString = string.Empty;
            foreach (var fileName in fileNames)
            {
                // Example: "a.txt", "b.txt" builds "a.txt;b.txt;", and the trailing semicolon is
                // trimmed to give "a.txt;b.txt".
                fileNamesString += fileName + ";";
            }
            // TrimEnd removes every trailing semicolon, so empty names at the end of the list are
            // dropped as well.
            return fileNamesString.TrimEnd(';');
        }
        #endregion
    }
}
