/*
 * Starts the launcher as a Windows service, or as a console process when given any command-line
 * argument. In console mode it starts a LauncherService itself and takes the port that Start
 * returns. It then gets a remoting proxy to the HostController on that port and blocks in Run
 * until Stop is called, and only then stops the service. Errors in either phase go to the console
 * and the log instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Launcher
{
    public class Program
    {
        private static void Main(string[] args)
        {
            ServiceLogHelper.StartServiceLog("LauncherService", "rsmlauncher", string.Empty);

            LogArguments(args);

            int serverPortNumber = 0;
            LauncherService launcherService = null;
            try
            {
                Process[] launcherProcesses = ProcessHelper.GetRsmProcessByName("MisaLix.Launcher");
                // The count includes this process, so a second match means another launcher is
                // already running.
                if ((launcherProcesses != null) && launcherProcesses.Length > 1) // the current process is one of them
                {
                    throw new InvalidOperationException(Message.Format("Failed to start RSM Launcher. Another Launcher process (MisaLix.Launcher.exe) is already running."));
                }

                if (IsService(args))
                {
                    ServiceBase[] servicesToRun = new ServiceBase[] { new LauncherService() };
                    // ServiceBase.Run blocks while the service runs, so the service path returns
                    // afterwards and never reaches the host step.
                    ServiceBase.Run(servicesToRun);

                    return;
                }

                launcherService = new LauncherService(realService: false);
                // If anything above throws, serverPortNumber stays zero and launcherService stays
                // null, and the host step below still runs.
                serverPortNumber = launcherService.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Error] " + ex.Message);
                LogService.Log(LogLevel.Error, ex.Message);
            }

            try
            {
                var launcherHost = Activator.GetObject(typeof(HostController), HostController.GetServerUrl("HostController", serverPortNumber)) as HostController;

                if (launcherHost == null)
                {
                    LogService.Log(LogLevel.Info, "Could not create HostController");
                    return;
                }
                else
                {
                    launcherHost.Run(serverPortNumber);

                    // must do after launcherHost.Run, which returns
                    if (launcherService != null)
                    {
                        launcherService.NonServiceStop();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Error] " + ex.Message);
                LogService.Log(LogLevel.Error, ex.Message);
                LogService.Log(LogLevel.Error, ex.StackTrace);
            }

            LogService.Log(LogLevel.Info, "Good Bye");
        }

        public static bool IsService(string[] args)
        {
            return args.Length == 0 ? true : false;
        }

        private static void LogArguments(string[] args)
        {
            // Each argument gets a leading space, so the arguments a and b are logged as " a b".
            var line = args.Aggregate(string.Empty, (current, s) => current + " " + s);

            LogService.Log(LogLevel.Info, "Program Args are: {0}", line);
        }
    }
}
