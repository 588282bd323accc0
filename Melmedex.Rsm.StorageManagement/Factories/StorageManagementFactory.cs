using Melmedex.Rsm.StorageManagement.Azure;
using Melmedex.Rsm.StorageManagement.EKM;
using Melmedex.Rsm.StorageManagement.SSH;

namespace Melmedex.Rsm.StorageManagement.Factories
{
    /// <summary>
    /// Provides means for obtaining the correct implementations of IStorageManagement.
    /// </summary>
    public class StorageManagementFactory : IStorageManagementFactory
    {
        /// <summary>
        /// Storage management that uses the filesystem to do the file copy.
        /// </summary>
        public IStorageManagement CreateFileCopyStorageManagement()
        {
            // Each call returns a new instance; nothing is cached or shared.
            return new Melmedex.Rsm.StorageManagement.UserProxy.OS.OperatingSystemStorageManagement();
        }

        /// <summary>
        /// Storage management that uses socket connection to do the file copy.
        /// </summary>
        public IStorageManagement CreateRsmStorageManagement()
        {
            return new Melmedex.Rsm.StorageManagement.UserProxy.Socket.SocketStorageManagement();
        }

        /// <summary>
        /// Creates a no-copy subclass of the StorageManagement class
        /// </summary>
        /// <returns></returns>
        public IStorageManagement CreateNoCopyStorageManagement()
        {
            return new NoCopyStorageManagement();
        }

        public IStorageManagement CreateSshStorageManagement()
        {
            return new SshStorageManagement();
        }

        public IStorageManagement CreatePortalStorageManagement()
        {
            return new EkmStorageManagement();
        }

        public IStorageManagement CreateAzureStorageManagement()
        {
            return new AzureStorageManagement();
        }

        /// <summary>
        /// Create a default factory for production use
        /// </summary>
        internal static StorageManagementFactory CreateDefaultFactory()
        {
            return new StorageManagementFactory();
        }
    }
}
