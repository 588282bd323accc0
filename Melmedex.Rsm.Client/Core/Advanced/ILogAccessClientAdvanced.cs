/*
 * Gives a client access to a job's log, either saved to a file or read as messages.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// Reads and saves the log of a job.
    /// </summary>
    public interface ILogAccessClientAdvanced
    {
        bool TrySaveHtmlLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber);
        /// <summary>
        /// Each save has a bool-returning Try form and a void form, both with the same file path
        /// and the same three include flags.
        /// </summary>
        void SaveHtmlLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber);
        bool TrySaveTextLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber);
        void SaveTextLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber);
        IGetLogResult GetLog();
        /// <summary>
        /// Pass the State of an earlier IGetLogResult here to read on from where that result
        /// stopped.
        /// </summary>
        IGetLogResult GetLog(GetLogResultState lastState);
    }
}
