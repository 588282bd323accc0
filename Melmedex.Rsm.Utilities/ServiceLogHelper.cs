using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Creates, names and prunes per-service log files. Log files are named
    /// prefix-timestamp[postfix].log, where the prefix is the service name plus the version string.
    /// </summary>
    public static class ServiceLogHelper
    {
        private const string ServiceLogExtension = ".log";
        /// <summary>
        /// With this format, a log started at 14:05:09 on 3 Feb 2024 gets the timestamp
        /// 2024-02-03-14-05-09.
        /// </summary>
        private const string ServiceLogTimestampFormat = "yyyy-MM-dd-HH-mm-ss";

        /// <summary>
        /// allows a service's setup code to redirect its logging to its console
        /// so that the LogService can capture the service's log messages
        /// </summary>
        public static void RedirectLoggingToConsole()
        {
            LogService.Logger = new ConsoleLogger(true);
            LogService.Enabled = true;
            LogService.Started = true;
            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                LogService.LogLevel = LogLevel.DEBUG;
            }
        }

        /// <summary>
        /// Starts service log for services that support the LogService.
        /// Return true if successful.
        /// An exception is thrown if serviceName is empty.
        /// Adds the reading from the serverSetting in the AppName.Config file
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="logFileNamePostFix">The (extra) postfix to be added at the end of the log file name.  Can be null or empty.</param>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        public static bool StartServiceLog(string section, string serviceName, string logFileNamePostFix)
        {
            return StartServiceLog(section, serviceName, logFileNamePostFix, true, false);
        }

        /// <summary>
        /// Starts service log for services that support the LogService.
        /// Return true if successful.
        /// An exception is thrown if serviceName is empty.
        /// Adds the reading from the serverSetting in the AppName.Config file
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="logFileNamePostFix">The (extra) postfix to be added at the end of the log file name.  Can be null or empty.</param>
        /// <param name="forceEnable">if set to <c>true</c>, enable the service log even if configured to be disabled in service.cfg file.</param>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        public static bool StartServiceLog(string section, string serviceName, string logFileNamePostFix, bool allConsoleOutput, bool forceEnable)
        {
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentNullException("serviceName");
            }
            if (string.IsNullOrEmpty(section))
            {
                throw new ArgumentNullException("section");
            }

            // Returns true without reading the configuration or cleaning up when logging has
            // already started in this process.
            if (LogService.Started)
            {
                //service log might have been already started by another "service"
                //this is only relevant for the sandbox mode
                //in which case we don't decide and assume that the "service" that supports 
                //the logging also takes care of deciding about the enabling/disabling of logging
                return true;
            }

            bool enable = ApplicationConfiguration.AppSettingsConfiguration.GetSection(section).Get<bool>("ServiceLogEnabled");
            
            // forceEnable overrides only the ServiceLogEnabled setting; the directory is still
            // read from the same section.
            if (!enable && !forceEnable)
            {
                LogService.Enabled = false;
                return false;
            }

            string dir = ApplicationConfiguration.AppSettingsConfiguration.GetSection(section).Get<string>("ServiceLogDirectory");
            string serviceLogPath = GetServiceLogPath(serviceName, dir, logFileNamePostFix);

            bool startedLog = StartServiceLog(serviceName, serviceLogPath, allConsoleOutput);

            // Cleanup runs after the new log has been created, using the same prefix and
            // directory. It runs even when starting the log failed, and it throws if no path could
            // be found.
            CleanupOldLogs(section, GetServiceLogPrefix(serviceName), Path.GetDirectoryName(serviceLogPath));
 
            return startedLog;
        }        

        private static void CleanupOldLogs(string section, string logFilePrefix, string logDirectory)
        {
            // The section's own age setting wins; otherwise the Global value is used, and failing
            // that 5 days.
            TimeSpan logAge = ApplicationConfiguration.AppSettingsConfiguration.GetSection(section).TryGet<TimeSpan>("ServiceLogCleanupAgeDays", TimeSpan.MinValue);
            if (logAge == TimeSpan.MinValue)
            {
                logAge = ApplicationConfiguration.AppSettingsConfiguration.GetSection("Global").TryGet<TimeSpan>("ServiceLogCleanupAgeDays", TimeSpan.FromDays(5));
            }

            try
            {
                var logs = Directory.GetFiles(logDirectory, logFilePrefix + "*" + ServiceLogExtension);
                if (logs.Length == 0)
                    return;

                DateTime now = DateTime.Now;
                List<string> deadLogs = new List<string>();
                foreach (string log in logs)
                {
                    try
                    {
                        // Age is measured from the last write time, so a log that is still being
                        // written is not deleted.
                        if ((now - File.GetLastWriteTime(log)) > logAge)
                        {
                            deadLogs.Add(log);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        //This log is readonly, log no action needed
                    }
                    catch (Exception e)
                    {
                        LogService.Log(LogLevel.ERROR, Locale.SystemMessage.Format("{0} from File.GetLastWriteTime for log {1}", e.GetType().ToString(), log));
                        LogService.Log(LogLevel.ERROR, Locale.SystemMessage.Format("{0}", e.Message));
                    }
                }

                if (deadLogs.Count == 0)
                {
                    return;
                }

                // Logged before deleting so that the count and age show up even if some deletions
                // fail.
                LogService.Log(LogLevel.INFO, Locale.SystemMessage.Format("{0} logs with prefix {1} older than {2} days.", deadLogs.Count, logFilePrefix, logAge.TotalDays));

                foreach (string deadLog in deadLogs)
                {
                    try
                    {
                        File.Delete(deadLog);
                        LogService.Log(LogLevel.INFO, Locale.SystemMessage.Format("Log deleted: {0}", deadLog));
                    }
                    catch (UnauthorizedAccessException)
                    {
                        //This log is readonly, log no action needed
                    }
                    catch (Exception e)
                    {
                        LogService.Log(LogLevel.ERROR, Locale.SystemMessage.Format("{0} deleting log {1}", e.GetType().ToString(), deadLog));
                        LogService.Log(LogLevel.ERROR, Locale.SystemMessage.Format("{0}", e.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.ERROR, Locale.SystemMessage.Format("{0} cleaning up logs: {1}", ex.GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.ERROR, Diagnostics.FullExceptionTrace(ex));
            }

        }

        /// <summary>
        /// Starts the service log.
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="serviceLogPath">The full path to the service log file.</param>
        /// <param name="allConsoleOutput">if set to <c>true</c> all output sent to Console is redirected to log file.</param>
        /// <returns><c>true</c> if successful; otherwise <c>false</c>.</returns>
        private static bool StartServiceLog(string serviceName, string serviceLogPath, bool allConsoleOutput)
        {
            if (!allConsoleOutput)
            {
                return StartServiceLog_FileLogger(serviceLogPath);
            }
            return StartServiceLog_ConsoleLogger(serviceName, serviceLogPath);
        }

        private static bool StartServiceLog_ConsoleLogger(string serviceName, string serviceLogPath)
        {
            bool success = false;

            try
            {
                if (!string.IsNullOrEmpty(serviceLogPath))
                {
                    //putting this before the redirection so that the message does have a chance to end up on stdout (or wherever it was redirected to)
                    Console.WriteLine(serviceName + " service log is: {0}", serviceLogPath);

                    /*
                     * Redirect console standard output and error output to the log file.
                     */
                    FileStream fs = new FileStream(serviceLogPath, FileMode.Create);
                    var sw = new StreamWriter(fs);
                    sw.AutoFlush = true;
                    // Standard output and standard error share one writer; AutoFlush keeps the
                    // output in order and on disk if the process dies.
                    Console.SetOut(sw);
                    Console.SetError(sw);

                    if (ApplicationConfiguration.EnableDevelopmentFunctionality)
                    {
                        LogService.LogLevel = LogLevel.DEBUG;
                    }
                    LogService.Logger = new ConsoleLogger(true);

                    LogService.Started = true;
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to create service log: {0}, service log is disabled.", ex.Message);
                LogService.Enabled = false;
            }

            return success;

        }

        private static bool StartServiceLog_FileLogger(string serviceLogPath)
        {
            bool success = false;
            try
            {
                if (string.IsNullOrEmpty(serviceLogPath))
                {
                    throw new InvalidOperationException("Could not determine location for log file");
                }

                if (ApplicationConfiguration.EnableDevelopmentFunctionality)
                {
                    LogService.LogLevel = LogLevel.DEBUG;
                }
                LogService.Logger = new FileLogger(serviceLogPath);

                LogService.Started = true;
                success = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to create service log: {0}, service log is disabled.", ex.Message);
                LogService.Enabled = false;
            }

            return success;
        }

        private static string GetServiceLogPath(string serviceName, string logDirectory, string logFileNamePostFix)
        {
            if (!string.IsNullOrEmpty(logDirectory))
            {
                // If the expanded directory is empty, a writable temporary directory is used
                // instead; null is returned only when neither exists.
                logDirectory = PathHelper.ExpandEnvironmentVariables(logDirectory, true);
            }

            if (string.IsNullOrEmpty(logDirectory))
            {
                logDirectory = GeneralUtilities.FileUtilities.GetWritableTempDirectory();
            }

            if (string.IsNullOrEmpty(logDirectory))
            {
                return null;
            }
            // Creates the directory if it is missing, since the log file itself is opened later.
            Directory.CreateDirectory(logDirectory);
            return Path.Combine(logDirectory, GetServiceLogFileName(serviceName, logFileNamePostFix));
        }

        private static string GetServiceLogFileName(string serviceName, string logFileNamePostFix)
        {
            //We will scan this directory to see if we need to delete older logs
            string serviceLogName = GetServiceLogPrefix(serviceName);

            string timestamp = DateTime.Now.ToString(ServiceLogTimestampFormat);
            serviceLogName = serviceLogName + "-" + timestamp;            
            if (!string.IsNullOrEmpty(logFileNamePostFix))
            {
                // The postfix is appended with no separator, directly after the timestamp.
                serviceLogName += logFileNamePostFix;
            }
            serviceLogName += ServiceLogExtension;
            return serviceLogName;
        }

        private static string GetServiceLogPrefix(string serviceName)
        {
            return serviceName + ApplicationConfiguration.VersionInfo.ServiceVersionString;
        }
    }
}
