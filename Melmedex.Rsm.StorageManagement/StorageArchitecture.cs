using System;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Enum to indicate the different types of file management architectures rsm supports as a whole and each IStorageManagement implementation
    /// </summary>
    [Serializable]
    public enum StorageArchitecture
    {
        /// <summary>
        /// This is the zero value, so an unassigned StorageArchitecture reads as Undefined.
        /// </summary>
        Undefined,

        LocalNoCopy,

        LocalOS,

        RsmSocket,

        Ssh,

        Portal,

        Azure
    }
}
