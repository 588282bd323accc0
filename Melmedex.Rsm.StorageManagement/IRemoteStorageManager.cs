using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Mirrors the sender-side members of IStorageProvider, but Create, Delete and FindLocation
    /// also take the TransferTarget to act on.
    /// </summary>
    internal interface IRemoteStorageManager
    {
        /// <summary>
        /// First check the selected directory: does it exist and then it is writable?
        /// If we can create it, clean it out first if it already exists.
        /// 
        /// Next, try each network path until one succeeds to create the directory on the same machine and path as this instance of the file server.
        /// 
        /// If all else fails, create a unique directory under the selected directory.
        /// </summary>
        string Create(TransferTarget target, string location);
        void Delete(TransferTarget target, string location);
        ReadOnlyCollection<string> FindMatchingFiles(TransferPackage packageToMatch);
        /// <summary>
        /// Takes the same UNC paths, mappings and marker name as IStorageProvider.FindLocation.
        /// </summary>
        string FindLocation(TransferTarget target, IEnumerable<string> uncPaths, IEnumerable<string> mappings, string markerName);
    }
}
