/*
 * Migrates cluster configurations, queues and global properties, application settings, or both,
 * from an earlier version into the running version. ProcessOperationArgs reads the operator and
 * options, including a required three-digit -v version of 180 or later, before ExecuteOperation
 * runs the chosen migrations. Configuration migration prints what the target and the source hold
 * and stops there in preview mode. Otherwise it asks for confirmation unless silent, saves the
 * source configurations into the target directory, rebuilds the target queues from the source ones
 * and copies the global properties.
 */
namespace Melmedex.Rsm.RsmConsole
{
  using System;

  using Melmedex.Rsm.ManagementUtilities;
  using Melmedex.Rsm.Utilities;

  /// <summary>
  /// Migrate previous versions of settings or cluster configurations.
  /// </summary>
  internal class MigrateCommand : AbstractConsoleOperation
  {
    /// <summary>
    /// Three-digit source version such as "180", set by -v; it is used to find that version's
    /// settings file and configuration directory.
    /// </summary>
    private static string _migrateVersion;
    private bool _migrateConfig = false;
    private bool _migrateSettings = false;
    private bool _previewOnly = false;
    private bool _verbose = false;
    private bool _silent = false;

    /// <summary>
    /// Initializes a new instance of the <see cref="MigrateCommand"/> class.
    /// </summary>
    /// <param name="args">Range of arguments passed on the command line</param>
    public MigrateCommand(string[] args) : base(args) { }

    /// <inheritdoc/>
    protected override int ExecuteOperation()
    {
      // When the all operator selects both, configuration migration runs before settings
      // migration.
      if (_migrateConfig)
        ExecuteMigrateConfig();
      if (_migrateSettings)
        ApplicationSetting.MigrateAppSettings(_migrateVersion, "Rsm.AppSettings.Migrate.config", _verbose, _previewOnly, _silent);
      return 0;
    }

    private int ExecuteMigrateConfig()
    {
      // The target is always the running version; its settings path is requested with true and the
      // source's with false.
      string targetVersion = new VersionInfo().VersionString;
      string targetSettingFilePath = ApplicationSettingsConfiguration.ApplicationSettingsFilePath(targetVersion, true);
      Console.WriteLine("v{0} settings located at {1}", targetVersion, targetSettingFilePath);

      string migrateSettingsFilePath = ApplicationSettingsConfiguration.ApplicationSettingsFilePath(_migrateVersion, false);
      Console.WriteLine("v{0} settings located at {1}", _migrateVersion, migrateSettingsFilePath);

      var migrateSettings = new ApplicationSettingsConfiguration(migrateSettingsFilePath);
      // The source's configuration directory is read from its own settings file and then adjusted
      // for that version, so the migration reads from the older release's location.
      string migrateDirectory = migrateSettings.JobManagementSettings.Get<string>("ConfigurationDirectory");
      migrateDirectory = AppSettingsConstants.GetConfigurationDirectoryByVersion(migrateDirectory, _migrateVersion);

      Console.WriteLine("\nv{0} configuration directory: {1}", targetVersion, AppSettingsConstants.ConfigurationDirectory);
      Console.WriteLine("v{0} configuration directory: {1}", _migrateVersion, migrateDirectory);

      //Pull target configuration from default location
      var targetManager = new ConfigurationManager();

      //Show what's in the target version, which will be overwritten
      Console.WriteLine("\nv{0} existing configuration:", targetVersion);
      // The target is listed before any change because its entries may be overwritten.
      ConsoleWriteConfigurationList(targetManager.Configurations);
      ConsoleWriteQueueList(targetManager.Queues);

      Console.WriteLine("\nNOTE: Existing Cluster Configurations and Queues may be overwritten.");

      //Pull previous configuration from their location
      var migrateManager = new ConfigurationManager(migrateDirectory);

      //Show what's in the previous version that will be migrated
      Console.WriteLine("\nv{0} configuration to migrate:", _migrateVersion);
      ConsoleWriteConfigurationList(migrateManager.Configurations);
      ConsoleWriteQueueList(migrateManager.Queues);

      // Preview stops after both listings, so nothing is written and the exit code is 0.
      if (_previewOnly)
      {
        return 0;
      }

      // Declining the prompt returns 1 before anything is written.
      if (!OkayToGoAhead(_silent))
      {
        return 1;
      }

      //write configs into the target version
      migrateManager.SaveConfigurations(AppSettingsConstants.ConfigurationDirectory);
      //write queues into the target version. That needs to be done in two ordered steps - config, then queue.
      //createa a new one, in order to pull in the changes, then create Queues from the source.
      targetManager = new ConfigurationManager();
      // Queues are added to a freshly loaded target manager so they can refer to the
      // configurations just saved. Each source queue keeps its name, cluster configuration,
      // cluster queue name and enabled state, and true is passed as the last argument for every
      // queue.
      foreach (var queue in migrateManager.Queues)
      {
        targetManager.AddQueue(queue.Name, queue.ClusterConfigurationName, queue.ClusterQueueName, queue.Enabled, true);
      }
      targetManager.SaveQueues();

      // Global properties are loaded from the source directory with true and then saved through
      // Save, which takes no directory.
      GlobalProperties.Load(migrateDirectory, true);
      GlobalProperties.Save();

      //CLI Display of target structure after migration
      Console.WriteLine("\nv{0} new configuration:", targetVersion);
      // The final listing reads the rebuilt targetManager, so it shows the migrated queues.
      ConsoleWriteConfigurationList(targetManager.Configurations);
      ConsoleWriteQueueList(targetManager.Queues);

      return 0;
    }

