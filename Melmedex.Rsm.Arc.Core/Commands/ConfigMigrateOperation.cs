/*
 * Migrates a previous release's cluster configuration, its application settings, or both into the
 * current installation from the command line. ProcessOperationArgs fills the option fields from
 * Args, and ExecuteOperation then runs the settings migration before the config migration. For the
 * config step, the local service is first asked over the command port for its database directory,
 * which GetDatabaseValidater stores in _currentDatabaseDirectory. The old directory is derived
 * from that, the database files are copied across, and each old queue is sent back to the service
 * in its own message. Preview stops after the plan is printed, and -silent skips the confirmation
 * prompt.
 */
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;

using System;
using System.Collections.Generic;
using System.IO;

namespace Melmedex.Rsm.Arc.Core.Commands
{
    internal class ConfigMigrateOperation : AbstractConsoleOperation
    {
        /// <summary>
        /// Three-digit version string such as "185", range-checked in ProcessOperationArgs; it
        /// selects the old settings file and the old database directory.
        /// </summary>
        private String _migrateVersion;
        private Boolean _migrateConfig;
        private Boolean _migrateSettings;
        private Boolean _verbose;
        private Boolean _previewOnly;
        private Boolean _silent;
        /// <summary>
        /// Filled by GetDatabaseValidater when the first message in MigrateConfig succeeds; every
        /// later path in MigrateConfig is built from it.
        /// </summary>
        private string _currentDatabaseDirectory;

        public ConfigMigrateOperation(string[] args) : base(args)
        {
        }

        #region Abstract Class Inheritance

        protected override void PrintOperationUsage()
        {
            // The executable name is lowercase on non-Windows hosts, and the doubled braces are
            // format escapes that print a literal {operator}.
            Console.WriteLine("Usage: " + (PlatformHelper.IsOnWindows ? "ArcConfig" : "arcconfig") +
                String.Format(" migration {{operator}} -v123 [-preview] [-verbose] [-silent]\n" +
                              "   where operator\n" +
                              "      config:   Migrate cluster configurations and queues.\n" +
                              "      settings: Migrate settings specified in Arc.AppSettings.Migrate.config.\n" +
                              "      all:      Migrate everything.\n" +
                              "   where options\n" +
                              "      -v123: Previous 3-digit version to migrate from. 180 oldest supported.\n" +
                              "      -preview: Preview what will be migrated.\n" +
                              "      -verbose: More progress and information will be displayed.\n" +
                              "      -silent: No prompts for confirmation. Useful for scripting."
                ));
        }

        protected override void ProcessOperationArgs()
        {
            // The operator at index 1 is compared case-sensitively, unlike the options below;
            // "all" sets both flags.
            if (Args[1].Equals("config"))
            {
                _migrateConfig = true;
            }
            else if (Args[1].Equals("settings"))
            {
                _migrateSettings = true;
            }
            else if (Args[1].Equals("all"))
            {
                _migrateConfig = _migrateSettings = true;
            }
            else
            {
                throw new ArgumentException("Unknown operator", Args[1]);
            }
            //Start with number 2 because number 1 is an operator, which can stay by itself
            for (int i = 2; i < Args.Length; i++)
            {
                // The exact -verbose test must come before the "-v" prefix test, because
                // "-verbose" also starts with "-v" and would otherwise be parsed as a version.
                // Arguments matching no branch are ignored.
                if (Args[i].Equals("-preview", StringComparison.InvariantCultureIgnoreCase))
                {
                    _previewOnly = true;
                }
                else if (Args[i].Equals("-verbose", StringComparison.InvariantCultureIgnoreCase))
                {
                    _verbose = true;
                }
                else if (Args[i].Equals("-silent", StringComparison.InvariantCultureIgnoreCase))
                {
                    _silent = true;
                }
                else if (Args[i].StartsWith("-v"))
                {
                    int testMigrateVersion;
                    // The text after "-v" must be an integer: "-v185" gives 185, while "-vx" or a
                    // bare "-v" (empty text) throws.
                    if (!Int32.TryParse(Args[i].Substring(2), out testMigrateVersion))
                    {
                        throw new ArgumentException("Version option not in correct format (e.g. -v180)", Args[i]);
                    }

                    if (testMigrateVersion < 180)
                    {
                        throw new ArgumentException("Version 18.0 is oldest version supported.", Args[i]);
                    }

                    // Checking the length after parsing rejects four or more digits, so "-v1000"
                    // gives "1000" and throws. Leading zeros disappear, so "-v0185" is accepted as
                    // "185".
                    _migrateVersion = testMigrateVersion.ToString();
                    if (_migrateVersion.Length != 3)
                    {
                        throw new ArgumentException("Version should be a 3 digit integer (ex. -v180)", Args[i]);
                    }
                }
            }

            // The version is the only required option, and a later -v overrides an earlier one.
            if (String.IsNullOrEmpty(_migrateVersion))
            {
                throw new ArgumentException("Version option must be specified.");
            }
        }

