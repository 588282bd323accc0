/*
 * Configures an installation from the command line. It reads flags, writes default port numbers
 * into the application settings, and then follows one of two paths: on Unix it runs the
 * service-script tools, and on Windows it stops running program processes, installs and starts
 * Windows services, and creates Start Menu shortcuts. Main runs these steps in a fixed order, and
 * the static flags filled by ProcessArgs decide which steps run. Every external tool (InstallUtil,
 * net or a shell script) goes through StartProcess, which echoes the child's output lines to this
 * console and waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using IWshRuntimeLibrary;
using File = System.IO.File;
using DataReceivedEventArgs = System.Diagnostics.DataReceivedEventArgs;

namespace Melviren.Deployment.RSMConfigure
{
    /// <summary>
    /// All state lives in static fields, so the class is meant to run once per process: each flag
    /// starts false and ProcessArgs only ever sets flags to true.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// ProcessArgs treats -mgr the same as -launcher, but PrintUsage never lists it.
        /// </summary>
        private const string ManagerFlag = "-mgr";
        private const string LauncherFlag = "-launcher";

        /// <summary>
        /// Fills the StringBuilder with the path of the shell folder named by nFolder;
        /// CreateShortCut passes 0 for bCreate, so the call does not create the folder, and it
        /// ignores the returned bool.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SHGetSpecialFolderPathW
            ([In] IntPtr hWnd, [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszPath, [In] int nFolder,
                [In] int bCreate);

        /// <summary>
        /// The three install flags are set only by ProcessArgs and read by Main and ConfigureLinux;
        /// with none of them set, Unix generates every script, and Windows installs no service but
        /// still creates both shortcuts.
        /// </summary>
        private static bool _installLauncher;
        private static bool _installArcMasterService;
        private static bool _installArcNodeService;
        /// <summary>
        /// Filled in Main on Windows only; CreateShortCut uses it to choose between the all-users
        /// and the per-user Start Menu folder.
        /// </summary>
        private static bool _isAdmin;
        /// <summary>
        /// Set by -nic; on Windows Main prints adapter addresses and stops before any install step,
        /// and on Unix the flag has no effect because Main branches to ConfigureLinux first.
        /// </summary>
        private static bool _configNic;
        private const string ArcMasterFlag = "-arcmaster";
        private const string ArcNodeFlag = "-arcnode";
        /// <summary>
        /// Set by -help or by any unrecognised argument, so a mistyped option prints the usage and
        /// nothing is configured.
        /// </summary>
        private static bool _showHelp;

        /// <summary>
        /// Set by -encodingUTF8 and passed to the console language override before ProcessArgs
        /// prints any localised text.
        /// </summary>
        private static bool _encodingUtf8;


        public static void Main(string[] args)
        {
            var clientSettings = ApplicationConfiguration.AppSettingsConfiguration.GetSection("Client");
            // The settings section is checked before arguments are parsed, so a missing Client
            // section throws even when only -help was given.
            if (clientSettings == null)
            {
                throw new ArgumentException(Melmedex.Rsm.Utilities.Locale.Message.Format("Client application setting is not found. Please make sure RSM was installed properly."));
            }

            try
            {
                // A parse failure prints the trace and the usage and ends the run before any
                // setting, service or shortcut is touched.
                ProcessArgs(args);
            }
            catch (Exception ex)
            {
                PrintException(Melmedex.Rsm.Utilities.Locale.Message.Format("Exception processing command line arguments"), ex);
                PrintUsage();
                return;
            }

            // Help wins over every other flag, including flags given before an unknown option.
            if (_showHelp)
            {
                PrintUsage();
                return;
            }

            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Configuring RSM..."));
            Console.WriteLine();

            // port numbers are not configured for launcher installation
            if (!_installLauncher)
            {
                try
                {
                    // A failure here ends the run before any scripts, services or shortcuts are
                    // touched.
                    ConfigDefaultPortNumbers();
                }
                catch (Exception ex)
                {
                    PrintException(Melmedex.Rsm.Utilities.Locale.Message.Format("Exception configuring RSM default port numbers"), ex);
                    return;
                }
            }

            // Unix returns here, so the admin check, the -nic listing, process killing and
            // shortcut creation happen on Windows only.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                ConfigureLinux();
                return;
            }

            // windows
            try
            {
                // Only an exception from the check ends the run; a non-administrator result is
                // printed, and the run goes on.
                _isAdmin = IdentityHelper.IsCallerSystemAdministrator();
            }
            catch (Exception ex)
            {
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Exception: {0}", ex.Message));
                Console.WriteLine("");
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Security settings may need to be modified before configuring RSM."));
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Refer to the MELMEDEX, Inc. Installation Guide for your platform."));
                return;
            }
            var userHasString = _isAdmin ? Melmedex.Rsm.Utilities.Locale.Message.Format("has") : Melmedex.Rsm.Utilities.Locale.Message.Format("does not have");
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("User {0} Administrator privileges", userHasString));

            // The -nic listing is diagnostic only and returns before any process is killed or
            // service installed.
            if (_configNic)
            {
                ConfigureNIC();
                return;
            }

            Console.WriteLine();

            if (_installLauncher)
            {
                // kill any existing configuration UIs that we might need to overwrite ... using both name and name-with-cpack-extension for Cluster Config 
                // only need for launcher - don't need to stop for ARC because we are using functionality to stop them during installation
                KillProcesses("MisaLix.ClusterConfig");
                KillProcesses("MisaLix.JobMonitor");
                KillProcesses("MisaLix.ClusterConfigC");
                KillProcesses("MisaLix.JobMonitorC");
                KillProcesses("MisaLix.UPHost");
            }

            // stop the ARC services if installing ARC
            if (_installArcMasterService)
            {
                // The same name is killed again right before its install step below.
                KillProcesses("ArcMasterService");
            }

            if (_installArcNodeService)
            {
                KillProcesses("ArcNodeService");
            }

            #region install services

            // InstallService returns early for an existing service, but StartService still runs;
            // StartProcess ignores exit codes, so on a rerun an already running service only
            // produces net's own message.
            if (_installLauncher)
            {
                Console.WriteLine(
                    "----------------------------------------------------------------------------------");
                KillProcesses("MisaLix.Launcher");
                InstallService(ApplicationConfiguration.LauncherServiceName, "MisaLix.Launcher.exe");
                StartService(ApplicationConfiguration.LauncherServiceName);
            }

            // None of the install blocks has a try, so an exception from InstallService or
            // StartService leaves Main before the shortcut step.
            if (_installArcMasterService)
            {
                KillProcesses("ArcMasterService");
                Console.WriteLine(
                    "----------------------------------------------------------------------------------");
                InstallService(ApplicationConfiguration.ArcMasterServiceName, "ArcMasterService.exe");
                StartService(ApplicationConfiguration.ArcMasterServiceName);
            }

            if (_installArcNodeService)
            {
                KillProcesses("ArcNodeService");
                Console.WriteLine(
                    "----------------------------------------------------------------------------------");
                InstallService(ApplicationConfiguration.ArcNodeServiceName, "ArcNodeService.exe");
                StartService(ApplicationConfiguration.ArcNodeServiceName);
            }

            #endregion

            // always create them even if only launcher because of start menu clean-up issues
            // skip of ARC service install because short cuts not needed.. an extra uninstall steps required to remove them
            try
            {
                Console.WriteLine("----------------------------------------------------------------------------------");

                // Shortcuts are created when neither cluster flag is given, which includes a run
                // with no flags or with only -launcher; either cluster flag skips both shortcuts
                // even if -launcher is also present.
                if (!_installArcMasterService && !_installArcNodeService)
                {
                    // The display version goes only into the description, while the file name
                    // carries the revision suffix, so every install of the same revision
                    // overwrites the same .lnk file.
                    CreateShortCut(Melmedex.Rsm.Utilities.Locale.Message.Format("RSM {0} Configuration",
                            ApplicationConfiguration.GetProductDisplayVersion()),
                        "MisaLix.ClusterConfig.exe",
                        string.Format("RSM Configuration {0}.lnk", ApplicationConfiguration.MelmedexStartMenuShortcutAppendRevision));

                    CreateShortCut(Melmedex.Rsm.Utilities.Locale.Message.Format("RSM {0} Job Monitor",
                            ApplicationConfiguration.GetProductDisplayVersion()),
                        "MisaLix.JobMonitor.exe",
                        string.Format("RSM Job Monitoring {0}.lnk", ApplicationConfiguration.MelmedexStartMenuShortcutAppendRevision));
                }
            }
            catch (Exception ex)
            {
                // If the first shortcut throws, the second one is skipped; the error is only
                // printed.
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Error creating shortcut: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Lists the unicast addresses of each adapter that is up, one tab-separated line each, and
        /// then the address family of every DNS entry for the host name.
        /// </summary>
        private static void ConfigureNIC()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                // Contains is case sensitive; matching "oopback" excludes adapter names containing
                // either "Loopback" or "loopback".
                if (adapter.OperationalStatus == OperationalStatus.Up && !adapter.Name.Contains("oopback"))
                {
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        Console.WriteLine("{0}\t{1}", adapter.Name, unicast.Address);
                    }
                }
            }

            IPAddress[] ips = Dns.GetHostAddresses(Dns.GetHostName());

            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Addresses for {0}", Dns.GetHostName()));
            foreach (IPAddress ip in ips)
            {
                // Only the family (such as InterNetwork or InterNetworkV6) of each resolved
                // address is printed, so a host with one IPv4 and one IPv6 entry prints two family
                // lines.
                Console.WriteLine("{0}", ip.AddressFamily.ToString());
            }
        }

        private static void ConfigDefaultPortNumbers()
        {
            var serviceVersionString = ApplicationConfiguration.VersionInfo.ServiceVersionString;
            // Ports are built by string concatenation, not arithmetic: a service version string of
            // "51" gives "951" here, "1051" for uphost, and "1151", "1251" and "1351" for the
            // command, master and node ports.
            var launcherPort = "9" + serviceVersionString;
            var uphostPort = "10" + serviceVersionString;
            var arcCommandPort = "11" + serviceVersionString;
            var arcMasterPort = "12" + serviceVersionString;
            var arcNodePort = "13" + serviceVersionString;


            // Each entry names a settings section, a key and the new value; the cluster section is
            // the same one PrintUsage reads its advanced-mode switch from.
            var appSettings = new List<ApplicationSetting>
            {
                new ApplicationSetting("LauncherService", "Port", launcherPort),
                new ApplicationSetting("LauncherService", "LauncherXmlRpcPort", uphostPort),
                new ApplicationSetting("MelmedexRSMCluster", "CommandCommunicationPort", arcCommandPort),
                new ApplicationSetting("MelmedexRSMCluster", "MasterCommunicationPort", arcMasterPort),
                new ApplicationSetting("MelmedexRSMCluster", "NodeCommunicationPort", arcNodePort),
            };

            // list the real version
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Configuring default RSM and ARC Port numbers for {0} ...",
                ApplicationConfiguration.GetProductDisplayVersion()));

            ApplicationSetting.ModifyAppsettingValues(appSettings, false);
            // Reached only if ModifyAppsettingValues returns normally; an exception goes to Main's
            // catch, which ends the run.
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Done!"));
            Console.WriteLine();
        }

        /// <summary>
        /// Scripts are generated only when neither -launcher nor -arcmaster is set, so a plain run
        /// generates all three scripts and installs nothing, while a run with only -arcnode
        /// generates the scripts and then installs the node daemon.
        /// </summary>
        private static void ConfigureLinux()
        {
            string rsmBinPath = PathHelper.RsmScriptDirectory;
            string arcBinPath = PathHelper.ArcScriptDirectory;

            if (!_installLauncher && !_installArcMasterService)
            {
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Generating daemon scripts for this installation."));
                // generate all scripts:
                // they set the site-specific info (server URL) for each service script
                GenerateLinuxServiceScript(rsmBinPath, LauncherFlag, rsmBinPath);
                // The generator always comes from the product script directory; only the flag and
                // the working directory change, and both cluster scripts run in the cluster
                // directory.
                GenerateLinuxServiceScript(rsmBinPath, ArcMasterFlag, arcBinPath);
                GenerateLinuxServiceScript(rsmBinPath, ArcNodeFlag, arcBinPath);
            }

            #region install services

            if (_installLauncher)
            {
                Console.WriteLine(
                    "----------------------------------------------------------------------------------");
                // The daemon flags are independent, so several daemons may be installed in one
                // run, in launcher, master and node order.
                InstallLinuxDaemon(rsmBinPath, LauncherFlag);
            }

            if (_installArcMasterService)
            {
                Console.WriteLine(
                    "----------------------------------------------------------------------------------");
                InstallLinuxDaemon(arcBinPath, ArcMasterFlag);
            }

            if (_installArcNodeService)
            {
                Console.WriteLine(
                    "----------------------------------------------------------------------------------");
                InstallLinuxDaemon(arcBinPath, ArcNodeFlag);
            }

            #endregion
        }

        /// <summary>
        /// Runs generate_service_script from scriptDir with one flag as its argument in workingdir,
        /// and returns once it exits.
        /// </summary>
        private static void GenerateLinuxServiceScript(string scriptDir, string args, string workingdir)
        {
            const string genScriptExe = "generate_service_script";
            string generateServiceScript = Path.Combine(scriptDir, genScriptExe);

            StartProcess(generateServiceScript, args, workingdir);
        }

        /// <summary>
        /// Unlike generation, the installer is taken from the directory passed in, so the cluster
        /// daemons use the cluster directory's own install_daemon.
        /// </summary>
        private static void InstallLinuxDaemon(string scriptDir, string args)
        {
            // no .exe extension to emphasize that it's a script

            var installDaemonExe = Path.Combine(scriptDir, "install_daemon");

            // run from the script directory
            // Each daemon installer runs with its own script directory as the working directory.
            StartProcess(installDaemonExe, args, scriptDir);
        }


        /// <summary>
        /// Matching is exact and case sensitive, so "-Help" or "--help" falls to the default case,
        /// and a repeated flag only sets the same field again. For example, "-launcher -foo" sets
        /// the launcher flag, but -foo turns on help, so Main prints "Unknown option: -foo" and the
        /// usage and changes nothing.
        /// </summary>
        private static void ProcessArgs(string[] args)
        {
            var remainingArgs = new List<string>();

            foreach (string arg in args)
            {
                switch (arg)
                {
                    case LauncherFlag:
                    case ManagerFlag:
                        _installLauncher = true;
                        break;
                    case ArcMasterFlag:
                        _installArcMasterService = true;
                        break;
                    case ArcNodeFlag:
                        _installArcNodeService = true;
                        break;
                    case "-nic":
                        _configNic = true;
                        break;
                    case "-help":
                        _showHelp = true;
                        break;
                    case "-encodingUTF8":
                        _encodingUtf8 = true;
                        break;
                    default:
                        remainingArgs.Add(arg);
                        _showHelp = true;
                        break;
                }
            }

            // This runs even when help was requested, so -encodingUTF8 also applies to the usage
            // text.
            ConsoleHelper.OverrideDisplayLanguageBasedOnSettings(_encodingUtf8);

            // print after encoding set
            foreach (var argument in remainingArgs)
            {
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Unknown option: {0}", argument));
            }
        }

        /// <summary>
        /// AdvancedModeOn decides whether the cluster flags are shown; when it is off they become
        /// empty strings in the options line, and the option list below leaves them out.
        /// </summary>
        private static void PrintUsage()
        {
            // only show arc master and arc node flags in advanced mode
            var showArcOptions =
                ApplicationConfiguration.AppSettingsConfiguration.GetSection("MelmedexRSMCluster").Get<bool>("AdvancedModeOn");

            Console.WriteLine();

            var arcMasterFlag = "";
            var arcNodeFlag = "";
            if (showArcOptions)
            {
                arcMasterFlag = ArcMasterFlag;
                arcNodeFlag = ArcNodeFlag;
            }
            var options =
                Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("{0} {1} {2} -help", LauncherFlag, arcMasterFlag, arcNodeFlag);

            // Only the command name and the note differ between the two platforms.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Usage: {0}", "QuaroRen.exe " + options));
                Console.WriteLine(
                    Melmedex.Rsm.Utilities.Locale.Message.Format("   NOTE: When run by non-Administrator, only creates shortcut."));
            }
            else
            {
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Usage: {0}", "rsmconfig " + options));
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("   NOTE: No options will generate all service scripts."));
            }
            Console.WriteLine("--------");
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Options:"));
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("     {0}: Install RSM Launcher service.", LauncherFlag));
            if (showArcOptions)
            {
                Console.WriteLine(
                    Melmedex.Rsm.Utilities.Locale.Message.Format("     {0}: Install Melmedex RSM Cluster Master service.", ArcMasterFlag));
                Console.WriteLine(
                    Melmedex.Rsm.Utilities.Locale.Message.Format("     {0}: Install Melmedex RSM Cluster Node service.", ArcNodeFlag));
            }
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("     -help: Show help information (ignore other options)."));
            Console.WriteLine();
        }

        private static void PrintException(string message, Exception ex)
        {
            Console.WriteLine(message);
            Console.WriteLine(Melmedex.Rsm.Utilities.Diagnostics.FullExceptionTrace(ex));
        }

        /// <summary>
        /// Main calls this right after InstallService for the same name; net's exit code is not
        /// checked, so a failed start only shows in net's printed output.
        /// </summary>
        private static void StartService(string serviceName)
        {
            const string exe = "net";
            string args = "start " + serviceName;

            StartProcess(exe, args, ServiceHelper.GetServiceExecutableLocation(serviceName));
        }

        /// <summary>
        /// Runs InstallUtil.exe from the current runtime's directory with the executable name as
        /// its only argument; because that name is relative, the working directory set to the
        /// service's location is what lets InstallUtil find the file. An existing service is left
        /// as it is, so a rerun neither reinstalls nor updates it.
        /// </summary>
        private static void InstallService(string serviceName, string serviceExe)
        {
            if (ServiceHelper.IsServiceInstalled(serviceName))
            {
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("{0} has already been installed.", serviceName));
                return;
            }

            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Installing {0}...", serviceName));

            var exe = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "InstallUtil.exe");
            exe = PathHelper.ExpandEnvironmentVariables(exe, true);

            StartProcess(exe, serviceExe, ServiceHelper.GetServiceExecutableLocation(serviceName));
        }

        /// <summary>
        /// Starts the child without the shell so that standard output and error can be redirected,
        /// then echoes both streams line by line and blocks until the child exits, with no timeout.
        /// The exit code is never read, so a failing tool shows only through its printed output.
        /// </summary>
        private static void StartProcess(string application, string args, string workingDirectory)
        {
            var procInfo = new ProcessStartInfo(application, args);
            procInfo.WorkingDirectory = workingDirectory;
            procInfo.RedirectStandardError = procInfo.RedirectStandardInput = procInfo.RedirectStandardOutput = true;
            procInfo.UseShellExecute = false;
            Process proc = Process.Start(procInfo);

            try
            {
                proc.OutputDataReceived += proc_OutputDataReceived;
                // Each handler is attached before its Begin call so no early line is missed; lines
                // arrive on thread-pool threads and may interleave between the two streams.
                proc.BeginOutputReadLine();
                proc.ErrorDataReceived += proc_ErrorDataReceived;
                proc.BeginErrorReadLine();
                // When the streams are read asynchronously, WaitForExit without a timeout also
                // waits for them to reach end of file, so every echoed line is printed before this
                // returns.
                proc.WaitForExit();
            }
            finally
            {
                if (proc != null)
                {
                    proc.Dispose();
                }
            }
        }

        /// <summary>
        /// Kills every process the lookup returns for the name. A lookup failure is printed and
        /// ends the call, an empty or null result returns quietly, and a failure on one process is
        /// printed without stopping the others.
        /// </summary>
        private static void KillProcesses(string processName)
        {
            Process[] processes = null;

            try
            {
                processes = ProcessHelper.GetRsmProcessByName(processName);
            }
            catch (Exception e)
            {
                Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Exception getting processes named {0}: {1}", processName, e.Message));
                return;
            }

            if (processes == null || processes.Length == 0)
            {
                return;
            }

            foreach (Process process in processes)
            {
                try
                {
                    // Kill does not wait for the process to end.
                    process.Kill();
                }
                catch (Exception e)
                {
                    Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Exception stopping process {0}: {1}.", processName, e.Message));
                }
            }
        }

        private static void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // At the end of the stream, Data is null, and WriteLine of a null string prints an
            // empty line; error lines go to standard output, not Console.Error, so both child
            // streams show up in one place.
            Console.WriteLine(e.Data);
        }

        private static void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }

        /// <summary>
        /// Creates a shortcut in the Windows Start Menu.
        /// </summary>
        /// <param name="description">Description of the shortcut (as shown in tooltips).</param>
        /// <param name="app">App path for shortcut, relative to the application base directory.</param>
        /// <param name="filename">Name of shortcut file, eg NotePad.lnk</param>
        /// <param name="argument">Optional command line arguments to app.</param>
        private static void CreateShortCut(string description, string app, string filename, string argument = null)
        {
            // Builds the shortcut path from a shell special folder plus two fixed subfolders,
            // points the shortcut at an executable next to this one, and saves it through the COM
            // shell object.
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Creating Start Menu Shortcut for {0}...", description));

            // create an IWshRuntimeLibrary shell object
            var shellObj = new IWshShell_Class();

            // with the actual start menu
            var buffer = new StringBuilder(4096);

            // 0x0017 - CSIDL_COMMON_PROGRAMS
            // 0x0002 - CSIDL_PROGRAMS
            int folderId = (_isAdmin ? 23 : 2);

            // Afterwards the buffer holds the resolved special-folder path that the next lines
            // build on.
            SHGetSpecialFolderPathW(IntPtr.Zero, buffer, folderId, 0);

            // adapt it 
            var startMenu = Path.Combine(buffer.ToString(), ApplicationConfiguration.MelmedexStartMenuFolder);
            // The final folder is the special folder, then the configured Start Menu folder, then
            // a fixed subfolder; CreateDirectory creates any missing levels in one call.
            startMenu = Path.Combine(startMenu, "Remote Solve Manager");

            if (!Directory.Exists(startMenu))
            {
                Directory.CreateDirectory(startMenu);
            }

            // Hard-code the name of the shortcut file because we used to use the display version and
            // while it's an unimportnant file, as it will be overwritten during the next installation, this
            // will not break the pipe line update scenarios
            filename = Path.Combine(startMenu, filename);

            //
            // Combine the current app base directory with the app in a fully qualified path
            //
            var finalApp = AppDomain.CurrentDomain.BaseDirectory;
            // The target is resolved against this program's base directory, so the configuration
            // and monitor executables are expected next to it.
            finalApp = Path.Combine(finalApp, app);

            // Create the shortcut
            IWshShortcut_Class shortcut = (IWshShortcut_Class)shellObj.CreateShortcut(filename);
            shortcut.TargetPath = finalApp;

            // Arguments stays unset when argument is null or empty, which is the case for both
            // calls in Main.
            if (!string.IsNullOrEmpty(argument))
            {
                shortcut.Arguments = argument;
            }

            // Add the description
            shortcut.Description = description;

            // The ", 0" suffix selects the first icon inside the target executable.
            shortcut.IconLocation = finalApp + ", 0";

            // Save the shortcut file
            shortcut.Save();

            // Reached only after Save returns; any exception from the COM calls goes to the catch
            // around the shortcut step in Main.
            Console.WriteLine(Melmedex.Rsm.Utilities.Locale.Message.Format("Created Shortcut {0}", filename));
        }
    }
}
