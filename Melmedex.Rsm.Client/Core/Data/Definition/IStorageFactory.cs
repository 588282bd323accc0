namespace Melmedex.Rsm.Client.Core.Data.Definition
{
    /// <summary>
    /// A factory for storage clients (see StorageFactory).
    /// </summary>
    public interface IStorageFactory
    {
    }
}