        protected override int ExecuteOperation()
        {
            // Only the config migration changes this code; the outcome of the settings migration
            // is not reflected in it.
            var operationResult = OperationResult.OperationCompleteNoErrors;

            if (_migrateSettings)
            {
                // Settings run first with a fixed migration file name, so with "all" the settings
                // are migrated even if the config step fails later.
                ApplicationSetting.MigrateAppSettings(_migrateVersion, "Arc.AppSettings.Migrate.config", _verbose, _previewOnly, _silent);
            }

            if (_migrateConfig)
            {
                operationResult = MigrateConfig();
            }
            return (int)operationResult;
        }

        #endregion

        private OperationResult MigrateConfig()
        {            
            string currentFilePath = ApplicationSettingsConfiguration.ApplicationSettingsFilePath(new VersionInfo().VersionString, true);
            Console.WriteLine("\nv{0} settings located at {1}", new VersionInfo().VersionString, currentFilePath);

            string oldFilePath = ApplicationSettingsConfiguration.ApplicationSettingsFilePath(_migrateVersion, false);
            Console.WriteLine("v{0} settings located at {1}", _migrateVersion, oldFilePath);

            // Both settings files are loaded up front: prevSettings supplies the old database
            // names and currSettings the new ones.
            ApplicationSettingsConfiguration prevSettings = new ApplicationSettingsConfiguration(oldFilePath);
            ApplicationSettingsConfiguration currSettings = new ApplicationSettingsConfiguration(currentFilePath);

            // The empty ConvertibleString only serves as a request. The reply goes to
            // GetDatabaseValidater, which sets _currentDatabaseDirectory, so this call must come
            // before every path built below.
            var communicator = new Communicator<ConvertibleString, ConvertibleString>(GetDatabaseValidater, Utilities.OnCommandCommunicationFailure);

            if (
                !communicator.SendObjectToRemoteMachine(
                    Utilities.GetHostName(),
                    ConfigurationSettings.CommandPort,
                    new ConvertibleString(),
                    (byte)MessageIntent.GetDatabaseDirectoryToMaster,
                    (byte)MessageIntent.GetDatabaseDirectoryFromMaster,
                    "migrate config",
                    "determine Database Directory"
                )
                ) 
            {
                return OperationResult.OperationCommandCommunicationError;
            }


            // The old node database name is the file whose presence GetDatabaseForPreviousVersion
            // checks for version 180.
            var oldNodeDatabase = GetArcSetting<string>("NodeConfigDatabaseName", prevSettings);
            var oldDatabaseDirectory = GetDatabaseForPreviousVersion(_currentDatabaseDirectory, oldNodeDatabase, _migrateVersion); 

            // Null comes back only on the 180 branch when neither candidate directory holds the
            // file, and that method has already printed the expected locations.
            if (oldDatabaseDirectory == null)
            {
                Console.WriteLine();
                Console.WriteLine("Couldn't determine previous database directory from the current database: {0}", _currentDatabaseDirectory);
                return OperationResult.OperationCommandCommunicationError;
            }


            // Settings keys whose database files get copied; each key is resolved through both
            // settings files, so adding a key adds one more file copy.
            List<string> databaseSettings = new List<string> { "NodeConfigDatabaseName" };
            // Write access to the destination is checked before anything is listed or copied, so a
            // read-only directory halts the run with nothing changed.
            if (FileUtilities.IsReadOnly(_currentDatabaseDirectory))
            {
                Console.WriteLine(SystemMessage.Format("You do not have permission to write to {0}\n\n    Migration Halted!", _currentDatabaseDirectory));
                return OperationResult.OperationPermissionDenied;
            }

            Console.WriteLine();
            Console.WriteLine("Configuration Databases to be migrated:");
            foreach (string database in databaseSettings)
            {
                var oldDatabasePath = GetDatabaseFilePath(oldDatabaseDirectory, database, prevSettings, _migrateVersion);
                var newDatabasePath = GetDatabaseFilePath(_currentDatabaseDirectory, database, currSettings, ApplicationConfiguration.VersionInfo.VersionString);
                Console.WriteLine("    {0} \n      to: {1}", oldDatabasePath, newDatabasePath);
            }

            // Queues are read from the old version's ConfigDatabaseName database, and the same
            // enumeration drives both the listing and the sends below.
            var queueManager = new QueueManager(GetDatabaseFilePath(oldDatabaseDirectory, "ConfigDatabaseName", prevSettings, _migrateVersion), false);
            Console.WriteLine();
            Console.WriteLine("Queues to be migrated:");
            foreach (DataEntityPair<QueueEntry> queueEntryPair in queueManager.Database)
            {
                Console.WriteLine("    {0}", queueEntryPair.Key);
            }
            Console.WriteLine();

            // Preview and a declined prompt both end here with the success code and nothing
            // changed.
            if (_previewOnly)
            {
                return OperationResult.OperationCompleteNoErrors;
            }

            if (!ApplicationSetting.OkayToGoAhead(_silent))
            {
                return OperationResult.OperationCompleteNoErrors;
            }

            // Files are copied before any queue is sent. A failed copy rethrows out of this
            // method, so no queue is migrated after it.
            foreach (string database in databaseSettings)
            {
                string oldDatabasePath = GetDatabaseFilePath(oldDatabaseDirectory, database, prevSettings, _migrateVersion);
                string newFilePath = GetDatabaseFilePath(_currentDatabaseDirectory, database, currSettings, ApplicationConfiguration.VersionInfo.VersionString);
                TryCopyFileWithMessages(oldDatabasePath, newFilePath);
            }

            foreach (DataEntityPair<QueueEntry> queueEntryPair in queueManager.Database)
            {
                // One message per queue; the loop returns at the first send that reports failure,
                // and the queues sent before it stay added.
                var sendingCommunicator = new Communicator<DataEntityPair<QueueEntry>, ConvertibleString>(SetQueuesValidater, Utilities.OnCommandCommunicationFailure);
                if (
                    !sendingCommunicator.SendObjectToRemoteMachine(
                        Utilities.GetHostName(),
                        ConfigurationSettings.CommandPort,
                        queueEntryPair,
                        (byte)MessageIntent.AddQueuesToMaster,      // add a queue to database
                        (byte)MessageIntent.SetQueuesFromMaster,
                        "migrate config",
                        "add queue to database"
                    )
                    )
                {
                    return OperationResult.OperationCommandCommunicationError;
                }
            }
            Console.WriteLine();
            return OperationResult.OperationCompleteNoErrors;
        }


