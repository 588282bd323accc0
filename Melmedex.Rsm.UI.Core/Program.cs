using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Core.ClusterConfig;
using Melmedex.Rsm.UI.Core.JobMonitor;

namespace Melmedex.Rsm.UI.Core
{
    /// <summary>
    /// Entry logic shared by the config and monitor applications; the caller's configMode picks
    /// which main window is built.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Resolve the assembly from a running linux client by injecting the client directly into the currently executing
        /// assembly. This is necessary because mono cannot resolve plugin paths at runtime.
        /// </summary>
        /// <param name="sender">The domain requesting resolution</param>
        /// <param name="args">The assembly resolution args</param>
        /// <returns><see cref="Assembly"/></returns>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return RsmAppHelper.CurrentDomain_AssemblyResolve(sender, args);
        }

        /// <summary>
        /// Kept out of the caller so the assemblies this method uses are loaded only when it runs,
        /// after an assembly resolver has a chance to be registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubMain(string[] args, bool configMode = true)
        {
            // Process the arguments
            UiToolkitMode toolkitMode = UiToolkitMode.AutoDetermine;
            bool trayMode = false;
            foreach (string arg in args)
            {
                // Tray accepts either prefix; the toolkit options accept only a dash. Matching
                // ignores case, and when several toolkit flags are given the last one wins.
                if (string.Compare(arg, "/tray", true) == 0 || string.Compare(arg, "-tray", true) == 0)
                    trayMode = true;
                else if (string.Compare(arg, "-qt", true) == 0)
                    toolkitMode = UiToolkitMode.SuggestQt;
                else if (string.Compare(arg, "-native", true) == 0)
                    toolkitMode = UiToolkitMode.SuggestNative;
            }

            // Example: configMode false with -tray gives RsmMonitorTray; configMode true without
            // it gives RsmConfig.
            UiAppMode appMode = configMode ? UiAppMode.RsmConfig : UiAppMode.RsmMonitor;
            if (trayMode)
                appMode = configMode ? UiAppMode.RsmConfigTray : UiAppMode.RsmMonitorTray;

            // Starts the application, setting it up base on the UI Mode requested
            if (!RsmAppHelper.StartApplication(appMode, toolkitMode))
                return;

            // If StartApplication returns false the process returns without creating any window.
            if (configMode)
                ConfigMainWindow.CreateMainWindow(trayMode);
            else
                MonitorMainWindow.CreateMainWindow(trayMode);

            RsmAppHelper.RunApplication();
        }
    }
}
