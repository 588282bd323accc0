using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// A download result with the files moved and whether a real transfer happened.
    /// </summary>
    public interface IDownloadResultAdvanced : IDownloadResult
    {
        bool StartedSuccessfully { get; }
        bool RealTransferOccurred { get; }
        ReadOnlyCollection<string> FilesTransferred { get; }
    }
}
