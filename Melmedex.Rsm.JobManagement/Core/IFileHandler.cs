/*
 * Moves files between a source path and a destination path, the destination possibly on another
 * machine reached through a remote port, and creates or deletes directories there. A transfer
 * takes a direction, a volatile flag, a transfer option, include and exclude patterns and a cancel
 * handle, and returns a read-only list of strings. Messages the handler produces are exposed
 * through LogMessages.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal interface IFileHandler
    {
        string SourcePath { get; }
        string DestinationPath { get; }
        string DestinationMachine { get; }
        int RemotePort { get; }

        string CreateUniqueDirectory(string directory);

        bool DeleteDirectory(string directory);

        ReadOnlyCollection<string> TransferFiles(FileTransferDirection direction, bool volatileFiles, FileTransferOption transferOption, IEnumerable<string> fileSearchPatterns, IEnumerable<string> exclusionPatterns, WaitHandle cancelHandle);

        ReadOnlyCollection<string> GetMatchingLocalFiles(FileHandlingDefinition definition, IEnumerable<string> tags);

        /// <summary>
        /// Searches the given network paths for the marker name, using the mapping strings, and
        /// returns one directory string.
        /// </summary>
        string FindRemoteDirectory(List<string> networkPaths, string markerName, IEnumerable<string> mappingsList);

        IEnumerable<ILogMessage> LogMessages { get; }
    }
}