    /// <summary>
    /// Silent mode skips the prompt and proceeds; otherwise only y or Y proceeds, and any other
    /// key, Enter included, cancels.
    /// </summary>
    private static bool OkayToGoAhead(bool silent)
    {
      if (silent) return true;

      Console.Write("\nContinue? (y/n): ");
      ConsoleKeyInfo keyInfo = Console.ReadKey();
      Console.WriteLine();

      return keyInfo.KeyChar == 'y' || keyInfo.KeyChar == 'Y';
    }

    /// <summary>
    /// Always prints the count and prints the names only with -verbose; the configuration list
    /// below follows the same rule.
    /// </summary>
    private void ConsoleWriteQueueList(System.Collections.ObjectModel.ReadOnlyCollection<Queue> queues)
    {
      Console.WriteLine("   {0} Queues", queues.Count);
      if (!_verbose) return;
      foreach (var queue in queues)
      {
        Console.WriteLine("      {0}", queue.Name);
      }
    }

    private void ConsoleWriteConfigurationList(System.Collections.ObjectModel.ReadOnlyCollection<ClusterConfiguration> configurations)
    {
      Console.WriteLine("   {0} Cluster Configurations", configurations.Count);
      if (!_verbose) return;
      foreach (var configuration in configurations)
      {
        Console.WriteLine("      {0}", configuration.Name);
      }
    }

    /// <inheritdoc/>
    protected override void PrintOperationUsage()
    {
      Console.WriteLine("Usage: rsm.exe migration {operator} -v123 [-preview] [-verbose] [-silent]");
      Console.WriteLine("   where operator");
      Console.WriteLine("      config:   Migrate cluster configurations and queues.");
      Console.WriteLine("      settings: Migrate settings specified in Rsm.AppSettings.Migrate.config.");
      Console.WriteLine("      all:      Migrate everything.");
      Console.WriteLine("   where options");
      Console.WriteLine("      -v123: Previous 3-digit version to migrate from. 180 oldest supported.");
      Console.WriteLine("      -preview: Preview what will be migrated.");
      Console.WriteLine("      -verbose: More progress and information will be displayed.");
      Console.WriteLine("      -silent: No prompts for confirmation. Useful for scripting.");
    }

    /// <inheritdoc/>
    protected override void ProcessOperationArgs()
    {
      // Args[1] is indexed directly, so at least two arguments must be present; the operator must
      // match exactly, while the option words below ignore case.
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
        // The operator text is passed as the exception's parameter name.
        throw new ArgumentException("Unknown operator", Args[1]);
      }
      // Options are tested in the order -preview, -verbose, -silent, then the -v prefix. Because
      // the full words are tested first, -verbose is not read as a version; tokens that match none
      // of them are ignored.
      for (int i = 2; i < Args.Length; i++)
      {
        if (Args[i].Equals("-preview", StringComparison.InvariantCultureIgnoreCase))
        {
          _previewOnly = true;
          continue;
        }
        if (Args[i].Equals("-verbose", StringComparison.InvariantCultureIgnoreCase))
        {
          _verbose = true;
          continue;
        }
        if (Args[i].Equals("-silent", StringComparison.InvariantCultureIgnoreCase))
        {
          _silent = true;
          continue;
        }
        if (Args[i].StartsWith("-v"))
        {
          int versionNumber;
          // The digits after -v are parsed; for example, -v180 gives 180, while -vx fails here.
          if (! int.TryParse(Args[i].Substring(2), out versionNumber))
          {
            throw new ArgumentException("Version option not in correct format (e.g. -v180)", Args[i]);
          }
          if (versionNumber < 180)
          {
            throw new ArgumentException("Version 18.0 is oldest version supported.", Args[i]);
          }
          // The round trip through int turns -v0190 into "190"; a value of 1000 or more, such as
          // -v1900, fails the three-digit check.
          _migrateVersion = versionNumber.ToString();
          if (_migrateVersion.Length != 3)
          {
            throw new ArgumentException("Version should be a 3 digit integer (ex. -v180)", Args[i]);
          }
        }
      }

      // The version is required for every operator, including settings.
      if (string.IsNullOrEmpty(_migrateVersion))
      {
        throw new ArgumentException("Version option must be specified.");
      }
    }
  }
}
