using System;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.StorageManagement.Factories;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Releases the storage named by the id on a background task and records the manager's log
    /// messages in history.
    /// </summary>
    internal class StorageReleaseAsyncResult : AbstractStorageAsyncResult<IStorageReleaseResult>, IStorageReleaseAsyncResult
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">Storage Id object.</param>
        /// <param name="configurationDirectory">Configuration directory.</param>
        /// <param name="historyManager">History manager storing the log entries.</param>
        /// <param name="storageFactory">Storage factory to be used to generate required objects.</param>
        public StorageReleaseAsyncResult(Id id, string configurationDirectory, IHistoryManager historyManager, IStorageManagementFactory storageFactory)
            : base(id, configurationDirectory, historyManager, storageFactory)
        {
        }

        /// <summary>
        /// Template method that invokes the necesary actions for releasing storage
        /// </summary>
        /// <returns>Result from operation.</returns>
        protected override IStorageReleaseResult DoTaskOperation()
        {
            try
            {
                // The manager type comes from the architecture encoded in the id, so a release
                // goes to the back end that created the storage.
                IStorageManagement managementObject = StorageUtilities.CreateStorageManagementObject(StorageManagementFactory, StorageId);

                IReleaseResult managerResult = managementObject.Release(StorageId.RealId);

                // History is updated before the result is built, so the log already holds these
                // messages when the result is seen.
                HistoryManager.UpdateLog(StorageId, managerResult.LogMessages);

                // Only the success flag is carried over; the log messages live in history alone.
                return new StorageReleaseResult(managerResult.Success);
            }
            catch (Exception e)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format("Exception Releasing storage: {0}", e.Message));
                // Rethrown after logging so the async result sees the original exception with its
                // stack trace intact.
                throw;
            }
        }
    }
}
