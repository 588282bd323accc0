using System;
using Melmedex.Rsm.StorageManagement.Azure;
using Melmedex.Rsm.StorageManagement.EKM;
using Melmedex.Rsm.StorageManagement.SSH;
using Melmedex.Rsm.StorageManagement.UserProxy.OS;
using Melmedex.Rsm.StorageManagement.UserProxy.Socket;

namespace Melmedex.Rsm.StorageManagement.Factories
{
    /// <summary>
    /// Factory class for creating the different storage providers.
    /// </summary>
    internal class StorageProviderFactory : IStorageProviderFactory
    {
        /// <summary>
        /// Creates a storage provider appropriate for the specified transfer target.
        /// </summary>
        public IStorageProvider CreateStorageProvider(TransferTarget target, AddMessagesCallback addMessagesCallback)
        {
            // A package with an undefined direction and architecture; the transfer type must come
            // from the target for the switch below to pick a provider.
            var package = new TransferPackage(TransferDirection.Undefined, StorageArchitecture.Undefined);
            package.Target = target;
            // Id 0 and no completion callback, so the provider is suited to storage calls, not a
            // tracked transfer thread.
            return CreateStorageProvider(0, package, addMessagesCallback, null);
        }

        /// <summary>
        /// Creates a storage provider appropriate for the specified storage architecture
        /// </summary>
        /// <param name="id">Unique identifier</param>
        /// <param name="package">package</param>
        /// <param name="addMessagesCallback"></param>
        /// <param name="threadDoneCallback">The clean-up callback for when the thread is complete.</param>
        /// <returns>A new transfer provider or a NotImplanetedException</returns>
        public IStorageProvider CreateStorageProvider(int id, TransferPackage package, 
                                                      AddMessagesCallback addMessagesCallback, ThreadDoneCallback threadDoneCallback)
        {
            // Selects on TransferType, so callers must set a target or an architecture before
            // calling.
            switch (package.TransferType)
            {
                case StorageArchitecture.Undefined:
                    throw new NotSupportedException("StorageArchitecture undefined");
                case StorageArchitecture.LocalNoCopy:
                    // No-copy storage has no transfer step, so asking for a provider is rejected.
                    throw new NotSupportedException("No copy architecture should not need provider");
                case StorageArchitecture.LocalOS:
                    return new OperatingSystemStorageProvider(id, package, addMessagesCallback, threadDoneCallback);
                case StorageArchitecture.RsmSocket:
                    return new SocketStorageProvider(id, package, addMessagesCallback, threadDoneCallback);
                case StorageArchitecture.Ssh:
                    return new SshStorageProvider(id, package, addMessagesCallback, threadDoneCallback);
                case StorageArchitecture.Portal:
                    return new EkmStorageProvider(id, package, addMessagesCallback, threadDoneCallback);
                case StorageArchitecture.Azure:
                    return new AzureProvider(id, package, addMessagesCallback, threadDoneCallback);
                default:
                    // Any architecture value without a case here fails at run time instead of
                    // compile time.
                    throw new NotImplementedException("Unknown StorageArchitecture");
            }
        }
    }
}
