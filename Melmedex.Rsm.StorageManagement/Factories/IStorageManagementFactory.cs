namespace Melmedex.Rsm.StorageManagement.Factories
{
    /// <summary>
    /// Interface for a factory to create implementations of IStorageManagement.
    /// </summary>
    public interface IStorageManagementFactory
    {
        /// <summary>
        /// Creates a new RSM storage management (socket connection to the UserProxy).
        /// </summary>
        IStorageManagement CreateRsmStorageManagement();

        /// <summary>
        /// Creates a new storage management that copies files through the file system (Windows / SMB / UNC shares).
        /// </summary>
        IStorageManagement CreateFileCopyStorageManagement();

        /// <summary>
        /// Creates a new Azure storage management object.
        /// </summary>
        IStorageManagement CreateAzureStorageManagement();

        /// <summary>
        /// Creates a new storage management object for NHM.
        /// </summary>
        IStorageManagement CreatePortalStorageManagement();

        /// <summary>
        /// Creates a new SSH based storage management.
        /// </summary>
        IStorageManagement CreateSshStorageManagement();

        /// <summary>
        /// Creates a storage management object that does nothing - typically used for
        /// "single node" situations, e.g. Windows to Windows, where no explicit file copy
        /// is required.
        /// </summary>
        IStorageManagement CreateNoCopyStorageManagement();
    }
}
