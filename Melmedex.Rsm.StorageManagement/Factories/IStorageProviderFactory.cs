using Melmedex.Utilities;

namespace Melmedex.Rsm.StorageManagement.Factories
{
    /// <summary>
    /// Interface describing a factory to produce IStorageProvider objects.
    /// </summary>
    public interface IStorageProviderFactory
    {
        /// <summary>
        /// Creates a new IStorageProvider for the specified TransferTarget object.
        /// </summary>
        /// <param name="target">Specifies the source or destination.</param>
        /// <param name="addMessagesCallback">Method to call when messages are added.</param>
        IStorageProvider CreateStorageProvider(TransferTarget target,
            AddMessagesCallback addMessagesCallback = null);

        /// <summary>
        /// Creates a new IStorageProvider for the specified TransferPackage object.
        /// </summary>
        /// <param name="id">The Task ID</param>
        /// <param name="package">The package describing the source or destination.</param>
        /// <param name="addMessagesCallback">Method to call when messages are added.</param>
        /// <param name="threadDoneCallback">Method to call when done.</param>
        IStorageProvider CreateStorageProvider(int id,
            TransferPackage package,
            AddMessagesCallback addMessagesCallback,
            ThreadDoneCallback threadDoneCallback = null);
    }
}
