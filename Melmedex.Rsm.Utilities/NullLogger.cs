using System;
using System.Diagnostics.CodeAnalysis;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// The Null Logger is an implementation of the Null Object Pattern.  Simply put it exists to substitute for legitimate loggers and provide no logging facility.
    /// This Logger is the default logger of the <see cref="LogService"/>
    /// </summary>
    public class NullLogger: ILogger
    {
        /// <summary>
        /// Does nothing!!
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="msg">The MSG.</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void Log(LogLevel level, string msg)
        {
            /* DO NOTHING */
        }
    }
}
