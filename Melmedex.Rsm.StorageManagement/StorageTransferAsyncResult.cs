using System;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.StorageManagement.Factories;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Runs one upload or download against a storage id; the package is built at construction, so
    /// definition errors show up before Start.
    /// </summary>
    internal class StorageTransferAsyncResult : AbstractStorageAsyncResult<IStorageTransferResult>, IStorageTransferAsyncResult
    {
        readonly FileTransferDirection _direction;
        readonly TransferPackage _package;
        readonly AddMessagesCallback _addMessageCallback;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">Storage Id object.</param>
        /// <param name="direction">Transfer direction.</param>
        /// <param name="targetDirectory">Target directory.</param>
        /// <param name="fhd">File handling definition object.</param>
        /// <param name="addMessagesCallback">Delegate used to capture messages generated from scheduler commands</param>
        /// <param name="configurationDirectory">Configuration directory.</param>
        /// <param name="historyManager">History manager storing the log entries.</param>
        /// <param name="storageFactory">Storage factory to be used to generate required objects.</param>
        public StorageTransferAsyncResult(Id id, FileTransferDirection direction, string targetDirectory, FileHandlingDefinition fhd, AddMessagesCallback addMessagesCallback, string configurationDirectory, IHistoryManager historyManager,
            IStorageManagementFactory storageFactory)
            : base(id, configurationDirectory, historyManager, storageFactory)
        {
            _direction = direction;
            // Patterns are read from the definition now; changes made to fhd afterwards do not
            // affect this transfer.
            _package = CreateTransferPackage(_direction, targetDirectory, fhd);
            _addMessageCallback = addMessagesCallback;
        }

        /// <summary>
        /// Template method that invokes the necesary actions for uploading and downloading files to the the given storage object
        /// </summary>
        /// <returns>Result from operation.</returns>
        protected override IStorageTransferResult DoTaskOperation()
        {
            try
            {
                IStorageManagement managementObject = StorageUtilities.CreateStorageManagementObject(StorageManagementFactory, StorageId);

                // The cancellation wait handle is passed down so the storage manager can stop a
                // transfer in progress.
                var transferResult = managementObject.Transfer(StorageId.RealId, _package, _addMessageCallback, CancellationTokenSource.Token.WaitHandle);

                HistoryManager.UpdateLog(StorageId, transferResult.LogMessages);

                // Files and tags are copied into a serializable result so they can cross process
                // boundaries.
                return new StorageTransferResult(transferResult.Success, transferResult.FilesTransferred, transferResult.TagsOrNames);
            }
            catch (Exception e)
            {
                // The direction name fills the verb, for example "Uploading" or "Downloading".
                LogService.Log(LogLevel.Error, SystemMessage.Format("Exception {0}ing files: {1}", _direction.ToString(), e.Message));
                throw;
            }
        }

        /// <summary>
        /// Architecture is left Undefined here; the manager chosen from the storage id supplies the
        /// real back end.
        /// </summary>
        private static TransferPackage CreateTransferPackage(FileTransferDirection direction, string localDirectory, FileHandlingDefinition fhd)
        {
            // Maps the client-side direction enum onto the transfer package's own enum; any value
            // other than Upload becomes Download.
            return new TransferPackage(direction == FileTransferDirection.Upload ? TransferDirection.Upload : TransferDirection.Download, StorageArchitecture.Undefined)
            {
                LocalPath = localDirectory,
                Files = fhd.GetAllSearchPatterns(direction),
                Exclusions = fhd.GetSearchPatterns("exclude", direction),
                TrackUploadFiles = fhd.TrackUploadedFiles,
                Volatile = fhd.VolatileFiles
            };
        }
    }
}
