/*
 * Opens a portal connection by making sure a portal cluster configuration exists and that
 * credentials for it validate. If they do not, it prompts for a password until they do.
 * ProcessOperationArgs resolves the target configuration: an existing portal configuration named
 * by -cn is used as it is. Otherwise, for open, a configuration matching the -u URL and optional
 * -w workspace is reused, or a new portal configuration is created and saved. ExecuteOperation
 * then runs OpenConnection against the resolved _clusterConfigName.
 */
namespace Melmedex.Rsm.RsmConsole
{
  using System;
  using System.Linq;
  using Melmedex.Rsm.Client.Core.Advanced;
  using Melmedex.Rsm.ManagementUtilities;
  using Melmedex.Rsm.Utilities;
  using Melmedex.Rsm.Utilities.Locale;

  /// <summary>
  /// Open or delete portal connections.
  /// </summary>
  internal class PortalCommand : AbstractConsoleOperation
  {
    private bool _isOpen = false;
    private bool _isDelete = false;
    private bool _showUsage = false;
    /// <summary>
    /// Name given by -cn; when opening by URL, argument processing replaces it with the name of a
    /// matched or newly created configuration.
    /// </summary>
    private string _clusterConfigName = null;
    /// <summary>
    /// Account from -a, defaulting to the current identity without domain.
    /// </summary>
    private string _account = null;

    /// <summary>
    /// Initializes a new instance of the <see cref="PortalCommand"/> class.
    /// </summary>
    /// <param name="args">Range of arguments passed on the command line</param>
    internal PortalCommand(string[] args) : base(args) { }

    /// <inheritdoc/>
    protected override int ExecuteOperation()
    {    
      if (_showUsage)
      {
        PrintOperationUsage();
        return 1;
      }
      try
      {
        if (_isOpen)
        {
          return OpenConnection();
        }
        if (_isDelete)
        {
          return DeleteConnection();
        }
      }
      catch (Exception ex)
      {
        PrintException("Exception from Portal operation.", ex);
        PrintOperationUsage();
        return 1;
      }
      return 0;
    }

    private int DeleteConnection()
    {
      return 0;
    }

    private int OpenConnection()
    {
      var configurationServices = ConfigurationServicesAdvanced.CreateNative() as IConfigurationServicesAdvanced;
      if (configurationServices == null)
      {
        throw new InvalidCastException("Couldn't cast CreateNative as IConfigurationServicesAdvanced");
      }

      var configurationManager = new ConfigurationManager();
      ClusterConfiguration configuration;
      // The configuration is looked up here to get its host and workspace for the error message.
      if (!configurationManager.TryGetConfiguration(_clusterConfigName, out configuration))
      {
        throw new InvalidOperationException(SystemMessage.Format("Config {0} could not be found.", _clusterConfigName));
      }
      // Loops until validation succeeds, with no retry limit. Each failure prints the host and the
      // workspace, or "Default" when none is set, and caches a newly typed password for this
      // configuration before the next try.
      while (!configurationServices.ValidateCredentialsWithClusterConfiguration(_clusterConfigName, false, true))
      {
        Console.WriteLine("Error validating credentials to portal connection {0} to {1} with workspace {2}.", 
          configuration.Name,
          configuration.SubmitHost,
          configuration.NativeSettings.ContainsKey("Workspace") ? configuration.NativeSettings["Workspace"] : "Default");
        PromptCommandLineForPassword();
      }
      Console.WriteLine(SystemMessage.Format("Portal connection opened successfully."));
      return 0;
    }

    /// <summary>
    /// Reads a masked password and caches it under _account for the single configuration
    /// _clusterConfigName; the using block disposes the password afterwards, also when caching
    /// throws.
    /// </summary>
    private void PromptCommandLineForPassword()
    {
      using (var password = Credentials.ReadPassword(_account))
      {
        var configurationServices = ConfigurationServicesAdvanced.CreateNative() as IConfigurationServicesAdvanced;
        if (configurationServices == null)
        {
          throw new InvalidCastException("Couldn't cast CreateNative as IConfigurationServicesAdvanced");
        }
        configurationServices.CacheCredentialsWithClusterConfigurations(new System.Collections.Generic.List<string>(){_clusterConfigName}, _account, password);
      }
    }

    /// <summary>
    /// Maps Args[1] to open or delete in long or one-letter form; with fewer than two arguments it
    /// sets _showUsage and further parsing is skipped.
    /// </summary>
    private bool ProcessOperation()
    {
      if (Args.Length < 2)
      {
        _showUsage = true;
        return false;
      }
      if (Args[1].Equals("open") || Args[1].Equals("o"))
      {
        _isOpen = true;
      }
      else if (Args[1].Equals("delete") || Args[1].Equals("d"))
      {
        _isDelete = true;
      }
      else
      {
        throw new ArgumentException(SystemMessage.Format("Unknown operation {0}", Args[1]));
      }
      return true;
    }

