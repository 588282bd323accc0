namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Settings a storage management object needs to create a storage; each architecture has its own
    /// requirements class (UserProxy, SSH, EKM) and casts to it.
    /// </summary>
    public interface IStorageRequirements
    {
    }
}
