using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.ServiceProcess;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.Utilities
{
    public static class ServiceHelper
    {
        /// <summary>
        /// On Unix a service counts as installed only when its init script exists and it has start
        /// links in both runlevel 3 and runlevel 5; on other systems it counts as installed when
        /// the Service Control Manager lists it.
        /// </summary>
        public static bool IsServiceInstalled(string serviceName)
        {
            // An empty name is also rejected, even though the exception type refers to null.
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentNullException("serviceName");
            }

            if(Environment.OSVersion.Platform == PlatformID.Unix)
            {
                string serviceScriptPath = Path.Combine("/etc/init.d", serviceName);
                if (!File.Exists(serviceScriptPath))
                {
                    return false;
                }

                //the service must have a start link in both /etc/rc.d/rc3.d and /etc/rc.d/rc5.d
                string[] runlevels = new[] { "3", "5" };
                foreach(string runlevel in runlevels)
                {
                    serviceScriptPath = "/etc/rc.d/rc" + runlevel + ".d";
                    // Start links are matched by the pattern S*name, which also accepts any file
                    // whose name ends with the service name.
                    string[] symlinks = Directory.GetFiles(serviceScriptPath, "S*" + serviceName, SearchOption.TopDirectoryOnly);
                    if(symlinks == null || symlinks.Length == 0)
                    {
                        return false;
                    }
                }
                return true;
            }

            ServiceController[] services = ServiceController.GetServices();
            ServiceController service = services.FirstOrDefault(s => s.ServiceName == serviceName);
            return (service != null);
        }

        /// <summary>
        /// Checks if the specified service is running.
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <returns>
        /// <c>true</c> if a service with the specified name is installed and running; otherwise <c>false</c>.
        /// </returns>
        public static bool IsServiceRunning(string serviceName)
        {
            if(!IsServiceInstalled(serviceName))
            {
                return false;
            }

            if(Environment.OSVersion.Platform == PlatformID.Unix)
            {
                string pidPath = Path.Combine("/var/run", serviceName + ".pid");
                if (!File.Exists(pidPath))
                {
                    return false;
                }
                string line;

                using (StreamReader sr = new StreamReader(pidPath))
                {
                    line = sr.ReadLine();
                }

                if(string.IsNullOrEmpty(line))
                {
                    return false;
                }

                //see if the PID is in the /proc directory
                int pid;
                // The pid file's first line must parse as a whole number; a running process is
                // then shown by the existence of /proc/<pid>.
                if(!int.TryParse(line.Trim(), out pid))
                {
                    return false;
                }

                string procPath = Path.Combine("/proc", line.Trim());
                if(!Directory.Exists(procPath))
                {
                    return false;
                }
            }
            else
            {
                using (ServiceController serviceController = new ServiceController(serviceName))
                {
                    return serviceController.Status == ServiceControllerStatus.Running;
                }
            }
            return true;
        }

        public static void StartWindowsService(string serviceName, int timeoutMilliseconds)
        {
            // Failures and timeouts are written to the console and swallowed, so callers cannot
            // tell from this method whether the service started.
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                // The timeout is shown in seconds; for example, 1500 ms prints as 1.5.
                Console.WriteLine("Failed to start service {0} within {1} sec.", serviceName, timeoutMilliseconds/1000f);
                Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
            }
        }

        public static void StopWindowsService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to stop service {0} within {1} sec.", serviceName, timeoutMilliseconds / 1000f);
                Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
            }
        }

        /// <summary>
        /// One overall budget covers both the stop and the start. For example, with 10000 ms, a
        /// stop that takes 3000 ms leaves 7000 ms for the start.
        /// </summary>
        public static void RestartWindowsService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                //Environment.TickCount is killable by time wrap around as it wraps back to 0 every 24.9 days
                //So only use it for very short comparisons of a second or two (we need to use a non-infinite timeout with WaitForStatus anyway)
                int start = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                //try to restart, in two pieces so that we can do two waits, one for each piece
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                int end = Environment.TickCount;

                //update the timeout with remaining time, ensuring that the time spent stopping is accounted for.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (end - start));
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to restart service {0} within {1} sec.", serviceName, timeoutMilliseconds / 1000f);
                Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
            }
        }

        /// <summary>
        /// Provides the executable directory location of the specified service.
        /// </summary>
        /// <returns>A <see cref="String"/> representing the directory location.</returns>
        public static string GetServiceExecutableLocation(string serviceName)
        {
            // The Arc master and node services live in their own directories; every other name
            // falls back to the RSM directories.
            if (serviceName == ApplicationConfiguration.ArcMasterServiceName ||
                serviceName == ApplicationConfiguration.ArcNodeServiceName)
            {
                return PathHelper.ArcBinDirectory;
            }
            return PathHelper.RSMBinDirectory;
        }

        /// <summary>
        /// Provides the script directory location of the specified service.
        /// </summary>
        /// <returns>A <see cref="String"/> representing the directory location.</returns>
        public static string GetServiceScriptLocation(string serviceName)
        {
            if (serviceName == ApplicationConfiguration.ArcMasterServiceName ||
            serviceName == ApplicationConfiguration.ArcNodeServiceName)
            {
                return PathHelper.ArcScriptDirectory;
            }
            return PathHelper.RsmScriptDirectory;
        }
    }
}
