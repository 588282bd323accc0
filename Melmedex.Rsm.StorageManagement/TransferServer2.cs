using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.StorageManagement.UserProxy.Socket;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Compression;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Server object that handles storage transfer, providing
    /// directory setup and detection, file uploads downloads, and checking
    /// of tasks.
    /// </summary>
    public class TransferServer2 : Melmedex.Rsm.Utilities.Remoting.AbstractOptimizedRemotingObject, ITransferServer, IDisposable
    {
        private static readonly object SocketLock = new object();
        private SocketTransferer _socketTransferer;
        private bool _disposed;

        /// <summary>Constructor.</summary>
        public TransferServer2()
        {
            Melmedex.Rsm.Utilities.ProcessActivityTracker.Touch();

            LogService.Log(LogLevel.Trace, "TransferServer2 created.");
        }


        /// <summary>Returns true if the object has any active threads.</summary>
        public bool IsActive
        {
            get
            {
                lock (SocketLock) // need to lock so _socketTransferer doesn't get set to null after first compare
                {
                    if (_socketTransferer == null)
                    {
                        return false;
                    }
                }

                ProcessActivityTracker.Touch();
                return true;
            }
        }

        /// <summary>Returns the size of a file given its full path.</summary>
        /// <param name="filePath">Full path to the file.</param>
        /// <returns>Size of the specified file in bytes.</returns>
        public long GetFileSize(string filePath)
        {
            return Utilities.GetFileSize(filePath);
        }

        /// <summary>Returns the size of the combined unique files represented by the package.</summary>
        /// <param name="packageToMatch">The package with file selection criteria.</param>
        /// <returns>The size, in bytes, of the combined unique files represented by the package.</returns>
        public long GetPackageSize(TransferPackage packageToMatch)
        {
            return Utilities.GetPackageSize(packageToMatch);
        }

        /// <summary>Returns a list of local files whose location and name match the criteria in a TransferPackage object.</summary>
        /// <param name="packageToMatch">The package with file selection criteria.</param>
        /// <returns>
        /// A read-only collection of file names whose location and name
        /// match the criteria in the package.
        /// </returns>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> GetMatchingFiles(TransferPackage packageToMatch)
        {
            return GetMatchingFiles(packageToMatch, false, true);
        }

        /// <summary>Returns a list of local files whose location and name match the criteria in a TransferPackage object.</summary>
        /// <param name="packageToMatch"> The package with file selection criteria.</param>
        /// <param name="returnFullPath">Whether to return relative or full path.</param>
        /// <param name="excludePreviouslyUploaded">Whether to leave out files that were already uploaded.</param>
        /// <returns>
        /// A read-only collection of file names whose location and name match the criteria in the package.
        /// </returns>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> GetMatchingFiles(
            TransferPackage packageToMatch,
            bool returnFullPath,
            bool excludePreviouslyUploaded)
        {
            return Utilities.GetLocalMatchingFiles(packageToMatch, packageToMatch.RemotePath, !returnFullPath, excludePreviouslyUploaded);
        }

        /// <summary>Checks if the specified file exists.</summary>
        /// <param name="filePath">The path to the file.</param>
        /// <returns>
        /// If the specified file exists:
        /// <value>true</value>
        /// 
        /// Otherwise, 
        /// <value>false</value>.
        /// </returns>
        public bool FileExists(string filePath)
        {
            filePath = PathHelper.ExpandEnvironmentVariables(filePath, true);
            return File.Exists(filePath);
        }


        /// <summary>Given a Windows UNC share path, return the local path.</summary>
        /// <param name="uncSharePath">UNC share path to convert.</param>
        /// <returns>Local path equivalent to the UNC share.</returns>
        public string GetLocalPathFromUnc(string uncSharePath)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return null;
            }

            return WindowsPathUtilities.GetLocalPathFromUnc(uncSharePath);
        }

        /// <summary>
        /// Creates the specified directory (and any intermediate directories), if necessary.
        /// </summary>
        /// <param name="directory">The directory to create.</param>
        public void CreateDirectory(string directory)
        {
            ValidateDirectoryArgument(directory);

            directory = PathHelper.ExpandEnvironmentVariables(directory, true);
            Directory.CreateDirectory(directory);
        }

        /// <summary>Validates the directory argument.</summary>
        /// <param name="directory">The directory to validate.</param>
        public static void ValidateDirectoryArgument(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException(nameof(directory));
            }

            var isUnc = PathUtilities.IsUncPath(directory);
            if (!PlatformHelper.IsOnWindows && isUnc)
            {
                throw new ArgumentException(Message.Format("UNC path {0} passed to Linux machine.", directory));
            }

            if (PlatformHelper.IsOnWindows && !Path.IsPathRooted(directory))
            {
                throw new ArgumentException(Message.Format("Path {0} is not complete (rooted).", directory));
            }

            if (!isUnc)
            {
                return;
            }

            var baseUncPath = PathUtilities.ParseBaseUncPath(directory);
            if (!Directory.Exists(baseUncPath))
            {
                throw new ArgumentException(Message.Format("UNC share {0} does not exist.", baseUncPath));
            }
        }

        /// <summary>Creates a directory using the specified base directory as its
        ///          root, but where the full path name of the new directory is not
        ///          the same as the base directory -- instead the full path of the
        ///          new directory will be the given base directory followed by
        ///          an arbitrary suffix.</summary>
        /// <param name="baseDirectory">Base of directory path to create.</param>
        /// <returns>The newly created directory.</returns>
        public string CreateUniqueDirectory(string baseDirectory)
        {
            string baseDirPath = PathHelper.ExpandEnvironmentVariables(baseDirectory, true);

            string uniqueDir = PathHelper.GetUniquePath(baseDirPath, false);
            CreateDirectory(uniqueDir);

            return uniqueDir;
        }

        /// <summary>Deletes the specified directory.</summary>
        /// <param name="directory">Directory to delete.</param>
        /// <param name="recursive">If true, delete all subdirectories and files as well.</param>
        public void DeleteDirectory(
           string directory,
           bool recursive)
        {
            directory = PathHelper.ExpandEnvironmentVariables(directory, true);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive);
            }
        }

        /// <summary>Expands environment variables in a string and returns the full path.</summary>
        /// <param name="path">Path to expand environment vars on.</param>
        /// <returns>Expanded path, with variables replaced with their values.</returns>
        public string GetExpandedPath(string path)
        {
            return Path.GetFullPath(PathHelper.ExpandEnvironmentVariables(path, true));
        }

        /// <summary>
        /// Opens a socket on the first port available in a range
        /// specified in the RemoteMachineDescriptor's
        /// filePort and dataPortPoolSize values and starts listening
        /// for a client to connect.  
        /// </summary>
        /// <param name="directory">Local path to the directory where the
        /// file is to be uploaded.</param>
        /// <param name="relativeFileName">Path to the file relative to
        /// the base directory.</param>
        /// <param name="bufferSize">Size in bytes of the transmission buffer.</param>
        /// <param name="overwrite">
        /// If true, open/overwrite the destination file, creating it if necessary;
        /// if false and a destination file exists, don't open it.
        /// </param>
        /// <returns>Whether the file was opened, and if so, the port number
        /// tapped by the listen.</returns>
        public SocketOpenResult OpenUploadSocket(
           string directory,
           string relativeFileName,
           int bufferSize,
           bool overwrite)
        {
            string fullPath = PathHelper.Combine(true, directory, relativeFileName);
            fullPath = PathHelper.ExpandEnvironmentVariables(fullPath, true);

            if (!overwrite && File.Exists(fullPath))
            {
                // Since we're not supposed to overwrite the file, the caller still
                // needs to check whether the file size and timestamp match with what's
                // on disk, hence we return the "file already exists" return code.

                return new SocketOpenResult { Status = FileOpenStatus.FileAlreadyExists };
            }

            Tuple<SocketOpenResult, SocketTransferer> openSocketResult;
            lock (SocketLock)
            {
                if (_socketTransferer != null)
                {
                    throw new InvalidOperationException("Socket already open");
                }
                openSocketResult = OpenSocket(SocketTransferMode.Receive, directory, relativeFileName, bufferSize);
                if (openSocketResult.Item1.Status == FileOpenStatus.Success)
                {
                    _socketTransferer = openSocketResult.Item2;
                }
            }

            return openSocketResult.Item1;
        }

        /// <summary>
        /// Opens a socket on the first port available in a range
        /// specified in the RemoteMachineDescriptor's
        /// filePort and dataPortPoolSize values and starts listening
        /// for a client to connect.  
        /// </summary>
        /// <param name="directory">Local path to the directory where the
        /// file is to be downloaded.</param>
        /// <param name="relativeFileName">Relative path to the file relative to
        /// the base directory.</param>
        /// <param name="bufferSize">Size in bytes of the transmission buffer.</param>
        /// <returns>Whether the file was opened, and if so, the port number.
        /// tappe by the listen.</returns>
        public SocketOpenResult OpenDownloadSocket(
           string directory,
           string relativeFileName,
           int bufferSize)
        {
            string fullPath = PathHelper.Combine(true, directory, relativeFileName);
            fullPath = PathHelper.ExpandEnvironmentVariables(fullPath, true);
            if (!File.Exists(fullPath))
            {
                return new SocketOpenResult { Status = FileOpenStatus.FileDoesNotExist };
            }

            Tuple<SocketOpenResult, SocketTransferer> openSocketResult;
            lock (SocketLock)
            {
                if (_socketTransferer != null)
                {
                    throw new InvalidOperationException("Socket already open");
                }
                openSocketResult = OpenSocket(SocketTransferMode.Send, directory, relativeFileName, bufferSize);
                if (openSocketResult.Item1.Status == FileOpenStatus.Success)
                {
                    _socketTransferer = openSocketResult.Item2;
                }
            }

            return openSocketResult.Item1;
        }

        internal static Tuple<SocketOpenResult, SocketTransferer> OpenSocket(
           SocketTransferMode mode,
           string directory,
           string relativeFileName,
           int bufferSize)
        {
            SocketTransferer socketTransferer;
            try
            {
                socketTransferer = new SocketTransferer(mode, directory, relativeFileName, bufferSize);
            }
            catch (Exception ex)
            {
                SocketMessageUtilities.LogSocketException(
                   string.Format(CultureInfo.CurrentCulture, "Failed to open file {0}/{1}", directory, relativeFileName),
                   ex);
                throw;
            }

            int port = socketTransferer.Listen();
            var socketOpenResult = new SocketOpenResult
            {
                Status = FileOpenStatus.Success,
                Port = port
            };

            return Tuple.Create(socketOpenResult, socketTransferer);
        }

        /// <summary>Closes the socket last opened with OpenUploadSocket or OpenDownloadSocket.</summary>
        /// <param name="port">The port tapped by the listen.</param>
        /// <param name="errorOccurred">If an error has occurred on the client-side socket tansfer, set to true.</param>
        /// <param name="trackUploadedFiles">If true, include the file just closed in the list
        ///    of uploaded files.  (It safe to ignore this for downloads.)
        /// </param>
        public void CloseSocket(int port, bool errorOccurred, bool trackUploadedFiles)
        {
            lock (SocketLock)
            {
                if (_socketTransferer == null)
                {
                    throw new InvalidOperationException("Socket is not open");
                }
                try
                {
                    if (errorOccurred)
                    {
                        return;
                    }

                    _socketTransferer.WaitUntilClosedOrCancelled(null);

                    if (!trackUploadedFiles || _socketTransferer.Mode != SocketTransferMode.Receive)
                    {
                        return;
                    }

                    var fileInfo = new FileInfo(_socketTransferer.LocalFilePath);
                    var relPath = PathHelper.StripOffBaseDirectory(_socketTransferer.LocalDirectory, _socketTransferer.LocalFilePath);
                    var basicFileInfo = new BasicFileInfo(relPath, fileInfo.LastWriteTimeUtc, fileInfo.Length);
                    Utilities.AddFileToUploadedFileList(_socketTransferer.LocalDirectory, basicFileInfo);
                }
                finally
                {
                    _socketTransferer.Close(errorOccurred);
                    _socketTransferer.Dispose();
                    _socketTransferer = null;
                }
            }
        }

        /// <summary>
        /// Reduces the size of the file on local disk, if >= compression threshold.
        /// </summary>
        /// <param name="directory">Path to the directory containing the file</param>
        /// <param name="relativeFileName">Relative path to the file</param>
        /// <param name="compressionThreshold">
        /// A value >= 0, specifying the minimum file size for compression to occur.
        /// If set to 0, compression occurs even for zero-length files.
        /// <para />
        /// If &lt; 0, no compression occurs (no-op).
        /// </param>
        /// <returns>Whether the file on disk has been changed.</returns>
        public bool CompressFileIfNeeded(string directory, string relativeFileName, long compressionThreshold)
        {
            string fullPath = PathHelper.Combine(true, directory, relativeFileName);
            fullPath = PathHelper.ExpandEnvironmentVariables(fullPath, true);
            if (!File.Exists(fullPath))
            {
                return false;
            }

            var result = Utilities.CompressFile(
               fullPath,
               Melmedex.Rsm.Utilities.Compression.Utilities.CompressedOutputFileExtension,
               compressionThreshold,
               true,
               MessageLogger);
            return result == CompressionResult.Success;
        }

        private static void MessageLogger(ILogMessage message)
        {
            var level = (message.Type & LogMessageType.Error) != 0 ? LogLevel.Error : LogLevel.Trace;
            LogService.Log(level, message.Message);
        }

        /// <summary>
        /// Returns the first directory among <paramref name="networkPaths"/>
        /// where a file by the name of <paramref name="markerName"/> exists.
        /// </summary>
        /// <param name="networkPaths">Possible directories</param>
        /// <param name="directoryMappings">Mappings for directories that can't be
        /// mounted directly. Format is string[] { "localDir/path/|common/path", ... }.
        /// </param>
        /// <param name="markerName">Name of the file to search for</param>
        /// <returns>The directory where the file is found</returns>
        public string FindWorkingDirectory(IEnumerable<string> networkPaths, IEnumerable<string> directoryMappings, string markerName)
        {
            try
            {
                if (directoryMappings == null)
                {
                    throw new ArgumentNullException(nameof(directoryMappings));
                }

                if (networkPaths == null)
                {
                    throw new ArgumentNullException(nameof(networkPaths));
                }

                if (networkPaths.Count() == 0)
                {
                    throw new ArgumentException("FindWorkingDirectory: No network directories to search.");
                }

                if (PlatformHelper.IsOnWindows)
                {
                    return FindWorkingDirectory(networkPaths, markerName);
                }

                //The directory mappings collection can potentially contain '~' characters.
                var normalizedDirectoryMappings = directoryMappings
                    .Select(directoryMapping => PathHelper.ExpandEnvironmentVariables(directoryMapping, true)).ToList(); //This is where we expand the '~' characters

                return FindWorkingDirectoryLinux(networkPaths, normalizedDirectoryMappings, markerName);
            }
            catch (Exception ex)
            {
                LogService.LogException(ex);
                throw;
            }
        }

        internal static string FindWorkingDirectoryLinux(IEnumerable<string> networkPaths,
                                                         IEnumerable<string> directoryMappings, string markerName)
        {
            if (networkPaths == null)
            {
                throw new ArgumentNullException(nameof(networkPaths));
            }

            var paths = networkPaths.ToList();
            if (!paths.Any())
            {
                throw new ArgumentException("No network paths provided");
            }

            var possiblePaths = new HashSet<string>(paths);

            var mappings = directoryMappings != null ? directoryMappings.ToList() : new List<string>();
            foreach (var path in paths)
            {
                foreach (var mapping in mappings)
                {
                    if (PathHelper.TryMapNetworkPath(path, mapping, out var mappedDirectory))
                    {
                        possiblePaths.Add(mappedDirectory);
                    }
                }
            }

            //Windows and (standard) Linux will now behave the same, ie, it doesn't
            //matter whether it's a network or local path
            return FindWorkingDirectory(possiblePaths, markerName);
        }

        internal static string FindWorkingDirectory(IEnumerable<string> possiblePaths, string markerName)
        {
            if (string.IsNullOrEmpty(markerName))
            {
                throw new ArgumentNullException(nameof(markerName));
            }

            return possiblePaths.Where(possiblePath => File.Exists(Path.Combine(possiblePath, markerName)))
                .FirstOrDefault();
        }

        /// <summary>
        /// Implementation of IDisposable.Dispose to ensure compliance with contract.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overridable version of the Dispose method, 
        /// that allows classes inherited from this to override frees
        /// any other managed or non-managed objects.
        /// </summary>
        /// <param name="disposing">If set to true, dispose of managed objects.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _socketTransferer?.Dispose();
                    LogService.Log(LogLevel.Trace, "TransferServer2 disposed.");
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Class destructor.
        /// </summary>
        ~TransferServer2()
        {
            Dispose(false);
        }
    }
}
