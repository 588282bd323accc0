using System.Collections.Generic;
using Melmedex.Rsm.StorageManagement.Factories;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement
{
    /// <remarks>
    /// This interface allows code that previously had to be cast to something more specific to only use the more generic interface.  This
    /// way, we can replace the post71softlink dll with future transfer management dll's using a plugin architecture.
    /// </remarks>
    public interface ITransferManager
    {
        bool IsActive { get; }
        /// <summary>
        /// Returns the int id that the other members take. The out flag reports whether the package
        /// was queued.
        /// </summary>
        int TransferFiles(TransferPackage packageToTransfer, out bool isQueued);
        int GetTransferProgress(int id);
        TransferError GetTransferError(int id);
        /// <summary>
        /// startFrom lets a caller skip messages it has already read, as
        /// IStorageProvider.MessagesFrom does.
        /// </summary>
        IEnumerable<ILogMessage> GetTransferMessages(int id, int startFrom);
        long GetPackageSize(int id);
        long GetPackageSizeTransferred(int id);
        void CancelTransfer(int id);
        /// <summary>
        /// Takes the same id as the calls above, once the caller is finished with that transfer.
        /// </summary>
        void ReleasePackage(int id);
    }

    /// <summary>
    /// Temporary interface that enables assignment of a storage provider factory when the factory is not an external dependency
    /// </summary>
    public interface ITransferManagerAdvanced
    {
        /// <summary>
        /// Gets or sets the storage provider factory allowing the transfer manager to control which storage provider is used to transfer
        /// files.
        /// </summary>
        /// <value>
        /// The storage provider factory.
        /// </value>
        IStorageProviderFactory StorageProviderFactory { get; set; }
    }
}
