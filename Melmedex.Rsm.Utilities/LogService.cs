using System;
using System.Text;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// A static utility class to facilitate logging to a configurable logging system
    /// </summary>
    public static class LogService
    {
        /// <summary>
        /// The default log level.
        /// </summary>
        private static LogLevel _level = LogLevel.INFO;

        /// <summary>
        /// The logger used by this log service.
        /// </summary>
        private static ILogger _logger = new NullLogger();

        /// <summary>
        /// The log format
        /// </summary>
        private static readonly LogFormat _format = new LogFormat();

        /// <summary>
        /// Flag to enable/disable logging
        /// </summary>
        private static bool _enabled = true;

        /// <summary>
        /// Set while a logging failure is being reported on this thread, so a failure of that
        /// report is not reported again.
        /// </summary>
        [ThreadStatic]
        private static bool _reportingFailure;

        /// <summary>
        /// Flag which specifies if the log service is started.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public static bool Started { get; set; }

        /// <summary>
        /// Initializes the <see cref="LogService"/> class.
        /// </summary>
        static LogService()
        {
            // Both prefixes are switched on here, so every line carries a timestamp and a level
            // tag unless a caller turns them off through LogFormat.
            _format.AddLogLevel = true;
            _format.AddTimeStamp = true;
        }

        /// <summary>
        /// Gets the log format.
        /// </summary>
        /// <value>The format.</value>
        public static LogFormat LogFormat
        {
            get { return _format; }
        }

        /// <summary>
        /// Gets or sets the log level.
        /// </summary>
        /// <value>The log level.</value>
        public static LogLevel LogLevel
        {
            get { return _level; }
            set { _level = value; }
        }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>The log.</value>
        public static ILogger Logger
        {
            get { return _logger; }
            // A null assignment falls back to a NullLogger, so _logger is never null and Log never
            // needs a null check.
            set { _logger = value ?? new NullLogger(); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether logging is enabled.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public static bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Logs the specified msg to the logger at <see cref="LogLevel.DEBUG"/>
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="args">The arguments.</param>
        /// <see cref="ILogger.Log"/>
        public static void Debug(string msg, params object[] args)
        {
            Log(LogLevel.DEBUG, msg, args);
        }

        /// <summary>
        /// Logs the specified msg to the logger at <see cref="LogLevel.INFO"/>
        /// </summary>
        /// <param name="msg">he MSG.</param>
        /// <param name="args">The arguments.</param>
        /// <see cref="ILogger.Log"/>
        public static void Info(string msg, params object[] args)
        {
            Log(LogLevel.INFO, msg, args);
        }

        /// <summary>
        /// Logs the specified msg to the logger at <see cref="LogLevel.WARN"/>
        /// </summary>
        /// <param name="msg">he MSG.</param>
        /// <param name="args">The arguments.</param>
        /// <see cref="ILogger.Log"/>
        public static void Warn(string msg, params object[] args)
        {
            Log(LogLevel.WARN, msg, args);
        }

        /// <summary>
        /// Logs the specified msg to the logger at <see cref="LogLevel.ERROR"/>
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="args">The arguments.</param>
        /// <see cref="ILogger.Log"/>
        public static void Error(string msg, params object[] args)
        {
            Log(LogLevel.ERROR, msg, args);
        }

        /// <summary>
        /// Logs the specified msg to the logger at <see cref="LogLevel.FATAL"/>
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="args">The arguments.</param>
        /// <see cref="ILogger.Log"/>
        public static void Fatal(string msg, params object[] args)
        {
            Log(LogLevel.FATAL, msg, args);
        }

        /// <summary>
        /// Logs the specified msg to the logger at <see cref="LogLevel.PERFORMANCE"/>
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="args">The arguments.</param>
        /// <see cref="ILogger.Log"/>
        public static void Performance(string msg, params object[] args)
        {
            Log(LogLevel.PERFORMANCE, msg, args);
        }

        /// <summary>
        /// Logs the specified msg to the logger if the log level is enabled.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="msg">The message to be logged.</param>
        /// <param name="args">Message arguments in the format supported by <see cref="String.Format(System.String,System.Object[])"/></param>
        /// <see cref="ILogger.Log"/>
        public static void Log(LogLevel level, string msg, params object[] args)
        {
            try
            {
                // Levels compare by their enum order, so a message passes only when its level is
                // at or above the configured one.
                if ((_enabled) && (level >= _level))
                {

                    StringBuilder sb = new StringBuilder();

                    //Add date stamp
                    if (_format.AddTimeStamp)
                    {
                        // The timestamp uses local time with a fixed 24-hour layout, for example
                        // "2024-01-31 14:05:09 ".
                        sb.AppendFormat("{0} ", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    }

                    //Add log level to the string after the timestamp (or beginning of the string if there is no timestamp.)
                    if (_format.AddLogLevel)
                    {
                        // Enum.GetName gives the member name, so an ERROR message gets the prefix
                        // "[ERROR] ".
                        sb.AppendFormat("[{0}] ", Enum.GetName(typeof(LogLevel), level));
                    }

                    //Format the message and args if necessary
                    if (args == null || args.Length == 0)
                    {
                        // With no arguments the message is appended as is, so literal braces in it
                        // never reach string.Format.
                        sb.Append(msg);
                    }
                    else
                    {
                        // A format error here, such as "{1}" with a single argument, throws and is
                        // handled by the catch below.
                        sb.Append(string.Format(msg, args));
                    }

                    //Log the message
                    _logger.Log(level, sb.ToString());
                }
            }
            catch (Exception exc)
            {
                //Fail silently, but log if possible
                try
                {
                    // The failure is reported once through a nested call; if that report fails
                    // too, the flag stops it from being reported again, so a logging fault never
                    // escapes to the caller.
                    if (msg != null && !_reportingFailure)
                    {
                        _reportingFailure = true;
                        try
                        {
                            // The report is written at ERROR, so it is dropped when the configured
                            // level is above ERROR.
                            Log(LogLevel.ERROR, Message.Format("Error logging message: {0}, \n{1}", msg, exc.Message));
                        }
                        finally
                        {
                            _reportingFailure = false;
                        }
                    }
                }
                catch
                {
                    //If all else fails fail silently
                }
            }
        }

        /// <summary>
        /// Logs the specified exception at <see cref="LogLevel.ERROR"/>
        /// </summary>
        /// <param name="ex">The exception to log.</param>
        public static void LogException(Exception ex)
        {
            LogException(LogLevel.ERROR, ex);
        }

        /// <summary>
        /// Logs the exception at ERROR, with the full trace placed under a "------caption------"
        /// header line.
        /// </summary>
        public static void LogException(Exception ex, string caption)
        {
            Log(LogLevel.ERROR, SystemMessage.Format(@"------{0}------{1}{2}", caption, Environment.NewLine, Diagnostics.FullExceptionTrace(ex)));
        }

        /// <summary>
        /// Logs the specified exception at the specified level.
        /// </summary>
        /// <param name="level">The level at which to log the exception.</param>
        /// <param name="ex">The exception to log.</param>
        public static void LogException(LogLevel level, Exception ex)
        {
            Log(level, Diagnostics.FullExceptionTrace(ex));
        }

        /// <summary>
        /// Determines whether logging is enabled for the specified level.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <returns>TRUE if the level is enabled</returns>
        /// <see cref="ILogger.Log"/>
        public static bool LevelEnabled(LogLevel level)
        {
            // Applies the same test as Log, so callers can skip building costly messages that
            // would be dropped.
            return _enabled && level >= _level;
        }
    }

    /// <summary>
    /// Holds the prefix switches that LogService reads on every call; it is shared, so a change
    /// applies to all later messages.
    /// </summary>
    public class LogFormat
    {
        public bool AddTimeStamp { get; set; }
        public bool AddLogLevel { get; set; }
    }


}
