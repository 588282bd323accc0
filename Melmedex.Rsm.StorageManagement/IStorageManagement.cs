using System.Collections.Generic;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement
{
	/// <summary>
	/// RSM File Management interface for managing remote file storage.
	/// </summary>
	public interface IStorageManagement
	{
        /// <summary>
        /// Gets the storage architecture implemented by this file management implementation.
        /// </summary>
        StorageArchitecture Architecture { get; }

        /// <summary>
        /// Gets the generic UNC path of storage that is defined by this file management implementation.
        /// </summary>
        /// <param name="id">The unique storage ID</param>
        string PlatformDependentPath(string id);

        /// <summary>
        /// Updates the ID using the file management architecture's rules for converting from one architecture to another.
        /// </summary>
        /// <remarks>
        /// This method is used exclusively by Cluster Performance, whose units of transfer are 'Job'es (e.g. 8d29a167-e365-470d-b46c-8e37b7fbafe1-MACHINE) and
        /// 'SubJob'es (e.g. 8d29a167-e365-470d-b46c-8e37b7fbafe1-MACHINE-192.168.32.177:57534:35007:E46D718C)
        /// 
        /// From the storage management perspective, we ignore the portions of the client and server ids that have to do with 'Jobs'
        /// and keep those that have to do with 'SubJob's and update the port numbers if they need to be updated.
        /// 
        /// Necessary because storage manager does not have access to Jobs.
        /// </remarks>
        /// <param name="id">The current ID</param>
        /// <param name="port">The port number we should be using (from the scheduler)</param>
        /// <returns>The updated ID</returns>
        string UpdatePersistedStorageId(string id, int port);

        /// <summary>
        /// Gets the queue of messages from the last operation (one of Create, Transfer, or Release).
        /// </summary>
        IEnumerable<ILogMessage> LogMessages { get; }
        
        /// <summary>
        /// Create the storage based on the specified requirements obtained from a 'direct' job.
        /// </summary>
        /// <param name="requirements">Requirements</param>
        /// <returns>Creation result</returns>
        ICreationResult Create(IStorageRequirements requirements);

        /// <summary>
        /// Transfer the transfer package to the storage identified by id, blocking until complete.
        /// </summary>
        /// <param name="id">The storage to update</param>
        /// <param name="package">The package that identifies the files to transfer</param>
        /// <param name="addMessagesCallback">Receives the messages produced by the transfer</param>
        /// <param name="cancelHandle">The caller can ask that the transfer be cancelled, the result of which will be Cancelled</param>
        /// <returns>The result of the transfer</returns>
        ITransferResult Transfer(string id, TransferPackage package, AddMessagesCallback addMessagesCallback, System.Threading.WaitHandle cancelHandle);

        /// <summary>
        /// Release the storage.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <returns>Result of the release.</returns>
        IReleaseResult Release(string id);

        /// <summary>
        /// Analyze current storage properties
        /// </summary>
        /// <param name="id">Storage Id to analyze</param>
        /// <returns>Analysis result.</returns>
        IContentsResult Contents(string id);
    }
}
