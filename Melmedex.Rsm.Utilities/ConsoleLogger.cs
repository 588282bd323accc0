using System;
using System.IO;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// An <see cref="ILogger"/> implementation which pipes log information to the standard output or to a standard stream if specified.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        /// <summary>
        /// This stays null when redirect is allowed, and then Log writes through Console instead.
        /// </summary>
        private StreamWriter standardOutput;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLogger"/> class.
        /// </summary>
        /// <param name="allowRedirect">Whether output goes through the (possibly redirected) console instead of the raw standard output stream.</param>
        public ConsoleLogger(bool allowRedirect)
        {
            if (!allowRedirect)
            {
                // Writing to the raw stdout stream bypasses any Console.SetOut redirection.
                standardOutput = new StreamWriter(Console.OpenStandardOutput());
                // AutoFlush makes each line appear at once, because this writer is never flushed
                // or closed explicitly.
                standardOutput.AutoFlush = true;
            }
        }

        /// <summary>
        /// Logs the specified msg.
        /// </summary>
        /// <param name="level">Unused</param>
        /// <param name="msg">The message to log.</param>
        public void Log(LogLevel level, string msg)
        {
            if (!String.IsNullOrEmpty(msg))
            {
                // A null writer means redirect was allowed, so Console is used and any redirection
                // applies.
                if (standardOutput != null)
                {
                    standardOutput.WriteLine(msg);                    
                }
                else
                {
                    Console.WriteLine(msg);
                }
            }
        }
    }
}
