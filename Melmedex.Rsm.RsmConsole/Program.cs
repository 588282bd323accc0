/*
 * Parses the command line into static flags and then runs the single action those flags select,
 * returning an exit code. ProcessArgs must run first; it checks only args[0] against the
 * subcommand words and sets one flag. Main then tests the flags in a fixed order and hands the
 * full args array, subcommand word included, to the matching command object, whose Execute result
 * becomes the exit code. When no subcommand word leads, only -?, -h and -stop are accepted, and
 * "-stop launcher" or "-stop all" stops the launcher on localhost.
 */
using System;
using System.Threading;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.RsmConsole
{
  internal class Program
  {
    /// <summary>
    /// This command line tool can do various things with our services.  Run it with "-?" to see the usage.
    /// </summary>
    private static int Main(string[] args)
    {
      // Redirect logging before parsing so output from helpers during parsing also reaches the
      // console.
      ServiceLogHelper.RedirectLoggingToConsole();

      // Parse the command line args
      try
      {
        ProcessArgs(args);
      }
      catch (Exception e1)
      {
        // Any parse error, such as an unknown option or a trailing -stop, prints the trace and
        // usage and exits with 1.
        PrintException("Exception processing command line arguments", e1);
        PrintUsage();
        return 1;
      }
      // Usage wins over every other flag and exits with 0, e.g. for no arguments or "rsm.exe -?
      // -stop all".
      if (_showUsage)
      {
        PrintUsage();
        return 0;
      }

      if (_usingJobOperator)
      {
        var rsmCommands = new RsmJobCommands(args);
        return rsmCommands.Execute();
      }

      if (_usingXmlRpcOperator)
      {
        var xmlRpcCommands = new XmlRpcConfiguration(args);
        return xmlRpcCommands.Execute();
      }

      if (_usingConfigOperator)
      {
        var configCommands = new ConfigCommands(args);
        return configCommands.Execute();
      }
      if (_usingAppsettingsOperator)
      {
        var appsettingCommands = new ApplicationSettingCommands(args);
        return appsettingCommands.Execute();
      }
      if (_usingCredentialsOperator)
      {
        var credCommands = new Credentials(args);
        return credCommands.Execute();
      }
      if (_usingPortalOperator)
      {
        var portalCommand = new PortalCommand(args);
        return portalCommand.Execute();
      }
      if (_usingMigrateOperator)
      {
        var migrateCommand = new MigrateCommand(args);
        return migrateCommand.Execute();
      }
      // "-stop arcnode" and "-stop arcmaster" pass parsing but set no flag, so they reach the
      // return below and do nothing.
      if (_stopLauncher)
      {
        Console.WriteLine("========================================================");
        StopLauncher("localhost");
      }

      return 0;
    }

    #region Main commands for services

    private static void StopLauncher(string machine)
    {
      int port;
      string machineStr;
      Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.ParseServerWithPort(machine, out machineStr, out port);

      // A port of 0 means the machine string carried no port; "localhost" from Main always takes
      // this path and reads the port from the launcher settings.
      if (port == 0)
      {
        port = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.Get<int>("Port");
      }

      Console.WriteLine("Stopping RSM Launcher on {0}:{1}...", machineStr, port);

      // Check if launcher is running as a Windows service.
      bool windowsService = false;
      // The Windows service check is skipped on Unix, where the launcher is always stopped through
      // the remote host request below.
      if ((Environment.OSVersion.Platform != PlatformID.Unix)
          && ServiceHelper.IsServiceRunning(ApplicationConfiguration.LauncherServiceName))
      {

        if (!IdentityHelper.IsCallerSystemAdministrator())
        {
          var currentIdentity = IdentityHelper.CurrentIdentity;
          Console.WriteLine("Not stopping RSM Launcher. User {0} is not owner and not system admin.", currentIdentity);
          return; // caller must be owner.
        }

        Console.WriteLine("Found RSM Launcher Windows service on {0}, stopping ...", machineStr);
        ServiceHelper.StopWindowsService(ApplicationConfiguration.LauncherServiceName, 4000);
        windowsService = true;
      }

      // Each failed stop result returns at once, so only a Success result goes on to the polling
      // loop.
      if (!windowsService)
      {
        var stopResult = Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.StopHost(machineStr, port);
        switch (stopResult)
        {
          case Melmedex.Rsm.Utilities.Remoting.HostStopResult.Success:
            Console.WriteLine("Stop request sent to RSM Launcher on {0}:{1}", machineStr, port);
            break;
          case Melmedex.Rsm.Utilities.Remoting.HostStopResult.NotAllowed:
            Console.WriteLine("ERROR: Caller does not have sufficient privileges.");
            return;
          case Melmedex.Rsm.Utilities.Remoting.HostStopResult.Exception:
            Console.WriteLine("ERROR: Exception was thrown during stop.");
            return;
          case Melmedex.Rsm.Utilities.Remoting.HostStopResult.NotRunning:
            Console.WriteLine("ERROR: Host not running, or could not be reached.");
            return;
        }
      }

      // Check that host actually stopped (or at least can no longer be reached) by trying to reconnect
      int count = 0;
      // Polls once a second until the host can no longer be reached: after five failed polls count
      // reaches 5 and the loop breaks, while reaching null on the third poll leaves count at 3. An
      // exception ends polling early with the current count.
      try
      {
        var host = Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.GetRemoteHost(machineStr, port, false);
        while (host != null)
        {
          Thread.Sleep(1000);
          ++count;
          if (count > 4)
            break;
          Console.WriteLine("Stopping...");
          host = Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.GetRemoteHost(machineStr, port, false);
        }
      }
      catch (Exception) { }

      // A count below 5 means the host disappeared or polling threw before the fifth sleep.
      Console.WriteLine("Host {0}.", count < 5 ? "stopped" : "still running");
    }

    #endregion

    #region Arg processing

    private static void PrintException(string message, Exception ex)
    {
      Console.WriteLine(message);
      Console.WriteLine(Melmedex.Rsm.Utilities.Diagnostics.FullExceptionTrace(ex));
    }

    private static void PrintUsage()
    {
      // Job and portal appear only with development functionality on, although ProcessArgs accepts
      // them either way.
      Console.WriteLine("\nUsage: rsm.exe xmlrpc|config|appsettings|creds|migration" + (ApplicationConfiguration.EnableDevelopmentFunctionality ? "|job|portal " : " ") + "[operator] [options] [arguments]");
      Console.WriteLine("   Where:");
      Console.WriteLine("      xmlrpc {operator} [options]: XmlRpc configuration commands.");
      Console.WriteLine("      config {operator} [options]: Configuration related commands.");
      Console.WriteLine("      appsettings {operator} [options] [arguments]: Appsetting related commands.");
      Console.WriteLine("      creds {operator} [arguments]: Credentials related commands.");
      Console.WriteLine("      migration {operator} [arguments]: Migrate from previous version (e.g. v180).");
      if (ApplicationConfiguration.EnableDevelopmentFunctionality)
      {
        Console.WriteLine("      job {operator} [options] [arguments]: Job related commands.");
        Console.WriteLine("      portal {operator} [arguments]: Portal related commands.");
      }
    }

    /// <summary>
    /// Only args[0] is compared, case-sensitively, against the subcommand words; after a match the
    /// remaining arguments are left for the command object. Otherwise every argument must be -?, -h
    /// or -stop with a target.
    /// </summary>
    private static void ProcessArgs(string[] args)
    {
      if (args.Length == 0)
        _showUsage = true;
      else if (args[0].Equals("job"))
      {
        _usingJobOperator = true;
      }
      else if (args[0].Equals("xmlrpc"))
      {
        _usingXmlRpcOperator = true;
      }
      else if (args[0].Equals("config"))
      {
        _usingConfigOperator = true;
      }
      else if (args[0].Equals("appsettings"))
      {
        _usingAppsettingsOperator = true;
      }
      else if (args[0].Equals("creds"))
      {
        _usingCredentialsOperator = true;
      }
      else if (args[0].Equals("portal"))
      {
        _usingPortalOperator = true;
      }
      else if (args[0].Equals("migration"))
      {
        _usingMigrateOperator = true;
      }
      else
      {
        for (int i = 0; i < args.Length; i++)
        {
          string arg = args[i];
          if (arg.Equals("-?"))
            _showUsage = true;
          else if (arg.Equals("-h"))
            _showUsage = true;
          else if (arg.Equals("-stop"))
          {
            // -stop needs a following target; the index is advanced past it so the target is not
            // read as another option.
            if (i + 1 == args.Length)
              throw new ArgumentException("Expected stop operator: launcher|arcnode|arcmaster|all");

            string command = args[++i];
            if (command.Equals("launcher"))
              _stopLauncher = true;
            else if (command.Equals("all"))
            {
              _stopLauncher = true;
            }
            else if (!command.Equals("arcnode") && !command.Equals("arcmaster"))
              throw new ArgumentException("Unknown option", command);
          }
          else
            throw new ArgumentException("Unknown option", arg);
        }
      }
    }

    #endregion

    /// <summary>
    /// Set only by ProcessArgs; at most one subcommand flag is true, and -stop can only be set when
    /// none is.
    /// </summary>
    private static bool _showUsage = false;
    private static bool _stopLauncher = false;
    private static bool _usingJobOperator = false;
    private static bool _usingXmlRpcOperator = false;
    private static bool _usingConfigOperator;
    private static bool _usingAppsettingsOperator;
    private static bool _usingCredentialsOperator;
    private static bool _usingPortalOperator;
    private static bool _usingMigrateOperator;
  }
}
