using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.StorageManagement.UserProxy.Socket;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// The interface for the transfer server.
    /// </summary>
    public interface ITransferServer : IDisposable
    {
        /// <summary>
        /// Is the server active.
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Returns the file size of a local path
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns>File size in bytes</returns>
        /// <remarks>
        /// Return value is in bytes; this method does not use mappings.
        /// </remarks>
        long GetFileSize(string filePath);

        /// <summary>
        /// Returns the size in bytes of the files in the package
        /// </summary>
        /// <param name="packageToMatch">Package to match</param>
        /// <returns>Total size in bytes</returns>
        long GetPackageSize(TransferPackage packageToMatch);

        /// <summary>
        /// Returns the files in the package, but without the full paths. This method does not throw exceptions
        /// that <see cref="GetMatchingFiles(TransferPackage)"/> does (such as missing directory).
        /// </summary>
        /// <param name="packageToMatch">Package to match</param>
        /// <returns><see cref="ReadOnlyCollection{T}"/> of <see cref="string"/> relative paths of the matching files</returns>
        ReadOnlyCollection<string> GetMatchingFiles(TransferPackage packageToMatch);

        /// <summary>
        /// Returns the files in the package resulting from the accumulated packages
        /// </summary>
        /// <param name="packageToMatch">Package to match</param>
        /// <param name="returnFullPath">Whether to return full or relative file path</param>
        /// <param name="excludePreviouslyUploaded">Whether to exclude previously uploaded files</param>
        /// <returns>List of matching file paths</returns>
        ReadOnlyCollection<string> GetMatchingFiles(TransferPackage packageToMatch, bool returnFullPath, bool excludePreviouslyUploaded);

        /// <summary>
        /// Returns whether file exists or not.
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <returns>True if file exists, False otherwise</returns>
        bool FileExists(string filePath);

        /// <summary>
        /// Create directory if specified path doesn't exist
        /// </summary>
        void CreateDirectory(string directory);

        /// <summary>
        /// Create a unique directory under the specified directory and return its path.
        /// </summary>
        /// <param name="baseDirectory">Create the unique directory under here</param>
        /// <returns>Full path of new directory</returns>
        string CreateUniqueDirectory(string baseDirectory);

        /// <summary>
        /// Try to find a path to a working directory that:
        ///  - is a UNC path (if machine is Windows)
        ///  - exists and is writeable
        ///  - contains a "marker" that identifies the path as being shareable
        ///  - has identical path when resolved from local and remote machines
        ///  - preferably shared
        /// </summary>
        /// <param name="networkPaths">Network share paths to try</param>
        /// <param name="directoryMappings">Environment mappings (e.g. P: -> /scratch/projects/mine)</param>
        /// <param name="markerName">Name of marker (file or subdirectory) that indicates a path is shareable</param>
        /// <returns>Common path that resolves on both machines, or null if not found</returns>
        /// <remarks>
        /// If not UNC then
        /// 
        /// We try the following:
        ///  - do any mappings (e.g. O:\mydir -> /home/friend/sharedstuff) then look for marker in directory
        ///  - Fallback; generate a new working directory
        /// </remarks>
        string FindWorkingDirectory(IEnumerable<string> networkPaths, IEnumerable<string> directoryMappings, string markerName);

        /// <summary>
        /// Delete specified directory
        /// </summary>
        void DeleteDirectory(string directory, bool recursive);

        /// <summary>
        /// Gets the full expanded path from the supplied value that is possibly encoded in an environment variable.
        /// </summary>
        /// <param name="path">Path to expand</param>
        /// <returns>Full expanded path</returns>
        string GetExpandedPath(string path);

        /// <summary>
        /// On Linux, converts a UNC path to its local equivalent (e.g. \\somemachine\somescratch\blah -> /scratch/blah)
        /// </summary>
        /// <param name="uncSharePath">UNC path to convert to local path</param>
        /// <returns>Local path equivalent of UNC path</returns>
        /// <remarks>
        /// If pathToTest is not a UNC path, the OS on which this library is running is Windows, or uncSharePath doesn't start with standard UNC source name,
        /// original path passed will be returned.
		/// 
		/// If uncSharePath represents a share that resolves to multiple locations, the first location is returned
        /// </remarks>
        string GetLocalPathFromUnc(string uncSharePath);

        /// <summary>
        /// Open a socket to transfer the file to the directory.  The file name returned in <see cref="SocketOpenResult.FilePath"/>
        /// might be different from the file name specified by the argument (i.e. when the destination file name already exists).
        /// </summary>
        /// <param name="directory">Directory where the file will be transferred to.</param>
        /// <param name="relativeFileName">The relative file name</param>
        /// <param name="bufferSize">The socket buffer size.</param>
        /// <param name="overwrite">if <c>true</c>, the file, if any, will be overwritten during the transfer.</param>
        /// <returns>Socket open result that provides the socket port, the full filename, and the open status.</returns>
        SocketOpenResult OpenUploadSocket(string directory, string relativeFileName, int bufferSize, bool overwrite);

        /// <summary>
        /// Open a socket to download the file into the directory.  A suffix is added if the destination file already exists, and we're
        /// not in overwrite mode (to be able to download a file with the same name as one that already exists in the directory).
        /// The directory is created if it doesn't exist.
        /// </summary>
        /// <param name="directory">Path on remote machine of file that we want to read.</param>
        /// <param name="relativeFileName">The relative file name</param>
        /// <param name="bufferSize">Size in bytes of the socket buffer used during the transfer</param>
        /// <returns>Socket open result that provides the socket port, the full filename, and the open status.</returns>
        SocketOpenResult OpenDownloadSocket(string directory, string relativeFileName, int bufferSize);

        /// <summary>
        /// Close the socket thread specified by the port
        /// </summary>
        /// <param name="port">Local port on which socket connection is being closed</param>
        /// <param name="errorOccurred">True if cancelled or failure</param>
        /// <param name="trackUploadedFiles">Keep track of uploaded files and include global statistics in log file messages</param>
        void CloseSocket(int port, bool errorOccurred, bool trackUploadedFiles);

        /// <summary>
        /// Compresses the specified file in the specified directory if the compression threshold
        /// is surpassed
        /// </summary>
        /// <param name="directory">Full path of directory containing file.</param>
        /// <param name="relativeFileName">Relative file name to be compressed, qualified by '&lt;n&gt;..' to access N parent directories, if any (e.g. "Dir/Dir2/File.foo" or "../File.foo").</param>
        /// <param name="compressionThreshold">The minimum file size threshold (in bytes) over which file will be candidate for compression.</param>
        /// <returns>True if the file was compressed and already existed; false if compression wasn't needed or successfull.</returns>
        bool CompressFileIfNeeded(string directory, string relativeFileName, long compressionThreshold);
    }
}
