namespace Melmedex.Rsm.StorageManagement
{
    using System.Collections.Generic;

    using Melmedex.Rsm.StorageManagement.Factories;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    /// Storage Management Interface (v18.0)
    /// </summary>
    internal abstract class AbstractStorageManagement
    {
        /// <summary>
        /// The factory is taken from the shared transfer manager instance at construction, so every
        /// derived storage management object starts with the same factory unless it is replaced
        /// through the setter.
        /// </summary>
        protected AbstractStorageManagement()
        {
            StorageProviderFactory = TransferManager.TransferManagerAdvancedInstance.StorageProviderFactory;
        }

        public IStorageProviderFactory StorageProviderFactory { get; set; }

        /// <summary>
        /// Gets the architecture type.
        /// </summary>
        public StorageArchitecture Architecture
        {
            get
            {
                // Derived from the concrete type on every read rather than stored, so it cannot
                // disagree with the subclass.
                return GetArchitecture();
            }
        }

        /// <summary>
        /// Gets the log messages.
        /// </summary>
        public IEnumerable<ILogMessage> LogMessages
        {
            get
            {
                // Exposes the live list, so callers see messages added after they took the
                // reference.
                return _messages;
            }
        }

        /// <summary>
        /// Derived classes return the storage architecture they implement.
        /// </summary>
        /// <returns></returns>
        protected abstract StorageArchitecture GetArchitecture();

        /// <summary>
        /// Adds a log message.
        /// </summary>
        /// <param name="message">The message.</param>
        protected void AddLogMessage(ILogMessage message)
        {
            _messages.Add(message);
        }

        /// <summary>
        /// Adds a list of log messages.
        /// </summary>
        /// <param name="messages">The messages.</param>
        protected void AddLogMessages(IEnumerable<ILogMessage> messages)
        {
            _messages.AddRange(messages);
        }

        /// <summary>
        /// Gets the platform dependent path of the directory in which files are stored.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual string PlatformDependentPath(string id)
        {
            // Only architectures that have a path for their storage override this; the rest throw.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Adjust the storage id (root path) as persisted/configured in the cluster configuration file
        /// to reflect the actual run time architecture.
        /// </summary>
        /// <param name="id">The persisted storage id</param>
        /// <param name="port">Users RSM EKM port number</param>
        /// <returns>'real' base storage file path</returns>
        public virtual string UpdatePersistedStorageId(string id, int port)
        {
            // By default the persisted id is already the real root path; the port is ignored here.
            return id;
        }

        /// <summary>
        /// Gets the content result given storage Id without the architecture prefix.
        /// </summary>
        /// <param name="id">The storage id.</param>
        /// <returns> The content of the storage, null if content is not needed for the architecture </returns>
        public virtual IContentsResult Contents(string id)
        {
            // Only architectures that can list their storage override this; the rest throw.
            throw new System.NotSupportedException();
        }

        // Private.

        private readonly List<ILogMessage> _messages = new List<ILogMessage>();
    }
}
