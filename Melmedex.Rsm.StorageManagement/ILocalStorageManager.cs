using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// This interface is implemented by the File Management Infrastructure (server side),
    /// allowing File Client to analyze the storage value.
    /// </summary>
    public interface ILocalStorageManager
    {
        /// <summary>
        /// Create a unique directory under the specified directory and return its path.
        /// </summary>
        /// <param name="baseDirectory">Create the unique directory under here</param>
        /// <returns>Full path of new directory</returns>
        string CreateDirectory(string baseDirectory);

        /// <summary>
        /// Delete a directory
        /// </summary>
        /// <param name="directory">The full path of the directory to delete</param>
        /// <param name="recursive">
        /// Delete all subdirectories and files in the directory
        /// </param>
        void DeleteDirectory(string directory, bool recursive);

        /// <summary>
        /// Delete files in the specified directory (full paths specified in 'files').
        /// </summary>
        /// <remarks>
        /// This function deletes the files even if the caller does not have permission to write in 'directory',
        /// ASSUMING that the caller was the creator of the 'directory' and the 'files' within.
        /// 
        /// Used to remove extra files in the temp directory created by the server just for the storage transfer.
        /// </remarks>
        /// <param name="directory">The full path to the directory containing the files</param>
        /// <param name="files">Full paths to the files to be deleted</param>
        void DeleteFiles(string directory, IEnumerable<string> files);

        /// <summary>
        /// Return files in the directory that match the search patterns.
        /// </summary>
        /// <param name="directory">The directory to search</param>
        /// <param name="searchPatterns">Only include files with the specified extensions.  If null, then all files are included.</param>
        /// <param name="exclusions">Exclude patterns.</param>
        /// <returns>Full paths of the files in the directory</returns>
        ReadOnlyCollection<string> FindMatchingFiles(string directory, IEnumerable<string> searchPatterns, IEnumerable<string> exclusions);

        /// <summary>
        /// Gets the path with its environment variables (if any) fully expanded
        /// </summary>
        /// <param name="path">Path to expand</param>
        /// <returns>Expanded path</returns>
        string GetExpandedPath(string path);
    }
}
