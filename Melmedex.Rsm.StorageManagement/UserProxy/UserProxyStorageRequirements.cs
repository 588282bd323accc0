using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement.UserProxy
{
    /// <summary>
    /// Storage requirements which are UserProxy specific (socket-based communication with UserProxy exe).
    /// </summary>
    internal class UserProxyStorageRequirements : IStorageRequirements
    {
        /// <summary>
        /// All members are internal, so only this assembly can read or set them.
        /// </summary>
        internal string Directory { get; set; }
        internal ReadOnlyCollection<string> Mappings { get; set; }
        internal string Machine { get; set; }
        internal int Port { get; set; }
    }
}
