using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// Client global properties.
    /// </summary>
    public static class GlobalProperties
    {
        /// <summary>
        /// The settings file has this element as its root; LoadFromXml rejects a file without it,
        /// so renaming it makes every existing file unreadable.
        /// </summary>
        private const string TopLevelTag = "GlobalProperties";
        private static readonly object SettingsFileLock = new object();
        private static string _storageDirectory;
        /// <summary>
        /// These static initializers run on first touch of the class, so a missing JobManagement
        /// section or key throws from there as a type initializer failure, not at the call site.
        /// </summary>
        private static bool _userProxyPortCaching = GetAppSetting<bool>("EnableJobHistoryProxyPortCaching");
        private static bool _jobHistoryObjectCaching = GetAppSetting<bool>("EnableJobHistoryMemoryCache");
        private static long _compressionThreshold = GetAppSetting<long>("CompressionThresholdMb");
        private static TimeSpan _finishedCleanupPeriod = GetAppSetting<TimeSpan>("FinishedJobHistoryCleanupTimeSpan");
        private static TimeSpan _failedCleanupPeriod = GetAppSetting<TimeSpan>("FailedJobHistoryCleanupTimeSpan");
        private static TimeSpan _cancelCleanupPeriod = GetAppSetting<TimeSpan>("CancelJobHistoryCleanupTimeSpan");
        /// <summary>
        /// Unlike the fields above, this one falls back to five seconds when the key is absent, so
        /// an older configuration still loads.
        /// </summary>
        internal static TimeSpan ReloadDelay = TryGetAppSetting<TimeSpan>("GlobalPropertiesReloadDelay", TimeSpan.FromSeconds(5));
        /// <summary>
        /// MinValue makes the first Load pass the delay check, so the first getter call reads the
        /// file if it exists.
        /// </summary>
        private static DateTime _loadTimeUtc = DateTime.MinValue;

        /// <summary>
        /// Gets the build date of the RSM client components.
        /// </summary>
        /// <value>The build date.</value>
        public static DateTime BuildDate
        {
            get
            {
                // This is the write time of the assembly file on disk, so copying or touching the
                // file changes the reported build date.
                Assembly asm = Assembly.GetExecutingAssembly();
                var info = new FileInfo(asm.Location);
                return info.LastWriteTime;
            }
        }

        /// <summary>
        /// Gets the build version of the RSM client components.
        /// </summary>
        /// <value>The version.</value>
        public static Version Version { get { return ApplicationConfiguration.VersionInfo.Version; } }

        /// <summary>
        /// Gets the configuration directory.
        /// </summary>
        /// <value>The configuration directory.</value>
        public static string ConfigurationDirectory { get { return AppSettingsConstants.ConfigurationDirectory; } }

        /// <summary>
        /// Gets the job history directory.
        /// </summary>
        /// <value>The job history directory.</value>
        public static string JobHistoryDirectory { get { return AppSettingsConstants.JobHistoryDirectory; } }

        /// <summary>
        /// How many megabytes must exist in a file before compression is applied.
        /// </summary>
        public static Int64 CompressionThreshold
        {
            get
            {
                // Every getter calls Load, and Load rereads the file only after ReloadDelay has
                // passed. A change made by another process shows up within that delay.
                Load(StorageDirectory);
                return _compressionThreshold;
            }

            set
            {
                // The setters change memory only. Save must be called to persist the value, and a
                // later reload of a newer file can overwrite an unsaved value.
                _compressionThreshold = value;
            }
        }

        /// <summary>
        /// How old a file from a completed job must be before the file is cleaned up.
        /// </summary>
        public static TimeSpan FinishedJobCleanupTimeSpan
        {
            get
            {
                Load(StorageDirectory);
                return _finishedCleanupPeriod;
            }

            set
            {
                _finishedCleanupPeriod = value;
            }
        }

        /// <summary>
        /// How old a file from a failed job must be before the file is cleaned up.
        /// </summary>
        public static TimeSpan FailedJobCleanupTimeSpan
        {
            get
            {
                Load(StorageDirectory);
                return _failedCleanupPeriod;
            }

            set
            {
                _failedCleanupPeriod = value;
            }
        }

        /// <summary>
        /// How old a file from a canceled job must be before the file is cleaned up.
        /// </summary>
        public static TimeSpan CancelledJobCleanupTimeSpan
        {
            get
            {
                Load(StorageDirectory);
                return _cancelCleanupPeriod;
            }

            set
            {
                _cancelCleanupPeriod = value;
            }
        }

        /// <summary>
        /// The exit code returned by the client app when job submission failed.
        /// </summary>
        public static Int32 SubmissionFailureExitCode { get { return -9999; } }

        /// <summary>
        /// When true, job histories are cached in memory.
        /// </summary>
        public static bool UseJobHistoryMemoryCache
        {
            // This flag and the one below are read once from application settings; they are
            // neither saved to nor loaded from the settings file.
            get { return _jobHistoryObjectCaching; }
            internal set { _jobHistoryObjectCaching = value; }
        }

        /// <summary>
        /// When true, cache the JobHistoryProxy's ProxyPortStore as a quick lookup for whether a port has an
        /// assigned ProxyPort.  Causes negligible speed improvements especially as the number of histories builds.
        /// </summary>
        public static bool UserProxyPortCaching
        {
            get { return _userProxyPortCaching; }
            internal set { _userProxyPortCaching = value; }
        }

        #region Public Methods

        /// <summary>
        /// Gets the value from the application settings for the job management section.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static T GetAppSetting<T>(string setting)
        {
            return GetAppSetting<T>("JobManagement", setting);
        }

        /// <summary>
        /// Gets the value from the application settings for the job management section.  Will return the defaultValue if the
        /// specific setting is not found.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="setting"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T TryGetAppSetting<T>(string setting, T defaultValue)
        {
            return TryGetAppSetting<T>("JobManagement", setting, defaultValue);
        }

        /// <summary>
        /// Gets the value from the application settings for the specified section.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="section"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static T GetAppSetting<T>(string section, string setting)
        {
            var settings = AppSettingsConfiguration.GetSection(section);
            if (settings == null)
                throw new ArgumentException(Message.Format("Section not found: {0}", section));

            return settings.Get<T>(setting);
        }

        /// <summary>
        /// Gets the value from the application settings for the specified section.  Will return the defaultValue if the
        /// specific setting is not found.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="section"></param>
        /// <param name="setting"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T TryGetAppSetting<T>(string section, string setting, T defaultValue)
        {
            var settings = AppSettingsConfiguration.GetSection(section);
            if (settings == null)
                throw new ArgumentException(Message.Format("Section not found: {0}", section));

            return settings.TryGet(setting, defaultValue);
        }


        /// <summary>
        /// Saves the contents of this instance to file.
        /// </summary>
        public static void Save()
        {
            Save(StorageDirectory);
        }

        /// <summary>
        /// Falls back lazily to ConfigurationDirectory; the internal setter lets callers point
        /// loads and saves at another directory.
        /// </summary>
        internal static string StorageDirectory { get { return _storageDirectory ?? (_storageDirectory = ConfigurationDirectory); } set { _storageDirectory = value; } }

        internal static void Save(string configurationDirectory)
        {
            string filePath = MakeSettingsFilePath(configurationDirectory);
            try
            {
                // FileMode.Create truncates any existing file, so a failure partway through
                // writing can leave it partial or empty.
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    SaveToStream(fs);
                    // Setting the load time after writing keeps the next getter from rereading the
                    // file just written.
                    _loadTimeUtc = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format("Exception saving settings to {0}: {1}",
                    filePath, ex.Message));
                LogService.Log(LogLevel.Error, ex.StackTrace);
                // The exception is logged and then rethrown unchanged, so callers still see the
                // failure.
                throw;
            }
        }

        private static void SaveToStream(FileStream fs)
        {
            var xml = new XmlTextWriter(fs, System.Text.Encoding.UTF8)
            {
                Formatting = Formatting.Indented,
                Indentation = 4,
                IndentChar = ' '
            };
            xml.WriteStartDocument();
            SaveToXml(xml);
            xml.WriteEndDocument();
            xml.Close();
        }

        private static void SaveToXml(XmlWriter writer)
        {
            writer.WriteStartElement(TopLevelTag);
            writer.WriteAttributeString("version", "1");
            // Invariant culture keeps the number readable by Int64.Parse with the same culture in
            // LoadFromXml.
            writer.WriteElementString("compressionThreshold", _compressionThreshold.ToString(CultureInfo.InvariantCulture));
            // TimeSpan.ToString gives the culture-invariant constant format, which TimeSpan.Parse
            // with the invariant culture reads back.
            writer.WriteElementString("finishJobCleanupTimeSpan", _finishedCleanupPeriod.ToString());
            writer.WriteElementString("failedJobCleanupTimeSpan", _failedCleanupPeriod.ToString());
            writer.WriteElementString("cancelledJobCleanupTimeSpan", _cancelCleanupPeriod.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Controls whether the load happens unconditionally or only if the disk file is newer than the last load time.
        /// </summary>
        /// <param name="configurationDirectory"></param>
        /// <param name="force"></param>
        /// <returns>True if loading actually happened</returns>
        /// <exception cref="XmlException">If the load file is malformed.</exception>
        public static bool Load(string configurationDirectory, bool force = false)
        {
            // Throttle: within ReloadDelay of the last load or save, the file is not checked at
            // all unless force is set.
            if (!force && _loadTimeUtc + ReloadDelay > DateTime.UtcNow)
                return false;

            string filePath = MakeSettingsFilePath(configurationDirectory);
            // With no file, the in-memory values stay as they are, the application-setting
            // defaults at first, and the load time is not updated.
            if (!File.Exists(filePath))
                return false;

            lock (SettingsFileLock)
            {
                var fileInfo = new FileInfo(filePath);
                // A file older than the last load holds nothing new. Updating the load time here
                // restarts the throttle window so the file is not checked on every call.
                if (!force && fileInfo.LastWriteTimeUtc < _loadTimeUtc)
                {
                    _loadTimeUtc = DateTime.UtcNow;
                    return false;
                }

                try
                {
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        LoadFromStream(fs);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Log(LogLevel.Error, SystemMessage.Format("Exception loading global settings from {0}: {1}", filePath, ex.Message));
                    LogService.Log(LogLevel.Error, ex.StackTrace);
                    // A malformed file throws to the caller of the getter, and the load time is
                    // not advanced, so the next call tries again.
                    throw;
                }
                // This timestamp is taken after reading, so a write that lands during the read,
                // with an earlier write time, is skipped until the file changes again.
                _loadTimeUtc = DateTime.UtcNow;
                return true;
            }
        }

        private static void LoadFromStream(Stream fs)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(fs);
            LoadFromXml(doc);
        }

        private static void LoadFromXml(XmlNode xmlDoc)
        {
            var topNode = xmlDoc.SelectSingleNode(TopLevelTag);
            if (topNode == null)
            {
                throw new XmlException(Message.Format("{0} tag not found", TopLevelTag));
            }

            // Each element is optional; a missing one keeps its current value, so an older file
            // with fewer elements still loads.
            XmlNode node = topNode.SelectSingleNode("compressionThreshold");
            if (node != null)
            {
                _compressionThreshold = Int64.Parse(node.InnerText, CultureInfo.InvariantCulture);
            }
            
            node = topNode.SelectSingleNode("finishJobCleanupTimeSpan");
            if (node != null)
            {
                _finishedCleanupPeriod = TimeSpan.Parse(node.InnerText, CultureInfo.InvariantCulture);
            }

            node = topNode.SelectSingleNode("failedJobCleanupTimeSpan");
            if (node != null)
            {
                _failedCleanupPeriod = TimeSpan.Parse(node.InnerText, CultureInfo.InvariantCulture);
            }

            node = topNode.SelectSingleNode("cancelledJobCleanupTimeSpan");
            if (node != null)
            {
                _cancelCleanupPeriod = TimeSpan.Parse(node.InnerText, CultureInfo.InvariantCulture);
            } 
        }

        private static string MakeSettingsFilePath(string directory)
        {
            // Load and Save both build the file name here, so the two always point at the same
            // file for a given directory.
            return Path.Combine(directory, "settings.rsm");
        }

        #endregion
    }
}
