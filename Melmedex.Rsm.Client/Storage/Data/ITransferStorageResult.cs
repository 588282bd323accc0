using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Storage.Data
{
    /// <summary>
    /// The outcome of an upload to or download from a storage.
    /// </summary>
    public interface ITransferStorageResult
    {
        bool Successful { get; }
        ReadOnlyCollection<string> FilesTransferred { get; }
    }
}
