using System;
using System.Diagnostics.CodeAnalysis;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// An ILogger implementation which pipes log information to the Debug stream.
    /// </summary>
    public class DebugLogger : ILogger
    {
        /// <summary>
        /// Logs the specified msg to the current Debug stream.
        /// </summary>
        /// <param name="level">Unused</param>
        /// <param name="msg">The message to log.</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void Log(LogLevel level, string msg)
        {
            // Null or empty messages are skipped, and the level is ignored because filtering
            // already happened in LogService.
            if (!String.IsNullOrEmpty(msg))
                System.Diagnostics.Debug.WriteLine(msg);
        }
    }
}
