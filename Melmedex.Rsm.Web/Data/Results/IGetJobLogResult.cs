using System;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Interface to provide external access to a GetJobLog result.
    /// </summary>
    public interface IGetJobLogResult
    {
        /// <summary>
        /// LastWriteTime on the file.
        /// </summary>
        DateTime LastWriteTime { get; }

        /// <summary>
        /// Current size of the log file.
        /// </summary>
        long Size { get; }

        /// <summary>
        /// Position of the end of the log. Value is less than Size if we needed to split the log for download.
        /// </summary>
        long Position { get; }

        /// <summary>
        /// The log messages.
        /// </summary>
        ReadOnlyCollection<ILogMessage> Messages { get; }
    }
}
