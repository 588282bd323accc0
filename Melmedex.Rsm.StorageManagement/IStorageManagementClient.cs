using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Interface used to communicate with Cluster Management (ClusterManager.exe)
    /// </summary>
    internal interface IStorageManagementClient
    {
        /// <summary>
        /// Gets or sets the history manager that tracks all operations and is used to cancel the last operation.
        /// </summary>
        ManagementUtilities.History.IHistoryManager HistoryManager { get; set; }

        /// <summary>
        /// Resume the id that was persisted to disk.
        /// </summary>
        Id ResumeId(string persistedId);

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
        /// <param name="persistedId">The current ID</param>
        /// <param name="port">The port number we should be using (from the scheduler)</param>
        /// <returns>The updated ID</returns>
        string UpdatePersistedStorageId(string persistedId, int port);

		/// <summary>
		/// Gets the path of a transferred file or folder.  For instance, we transfer just 'RCFiles.zip', but we might want the full path to 'RCFiles.zip'
		/// </summary>
		/// <param name="persistedId">persisted storage id</param>
		/// <returns>path to the current storage location</returns>
		string PlatformDependentPath(string persistedId);

		/// <summary>
		/// Creation needs only a queue name. The Id that the upload, download, release and contents
		/// calls take has the same type as IStorageCreationResult.StorageId.
		/// </summary>
		IStorageCreationAsyncResult CreateStorageAsync(string queue);
		/// <summary>
		/// The two upload overloads differ only by the AddMessagesCallback that receives the
		/// transfer's messages.
		/// </summary>
		IStorageTransferAsyncResult UploadStorageAsync(Id storageId, string sourceDirectory, FileHandlingDefinition uploadDefinition);
		IStorageTransferAsyncResult UploadStorageAsync(Id storageId, string sourceDirectory, FileHandlingDefinition uploadDefinition, AddMessagesCallback addMessagesCallback);
        /// <summary>
        /// Matches the upload pair, but here the directory is the destination rather than the
        /// source.
        /// </summary>
        IStorageTransferAsyncResult DownloadStorageAsync(Id storageId, string destinationDirectory, FileHandlingDefinition downloadDefinition);
        IStorageTransferAsyncResult DownloadStorageAsync(Id storageId, string destinationDirectory, FileHandlingDefinition downloadDefinition, AddMessagesCallback addMessagesCallback);
		IStorageReleaseAsyncResult ReleaseStorageAsync(Id storageId);
		IStorageContentsAsyncResult GetContentsStorageAsync(Id storageId);
		/// <summary>
		/// Unlike the members above, this call is synchronous and returns the JobLog directly
		/// instead of an async result.
		/// </summary>
		JobLog GetLog(Id id, LogState logState);
	}
}
