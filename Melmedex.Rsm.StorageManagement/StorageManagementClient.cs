using System;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.StorageManagement.Factories;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Provides a convenient access point to the storage creation, upload, download, release, and log retrieval services.
    /// </summary>
    public class StorageManagementClient : IStorageManagementClient
    {
        /// <summary>
        /// Null unless set through an internal constructor; it is handed unchanged to every async
        /// result this client starts.
        /// </summary>
        internal string ConfigurationDirectory { get; set; }

        /// <summary>
        /// Chosen once at construction and passed to each operation so that it builds the
        /// per-architecture storage managers; tests can swap it through the internal constructors.
        /// </summary>
        internal IStorageManagementFactory StorageManagementFactory { get; set; }

        /// <summary>
        /// Public and settable, so it can be replaced or set to null after construction; GetLog
        /// checks for null, while the async operations receive whatever value it holds when they
        /// are started.
        /// </summary>
        public IHistoryManager HistoryManager { get; set; }

  
        /// <summary>
        /// Default constructor
        /// </summary>       
        public StorageManagementClient()
            : this(Factories.StorageManagementFactory.CreateDefaultFactory())
        {
        }

        /// <summary>
        /// Constructor for internal needs where specifying a factory is useful.
        /// </summary>
        /// <param name="factory">Factory used to generate new objects.</param>
        internal StorageManagementClient(IStorageManagementFactory factory)
            : this(factory, null)
        {
        }

        /// <summary>
        /// Constructor for internal needs where specifying a configuration directory is useful.
        /// </summary>
        /// <param name="configurationDirectory">Configuration directory to use.</param>
        internal StorageManagementClient(string configurationDirectory)
            : this(Factories.StorageManagementFactory.CreateDefaultFactory(), configurationDirectory)
        {
        }

        /// <summary>
        /// Constructor for internal user only. Specifies a factory and a configurationDirectory
        /// </summary>
        internal StorageManagementClient(IStorageManagementFactory factory, string configurationDirectory)
        {
            // A null directory is stored as is; no default is substituted here.
            ConfigurationDirectory = configurationDirectory;
            StorageManagementFactory = factory;
            // Every client gets its own JobHistoryManager, so logs written by one client's
            // operations are read back through that same instance unless the property is replaced.
            HistoryManager = new JobHistoryManager();
        }

        /// <summary>
        /// Resume an operation from a persisted job identifier. If the Id corresponds to an ongoing operation, the
        /// Status object will provide which operation has been performed to that point.
        /// </summary>
        /// <param name="persistedId">A string corresponding to a PersistableId</param>
        /// <returns>An Id object resuming storage manager information.</returns>
        public Id ResumeId(string persistedId)
        {
            // Rebuilds the Id from its persisted string without contacting storage.
            return Id.CreateFromPersistedId(persistedId);
        }

        /// <summary>
        /// Updates the persisted Storage ID with the current port.
        /// </summary>
        /// <param name="persistedId">Persisted storage ID.</param>
        /// <param name="port">New port.</param>
        /// <returns>Persistable storage ID.</returns>
        public string UpdatePersistedStorageId(string persistedId, int port)
        {
            // The persisted string is parsed first so the architecture inside it picks which
            // manager rewrites the port.
            var id = ResumeId(persistedId);
            return StorageUtilities.UpdatePersistedStorageId(id, port, StorageManagementFactory);
        }

        /// <summary>
        /// Return a platform dependant path to the given storage Id. The path will depend on OS.
        /// </summary>
        /// <param name="persistedId">Persisted job identifier.</param>
        /// <returns>A platform dependent path.</returns>
        public string PlatformDependentPath(string persistedId)
        {
            var id = ResumeId(persistedId);
            // The manager is chosen from the architecture stored in the id, so the same call
            // returns different path styles for different back ends.
            return StorageUtilities.GetPlatformDependentPath(id, StorageManagementFactory);
        }

        /// <summary>
        /// Creates a storage for a given architecture and cluster with a given configuration (starts automatically)
        /// </summary>
        /// <param name="queue">Cluster/queue</param>
        /// <returns>IAsyncResult to use with CreateStorageCompleted()</returns>
        public IStorageCreationAsyncResult CreateStorageAsync(string queue)
        {
            // An empty queue is rejected with ArgumentNullException as well, not
            // ArgumentException.
            if (string.IsNullOrEmpty(queue)) throw new ArgumentNullException("queue");
            var asyncResult = new StorageCreationAsyncResult(queue, ConfigurationDirectory, HistoryManager, StorageManagementFactory);
            // The operation starts before the result is returned; callers only track it and never
            // start it themselves.
            asyncResult.Start();

            return asyncResult;
        }

        /// <summary>
        /// Performs upload asynchronously.
        /// </summary>
        /// <param name="storageId">Storage Id to upload to.</param>
        /// <param name="sourceDirectory">Source directory.</param>
        /// <param name="uploadDefinition">File handling definition.</param>
        /// <param name="addMessagesCallback">Delegate used to capture messages generated from scheduler commands</param>
        /// <returns>Async result object that can be used to track operation status.</returns>
        public IStorageTransferAsyncResult UploadStorageAsync(Id storageId, string sourceDirectory, FileHandlingDefinition uploadDefinition, AddMessagesCallback addMessagesCallback)
        {
            // sourceDirectory is not checked here; it goes straight into the transfer package as
            // the local path.
            if (storageId == null) throw new ArgumentNullException("storageId");
            if (uploadDefinition == null) throw new ArgumentNullException("uploadDefinition");
            // The same transfer class serves both directions; only the direction flag differs from
            // the download path.
            var asyncResult = new StorageTransferAsyncResult(storageId, FileTransferDirection.Upload, sourceDirectory, uploadDefinition, addMessagesCallback, ConfigurationDirectory, HistoryManager, StorageManagementFactory);
            asyncResult.Start();

            return asyncResult;
        }

        /// <summary>
        /// Performs upload asynchronously.
        /// </summary>
        /// <param name="storageId">Storage Id to upload to.</param>
        /// <param name="sourceDirectory">Source directory.</param>
        /// <param name="uploadDefinition">File handling definition.</param>
        /// <returns>Async result object that can be used to track operation status.</returns>
        public IStorageTransferAsyncResult UploadStorageAsync(Id storageId, string sourceDirectory, FileHandlingDefinition uploadDefinition)
        {
            // Passing a null callback means scheduler messages are not captured by the caller.
            return UploadStorageAsync(storageId, sourceDirectory, uploadDefinition, null);
        }

        /// <summary>
        /// Performs download asynchronously.
        /// </summary>
        /// <param name="storageId">Storage Id to download from.</param>
        /// <param name="destinationDirectory">Destination directory locally.</param>
        /// <param name="downloadDefinition">File handling definition.</param>
        /// <param name="addMessagesCallback">Delegate used to capture messages generated from scheduler commands</param>
        /// <returns>Async result object that can be used to track operation status.</returns>
        public IStorageTransferAsyncResult DownloadStorageAsync(Id storageId, string destinationDirectory, FileHandlingDefinition downloadDefinition, AddMessagesCallback addMessagesCallback)
        {
            if (storageId == null) throw new ArgumentNullException("storageId");
            if (downloadDefinition == null) throw new ArgumentNullException("downloadDefinition");
            // destinationDirectory becomes the package's local path, just as the source directory
            // does for an upload.
            var asyncResult = new StorageTransferAsyncResult(storageId, FileTransferDirection.Download, destinationDirectory, downloadDefinition, addMessagesCallback, ConfigurationDirectory, HistoryManager, StorageManagementFactory);
            asyncResult.Start();

            return asyncResult;
        }

        /// <summary>
        /// Performs download asynchronously.
        /// </summary>
        /// <param name="storageId">Storage Id to download from.</param>
        /// <param name="destinationDirectory">Destination directory locally.</param>
        /// <param name="downloadDefinition">File handling definition.</param>
        /// <returns>Async result object that can be used to track operation status.</returns>
        public IStorageTransferAsyncResult DownloadStorageAsync(Id storageId, string destinationDirectory, FileHandlingDefinition downloadDefinition)
        {
            // Passing a null callback means scheduler messages are not captured by the caller.
            return DownloadStorageAsync(storageId, destinationDirectory, downloadDefinition, null);
        }

        /// <summary>
        /// Release a storage for a given architecture (starts automatically)
        /// </summary>
        /// <param name="storageId">Storage Id to release.</param>
        /// <returns>Async result object that can be used to track operation status.</returns>
        public IStorageReleaseAsyncResult ReleaseStorageAsync(Id storageId)
        {
            if (storageId == null) throw new ArgumentNullException("storageId");
            var asyncResult = new StorageReleaseAsyncResult(storageId, ConfigurationDirectory, HistoryManager, StorageManagementFactory);
            // Release runs in the background; its success flag arrives in the result, not as a
            // return value here.
            asyncResult.Start();

            return asyncResult;
        }

        /// <summary>
        /// Get the directory contents for a given architecture (starts automatically)
        /// </summary>
        /// <param name="storageId">Storage Id object.</param>
        /// <returns>IAsync result that can be passed to GetDirectoryContentsCompleted().</returns>
        public IStorageContentsAsyncResult GetContentsStorageAsync(Id storageId)
        {
            if (storageId == null) throw new ArgumentNullException("storageId");
            var asyncResult = new StorageContentsAsyncResult(storageId, ConfigurationDirectory, HistoryManager, StorageManagementFactory);
            // Starts immediately, like the other operations on this client.
            asyncResult.Start();

            return asyncResult;
        }

        /// <summary>
        /// Performs a log query for the given storage object.
        /// </summary>
        /// <param name="id">Storage Id object</param>
        /// <param name="logState">Defines the history and max lines to be retrieved</param>
        /// <returns>JobLog object containing log information</returns>
        public JobLog GetLog(Id id, LogState logState)
        {
            // Both a null id and an empty InternalId give the same ArgumentException, so callers
            // cannot tell them apart.
            if (id == null || string.IsNullOrEmpty(id.InternalId)) throw new ArgumentException("Storage ID is null or empty");
            if (logState == null) throw new ArgumentNullException("logState");
            // Needed because HistoryManager is a public settable property and may have been set to
            // null.
            if (HistoryManager == null)
                throw new InvalidOperationException(Message.Format("HistoryManager object not defined"));

            // Logs are read from the history manager, not from storage, so only entries written
            // through UpdateLog are returned.
            return HistoryManager.GetLog(id, logState);
        }
    }
}
