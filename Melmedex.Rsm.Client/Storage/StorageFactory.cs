using Melmedex.Rsm.Client.Core.Data.Definition;

namespace Melmedex.Rsm.Client.Storage
{
    /// <summary>
    /// See <see cref="IStorageFactory"/> for details.
    /// </summary>
    internal class StorageFactory : IStorageFactory
    {
        /// <summary>
        /// Internal constructor, so instances are made only inside this assembly.
        /// </summary>
        internal StorageFactory() { }        
    }
}
