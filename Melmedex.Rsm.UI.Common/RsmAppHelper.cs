using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Shared launch plumbing for the configuration tool and the job monitor. Both apps coordinate
    /// through files in the settings folder: a "pid" file marks a running instance and a "relaunch"
    /// file asks it to come to the front.
    /// </summary>
    internal static class RsmAppHelper
    {
        // Mutex for RSMConfig and RSMJobMonitor
        private const string TargetConfig = "ClusterConfig";
        private const string TargetMonitor = "JobMonitor";

        internal static bool ShowMenuBar { get; set; }

        internal static bool IsMonitorMode { get; set; }

        static RsmAppHelper()
        {
            // DMP/RELAUNCH files are always created in the settings folder.
            string rootFolder = ApplicationConfiguration.MelmedexApplicationDataDirectoryPath;
            // Marker paths end in a dot so that GetMarkerFilePath can append an extension. For
            // example, "RsmClusterConfig" plus the version string plus "." plus "pid" gives the
            // config app's pid file.
            RsmConfigMarker = ComposeMarkerFilePath(rootFolder, true);
            RsmMonitorMarker = ComposeMarkerFilePath(rootFolder, false);

            RsmConfigMutexPath = GetMarkerFilePath("pid", true);
            RsmMonitorMutexPath = GetMarkerFilePath("pid", false);

            // Any non-empty value of this variable counts as true. When it is set, the config app
            // neither writes nor deletes its pid file, so another config instance can start.
            string appConcurrency = Environment.GetEnvironmentVariable("RSMUI_ALLOWMULTIPLE");
            AllowMultipleInstances = !string.IsNullOrEmpty(appConcurrency);
        }

        /// <summary>
        /// Resolution hook used when the runtime cannot find an assembly. The order of the prefix
        /// tests matters because the first match wins. For example, "Melviren.Simulation.RemoteItf"
        /// must be caught by the first group, before the later "Melviren.Simulation" branch.
        /// Likewise "Melviren.Common.Utilities" must be caught before "Melviren.Common".
        /// </summary>
        internal static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyPath = null;
            AssemblyName resolveAssemblyName = new AssemblyName(args.Name);
            if ((resolveAssemblyName.Name.StartsWith("Melviren.Addins.Api")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.AQWA.RemoteItf")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.DesignModeler.RemoteItf")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.FEModeler.RemoteItf")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.Meshing.AddinHandler")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.Meshing.RemoteItf")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.Meshing.RemoteLib")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.Simulation.AddinHandler")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.Simulation.RemoteItf")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.Simulation.RemoteLib")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.SpaceClaim.RemoteItf")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.SolverManager")) ||
                (resolveAssemblyName.Name.StartsWith("Melmedex.SolverManager")) ||
                (resolveAssemblyName.Name.StartsWith("Melviren.Common.Utilities"))
                )
            {
                assemblyPath = PathHelper.WorkbenchBinDirectory;
            }
            else if (resolveAssemblyName.Name.StartsWith("Melmedex.Interop.ReferenceManager"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("ASim");
            else if ((resolveAssemblyName.Name.StartsWith("Melviren.MelvirenHelper")) ||
                    (resolveAssemblyName.Name.StartsWith("Melviren.Common")) ||
                    (resolveAssemblyName.Name.StartsWith("Melmedex.Interop")))
                assemblyPath = PathHelper.WorkbenchBinDirectory;
            else if ((resolveAssemblyName.Name.StartsWith("Melviren.ComponentSystem")) ||
                    (resolveAssemblyName.Name.StartsWith("Melviren.Core")) ||
                    (resolveAssemblyName.Name.StartsWith("Melviren.Math")) ||
                    (resolveAssemblyName.Name.StartsWith("Melviren.TabularData.Interop")))
                assemblyPath = PathHelper.FrameworkBinDirectory;
            else if (resolveAssemblyName.Name.StartsWith("log4net"))
                assemblyPath = PathHelper.GetEkmConnectorPath;
            else if ((resolveAssemblyName.Name.StartsWith("MisaLix")) ||
                     (resolveAssemblyName.Name.StartsWith("Melmedex.Rsm")) ||
                     (resolveAssemblyName.Name.StartsWith("CookComputing")))
                assemblyPath = PathHelper.RSMBinDirectory;
            else if ((resolveAssemblyName.Name.StartsWith("Melviren.ASim")) ||
                     (resolveAssemblyName.Name.StartsWith("Melmedex.ASim")))
                assemblyPath = PathHelper.GetAddinsBinDirectory("ASim");
            else if (resolveAssemblyName.Name.StartsWith("Melviren.DesignModeler"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("DesignModeler");
            else if (resolveAssemblyName.Name.StartsWith("Melviren.EngineeringData"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("EngineeringData");
            else if (resolveAssemblyName.Name.StartsWith("Melviren.FEModeler"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("FEModeler");
            else if (resolveAssemblyName.Name.StartsWith("Melviren.HelpManager"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("HelpManager");
            else if (resolveAssemblyName.Name.StartsWith("Melviren.Simulation"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("Simulation");
            else if (resolveAssemblyName.Name.StartsWith("Melviren.TabularData.Commands"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("TabularData");
            else if (resolveAssemblyName.Name.StartsWith("Melviren.Units"))
                assemblyPath = PathHelper.GetAddinsBinDirectory("Units");
            else   ///Framework - Set it to Platform dependend Path
            {
                // Any name that matches no prefix, including system assemblies, is looked up in
                // the platform framework folder.
                assemblyPath = DetermineFrameworkBinDirectory();
            }

            // Returning null lets the runtime's normal failure happen instead of throwing from
            // inside the resolve handler.
            if (string.IsNullOrEmpty(assemblyPath))
            {
                Trace.WriteLineIf(true, "****FATAL ERROR**** ResolveHelper: Could Not Determine " + resolveAssemblyName.Name + " Component Directory!");
                return null;
            }

            // The file name is the simple assembly name plus ".dll". Version and culture in the
            // request are ignored.
            assemblyPath = Path.Combine(assemblyPath, resolveAssemblyName.Name + ".dll");
            if (!File.Exists(assemblyPath))
            {
                Trace.WriteLineIf(true, "****FATAL ERROR**** ResolveHelper: Could Not Locate Assembly " + resolveAssemblyName.Name + " at Location " + assemblyPath);
                return null;
            }

            try
            {
                // LoadFrom is used so that dependencies are probed next to the loaded file.
                return Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex) { Trace.WriteLineIf(true, ex.ToString()); }

            return null;
        }

        private static bool _isFrameworkBinDirectoryDetermined = false;
        private static string _frameworkBinDirectory = null;

        /// <summary>
        /// Computed once and cached, including a null result. A missing folder is therefore not
        /// checked again for the life of the process.
        /// </summary>
        private static string DetermineFrameworkBinDirectory()
        {
            if (!_isFrameworkBinDirectoryDetermined)
            {
                _isFrameworkBinDirectoryDetermined = true;

                // Goes up two levels from the RSM bin folder and then into
                // Framework/bin/<platform>. If that folder is missing, the configured framework
                // bin folder is used instead.
                _frameworkBinDirectory = Path.Combine(PathHelper.RSMBinDirectory, "..");
                _frameworkBinDirectory = Path.Combine(_frameworkBinDirectory, "..");
                _frameworkBinDirectory = Path.GetFullPath(_frameworkBinDirectory);
                _frameworkBinDirectory = Path.Combine(_frameworkBinDirectory, "Framework");
                _frameworkBinDirectory = Path.Combine(_frameworkBinDirectory, "bin");
                _frameworkBinDirectory = Path.Combine(_frameworkBinDirectory, PathHelper.FrameworkPlatform);
                if (!Directory.Exists(_frameworkBinDirectory))
                {
                    _frameworkBinDirectory = PathHelper.FrameworkBinDirectory;
                    if (!Directory.Exists(_frameworkBinDirectory))
                        _frameworkBinDirectory = null;
                }
            }
            return _frameworkBinDirectory;
        }

        #region Application Marker Files

        /// <summary>
        /// Used to relaunch RSM or give the user a hint that the app is already running (if detection failed)
        /// </summary>
        private static readonly string RsmConfigMarker;
        private static readonly string RsmMonitorMarker;

        private static string GetProcessName(bool targetRsmConfig)
        {
            // This must match the executable name of each tool. IsAppRunning compares
            // running process names against it as a prefix.
            return "MisaLix." + (targetRsmConfig ? TargetConfig : TargetMonitor);
        }

        private static string GetMutexName(bool targetRsmConfig)
        {
            return "Rsm" + (targetRsmConfig ? TargetConfig : TargetMonitor);
        }

        private static readonly string RsmConfigMutexPath;
        private static readonly string RsmMonitorMutexPath;

        private static string GetMutexPath(bool targetRsmConfig)
        {
            return targetRsmConfig ? RsmConfigMutexPath : RsmMonitorMutexPath;
        }

        private static string ComposeMarkerFilePath(string settingsDirectory, bool targetRsmConfig)
        {
            return Path.Combine(settingsDirectory, GetMutexName(targetRsmConfig) + ApplicationConfiguration.VersionInfo.VersionString + ".");
        }

        internal static string GetMarkerFilePath(string markerFileExtension, bool targetConfig)
        {
            return (targetConfig ? RsmConfigMarker : RsmMonitorMarker) + markerFileExtension;
        }

        private static string GetApplicationPath(UiAppMode uiMode)
        {
            bool targetRsmConfig = uiMode == UiAppMode.RsmConfig || uiMode == UiAppMode.RsmConfigTray;
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                // Windows directories
                return Path.Combine(PathHelper.RSMBinDirectory, GetProcessName(targetRsmConfig) + ".exe");
            }

            // Unix directories
            string binDir = Path.Combine(PathHelper.RSMConfigDirectory, "tools");
            binDir = Path.Combine(binDir, "linux");
            // On Unix RsmMonitor and RsmMonitorTray launch the monitor script, and every other
            // mode launches the config script.
            string executable = uiMode == UiAppMode.RsmMonitor || uiMode == UiAppMode.RsmMonitorTray ? "rsmjobmonitor" : "rsmclusterconfig";
            return Path.Combine(binDir, executable);
        }

        /// <summary>
        /// Determines if an instance of the RSM configuration or RSM monitor is running
        /// </summary>
        /// <returns>[null if not running] or [if running, string.Empty if we can relaunch the RSM UI, or an error message if relaunch is not possible]</returns>
        public static string IsRsmApplicationRunning(UiAppMode uiMode, bool delayProcessing)
        {
            //
            // Determine allowed scenarios. Defaults to full operations (app cannot be opened twice, monitor cannot be opened while config is running, and vice versa)
            //
            bool configDisregardsMonitor = true;
            bool monitorDisregardsConfig = true;

            // allow for environment-based control of behavior
            string appConcurrency = Environment.GetEnvironmentVariable("RSM_APP_CONCURRENCY");
            if (!string.IsNullOrEmpty(appConcurrency))
            {
                if (appConcurrency.Equals("0"))
                {
                    monitorDisregardsConfig = false;
                }
                else if (appConcurrency.Equals("1"))
                {
                    configDisregardsMonitor = false;
                    monitorDisregardsConfig = false;
                }
                else
                    configDisregardsMonitor = false;
            }

            //
            // Check if either RSM configuration or RSM job monitor are running
            //

            bool rsmConfigIsRunning = IsAppRunning(true);
            bool rsmMonitorIsRunning = IsAppRunning(false);
            if (rsmConfigIsRunning || rsmMonitorIsRunning)
            {
                // if yes, check if we are trying to start the same application
                bool thisAppIsMonitor = uiMode == UiAppMode.RsmMonitor || uiMode == UiAppMode.RsmMonitorTray;
                // if yes, bring the instance of that application into from
                if (rsmConfigIsRunning && !thisAppIsMonitor)
                {
                    // A tray launch of config is silently dropped when config is already running.
                    // No relaunch request is sent for it.
                    if (uiMode == UiAppMode.RsmConfigTray)
                    {
                        // Just don't start this one 
                        return string.Empty;
                    }
                    if (AllowMultipleInstances)
                        return null;
                    // Blocks for up to about five seconds while the running instance picks up the
                    // request.
                    if (RsmRequestWatcher.MakeRequest(true, "relaunch", delayProcessing))
                        return string.Empty;
                    // if not possible, return an error message saying that the app is already running
                    return Message.Format("RSM Cluster Configuration cannot be started because it is already running.");
                }
                if (rsmMonitorIsRunning)
                {
                    if (thisAppIsMonitor)
                    {
                        if (RsmRequestWatcher.MakeRequest(false, "relaunch", delayProcessing))
                            return string.Empty;
                        // if not possible, return an error message saying that the app is already running
                        return Message.Format("RSM Job Monitor cannot be started because it is already running.");
                    }
                }

                //
                // Honor the setting to allow concurrent running of the RSM configuration and RSM job monitor, or return a message indicating that only one of these apps can be run
                //
                if (rsmMonitorIsRunning && !thisAppIsMonitor)
                {
                    if (configDisregardsMonitor)
                        return null;
                    return Message.Format("RSM Cluster Configuration cannot be started because RSM Job Monitor is already running. Stop that process and try again.");
                }
                if (monitorDisregardsConfig)
                    return null;
                return Message.Format("RSM Job Monitor cannot be started because RSM Cluster Configuration is already running. Stop that process and try again.");
            }
            return null;
        }

        /// <summary>
        /// Checks either app: true means config, false means the monitor.
        /// </summary>
        private static bool IsAppRunning(bool targetRsmConfig)
        {
            string markerFile = GetMutexPath(targetRsmConfig);

            // If the marker is not there, we are not running
            if (!File.Exists(markerFile))
                return false;

            // Use this process' id to identify if this is the same process we launched before
            // This scenario is more likely on development machines ... QA hits less odd esoteric scenarios
            bool isProcessGood = false;

            string processIdString = null;
            // Only the first line is read, which is the PID. The second line of the file holds the
            // command-line arguments.
            using (StreamReader reader = new StreamReader(markerFile))
            {
                processIdString = reader.ReadLine();
                reader.Close();
            }

            int processId;
            // If the file is empty or corrupt, the PID will not parse, so the app is treated as
            // not running. The stale file is left in place.
            if (!Int32.TryParse(processIdString, out processId))
                LogService.Log(LogLevel.Warning, "Int32.TryParse could not parse '{0}' to an int.\n", processIdString);
            else
            {
                try
                {
                    // Try to get the process running with the specified ID
                    Process proc = Process.GetProcessById(processId);
                    if (proc != null)
                    {
                        string procName = ProcessHelper.GetProcessName(proc);
                        string reqProc = GetProcessName(targetRsmConfig);
                        // A live process with the recorded PID may belong to some other program
                        // after PID reuse. Only a matching name prefix, or a mono host, counts as
                        // this app.
                        if (!string.IsNullOrEmpty(procName) && procName.StartsWith(reqProc))
                            isProcessGood = true;
                        // The process name can be mono
                        else if (procName == "mono")
                            isProcessGood = true;
                    }
                }
                catch (System.ArgumentException)
                {
                    // If the process is not running, delete the mutex file and return false
                    DeleteRsmUiMutex(markerFile);
                }
                catch (SystemException)
                {
                }
            }

            return isProcessGood;
        }

        #endregion Application Marker Files

        private static readonly bool AllowMultipleInstances;

        /// <summary>
        /// Creates marker files denoting that the RSM configuration (or monitor) is launched
        /// </summary>
        /// <param name="pid">This execution's process ID</param>
        /// <param name="cmdLineArgs">This execution's command line args (stored in the mutex for future relaunches of the same command)</param>
        /// <param name="targetRsmConfig">True if RSM configuration is launched, false if the monitor is launched</param>
        public static void CreateRsmUiMutex(int pid, string[] cmdLineArgs, bool targetRsmConfig)
        {
            if (targetRsmConfig && AllowMultipleInstances)
                return;            

            string mutexPath = GetMutexPath(targetRsmConfig);
            Directory.CreateDirectory(Path.GetDirectoryName(mutexPath));
            // Overwrites any existing marker. The PID must stay on the first line because
            // IsAppRunning reads it back from there.
            using (StreamWriter writer = new StreamWriter(mutexPath))
            {
                writer.WriteLine(pid);

                if (cmdLineArgs != null && cmdLineArgs.Length > 0)
                {
                    writer.WriteLine(string.Join(" ", cmdLineArgs));
                }
                writer.Close();
            }
        }

        public static void DeleteRsmUiMutex(bool targetRsmConfig)
        {
            if (targetRsmConfig && AllowMultipleInstances)
                return;            
            
            DeleteRsmUiMutex(GetMutexPath(targetRsmConfig));
        }

        /// <summary>
        /// Failures are only written to the console, so shutdown paths never throw from here.
        /// </summary>
        private static void DeleteRsmUiMutex(string mutexPath)
        {
            // Delete the mutex. Don't throw since this func can't fail anyway...
            try
            {
                File.Delete(mutexPath);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error deleting " + mutexPath + ": " + e.Message);
            }
        }

        public static bool IsRsmUiRunning(UiAppMode uiMode)
        {
            // Is the application already running?
            string appHintMsg = IsRsmApplicationRunning(uiMode, false);
            // Null means this instance is free to start. Any non-null result means it must exit.
            // Only a non-empty result is also shown to the user.
            if (appHintMsg == null)
                return false;

            Console.WriteLine("RSM is already running. Exiting...");
            // If the string is not empty, the UI is still running in another process
            if (!string.IsNullOrEmpty(appHintMsg))
                MessageBox.Show(null, appHintMsg, SingleInstance.AppTitle, MessageBoxType.Error, MessageBoxButtons.OK);
            return true;
        }

        internal static Exception StartRsmApplication(UiAppMode uiMode, UiToolkitMode uiToolkitMode, bool checkRunning)
        {
            if (checkRunning)
            {
                string appHintMsg = IsRsmApplicationRunning(uiMode, true);
                if (appHintMsg != null)
                {
                    // An empty result means the running instance handled the request, so this
                    // counts as success and no new process is started.
                    if (string.IsNullOrEmpty(appHintMsg))
                        return null; // an app is already running and we're able to relaunch it
                    return new Exception(appHintMsg) { Source = "RSM" }; // even if we can't relaunch the app, let the user know why
                }
            }
            bool hideApp = uiMode == UiAppMode.RsmConfigTray || uiMode == UiAppMode.RsmMonitorTray;

            string executablePath = GetApplicationPath(uiMode);
            string processArgs = hideApp ? "-tray" : "";

            // Choose the UI toolkit to start process with
            if (uiToolkitMode != UiToolkitMode.AutoDetermine)
            {
                // Adds the toolkit switch after the optional "-tray" flag. For example, a tray
                // launch with Qt gives "-tray -qt".
                processArgs += uiToolkitMode == UiToolkitMode.SuggestQt ? " -qt" : " -native";
            }
            return StartApplicationProcess(executablePath, processArgs, hideApp);
        }

        internal static Exception StartNativeJobMonitor()
        {
            return StartRsmApplication(UiAppMode.RsmMonitor, UiToolkitMode.AutoDetermine, true);
        }

        #region Job Monitor Execution Helpers

        internal static bool IsNativeJobMonitorEnabled(bool checkExplicitSettings = true)
        {
            if (checkExplicitSettings)
                return ShouldShowJobMonitorLaunching();
            // The native monitor is disabled only when the scope is exactly "Portal". A missing
            // setting defaults to "All".
            string jobViewScope = ApplicationConfiguration.AppSettingsConfiguration.RsmUiSettings.TryGet("JobView.EnableViewingJobsByCategory", "All");
            return jobViewScope != "Portal";
        }

        internal static bool ShouldShowDisabledQueues()
        {
            return GetRsmUiSettingsBoolValue("TreeView.ShowDisabledQueues");
        }

        internal static bool ShouldShowCompressionThresholdSettings()
        {
            return GetRsmUiSettingsBoolValue("Settings.ShowCompressionThreshold");
        }

        internal static bool ShouldShowJobMonitorLaunching()
        {
            return GetRsmUiSettingsBoolValue("Configuration.ExposeJobMonitor");
        }

        internal static bool ShouldShowAbortButtonInReport()
        {
            return GetRsmUiSettingsBoolValue("TestReport.ExposeAbort");
        }

        internal static bool ShouldEnableRepeatedSubmits()
        {
            return GetRsmUiSettingsBoolValue("TreeView.EnableRepeatedSubmits");
        }

        internal static bool ShouldValidateEnteredCredentials()
        {
            // This is the only setting here that defaults to true when missing.
            return GetRsmUiSettingsBoolValue("Credentials.ValidateUserEntry", true);
        }

        internal static bool ShouldUseSelectedQueuesDedicatedHighlight()
        {
            return GetRsmUiSettingsBoolValue("SelectedQueues.DedicatedHighlight");
        }

        internal static bool GetRsmUiSettingsBoolValue(string appKey, bool defaultValue = false)
        {
            return ApplicationConfiguration.AppSettingsConfiguration.RsmUiSettings.TryGet(appKey, defaultValue);
        }

        #endregion Job Monitor Execution Helpers

        /// <summary>
        /// Starts another process
        /// </summary>
        /// <param name="fileName">The executable</param>
        /// <param name="arguments">Required process arguments</param>
        /// <param name="hidden">True if the process UI should not be visible when launched</param>
        /// <returns>An exception if the process could not be launched</returns>
        public static Exception StartApplicationProcess(string fileName, string arguments, bool hidden)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
                };
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                return e;
            }
            return null;
        }

        public static bool StartApplication(UiAppMode uiMode, UiToolkitMode appToolkitMode)
        {
            if (IsRsmUiRunning(uiMode))
            {
                return false;
            }

            int pid;
            string[] cmdLineArgs;
            try
            {
                pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                cmdLineArgs = System.Environment.GetCommandLineArgs();
                // RsmMonitorTray is grouped with the monitor here, so its pid file goes to the
                // monitor path.
                bool isRsmConfigLaunch = uiMode != UiAppMode.RsmMonitor && uiMode != UiAppMode.RsmMonitorTray;
                // A failure to write the marker is logged but does not stop startup. Without the
                // marker, later launches will not detect this instance.
                CreateRsmUiMutex(pid, cmdLineArgs, isRsmConfigLaunch);
            }
            catch (System.SystemException ex)
            {
                Console.WriteLine("Error creating RSM mutex file: " + ex.Message);
            }

            switch (appToolkitMode)
            {
                case UiToolkitMode.SuggestQt:
                    if (PlatformHelper.IsOnWindows)
                    {
                        System.Environment.SetEnvironmentVariable("MELMEDEX_USE_QT", "1");
                    }
                    break;
                case UiToolkitMode.SuggestNative:
                    // the Qt UI application only checks for existence of the env.variable and does not check for the value of the variable
                    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MELMEDEX_USE_QT")))
                    {
                        // Setting the variable to null removes it. Clearing its value is not
                        // enough, because the Qt side only checks whether the variable exists.
                        System.Environment.SetEnvironmentVariable("MELMEDEX_USE_QT", null);
                    }
                    break;
            }

            // Start RsmUI as applicaton with toolkit chosen above 
            Application.Initialize();
            return true;
        }

        public static void RunApplication()
        {
            Application.UnhandledException += new UnhandledExceptionHandler(Application_UnhandledException);

            // Blocks until the UI exits. The marker must be removed after this returns and before
            // Dispose.
            Application.Run();

            // Must Dispose before the process ends
            // UI Toolkit requires this...
            DeleteRsmUiMutex(ApplicationWindow.AppWindow.IsRsmConfigApp);

            Application.Dispose();
        }

        public static void Application_UnhandledException(Exception exception)
        {
            DeleteRsmUiMutex(ApplicationWindow.AppWindow.IsRsmConfigApp);
            Console.WriteLine(exception.Message);
        }

        internal static bool IsFormOffScreen(Point formLocation, Size formSize)
        {
            Rectangle screen = Screen.WorkingAreaAcrossAllScreens;

            // Position values are in screen pixels. A window counts as off-screen once it sits 28
            // pixels above the top of the working area, or within 14 pixels of the other edges.
            // The left test uses the window's right edge.
            const int window_top = 28; // this should be WindowsFormsPlaceHolder.WindowTopMargin but on X11 it is bigger ... 28 is a reasonable value to use on all systems
            const int offscreen_threshold = 14;

            return ((formLocation.Y <= screen.Top - window_top) || // off the top of the screen
                        (formLocation.Y >= screen.Bottom - offscreen_threshold) || // off the bottom of the screen
                        (formLocation.X >= screen.Right - offscreen_threshold) || // off the right of the screen
                        (formLocation.X + formSize.Width) <= screen.Left + offscreen_threshold); // off the left of the screen
        }

        internal static void TraceException(Exception exception)
        {
        }
    }
}
