using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// A set of helper functions related to RSM messages.
    /// </summary>
    public static class MessageUtilities
    {
        private static readonly string _currentProcessName;
        private static readonly int _currentProcessId;

        static MessageUtilities()
        {
            // The entry assembly name becomes the process label in debug message prefixes.
            _currentProcessName = Assembly.GetEntryAssembly().GetName().Name;
            // With this prefix the first eight characters are dropped from the label.
            if (_currentProcessName.StartsWith("MisaLix."))
                _currentProcessName = _currentProcessName.Substring(8);
            _currentProcessId = Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Appends the process and thread id to a logged message if the debug logging is turned on.
        /// 
        /// The following printing format is used for debug logging: 
        /// `[ {processName} ({processId}) : {threadId} ] {message}'
        /// </summary>
        /// <param name="message">The message for which debug information should be appended if enabled.</param>
        /// <returns>The original message if debug logging is turned off. Else, the original message with a prefix </returns>
        public static string AppendProcessAndThreadIdToMessageIfEnabled(string message)
        {
            // Messages are unchanged unless development functionality is on.
            if (!ApplicationConfiguration.EnableDevelopmentFunctionality)
                return message;

            // Format arguments are out of order on purpose: index 3 is the name, e.g. "[
            // Manager(1234) : 7 ] started".
            return string.Format(
                "[ {3}({0}) : {1} ] {2}",
                _currentProcessId,
                Thread.CurrentThread.ManagedThreadId,
                message,
                _currentProcessName);
        }
    }
}
