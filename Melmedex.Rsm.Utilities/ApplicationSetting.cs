/*
 * Reads and rewrites named appSettings sections of the current version's settings XML file, and
 * migrates values into it from an earlier version's file. MigrateAppSettings resolves three files:
 * the current one, the previous version's, and a migration list. For each listed key whose
 * previous value differs from the current one it builds an ApplicationSetting record, and after an
 * optional confirmation from OkayToGoAhead it passes the records to ModifyAppsettingValues. That
 * method backs the file up, edits the matching add elements in memory and saves only if every
 * record matched. Section and key lookups here work on the raw XML and ignore case.
 */
namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using System.IO;

    using Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// A plain section/key/value record; the setters are private, so the constructor fixes all
    /// three values.
    /// </summary>
    public class ApplicationSetting
    {
        #region PRIVATE CONSTANTS
        private const string OriginalExtension = ".original";
        private const string BackupExtension = ".backup";
        #endregion

        #region PRIVATE VARIABLE

        /// <summary>
        /// Computed once when the class is initialized, so a settings file at /cfg/app.config gives
        /// /cfg/app.config.original. Later changes to the location override variable do not move
        /// this path, and a failure to resolve the settings path makes the class fail to
        /// initialize.
        /// </summary>
        private static readonly string OriginalFilePath = ApplicationSettingsConfiguration.SystemConfigSettingsFilePath
                                                          + OriginalExtension;

        /// <summary>
        /// Built the same way, giving /cfg/app.config.backup for the same example.
        /// </summary>
        private static readonly string BackupFilePath = ApplicationSettingsConfiguration.SystemConfigSettingsFilePath
                                                        + BackupExtension;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationSetting"/> class.
        /// </summary>
        /// <param name="sectionName">
        /// Name of the Section.
        /// </param>
        /// <param name="settingName">
        /// Name of the settings.
        /// </param>
        /// <param name="value">
        /// The values of the settings.
        /// </param>
        public ApplicationSetting(string sectionName, string settingName, string value)
        {
            this.SectionName = sectionName;
            this.SettingName = settingName;
            this.SettingValue = value;
        }

        #region  PUBLIC PROPERTIES
        /// <summary>
        /// Gets SectionName
        /// </summary>
        public string SectionName { get; private set; }

        /// <summary>
        /// Gets SettingName
        /// </summary>
        public string SettingName { get; private set; }

        /// <summary>
        /// Gets SettingValue
        /// </summary>
        public string SettingValue { get; private set; }

        #endregion

        #region PUBLIC METHOD
        /// <summary>
        /// To modify the config Appsettings values
        /// </summary>
        /// <param name="settings">List of application settings</param>
        /// <param name="performBackup">
        /// To perform backup on Modification of app settings
        /// </param>
        /// <returns></returns>
        public static bool ModifyAppsettingValues(IEnumerable<ApplicationSetting> settings, bool performBackup)
        {
            // Resolves the settings path again on every call and loads the whole document; the
            // same path is overwritten at the end.
            var xdoc = XDocument.Load(ApplicationSettingsConfiguration.SystemConfigSettingsFilePath);
            try
            {
                if (performBackup)
                {
                    // Save the original file:
                    if (!File.Exists(OriginalFilePath))
                    {
                        xdoc.Save(OriginalFilePath);
                    }

                    xdoc.Save(BackupFilePath);
                }
            }
            catch (Exception)
            {
                // A failed backup is reported and rethrown before any element is touched, so the
                // settings file is not changed when the backup cannot be written.
                Console.WriteLine( SystemMessage.Format("Could not save the backup Appsetting file(s)"));
                throw;
            }

            var root = xdoc.Root;
            // Only appSettings elements directly under the root are searched, and each of them
            // must carry a name attribute for the query below.
            var rootElemets = root.Elements("appSettings");

            foreach (var setting in settings)
            {
                // Section names compare ignoring case; if several sections share a name, only the
                // first one is edited.
                var section = (from e in rootElemets
                                where e.Attribute("name").Value.Equals(setting.SectionName, StringComparison.OrdinalIgnoreCase)
                                select e);
                if (section.Any())
                {
                    var elements = section.First().Elements("add");
                    // Keys also compare ignoring case, and the first matching add element wins; it
                    // must have a value attribute.
                    var ele = elements.FirstOrDefault(e => e.Attribute("key").Value.Equals(setting.SettingName, StringComparison.OrdinalIgnoreCase));

                    if (ele != null)
                    {
                        ele.Attribute("value").SetValue(setting.SettingValue);
                    }
                    else
                    {
                        Console.WriteLine(SystemMessage.Format("Failed to configure appSetting. Setting name '{0}' could not be found in section '{1}'.", setting.SettingName, setting.SectionName));
                        // Returns at the first unmatched record without saving. The file then
                        // keeps none of this call's changes, even for records that matched
                        // earlier, although the backups may already have been written.
                        return false;
                    }
                }
                else
                {
                    Console.WriteLine(SystemMessage.Format("Failed to configure appSetting, No global section found with name '{0}'.", setting.SectionName));
                    return false;
                }
            }
            // Reached only when every record matched. An empty sequence still rewrites the file,
            // and still writes backups when performBackup is set.
            xdoc.Save(ApplicationSettingsConfiguration.SystemConfigSettingsFilePath);
            return true;
        }

        /// <summary>
        /// To get the config Appsettings values
        /// </summary>
        /// <param name="setting"> Application setting</param>
        /// <param name="value">oUT value for config Appsettings</param>
        /// <returns></returns>
        public static bool TryGetAppsettingValue(ApplicationSetting setting, out string value)
        {
            // value stays null on every failure path, and the method returns false for them.
            value = null;
            var xdoc = XDocument.Load(ApplicationSettingsConfiguration.SystemConfigSettingsFilePath);

            var root = xdoc.Root;
            var rootElemets = root.Elements("appSettings");
            // Uses the same matching as ModifyAppsettingValues: case-insensitive names, and the
            // first section with a matching name.
            var section = (from e in rootElemets where e.Attribute("name").Value.Equals(setting.SectionName, StringComparison.OrdinalIgnoreCase) select e);
            if (section.Any())
            {
                var elements = section.First().Elements("add");
                var ele = elements.FirstOrDefault(
                    e => e.Attribute("key").Value.Equals(setting.SettingName, StringComparison.OrdinalIgnoreCase));

                if (ele != null)
                {
                    value = ele.Attribute("value").Value;
                    return true;
                }

                Console.WriteLine(SystemMessage.Format("Failed to get appSetting. Setting name '{0}' could not be found in section '{1}'.", setting.SettingName, setting.SectionName));
                return false;
            }

            Console.WriteLine(SystemMessage.Format("Failed to get appSetting, No global section found with name '{0}'.", setting.SectionName));
            return false;
        }
        #endregion

        /// <summary>
        /// migrateVersion names the earlier install to copy values from, and migrationFileName
        /// picks a file in the installed migration folder that lists which sections and keys to
        /// consider. Only keys present in all three files are candidates, and the migration file's
        /// own values are never read.
        /// </summary>
        public static void MigrateAppSettings(string migrateVersion, string migrationFileName, bool verbose, bool previewOnly, bool silent)
        {
            var currentSettingsFilePath = ApplicationSettingsConfiguration.ApplicationSettingsFilePath(new VersionInfo().VersionString, true);
            Console.WriteLine("\nv{0} settings located at {1}", new VersionInfo().VersionString, currentSettingsFilePath);

            // The earlier version's file is located without the executing assembly's directory,
            // through the override variable or the version-named fallback only.
            var prevSettingsFilePath = ApplicationSettingsConfiguration.ApplicationSettingsFilePath(migrateVersion, false);
            Console.WriteLine("v{0} settings located at {1}", migrateVersion, prevSettingsFilePath);

            var migrateSettingsFilePath = ApplicationSettingsConfiguration.MigrateSettingsFilePath(migrationFileName);
            Console.WriteLine("\nSettings to migrate located at {0}\n", migrateSettingsFilePath);

            var migrateConfig = new ApplicationSettingsConfiguration(migrateSettingsFilePath);
            var prevSettingsConfig = new ApplicationSettingsConfiguration(prevSettingsFilePath);
            var currentSettingsConfig = new ApplicationSettingsConfiguration(currentSettingsFilePath);

            var pendingMigrationSettings = new List<ApplicationSetting>();

            // A section missing from either the previous or the current file is skipped without a
            // message; missing keys are reported below.
            foreach (var kvPair in migrateConfig.Sections)
            {
                var prevSettings = prevSettingsConfig.GetSection(kvPair.Key);
                if (prevSettings == null)
                {
                    continue;
                }

                var currentSettings = currentSettingsConfig.GetSection(kvPair.Key);
                if (currentSettings == null)
                {
                    continue;
                }

                foreach (var setting in kvPair.Value.Settings)
                {
                    string prevValue;
                    if (!prevSettings.Settings.TryGetValue(setting.Key, out prevValue))
                    {
                        Console.WriteLine("Setting {0} not in previous settings", setting.Key);
                        continue;
                    }

                    string currValue;
                    if (!currentSettings.Settings.TryGetValue(setting.Key, out currValue))
                    {
                        Console.WriteLine("Setting {0} not in current settings", setting.Key);
                        continue;
                    }

                    // Ordinal, case-sensitive comparison. For example, a key with previous value
                    // 8080 and current value 80 becomes a pending record with value 8080, while
                    // equal values are skipped.
                    if (prevValue != currValue)
                    {
                        if (verbose)
                        {
                            // Prints the current value first and the previous value second, since
                            // the previous value is the one being written.
                            Console.WriteLine("Migrating {0} from {1} to {2}", setting.Key, string.IsNullOrEmpty(currValue) ? "empty" : currValue,
                                            string.IsNullOrEmpty(prevValue) ? "empty" : prevValue);
                        }

                        pendingMigrationSettings.Add(new ApplicationSetting(kvPair.Key, setting.Key, prevValue));
                    }
                    else if (verbose)
                    {
                        Console.WriteLine("Skipping {0} = {1}", setting.Key, string.IsNullOrEmpty(currValue) ? "empty" : currValue);
                    }
                }
            }

            Console.WriteLine("{0} settings to migrate.", pendingMigrationSettings.Count);

            if (previewOnly)
            {
                // Preview stops after the count is printed, so no file or backup is touched.
                return;
            }

            if (!OkayToGoAhead(silent))
            {
                return;
            }

            // Writes into the current version's file with backups; ModifyAppsettingValues resolves
            // that same path again.
            ModifyAppsettingValues(pendingMigrationSettings, true);
        }

        /// <summary>
        /// Returns true without prompting when silent. Otherwise it reads a single key and accepts
        /// only y or Y, so Enter or any other key declines.
        /// </summary>
        public static bool OkayToGoAhead(bool silent)
        {
            if (silent)
            {
                return true;
            }

            Console.Write("\nContinue? (y/n): ");
            var key = Console.ReadKey();
            Console.WriteLine();
            return key.KeyChar == 'y' || key.KeyChar == 'Y';
        }
    }
}
