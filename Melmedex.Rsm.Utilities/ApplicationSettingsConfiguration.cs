/*
 * Finds the application settings XML file for a version and loads it lazily into a dictionary of
 * named sections, each held as an ApplicationSettings. The path comes from an override environment
 * variable, falling back to a config folder located from the executing assembly and then to a
 * version-named environment variable. MigrateSettingsFilePath uses only the installed location.
 * The sections dictionary stays null until first use: Sections, GetSection and Combine load it
 * through LoadConfiguration, and Refresh clears it. GetSection also merges an optional user file
 * named by an environment variable when it performs the load, and the named section properties all
 * go through GetSection.
 */
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.IO;
    using System.Xml.Linq;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Reflection;

    public sealed class ApplicationSettingsConfiguration
    {
        public const string RsmAppSettingsConfigFileName = "MisaLix.AppSettings.config";
        public const string RsmMigrateAppSettingsConfigFileName = "Rsm.AppSettings.Migrate.config";
        public const string ArcMigrateAppSettingsConfigFileName = "Arc.AppSettings.Migrate.config";

        public const string ConfigurationElement = "configuration";
        public const string AppSettingsElement = "appSettings";
        public const string AddElement = "add";
        public const string NameAttribute = "name";
        public const string KeyAttribute = "key";
        public const string ValueAttribute = "value";

        public const string AppSettingLocationOverrideVariableBaseName = "MELMEDEX_RSM_APPSETTINGS_DIR";

        /// <summary>
        /// Null means not loaded yet. It is filled by LoadConfiguration and cleared by Refresh, and
        /// section names are keyed case-sensitively.
        /// </summary>
        private Dictionary<string, ApplicationSettings> _appSettingSections;
        private readonly string _configurationFilePath;
        private readonly object _lockObject = new object();
        public ApplicationSettingsConfiguration()
        {
            _configurationFilePath = SystemConfigSettingsFilePath;
        }

        public ApplicationSettingsConfiguration(string configurationFilePath)
        {
            _configurationFilePath = configurationFilePath;
        }

        #region public methods
        public ReadOnlyDictionary<string, ApplicationSettings> Sections
        {
            get
            {
                // Loads on first use but, unlike GetSection, does not merge the user file.
                if (_appSettingSections == null)
                {
                    LoadConfiguration();
                }
                // A copy taken under the lock, so a Combine on another thread cannot change the
                // dictionary while the caller enumerates it.
                lock (_lockObject)
                {
                    return new ReadOnlyDictionary<string, ApplicationSettings>(new Dictionary<string, ApplicationSettings>(_appSettingSections));
                }
            }
        }

        public ApplicationSettings GetSection(string sectionName)
        {
            if (_appSettingSections == null)
            {
                LoadConfiguration();
                
                // The user file is merged only when this call performs the load: its values
                // overwrite equal keys section by section, and its extra sections are added. After
                // Refresh the next GetSection merges it again, but a load triggered first through
                // Sections or Combine skips it.
                var userFile = Environment.GetEnvironmentVariable("MELMEDEX_RSM_APPSETTINGS_USERFILE");
                if (!string.IsNullOrEmpty(userFile) && File.Exists(userFile))
                {
                    var userSettings = new ApplicationSettingsConfiguration(userFile);
                    this.Combine(userSettings);
                }
            }

            lock (_lockObject)
            {
                // Returns null for an unknown name. The returned object is the stored instance, so
                // changes made through it show in later lookups.
                return _appSettingSections.ContainsKey(sectionName) ? _appSettingSections[sectionName] : null;
            }
        }

        public ApplicationSettings this[string sectionName]
        {
            get { return GetSection(sectionName); }
        }

        public bool HasSection(string sectionName)
        {
            lock (_lockObject)
            {
                // Does not load anything, so it returns false until another member has loaded the
                // sections.
                if (_appSettingSections == null)
                    return false;

                return _appSettingSections.ContainsKey(sectionName);
            }
        }

        public void Combine(ApplicationSettingsConfiguration other)
        {
            if (other == null) 
                throw new ArgumentNullException("other");

            if (_appSettingSections == null)
                LoadConfiguration();

            // The other configuration is loaded from its own file if needed, without its user-file
            // merge.
            if (other._appSettingSections == null)
                other.LoadConfiguration();

            // The other's sections are copied under its own lock before being applied here.
            List<KeyValuePair<string, ApplicationSettings>> otherSections;
            lock (other._lockObject)
            {
                otherSections = new List<KeyValuePair<string, ApplicationSettings>>(other._appSettingSections);
            }

            lock (_lockObject)
            {
                foreach (KeyValuePair<string, ApplicationSettings> othersection in otherSections)
                {
                    // A section present here absorbs the other's values key by key. A new section
                    // stores the other's ApplicationSettings object itself, so both configurations
                    // then share that instance.
                    if (_appSettingSections.ContainsKey(othersection.Key))
                        _appSettingSections[othersection.Key].Combine(othersection.Value);
                    else
                        _appSettingSections[othersection.Key] = othersection.Value;
                }
            }
        }

        public void Refresh()
        {
            lock (_lockObject)
            {
                // The next access reloads from the file. Section objects handed out earlier keep
                // their values and are no longer reachable through this configuration.
                _appSettingSections = null;
            }
        }

        #endregion

        #region static methods
        /// <summary>Gets the name of an environment variable used to override the default location of RSM's application config files</summary>
        public static string LocationOverrideVariableName
        {
            get { return AppSettingLocationOverrideVariableBaseName; }
        }

        public static string SystemConfigSettingsFilePath
        {
            get { return ApplicationSettingsFilePath(new VersionInfo().VersionString, true); }
        }

        public static string ConfigSettingsOverrideLocation(string versionString)
        {
            string overrideLocation = Environment.GetEnvironmentVariable(LocationOverrideVariableName);
            if (string.IsNullOrEmpty(overrideLocation))
            {
                return null;
            }

            // With the override variable set, version string 180 uses its directory as it stands,
            // and any other version string N uses the subfolder vN; for example, /cfg gives
            // /cfg/vN.
            if (versionString == "180")
            {
                return overrideLocation;
            }

            return Path.Combine(overrideLocation, "v" + versionString);
        }

        public static string MigrateSettingsFilePath(string migrateFileName)
        {
            // Always resolved from the installed location of the running version, ignoring the
            // override variable; the file must sit in a migration subfolder there.
            String executeLocation = InstalledApplicationSettingsFilePath(new VersionInfo().VersionString, true);
            if (string.IsNullOrEmpty(executeLocation))
            {
                throw new DirectoryNotFoundException(string.Format("Could not determine location of {0}.", migrateFileName));
            }

            string configFileFullLocation = Path.Combine(executeLocation, "migration");
            if (!Directory.Exists(configFileFullLocation))
            {
                throw new DirectoryNotFoundException(string.Format("Directory {0} was not found.", configFileFullLocation));
            }

            var migrateConfigFile = Path.Combine(configFileFullLocation, migrateFileName);
            if (!File.Exists(migrateConfigFile))
            {
                throw new FileNotFoundException(string.Format("Migration settings file not found in {0}", configFileFullLocation), migrateConfigFile);
            }

            return migrateConfigFile;
        }

        /// <summary>
        /// Gets the configuration file path for the given version and optionally looks in the executing assembly directory first
        /// </summary>
        /// <param name="versionString">Version number of the RSM Install</param>
        /// <param name="useExecutingAssembly">If true, the executing assembly directory is searched first</param>
        /// <returns></returns>
        public static string ApplicationSettingsFilePath(string versionString, bool useExecutingAssembly)
        {
            // An override directory is used only if both it and the settings file inside it exist.
            // Otherwise an error is logged and resolution falls back to the installed location,
            // which throws when no location is found.
            var directoryLocation = ConfigSettingsOverrideLocation(versionString);
            if (!string.IsNullOrEmpty(directoryLocation))
            {
                LogService.Log(LogLevel.INFO, Message.Format("Settings file location overridden with {0}={1}.",
                    LocationOverrideVariableName, Environment.GetEnvironmentVariable(LocationOverrideVariableName)));

                var overrideFilePath = Path.Combine(directoryLocation, RsmAppSettingsConfigFileName);

                if (!Directory.Exists(directoryLocation))
                {
                    LogService.Log(LogLevel.ERROR,
                        Message.Format("Settings location {0} not found. Using default.", directoryLocation));
                    directoryLocation = null;
                }
                else if (!File.Exists(overrideFilePath))
                {
                    LogService.Log(LogLevel.ERROR,
                        Message.Format("Settings file not found at {0}. Using default.", overrideFilePath));
                    directoryLocation = null;
                }
            }

            if (string.IsNullOrEmpty(directoryLocation))
            {
                directoryLocation = InstalledApplicationSettingsFilePath(versionString, useExecutingAssembly);
                if (string.IsNullOrEmpty(directoryLocation))
                {
                    throw new DirectoryNotFoundException(string.Format("Could not determine location of {0}.", RsmAppSettingsConfigFileName));
                }
            }

            string applicationSettingsFilePath = Path.Combine(directoryLocation, RsmAppSettingsConfigFileName);
            // This check also covers the installed location, so the returned path names a file
            // that existed when it was checked.
            if (!File.Exists(applicationSettingsFilePath))
            {
                throw new FileNotFoundException(string.Format("Settings file not found in {0}", directoryLocation), applicationSettingsFilePath);
            }
            return applicationSettingsFilePath;
        }

        private static string InstalledApplicationSettingsFilePath(string versionString, bool useExecutingAssembly)
        {
            string directoryLocation = null;
            // Try executing assembly if flag is true
            if (useExecutingAssembly)
            {
                // Searches for a config folder starting from the directory of the assembly that
                // contains this code.
                directoryLocation = DirectoryLocator.LocateConfigFolder(
                    System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 4);
            }

            if (string.IsNullOrEmpty(directoryLocation))
            {
                // Second priority is the AWP_ROOT<version> environment variable
                string awpRootVariableName = "AWP_ROOT" + versionString;
                directoryLocation = DirectoryLocator.FindConfigDirectoryToFallbackOn(awpRootVariableName);
            }

            return directoryLocation;
        }
        #endregion

        /// <summary>
        /// Each named section property returns null when its section is absent, because it goes
        /// through GetSection.
        /// </summary>
        public ApplicationSettings UserProxySettings
        {
            get { return this["UserProxy"]; }
        }
        
        public ApplicationSettings LauncherServiceSettings
        {
            get { return this["LauncherService"]; }
        }

        public ApplicationSettings MelvirenConfigSettings
        {
            get { return this["MelvirenConfig"]; }
        }

        public ApplicationSettings MelvirenUnconfigSettings
        {
            get { return this["MelvirenUnconfig"]; }
        }

        public ApplicationSettings JobManagementSettings
        {
            get { return this["JobManagement"]; }
        }

        public ApplicationSettings ClientSettings
        {
            get { return this["Client"]; }
        }

        public ApplicationSettings RsmUiSettings
        {
            get { return this["RsmUI"]; }
        }

        public ApplicationSettings JobScriptSettings
        {
            get { return this["JobScript"]; }
        }

        public ApplicationSettings GlobalSettings
        {
            get { return this["Global"]; }
        }

        public ApplicationSettings WebSettings
        {
            get { return this["Web"]; }
        }

        #region private methods
        private void LoadConfiguration()
        {
            lock (_lockObject)
            {
                // Checked again under the lock, so concurrent first calls parse the file only
                // once. The dictionary is assigned before the file checks, so if they throw, later
                // calls see an empty, non-null dictionary and do not retry until Refresh.
                if (_appSettingSections == null)
                {
                    _appSettingSections = new Dictionary<string, ApplicationSettings>();
                    if (string.IsNullOrEmpty(_configurationFilePath))
                    {
                        throw new FileNotFoundException("Application configuration file path is empty");
                    }

                    if (!File.Exists(_configurationFilePath))
                    {
                        throw new FileNotFoundException("Application configuration file is not found", _configurationFilePath);
                    }

                    using (var stream = File.OpenRead(_configurationFilePath))
                    {
                        XDocument xdoc = XDocument.Load(stream);
                        // A document whose root is not named configuration yields no sections and
                        // no error.
                        var configurationElement = xdoc.Element(ConfigurationElement);
                        if (configurationElement != null)
                        {
                            foreach (var section in configurationElement.Elements(AppSettingsElement))
                            {
                                var settings = new ApplicationSettings();
                                foreach (var el in section.Elements(AddElement))
                                {
                                    // Each add element needs both key and value attributes; a
                                    // repeated key within a section keeps the last value.
                                    settings.Set(el.Attribute(KeyAttribute).Value, el.Attribute(ValueAttribute).Value);
                                }
                                // Each appSettings element needs a name attribute; a repeated
                                // section name replaces the earlier section rather than merging
                                // into it.
                                _appSettingSections[section.Attribute(NameAttribute).Value] = settings;
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
