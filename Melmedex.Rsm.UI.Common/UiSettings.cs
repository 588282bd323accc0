/*
 * Holds the client's window and display settings, fills them with defaults in the constructor, and
 * turns the chosen refresh rate into a refresh interval in seconds. A subclass adds its own
 * settings and supplies CopyNonBaseSettingsTo. Save writes this object to XML as the concrete type
 * given to it. Load reads a file into a separate instance and copies it onto this one through
 * CopySettingsTo. DetermineSettingsFilePath finds the settings file in an "RSM" subdirectory of
 * the application data directory, moving a file left in the parent directory into it.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Common client application user (GUI) settings.
    /// This class is serializable so settings can be saved and restored between framework
    /// client sessions.
    /// </summary>
    public abstract class UiSettings
    {
        #region General Ui settings

        /// <summary>
        /// Multiplier in seconds for RefreshSpeed: 1 by default and 2 on Unix, as set in the
        /// constructor. CopyBaseSettingsTo does not copy it, so each instance takes it from its own
        /// platform check.
        /// </summary>
        private readonly int _refreshBaseSpeed = 1;
        private WindowState _windowState;
        private Size _mainFormSize;
        private Point _mainFormLocation;
        private bool _alwaysOnTop;
        private bool _hideWhenMinimized;
        private bool _showDebugMessages;
        private bool _showFileMessages;
        private bool _showLineNumbering;
        private bool _showTimeStamp;
        private string _saveJobReportPath;
        private RefreshRate _refreshRate;

        #endregion

        #region Window state and layout

        public WindowState WindowState
        {
            get { return _windowState; }
            set { _windowState = value; }
        }

        public Point MainFormLocation
        {
            get { return _mainFormLocation; }
            set { _mainFormLocation = value; }
        }

        public Size MainFormSize
        {
            get { return _mainFormSize; }
            set { _mainFormSize = value; }
        }

        public bool AlwaysOnTop
        {
            get { return _alwaysOnTop; }
            set { _alwaysOnTop = value; }
        }

        public bool HideWhenMinimized
        {
            get { return _hideWhenMinimized; }
            set { _hideWhenMinimized = value; }
        }

        public bool ShowDebugMessages
        {
            get { return _showDebugMessages; }
            set { _showDebugMessages = value; }
        }

        public bool ShowFileMessages
        {
            get { return _showFileMessages; }
            set { _showFileMessages = value; }
        }

        public bool ShowLineNumbering
        {
            get { return _showLineNumbering; }
            set { _showLineNumbering = value; }
        }

        public bool ShowTimeStamp
        {
            get { return _showTimeStamp; }
            set { _showTimeStamp = value; }
        }

        public string SaveJobReportPath
        {
            get { return _saveJobReportPath; }
            set { _saveJobReportPath = value; }
        }

        public RefreshRate RefreshRate
        {
            get { return _refreshRate; }
            set { _refreshRate = value; }
        }

        /// <summary>
        /// Read-only and derived, so XmlSerializer does not write it; only RefreshRate is stored.
        /// High gives 1 × base, Normal 3 × base and Low 7 × base seconds, so Normal on Unix gives 3
        /// × 2 = 6 seconds.
        /// </summary>
        public TimeSpan RefreshSpeed
        {
            get
            {
                // Paused, and any rate the switch does not list, leaves this at TimeSpan.MaxValue.
                TimeSpan refreshSpan = TimeSpan.MaxValue;
                int baseSpeed = _refreshBaseSpeed;
                switch (RefreshRate)
                {
                    case RefreshRate.High:
                        refreshSpan = TimeSpan.FromSeconds(baseSpeed);
                        break;
                    case RefreshRate.Normal:
                        refreshSpan = TimeSpan.FromSeconds(3 * baseSpeed);
                        break;
                    case RefreshRate.Low:
                        refreshSpan = TimeSpan.FromSeconds(7 * baseSpeed);
                        break;
                    case RefreshRate.Paused:
                        refreshSpan = TimeSpan.MaxValue;
                        break;
                }
                return refreshSpan;
            }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of this <see cref="UiSettings"/> class.
        /// </summary>
        protected UiSettings()
        {
            // These defaults stay in place until Load copies values from a settings file over
            // them.
            _windowState = WindowState.Normal;
            _mainFormLocation = new Point(0, 0);
            _mainFormSize = new Size(0, 0);
            _alwaysOnTop = false;
            _hideWhenMinimized = true;
            _showDebugMessages = false;
            _showFileMessages = false;
            _showLineNumbering = true;
            _showTimeStamp = false;
            // The default report path is "RSMJob.html" in the user's Personal folder.
            _saveJobReportPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RSMJob.html");
            _refreshRate = RefreshRate.Normal;

            // The refresh rate is set to double for Linux, because we're basing it on
            // Windows which is too fast on Linux typically.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Assigning here is allowed despite readonly because this is the constructor; it
                // overrides the field initializer of 1.
                _refreshBaseSpeed = 2;
            }
        }

        /// <summary>
        /// Determine the complete file path to a given RSM setting file.
        /// </summary>
        /// <param name="settingFileName">Setting file name to search for.</param>
        /// <remarks>
        /// A required fix happens: if a file is found in the 3.4 RSM client settings
        /// directory, then that file is moved to the 3.5 client settings directory.
        /// </remarks>
        /// <returns>File path of the setting file.</returns>
        protected static string DetermineSettingsFilePath(string settingFileName)
        {
            // The old path puts the file directly in the application data directory. The returned
            // path puts it in that directory's "RSM" subdirectory.
            string melmedexAppDataDir35 = ApplicationConfiguration.MelmedexApplicationDataDirectoryPath;
            string oldClientSettingsPath = Path.Combine(melmedexAppDataDir35, settingFileName);
            string melmedexAppDataDir40 = Path.Combine(melmedexAppDataDir35, "RSM");
            string clientSettingsPath = Path.Combine(melmedexAppDataDir40, settingFileName);

            // If creating the directory throws IOException, the error is only written to the
            // console. The path is still returned, so a later Save or Load reports the failure
            // itself.
            if (!Directory.Exists(melmedexAppDataDir40))
            {
                try
                {
                    Directory.CreateDirectory(melmedexAppDataDir40);
                }
                catch (IOException)
                {
                    Console.WriteLine("Failed to create setting directory for {0}", settingFileName);
                }
            }

            try
            {
                // The move happens only when the new location has no file yet, so a file already
                // in the RSM directory is never overwritten. Any exception is written to the
                // console and the new path is returned anyway.
                if (File.Exists(oldClientSettingsPath) && !File.Exists(clientSettingsPath))
                {
                    File.Move(oldClientSettingsPath, clientSettingsPath);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to move old {0} from APPDATA directory into APPDATA/RSM directory.", settingFileName);
            }
            return clientSettingsPath;
        }

        /// <summary>
        /// Subclasses copy their own extra settings here; CopySettingsTo calls it after the base
        /// settings have been copied.
        /// </summary>
        public abstract void CopyNonBaseSettingsTo(UiSettings uiSettings);

        /// <summary>
        /// Copies this object's properties to the given settings object.
        /// </summary>
        /// <param name="uiSettings">UI settings object to copy settings to.</param>
        public void CopySettingsTo(UiSettings uiSettings)
        {
            // Load relies on this call to move every deserialized value, base and subclass alike,
            // onto the loading instance.
            CopyBaseSettingsTo(uiSettings);
            CopyNonBaseSettingsTo(uiSettings);
        }

        /// <summary>
        /// Copies this base object's properties to the given settings object.
        /// </summary>
        /// <param name="uiSettings">Base UI settings object to copy settings to.</param>
        public void CopyBaseSettingsTo(UiSettings uiSettings)
        {
            uiSettings.WindowState = _windowState;
            uiSettings.MainFormLocation = _mainFormLocation;
            uiSettings.MainFormSize = _mainFormSize;
            uiSettings.AlwaysOnTop = _alwaysOnTop;
            uiSettings.HideWhenMinimized = _hideWhenMinimized;
            uiSettings.ShowDebugMessages = _showDebugMessages;
            uiSettings.ShowFileMessages = _showFileMessages;
            uiSettings.ShowLineNumbering = _showLineNumbering;
            uiSettings.ShowTimeStamp = _showTimeStamp;
            uiSettings.SaveJobReportPath = _saveJobReportPath;
            uiSettings.RefreshRate = _refreshRate;
        }

        /// <summary>
        /// settingsClassType should be the concrete subclass type so the serializer writes its
        /// extra properties. FileMode.Create replaces any existing file. Access and IO errors are
        /// traced and not rethrown, so the caller gets no signal that saving failed.
        /// </summary>
        protected void Save(Type settingsClassType, string settingsFilePath)
        {
            var serializer = new XmlSerializer(settingsClassType);
            FileStream configFile = null;

            try
            {
                configFile = new FileStream(
                    settingsFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                serializer.Serialize(configFile, this);
            }
            catch (UnauthorizedAccessException e)
            {
                RsmAppHelper.TraceException(e);
            }
            catch (IOException e)
            {
                RsmAppHelper.TraceException(e);
            }
            finally
            {
                if (configFile != null)
                {
                    // The finally block closes the stream whether or not serialization succeeded,
                    // which releases the exclusive FileShare.None lock.
                    configFile.Close();
                }
            }
        }

        /// <summary>
        /// Returns true only when the file was read and copied in; any caught failure returns
        /// false. The file is deserialized into a separate instance, so a failed read before the
        /// copy leaves this object's current values, usually the defaults, unchanged.
        /// </summary>
        protected bool Load(Type settingsClassType, string settingsFilePath)
        {
            var serializer = new XmlSerializer(settingsClassType);
            FileStream configFile = null;
            bool success = true;

            try
            {
                configFile = new FileStream(
                    settingsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var uiSettings = serializer.Deserialize(configFile) as UiSettings;
                // The `as` cast gives null when the file holds something other than a UiSettings.
                // The thrown exception is caught by the general handler below and turns into a
                // false result.
                if (uiSettings == null)
                {
                    throw new Exception(
                        SystemMessage.Format("Failed to deserialize as {0}", settingsClassType));
                }

                // Copies the loaded values onto this, using this instance's CopySettingsTo and
                // therefore its subclass's CopyNonBaseSettingsTo.
                uiSettings.CopySettingsTo(this);
            }
            catch (FileNotFoundException)
            {
                // This handler must come before the IOException handler because
                // FileNotFoundException derives from IOException. A missing file is expected on a
                // first run, so it is only noted on the console.
                success = false;
                Console.WriteLine(
                    "Settings file {0} not found. Using defaults.", settingsFilePath);
            }
            catch (IOException e)
            {
                success = false;
                RsmAppHelper.TraceException(e);
            }
            catch (Exception e)
            {
                success = false;
                RsmAppHelper.TraceException(e);
            }
            finally
            {
                if (configFile != null)
                {
                    configFile.Close();
                }
            }
            return success;
        }
    }
}
