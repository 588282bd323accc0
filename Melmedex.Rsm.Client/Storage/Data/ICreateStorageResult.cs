namespace Melmedex.Rsm.Client.Storage.Data
{
    /// <summary>
    /// The outcome of creating a storage.
    /// </summary>
    public interface ICreateStorageResult
    {
        string PersistableId { get; }
        bool Successful { get; }
    }
}