        /// <summary>
        /// Reads the database name stored under the given settings key in the given settings file,
        /// turns it into the machine- and version-specific file name, and joins it to the
        /// directory. Despite the parameter names, it is also called for the current side.
        /// </summary>
        private static string GetDatabaseFilePath(string oldDatabaseDirectory, string database, ApplicationSettingsConfiguration prevSettings, string version)
        {
            return Path.Combine(oldDatabaseDirectory, ApplicationConfiguration.GetMachineSpecificArcDatabaseName(GetArcSetting<string>(database, prevSettings), version));
        }

        /// <summary>
        /// Versions other than "180" map to a sibling version directory with no existence check:
        /// current "C:\R\v190\ARC" with version "185" gives "C:\R\v190\ARC\..\..\v185\ARC", that is
        /// "C:\R\v185\ARC". For "180" two layouts are probed, the root two levels up first, and
        /// null is returned only if neither contains testDatabaseName.
        /// </summary>
        private static string GetDatabaseForPreviousVersion(string currentDatabaseDirectory, string testDatabaseName, string version)
        {
            //- v18.0 (180) and older will install files outside version directory.
            if (version != "180")
            {
                return Path.Combine(currentDatabaseDirectory, "..", "..", "v" + version, "ARC");
            }
            else
            {
                string oldDatabaseDirectory = Path.Combine(currentDatabaseDirectory,"..", "..");
                if (File.Exists(Path.Combine(oldDatabaseDirectory, testDatabaseName)))
                {
                    return oldDatabaseDirectory;
                }

                oldDatabaseDirectory = Path.Combine(currentDatabaseDirectory, "..", "..", "v" + version, "ARC");
                if (File.Exists(Path.Combine(oldDatabaseDirectory, testDatabaseName)))
                {
                    return oldDatabaseDirectory;
                }
            }
            Console.WriteLine("Couldn't locate the previous ARC database directory.  Expected \n {0} \n or {1}\n to contain a file {2}",
                              Path.Combine(currentDatabaseDirectory, "..", ".."), Path.Combine(currentDatabaseDirectory, "..", "..", "v" + version, "ARC"), testDatabaseName);
            return null;
        }

