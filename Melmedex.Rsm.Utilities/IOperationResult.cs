/*
 * Describes an operation's outcome as three separate flags (Success, Failed, Cancelled) plus its
 * log messages. IOperationResultWithFiles adds read-only lists of transferred files, downloadable
 * files, and tags or names.
 */
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Utilities
{
    public interface IOperationResult
    {
        bool Success { get; }

        bool Failed { get; }

        bool Cancelled { get; }

        ReadOnlyCollection<ILogMessage> LogMessages { get; }
    }

    public interface IOperationResultWithFiles : IOperationResult
    {
        ReadOnlyCollection<string> FilesTransferred { get; }

        ReadOnlyCollection<string> DownloadableFiles { get; }

        ReadOnlyCollection<string> TagsOrNames { get; }
    }
}
