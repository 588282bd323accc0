/*
 * Fetches the file list of an existing storage as an async operation: the back end is chosen from
 * the storage Id and asked for the contents of its RealId, and its log messages are appended to
 * that storage's history before a serializable StorageContentsResult is returned. Failures are
 * logged and rethrown, and SetComplete still runs in the base TaskOperation.
 */
namespace Melmedex.Rsm.StorageManagement
{
    using System;

    using Melmedex.Rsm.ManagementUtilities;
    using Melmedex.Rsm.ManagementUtilities.History;
    using Melmedex.Rsm.StorageManagement.Factories;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// Encapsulates the cancellable async result for storage contents
    /// </summary>
    internal class StorageContentsAsyncResult : AbstractStorageAsyncResult<IStorageContentsResult>, IStorageContentsAsyncResult
    {
        public StorageContentsAsyncResult(Id id, string configurationDirectory, IHistoryManager historyManager, IStorageManagementFactory storageFactory)
            : base(id, configurationDirectory, historyManager, storageFactory)
        {
        }

        protected override IStorageContentsResult DoTaskOperation()
        {
            try
            {
                IStorageManagement storageManagement = StorageUtilities.CreateStorageManagementObject(StorageManagementFactory, StorageId);

                // Contents receives the platform id in RealId, not the Id object; the history log
                // is updated before the result is built, so messages are recorded even when
                // Success is false.
                IContentsResult storageContents = storageManagement.Contents(StorageId.RealId);
                HistoryManager.UpdateLog(StorageId, storageContents.LogMessages);
                return new StorageContentsResult(storageContents.Success, storageContents.FilesTransferred);
            }
            catch (Exception Ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format("Exception getting storage contents: {0}", Ex.Message));
                throw;
            }
        }
    }
}