    /// <inheritdoc/>
    protected override void ProcessOperationArgs()
    {
      if (!ProcessOperation())
      {
        return;
      }

      // Workspace and URL stay local because they serve only to find or create a configuration
      // below.
      string workspace = null;
      string url = null;
      // Every option takes a value, and a missing value or one starting with '-' is rejected.
      for (int i = 2; i < Args.Length; i += 1)
      {
        if (Args[i].Equals("-a"))
        {
          i++;
          if (i == Args.Length || Args[i].StartsWith("-"))
          {
            throw new ArgumentException(SystemMessage.Format("Expected account name argument."));
          }
          _account = Args[i];
        }
        else if (Args[i].Equals("-w"))
        {
          i++;
          if (i == Args.Length || Args[i].StartsWith("-"))
          {
            throw new ArgumentException(SystemMessage.Format("Expected workspace argument."));
          }
          workspace = Args[i];
        }
        else if (Args[i].Equals("-u"))
        {
          i++;
          if (i == Args.Length || Args[i].StartsWith("-"))
          {
            throw new ArgumentException(SystemMessage.Format("Expected URL argument."));
          }
          url = Args[i];
        }
        else if (Args[i].Equals("-cn"))
        {
          i++;
          if (i == Args.Length || Args[i].StartsWith("-"))
          {
            throw new ArgumentException(SystemMessage.Format("Expected cluster configuration argument."));
          }
          _clusterConfigName = Args[i];
        }
        else
        {
          throw new ArgumentException(SystemMessage.Format("Unexpected argument {0}", Args[i]));
        }
      }
      if (string.IsNullOrEmpty(_account))
      {
        _account = IdentityHelper.CurrentIndentityWithoutDomain();
      }
      bool isClusterConfigNameDefined = !string.IsNullOrEmpty(_clusterConfigName);
      bool isWorkspaceDefined = !string.IsNullOrEmpty(workspace);
      bool isUrlDefined = !string.IsNullOrEmpty(url);
      // At least one of -cn and -u is required; -w alone is not enough.
      if (!isClusterConfigNameDefined && !isUrlDefined)
      {
        throw new ArgumentException(SystemMessage.Format("Either cluster config name -OR- Url is required"));
      }
      var configurationManager = new ConfigurationManager();

      // An existing configuration named by -cn must be a portal one and ends processing. If the
      // name is not found, a message is printed and the URL path below is tried, keeping the
      // requested name for a new configuration.
      if (isClusterConfigNameDefined)
      {
        ClusterConfiguration configuration;
        if (configurationManager.TryGetConfiguration(_clusterConfigName, out configuration))
        {
          if (configuration.ClusterType != ClusterType.Portal)
          {
            throw new ArgumentException(SystemMessage.Format("Configured Queue needs to belong to a portal configuration."));
          }
          //Nothing to do, use as is.
          return;
        }
        Console.WriteLine("Cluster Config not found");
      }
      if (String.IsNullOrEmpty(url))
      {
        throw new ArgumentException(SystemMessage.Format("Url is required when the cluster configuration is not found."));
      }
      // Only open goes on to reuse or create a configuration; delete stops here.
      if (!_isOpen)
      {
        return;
      }
      // Reuses the first configuration whose submit host equals the URL, ignoring case, and whose
      // Workspace setting matches -w, also ignoring case; without -w any workspace matches.
      var suggestedConfiguration = configurationManager.Configurations.FirstOrDefault(x => x.SubmitHost.Equals(url, StringComparison.OrdinalIgnoreCase) &&
        (!isWorkspaceDefined || x.NativeSettings.ContainsKey("Workspace") && x.NativeSettings["Workspace"].Equals(workspace, StringComparison.OrdinalIgnoreCase)));
      if (suggestedConfiguration != null && suggestedConfiguration.Name != null)
      {
        _clusterConfigName = suggestedConfiguration.Name;
        return;
      }
      //default String use URL and workspace with url part that follows the format: hostname.domain.com:8080
      string urlShort;
      System.Text.StringBuilder potentialName;
      // A requested -cn name that was not found becomes the new name without the duplicate check.
      if (isClusterConfigNameDefined)
      {
        potentialName = new System.Text.StringBuilder(_clusterConfigName); 
      }
      else
      {
        urlShort = url.StartsWith(@"http://", StringComparison.OrdinalIgnoreCase) ? url.Remove(0, 7) : url;
        urlShort = urlShort.EndsWith(":8080", StringComparison.OrdinalIgnoreCase) ? urlShort.Remove(urlShort.Length - 5, 5) : urlShort;
        potentialName = new System.Text.StringBuilder(workspace + " @ " + urlShort);
        // " - (Copy)" is appended until the name is unused; for example, "Eng @ srv - (Copy) -
        // (Copy)" results when the first two names are taken.
        while (configurationManager.Configurations.Any(x => x.Name == potentialName.ToString()))
        {
          potentialName.Append(" - (Copy)");
        }
      }
      // The new configuration is typed as Portal and stores the full URL as its submit host, so a
      // later run with the same -u matches it above.
      suggestedConfiguration = new ClusterConfiguration(potentialName.ToString())
      {
        ClusterType = ClusterType.Portal
      };
      // The workspace setting is stored only when -w has non-whitespace text.
      if (!string.IsNullOrWhiteSpace(workspace))
      {
        suggestedConfiguration.AddOrUpdateNativeSetting("Workspace", workspace);
      }
      suggestedConfiguration.SubmitHost = url;
      configurationManager.AddConfiguration(suggestedConfiguration, false);
      // The configuration is saved during argument processing, before any credential check, so it
      // remains even if opening then fails.
      configurationManager.Save();

      _clusterConfigName = suggestedConfiguration.Name;
      return;
    }

    /// <inheritdoc/>
    protected override void PrintOperationUsage()
    {
      Console.WriteLine(@"
Usage: rsm.exe portal operator arguments 

where operator:
    open: Open a Portal connection
        Open an existing connection based on a portal cluster configuration
        o[pen] -cn <clusterConfigurationName> [-a account] [-closeExisting|-ce]

        Open a new connection based on a url and workspace
        o[pen] -u URL -w workspace [-a account] [-closeExisting|-ce] 

    where:
       -cn connectionName:  Same as cluster configuration name.       
       -u URL: Target Portal URL. e.g. http://machine.domain.com:8080
       -w workspace: Target Portal workspace. 
       -a account:   Account name to be used when password is required.  Default is current account (If Windows, without domain)
"); 
    }
  }
}