        /// <summary>
        /// Copies with overwrite, so an existing destination database is replaced. On failure it
        /// prints both paths and the exception, then rethrows so that the caller stops.
        /// </summary>
        private void TryCopyFileWithMessages(String oldFilePath, String newFilePath)
        {
            try
            {
                if (_verbose)
                {
                    Console.WriteLine("\nMigrating \n {0} \n to \n {1}\n", oldFilePath, newFilePath);
                }
                File.Copy(oldFilePath, newFilePath, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("FAILED to migrate {0} to {1} with error: {2}", oldFilePath, newFilePath, e);
                throw;
            }
        }
        
        /// <summary>
        /// Every cluster setting used here is read from the MelmedexRSMCluster section as type T1.
        /// </summary>
        private static T1 GetArcSetting<T1>(string arcSetting, ApplicationSettingsConfiguration configuration)
        {
            return configuration.GetSection("MelmedexRSMCluster").Get<T1>(arcSetting);
        }

        /// <summary>
        /// Every branch returns true, so a refused queue is reported and skipped instead of failing
        /// the send. "no_response" is the success case, and "queue_already_exists" for "local" or
        /// "default" gets its own message naming them built-in.
        /// </summary>
        internal bool SetQueuesValidater(DataEntityPair<QueueEntry> data, ConvertibleString returnedText, string communicationResult)
        {
            if (communicationResult == "no_response")
            {
                if (_verbose)
                {
                    Console.WriteLine(SystemMessage.Format("Queue successfully migrated: {0}", data.Key));
                }
                return true;
            }
            if (communicationResult == "queue_already_exists" && (data.Key == "local" || data.Key == "default"))
            {
                Console.WriteLine(SystemMessage.Format("Skip migrating queue: {0} - the built-in queue cannot be migrated.", data.Key));
                return true;
            }

            Console.WriteLine(SystemMessage.Format("Skip migrating queue: {0}", returnedText));
            return true;
        }

        /// <summary>
        /// On "no_response" the returned text is the service's database directory, stored for
        /// MigrateConfig. Any other result prints the reply and returns false.
        /// </summary>
        internal bool GetDatabaseValidater(ConvertibleString data, ConvertibleString returnedText, string communicationResult)
        {
            if (communicationResult == "no_response")
            {
                if(_verbose)
                {
                    Console.WriteLine();
                    Console.WriteLine(SystemMessage.Format("Current Database Directory: {0}", returnedText));
                }
                _currentDatabaseDirectory = (string)returnedText;
                return true;
            }
            Console.WriteLine(SystemMessage.Format("Current service directory could not be determined: {0}", returnedText));
            return false;
        }
    }
}
