namespace Melmedex.Rsm.Client.Storage.Data
{
    /// <summary>
    /// The outcome of releasing a storage.
    /// </summary>
    public interface IReleaseStorageResult
    {
        bool Successful { get; }
    }
}
