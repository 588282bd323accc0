using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Public interface to provide external access to a file transfer.
    /// </summary>
    public interface IFileTransferResult
    {
        /// <summary>
        /// Files that were moved during the transfer.
        /// </summary>
        ReadOnlyCollection<string> FilesTransferred { get; }
        /// <summary>
        /// Files that can be fetched on request.
        /// </summary>
        ReadOnlyCollection<string> DownloadableFiles { get; }
        /// <summary>
        /// The tags or names the inquiry asked for.
        /// </summary>
        ReadOnlyCollection<string> TagsOrNames { get; }
    }
}
