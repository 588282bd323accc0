using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Utilities;
using System;


namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// The client log starts lazily on the first logging call, so callers never need to start it
    /// explicitly.
    /// </summary>
    internal static class Logging
    {
        private const string LogFileNamePrefix = @"rsmclient";
        private static readonly object _startLock = new object();
        private static bool _started = false;

        /// <summary>
        /// Log Exception to the client log
        /// </summary>
        /// <param name="ex">Exception to log</param>
        internal static void LogException(Exception ex)
        {
            StartClientLog();
            LogService.LogException(ex);
        }

        /// <summary>
        /// Log Exception with a extra caption to the client log
        /// </summary>
        /// <param name="ex">Exception to log</param>
        /// <param name="caption">Caption</param>
        internal static void LogException(Exception ex, string caption)
        {
            StartClientLog();
            LogService.LogException(ex, caption);
        }
        /// <summary>
        /// This function will print a debug message
        /// </summary>
        /// <param name="message">Debug message to be logged</param>
        internal static void Debug(string message)
        {
            StartClientLog();
            // Passes an empty argument array so the single-message overload reaches the same
            // LogService call as the params form.
            LogService.Debug(message, new object[0]);
        }

        /// <summary>
        /// This function will print a debug message with one or more parameters
        /// </summary>
        /// <param name="message">Debug message to be logged</param>
        /// <param name="args">Arguments to be inserted in the message</param>
        internal static void Debug(string message, params object[] args)
        {
            StartClientLog();
            LogService.Debug(message, args);
        }

        private static void StartClientLog()
        {
            // The lock keeps concurrent first calls from starting the client log twice.
            lock (_startLock)
            {
                // Skips the start if the log was started here before or was already started by
                // other code through LogService. In the second case _started stays false and
                // LogService.Started is checked again on each call.
                if (_started || LogService.Started)
                {
                    return;
                }
                DiagnosticUtilities.StartClientLog();
                _started = true;
            }
        }
    }
}
