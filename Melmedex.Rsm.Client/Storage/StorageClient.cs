/*
 * Exposes storage operations to clients: create a storage area on a queue, upload to it, download
 * from it and release it. Each call obtains a storage-management client from the factory's
 * StorageManagementCreator and starts the asynchronous operation on it. Each call then wraps the
 * returned handle in a client-side async result. For the transfer and release calls, the persisted
 * id string is first turned back into a storage id with that same client's ResumeId.
 */
using Melmedex.Rsm.Client.Native;
using Melmedex.Rsm.Client.Native.Utilities;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.Client.Core.Data.Submission;
using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Storage
{
    public class StorageClient
    {
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;


        /// <summary>
        /// Uses the default factory. The internal constructor lets another factory be supplied and
        /// rejects a null one.
        /// </summary>
        public StorageClient() : this(JobManagementObjectFactory.CreateDefault()) { }

        internal StorageClient(JobManagementObjectFactory jobManagementObjectFactory)
        {
            if (jobManagementObjectFactory == null) { throw new ArgumentNullException("jobManagementObjectFactory"); }
            _jobManagementObjectFactory = jobManagementObjectFactory;
        }

        public ICreateStorageAsyncResult CreateStorageAsync(StorageDestination destination)
        {
            IStorageManagementClient storageClient = _jobManagementObjectFactory.StorageManagementCreator();
            // Only the destination's queue name is passed to storage management.
            return new CreateStorageAsyncResult(storageClient.CreateStorageAsync(destination.Queue));
        }

        public ITransferStorageAsyncResult UploadAsync(string persistedStorageId, string clientDirectory, JobFileHandlingDefinition filesDefinition)
        {
            IStorageManagementClient storageClient = _jobManagementObjectFactory.StorageManagementCreator();
            // The client's file handling rules are converted to the storage-management form before
            // the transfer starts.
            FileHandlingDefinition filesDefinitionToJmForm = DataModelConversions.ToJobManagementForm(filesDefinition);
            return new TransferStorageAsyncResult(storageClient.UploadStorageAsync(storageClient.ResumeId(persistedStorageId), clientDirectory, filesDefinitionToJmForm));
        }

        public ITransferStorageAsyncResult DownloadAsync(string persistedStorageId, string clientDirectory, JobFileHandlingDefinition filesDefinition)
        {
            IStorageManagementClient storageClient = _jobManagementObjectFactory.StorageManagementCreator();
            FileHandlingDefinition filesDefinitionToJmForm = DataModelConversions.ToJobManagementForm(filesDefinition);
            // Takes the same steps as UploadAsync, but starts a download instead of an upload.
            return new TransferStorageAsyncResult(storageClient.DownloadStorageAsync(storageClient.ResumeId(persistedStorageId), clientDirectory, filesDefinitionToJmForm));
        }

        public IReleaseStorageAsyncResult ReleaseAsync(string persistedStorageId)
        {
            IStorageManagementClient storageClient = _jobManagementObjectFactory.StorageManagementCreator();
            return new ReleaseStorageAsyncResult(storageClient.ReleaseStorageAsync(storageClient.ResumeId(persistedStorageId)));
        }
    }
}
