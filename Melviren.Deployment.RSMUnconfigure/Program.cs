/*
 * Removes the RSM launcher and the cluster master and node services from the local machine, with
 * one branch for Unix and one for Windows. Main checks that the "Client" settings section exists,
 * turns the arguments into static flags, checks administrator rights and then hands off to the
 * platform branch. Both branches kill matching processes first. With administrator rights they
 * then remove services: on Windows with net stop and InstallUtil /u, on Unix with uninstall_daemon
 * scripts. Without those rights they only run per-service stop scripts or kills. Every child
 * process goes through StartProcess, which echoes its output and waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.ProcessUtils;
using Message = Melmedex.Rsm.Utilities.Locale.Message;
using SystemMessage = Melmedex.Rsm.Utilities.Locale.SystemMessage;
using DataReceivedEventArgs = System.Diagnostics.DataReceivedEventArgs;

namespace Melviren.Deployment.RSMUnconfigure
{
    internal class Program
    {
        /// <summary>
        /// These flag strings serve as command-line options, as the argument handed to the
        /// uninstall_daemon script and as text in the usage output.
        /// </summary>
        private const string LauncherFlag = "-launcher";
        private const string ArcMasterFlag = "-arcmaster";
        private const string ArcNodeFlag = "-arcnode";
        /// <summary>
        /// CSIDL values for SHGetSpecialFolderPathW: 23 is the all-users Programs folder of the
        /// Start Menu and 2 is the current user's.
        /// </summary>
        private const int CsidlCommonPrograms = 23;
        private const int CsidlPrograms = 2;
        /// <summary>
        /// Set once in Main; DeleteShortCut reads it to choose which Start Menu tree to clean.
        /// </summary>
        private static bool _isAdmin;
        private static bool _showHelp;
        /// <summary>
        /// These three component flags are all forced to true by ProcessArgs when no component and
        /// no help was requested.
        /// </summary>
        private static bool _unInstallLauncher;
        private static bool _unInstallArcMasterService;
        private static bool _unInstallArcNodeService;
        /// <summary>
        /// Set by -keepshortcut; only the Windows branch reads it.
        /// </summary>
        private static bool _keepShortcut;
        /// <summary>
        /// Set by -encodingUTF8; it both switches the console to UTF-8 and keeps the message
        /// language from being forced to en-us.
        /// </summary>
        private static bool _encodingUtf8;

        /// <summary>
        /// Writes the special folder's path into lpszPath; DeleteShortCut passes a 4096-character
        /// buffer and bCreate 0, so the folder is not created if absent.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SHGetSpecialFolderPathW(
            IntPtr hWnd,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszPath,
            int nFolder,
            int bCreate);

        public static void Main(string[] args)
        {
            // check global client settings
            var clientSettings = ApplicationConfiguration.AppSettingsConfiguration.GetSection("Client");
            // The settings section is checked before any argument parsing, so without it even
            // -help ends in this exception.
            if (clientSettings == null)
            {
                throw new ArgumentException(Message.Format("Client application setting is not found. Please make sure RSM was installed properly."));
            }

            // process arguments
            try
            {
                // Also covers the settings reads in OverrideDisplayLanguageBasedOnSettings, which
                // ProcessArgs calls.
                ProcessArgs(args);
            }
            catch (Exception ex)
            {
                PrintException(Message.Format("Exception processing command line arguments"), ex);
                PrintUsage();
                return;
            }

            // return if help requested
            if (_showHelp)
            {
                // Unknown options also set _showHelp, so any unrecognized argument ends the run
                // here and nothing is uninstalled.
                PrintUsage();
                return;
            }

            //  check administrator's privileges are present
            try
            {
                // If rights cannot be determined, the tool stops without touching any service or
                // process.
                _isAdmin = IdentityHelper.IsCallerSystemAdministrator();
            }
            catch (Exception ex)
            {
                Console.WriteLine(Message.Format("Exception: {0}", ex.Message));
                Console.WriteLine("");
                Console.WriteLine(Message.Format("Security settings may need to be modified before configuring RSM."));
                Console.WriteLine(Message.Format("Refer to the MELMEDEX, Inc. Installation Guide for your platform."));
                return;
            }

            // A non-administrator still continues; the platform branches then skip service removal
            // and fall back to stop commands and kills.
            var hasPrivileges = _isAdmin ? Message.Format("has") : Message.Format("does not have");
            Console.WriteLine(Message.Format("User {0} Administrator privileges", hasPrivileges));
            Console.WriteLine(Message.Format("Unconfiguring RSM..."));

            // linux
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The return keeps the Windows branch from running on Unix.
                UnconfigureLinux(_isAdmin);
                return;
            }


            // windows
            UnconfigureWindows(_isAdmin);
        }

        /// <summary>
        /// Steps run in order: kill the monitoring and configuration tools, stop and uninstall the
        /// services (administrators only), ask a console-mode Launcher to stop, kill any leftover
        /// service processes, then remove the Start Menu shortcuts.
        /// </summary>
        private static void UnconfigureWindows(bool isAdmin)
        {
            // Kill processes first.  Because the Launcher is running as a service when
            // installed, we test the _unInstallLauncher flag rather than the service flag;
            // an instance of the Launcher or JobMonitor not running as a service may exist.
            if (_unInstallLauncher)
            {
                // These tools are killed only when the launcher is being removed, whether or not
                // the caller is an administrator.
                KillProcesses("MisaLix.JobMonitor");
                KillProcesses("MisaLix.ClusterConfig");
                KillProcesses("MisaLix.ClusterConfigC");
                KillProcesses("MisaLix.JobMonitorC");
            }

            // uninstall services
            if (isAdmin)
            {
                // launcher 
                if (_unInstallLauncher && ServiceHelper.IsServiceInstalled(ApplicationConfiguration.LauncherServiceName))
                {
                    Console.WriteLine("----------------------------------------------------------------------------------");
                    // StartProcess waits for net stop to exit, so InstallUtil only starts after
                    // the stop command has finished.
                    StopService(ApplicationConfiguration.LauncherServiceName);
                    // The executable name is a bare file name; it resolves because
                    // UninstallService runs InstallUtil in the service executable's directory.
                    UninstallService(ApplicationConfiguration.LauncherServiceName, "MisaLix.Launcher.exe");
                }

                // arc master service
                if (_unInstallArcMasterService && ServiceHelper.IsServiceInstalled(ApplicationConfiguration.ArcMasterServiceName))
                {
                    Console.WriteLine("----------------------------------------------------------------------------------");
                    StopService(ApplicationConfiguration.ArcMasterServiceName);
                    UninstallService(ApplicationConfiguration.ArcMasterServiceName, "ArcMasterService.exe");
                }

                // arc node service
                if (_unInstallArcNodeService && ServiceHelper.IsServiceInstalled(ApplicationConfiguration.ArcNodeServiceName))
                {
                    Console.WriteLine("----------------------------------------------------------------------------------");
                    StopService(ApplicationConfiguration.ArcNodeServiceName);
                    UninstallService(ApplicationConfiguration.ArcNodeServiceName, "ArcNodeService.exe");
                }
            }

            // kill RSM processes
            if (_unInstallLauncher)
            {
                // if service is not installed, and Launcher was running in console mode then process
                // may still be running: issue stop command
                try
                {
                    // A failure here is only logged, so the kills below still run and catch a
                    // Launcher that did not respond.
                    Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.StopLauncher("localhost");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Message.Format("Exception stopping localhost Manager: {0}", ex.Message));
                }
                // UPHost is killed before the Launcher itself.
                KillProcesses("MisaLix.UPHost");
                KillProcesses("MisaLix.Launcher");
            }
            if (_unInstallArcMasterService)
            {
                // This kill runs even for non-administrators, who could not uninstall the service
                // above.
                KillProcesses("ArcMasterService");
            }
            if (_unInstallArcNodeService)
            {
                KillProcesses("ArcNodeService");
            }

            // remove RSM shortcuts from Windows Start Menu
            if (_unInstallLauncher && !_keepShortcut)
            {
                // Each shortcut name is the base title plus a space and the configured revision
                // suffix plus ".lnk".
                DeleteShortCut(
                   Message.Format("Removing Start Menu Shortcut for RSM Configuration ..."),
                   String.Format("RSM Configuration {0}.lnk", ApplicationConfiguration.MelmedexStartMenuShortcutAppendRevision));
                DeleteShortCut(
                    Message.Format("Removing Start Menu Shortcut for RSM Job Monitoring ..."),
                    String.Format("RSM Job Monitoring {0}.lnk", ApplicationConfiguration.MelmedexStartMenuShortcutAppendRevision));
            }
        }

        /// <summary>
        /// Administrators run uninstall_daemon once per selected component. Everyone else runs that
        /// component's control script with "stop", using the script location reported for the
        /// service as the working directory.
        /// </summary>
        private static void UnconfigureLinux(bool isAdmin)
        {
            // Kill processes first
            if (_unInstallLauncher)
            {
                // need to kill Cluster/Job Monitoring
                KillProcesses("MisaLix.JobMonitor");
                KillProcesses("MisaLix.ClusterConfig");
                KillProcesses("MisaLix.ClusterConfigC");
                KillProcesses("MisaLix.JobMonitorC");
            }
            // Launcher scripts live in the RSM script folder; master and node scripts share the
            // cluster script folder.
            var rsmScriptFolder = PathHelper.RsmScriptDirectory;
            var arcScriptFolder = PathHelper.ArcScriptDirectory;
            if (isAdmin)
            {
                // run uninstall scripts
                if (_unInstallLauncher)
                {
                    Console.WriteLine("----------------------------------------------------------------------------------");
                    // The flag constant is passed as the script argument, for example
                    // uninstall_daemon -launcher run from the RSM script folder.
                    UninstallLinuxDaemon(rsmScriptFolder, LauncherFlag);
                    Console.WriteLine("");
                }
                if (_unInstallArcMasterService)
                {
                    Console.WriteLine("----------------------------------------------------------------------------------");
                    UninstallLinuxDaemon(arcScriptFolder, ArcMasterFlag);
                }
                if (_unInstallArcNodeService)
                {
                    Console.WriteLine("----------------------------------------------------------------------------------");
                    UninstallLinuxDaemon(arcScriptFolder, ArcNodeFlag);
                }
                // kill upHost
                if (_unInstallLauncher)
                {
                    // UPHost is killed after the daemon scripts in this branch and after the stop
                    // scripts in the other.
                    KillProcesses("MisaLix.UPHost");
                }

            }
            else
            {
                // launcher
                if (_unInstallLauncher)
                {
                    // Without administrator rights the launcher is only stopped, not uninstalled.
                    StartProcess(Path.Combine(rsmScriptFolder, "rsmlauncher"), "stop",
                                 ServiceHelper.GetServiceScriptLocation(ApplicationConfiguration.LauncherServiceName));
                }
                // master
                if (_unInstallArcMasterService)
                {
                    // just to be safe, even though RSM itself shouldn't be looking at this env variable
                    Environment.SetEnvironmentVariable("ARC_SCHEDULER", null);

                    // The child process inherits this process's environment, so the cleared
                    // ARC_SCHEDULER is also absent for the arcmaster script.
                    StartProcess(Path.Combine(arcScriptFolder, "arcmaster"), "stop",
                                 ServiceHelper.GetServiceScriptLocation(ApplicationConfiguration.ArcMasterServiceName));
                }
                // node
                if (_unInstallArcNodeService)
                {
                    // Like the master, the node is only stopped here.
                    StartProcess(Path.Combine(arcScriptFolder, "arcnode"), "stop",
                                 ServiceHelper.GetServiceScriptLocation(ApplicationConfiguration.ArcNodeServiceName));
                }
                // kill upHost
                if (_unInstallLauncher)
                {
                    KillProcesses("MisaLix.UPHost");
                }
            }
        }

        /// <summary>
        /// Runs toolsDir/uninstall_daemon with the given flag and toolsDir as the working
        /// directory, for example the cluster folder's uninstall_daemon -arcnode.
        /// </summary>
        private static void UninstallLinuxDaemon(string toolsDir, string args)
        {
            StartProcess(Path.Combine(toolsDir, "uninstall_daemon"), args, toolsDir);
        }

        /// <summary>
        /// Runs a command, echoes its stdout and stderr line by line through the two handlers, and
        /// blocks until it exits.
        /// </summary>
        private static void StartProcess(string application, string args, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(application, args);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.RedirectStandardError = startInfo.RedirectStandardInput = startInfo.RedirectStandardOutput = true;
            // Redirecting the standard streams requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            using (var proc = Process.Start(startInfo))
            {
                proc.OutputDataReceived += proc_OutputDataReceived;
                proc.BeginOutputReadLine();
                proc.ErrorDataReceived += proc_ErrorDataReceived;
                proc.BeginErrorReadLine();
                // After asynchronous reads have begun, the parameterless WaitForExit also waits
                // for the output handlers to finish, so all child output is printed before this
                // method returns.
                proc.WaitForExit();
            }
        }

        /// <summary>
        /// A failed process lookup is logged and the name is skipped. A failed kill is logged and
        /// the loop moves on to the next process, so one stuck process does not stop the others.
        /// </summary>
        private static void KillProcesses(string processName)
        {
            Process[] procs = null;
            try
            {
                procs = ProcessHelper.GetRsmProcessByName(processName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Message.Format("Exception getting processes named {0}: {1}", processName, ex.Message));
                return;
            }
            if (procs == null || procs.Length == 0) { return; }
            foreach (Process p in procs)
            {
                try
                {
                    // Kills the process together with its child processes.
                    ProcessUtilities.KillProcessTree(p);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Message.Format("Exception killing process {0}: {1}", processName, ex.Message));
                }
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "-Help" counts as unknown and triggers help.
        /// </summary>
        private static void ProcessArgs(string[] args)
        {
            var miscArgs = new List<string>();

            foreach (var arg in args)
            {
                switch (arg)
                {
                    case LauncherFlag:
                        _unInstallLauncher = true;
                        break;
                    case ArcMasterFlag:
                        _unInstallArcMasterService = true;
                        break;
                    case ArcNodeFlag:
                        _unInstallArcNodeService = true;
                        break;
                    case "-keepshortcut":
                        _keepShortcut = true;
                        break;
                    case "-help":
                        _showHelp = true;
                        break;
                    case "-encodingUTF8":
                        _encodingUtf8 = true;
                        break;
                    default:
                        miscArgs.Add(arg);
                        _showHelp = true;
                        break;
                }
            }
            // Called after the loop because it reads _encodingUtf8, and before the unknown-option
            // messages so they already use the chosen language and encoding.
            OverrideDisplayLanguageBasedOnSettings();

            foreach (var arg in miscArgs)
            {
                Console.WriteLine(Message.Format("Unknown option: {0}", arg));
            }
            // With no component and no help requested, all three components are selected. For
            // example, "-keepshortcut" alone removes all services but keeps the shortcuts, while
            // "-arcnode" alone removes only the node service.
            if (!(_showHelp || _unInstallLauncher || _unInstallArcMasterService || _unInstallArcNodeService))
            {
                _unInstallLauncher = true;
                _unInstallArcMasterService = true;
                _unInstallArcNodeService = true;
            }
        }

        // Some settings always override the current culture
        private static void OverrideDisplayLanguageBasedOnSettings()
        {
            // Both values come from the unconfigure settings section and combine with the
            // -encodingUTF8 flag below.
            var useRsmLocale = ApplicationConfiguration.AppSettingsConfiguration.MelvirenUnconfigSettings.Get<bool>("EnableRsmLocale");
            var useUtf8 = ApplicationConfiguration.AppSettingsConfiguration.MelvirenUnconfigSettings.Get<bool>("EnableUTF8Encoding");

            // RSM locale not enabled -- set en-US locale for messages such as help
            if (!_encodingUtf8 && !useRsmLocale)
            {
                // English is forced only when neither the command-line UTF-8 flag nor the
                // EnableRsmLocale setting is present.
                Message.SetLanguage("en-us");
            }
            // Either the flag or the EnableUTF8Encoding setting switches the console output to
            // UTF-8.
            if (_encodingUtf8 || useUtf8)
            {
                // set Console to UTF-8 -- affects character output
                Console.OutputEncoding = Encoding.UTF8;
            }
        }

        private static void PrintUsage()
        {
            // flag to display advanced options
            var showAdvanced = ApplicationConfiguration.AppSettingsConfiguration.GetSection("MelmedexRSMCluster").Get<bool>("AdvancedModeOn");
            Console.WriteLine();
            var masterFlag = "";
            var nodeFlag = "";
            if (showAdvanced)
            {
                masterFlag = ArcMasterFlag;
                nodeFlag = ArcNodeFlag;
            }
            // Without advanced mode the two middle slots are empty, so the flags read "-launcher
            // -help" with extra spaces.
            var flags = SystemMessage.Format("{0} {1} {2} -help", LauncherFlag, masterFlag, nodeFlag);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Console.WriteLine(Message.Format("Usage: {0}", "rsmunconfig " + flags));
                Console.WriteLine(Message.Format(" Note: no option will uninstall all services"));
            }
            else
            {
                Console.WriteLine(Message.Format("Usage: {0}", "LanneVo.exe " + flags));
                Console.WriteLine(Message.Format("   Note: no option will uninstall all services and delete the shortcut"));
            }

            Console.WriteLine("--------");
            Console.WriteLine(Message.Format("Options:"));
            Console.WriteLine(Message.Format("     {0}: Uninstall RSM Launcher service.", LauncherFlag));
            if (showAdvanced)
            {
                Console.WriteLine(Message.Format("     {0}: Uninstall Melmedex RSM Cluster Master service.", ArcMasterFlag));
                Console.WriteLine(Message.Format("     {0}: Uninstall Melmedex RSM Cluster Node service.", ArcNodeFlag));
            }
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                Console.WriteLine(Message.Format("     -keepshortcut: Keep the shortcut (if this is the only option, uninstall all services)"));
            }
            Console.WriteLine(Message.Format("     -help: Show help information (ignore other options)."));
            Console.WriteLine();
        }

        /// <summary>
        /// Prints the caller's message and then the full exception trace from Diagnostics.
        /// </summary>
        private static void PrintException(string message, Exception ex)
        {
            Console.WriteLine(message);
            Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
        }

        /// <summary>
        /// Runs "net stop &lt;name&gt;" in the service executable's directory if the service is
        /// running; otherwise it only reports that the service is not running.
        /// </summary>
        private static void StopService(string serviceName)
        {
            if (ServiceHelper.IsServiceRunning(serviceName))
            {
                const string command = "net";
                var args = "stop " + serviceName;
                StartProcess(command, args, ServiceHelper.GetServiceExecutableLocation(serviceName));
            }
            else
            {
                Console.WriteLine(Message.Format("{0} is not running.", serviceName));
            }
        }

        /// <summary>
        /// The service is checked again here, so a direct call on an absent service only prints a
        /// message.
        /// </summary>
        private static void UninstallService(string serviceName, string serviceExe)
        {
            if (ServiceHelper.IsServiceInstalled(serviceName))
            {
                Console.WriteLine(Message.Format("Uninstalling {0}...", serviceName));
                // InstallUtil.exe is taken from the directory of the running .NET runtime.
                var command = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "InstallUtil.exe");
                command = PathHelper.ExpandEnvironmentVariables(command, true);
                // The argument has the form "/u ArcNodeService.exe", relative to the working
                // directory passed below.
                var args = "/u " + serviceExe;
                StartProcess(command, args, ServiceHelper.GetServiceExecutableLocation(serviceName));
            }
            else
            {
                Console.WriteLine(Message.Format("{0} was not installed.", serviceName));
                Console.WriteLine();
            }
        }

        private static void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // At the end of the stream e.Data is null, and writing it prints an empty line.
            Console.WriteLine(e.Data);
        }

        private static void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }

        /// <summary>
        /// Deletes one shortcut file from the Remote Solve Manager subfolder of the configured
        /// Start Menu folder, then removes that subfolder if it holds no files.
        /// </summary>
        private static void DeleteShortCut(string message, string file)
        {
            Console.WriteLine(message);

            var shortcutFolder = new StringBuilder(4096);
            // Administrators clean the all-users Programs folder; other users clean their own.
            var folder = _isAdmin ? CsidlCommonPrograms : CsidlPrograms;
            SHGetSpecialFolderPathW(IntPtr.Zero, shortcutFolder, folder, 0);

            var melmedexFolder = ApplicationConfiguration.MelmedexStartMenuFolder;
            var foldername = Path.Combine(shortcutFolder.ToString(), melmedexFolder);

            // The array holds a single folder, so the loop body runs once.
            foreach (var parent in new[] { foldername })
            {
                var melmedexRsmFolder = Path.Combine(parent, "Remote Solve Manager");
                var melmedexRsmShortcut = Path.Combine(melmedexRsmFolder, file);
                try
                {
                    if (File.Exists(melmedexRsmShortcut))
                    {
                        File.Delete(melmedexRsmShortcut);
                        Console.WriteLine(Message.Format("Deleted Shortcut {0}", melmedexRsmShortcut));
                    }

                    if (Directory.Exists(melmedexRsmFolder))
                    {
                        var filesInFolder = Directory.GetFiles(melmedexRsmFolder);
                        // Only files are counted. A subfolder left inside makes the non-recursive
                        // Directory.Delete throw, and the catch below reports it.
                        if (filesInFolder.Length == 0)
                        {
                            Directory.Delete(melmedexRsmFolder);
                            Console.WriteLine(Message.Format("Deleted Shortcut Folder {0}", melmedexRsmFolder));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure to delete the shortcut or folder is reported but does not end
                    // the run.
                    Console.WriteLine(Message.Format("Exception cleaning up Start Menu shortcut or folder"));
                    Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
                }

            }
        }
    }
}
