using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// FileManager encapsulate how a specific grouping of machines/hosts communicate and storage is used or implements its own way of finding a directory path that will resolve on both file client machine and remote machine.
    /// </summary>
    public interface IStorageProvider : IDisposable
    {
        #region Sender-side
        /// <summary>
        /// Method used by caller side only to find/create a "working directory".
        /// </summary>
        /// <param name="location">Base directory for remote file storage working directory</param>
        /// <returns>Path on remote machine for working directory</returns>
        /// <remarks>
        /// When the caller creates a new remote work dir we find a file name that resolves on the remote machine
        /// while having avoided making a 'connection' back to the service which would presumably result
        /// in a NTLM account mapping error.
        /// 
        /// <seealso cref="FindLocation"/>
        /// </remarks>
        string CreateStorage(string location);

        /// <summary>
        /// Method used by caller side only to delete a "working directory".
        /// </summary>
        /// <param name="location">Base directory for remote file storage working directory</param>
        /// <remarks>
        /// <seealso cref="CreateStorage"/>
        /// </remarks>
        void DeleteStorage(string location);

        /// <summary>   For the package, determines which files will be matched. </summary>
        ///
        /// <exception cref="ArgumentNullException">    Thrown when one or more required arguments are null. </exception>
        ///
        /// <param name="packageToMatch">   The package to get files for </param>
        ///
		/// <returns>   An array of local paths to files that match the package criteria </returns>
        ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch);

        /// <summary>   Try to find a path to a working directory that:
        ///              - is a UNC path (if machine is Windows)
        ///              - exists and is writeable
        ///              - has identical path when resolved from local and remote machines
        ///              - preferably shared </summary>
        /// <remarks>
        /// If not UNC then
        /// 
        /// We try the following:
        ///  - do any mappings (e.g. O:\mydir -> /home/friend/sharedstuff) then look for marker in directory
        ///  - look remotely for a path in 'uncPaths'
        ///  - Fallback; generate a new working directory
        ///  
        /// On windows systems with active shares, we try to use a network share.  Typically this will be on a scratch filesystem on the remote machine.
        /// If there are no active shares, we create a new working directory under the specified baseDir that is unique.
        /// 
        /// When we find a new path that resolves uniquely on both machines, the path we return does not map to the correct share.  The next call to FindLocation will find the working directory that we just created.
        /// </remarks>
        /// <param name="networkPaths">Alternate UNC paths (from cluster configuration) if needed to resolve the storage directory</param>
        /// <param name="mappings">Paths to map incoming directories to, overriding alternate paths found in the cluster configuration</param>
        /// <param name="markerName">Name of marker file indicating that an existing directory can be used instead of creating another working directory</param>
        /// <returns>Local and remote path to the file storage working directory</returns>
        string FindLocation(IEnumerable<string> networkPaths, IEnumerable<string> mappings, string markerName);
        #endregion

        #region handled by both sender and receiver (download files and upload files respectively)

        /// <summary>
        /// Gets the identifier of the current package transfer.
        /// </summary>
        int Id { get; }

        /// <summary>
        /// Gets the percentage of the current package that has been transferred.
        /// </summary>
        int Progress { get; }

        /// <summary>
        /// Gets the time when the current package transfer was completed.
        /// </summary>
        DateTime TimeCompleted { get; }

        /// <summary>
        /// Gets the size of the whole package being transferred.
        /// </summary>
        long PackageSize { get; }

        /// <summary>
        /// Gets the size of the part of the package that has been transferred.
        /// </summary>
        long SizeTransferred { get; }

        /// <summary>
        /// Gets the erorr that could have occurred in the transfer of the current package.
        /// </summary>
        TransferError Error { get; }

        /// <summary>
        /// Gets the log or queue of messages corresponding to the most recent operation on the current package.
        /// </summary>
        MessageCollection Messages { get; }

        /// <summary>
        /// Cancel the current package transfer operation.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Start the current package transfer.
        /// </summary>
        void Start();

        /// <summary>
        /// Performs the transfer of the current package and then waits until the transfer is complete.
        /// </summary>
        /// <param name="cancelHandle">Signaled by the caller to cancel the transfer</param>
        bool StartAndWaitUntilComplete(System.Threading.WaitHandle cancelHandle);

        /// <summary>   When called, the manager provides a list of all messages currently available
        /// for this job and will keep providing messages until we specifically tell
        /// it that we are not interested in getting any more of these messages </summary>
        /// <returns>   set of messages for current job </returns>
        List<ILogMessage> MessagesFrom(int startFrom);

        /// <summary>
        /// Gets the messages of the current job and clears them.
        /// </summary>
        /// <remarks>
        /// This means calling Queue.Delete for every message obtained.
        /// </remarks>
        List<ILogMessage> GetMessagesAndClear();
        #endregion
    }

}
