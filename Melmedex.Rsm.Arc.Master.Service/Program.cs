using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Master.Service
{
    internal static class Program
    {
        private static MasterManager _manager;
        private static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);

        // Used for assembly resolution to work even in the Custom Action executable.
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Core.AssemblyResolver.LoadFromRsmFolder);
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// The main entry point for this process.
        /// </summary>
        /// <param name="args">
        /// Without arguments the process runs as a Service.
        /// Otherwise it runs as a console process; -clean starts the manager clean.
        /// </param>
        /// <returns>
        /// The process exit code:
        /// 0 if everything succeeded without errors.
        /// 3 if the administrator check failed.
        /// </returns>
        [STAThread]
        static int Main(string[] args)
        {
            return SubMain(args);
        }

        /// <summary>
        /// Runs the process; kept apart from <see cref="Main"/> and not inlined.
        /// </summary>
        /// <param name="args">
        /// Without arguments the process runs as a Service.
        /// Otherwise it runs as a console process; -clean starts the manager clean.
        /// </param>
        /// <returns>
        /// The process exit code:
        /// 0 if everything succeeded without errors.
        /// 3 if the administrator check failed.
        /// </returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int SubMain(string[] args)
        {
            // Logging starts before anything else so the duplicate-instance failure and mode
            // choice are recorded.
            ServiceLogHelper.StartServiceLog("MelmedexRSMCluster", "ArcMaster", string.Empty);

            // Handle command line arguments if found, otherwise run as a service
            if (args.Length == 0)
            {
                // Check that no other instance of this process is already running
                Process[] procs = ProcessHelper.GetRsmProcessByName("ArcMasterService");
                // The count includes this process, so more than one means another instance is
                // running; a null or single result continues.
                if (procs != null && procs.Length > 1)
                {
                    // Another process is already running
                    throw new InvalidOperationException(SystemMessage.Format("Failed to start ARC Master process. Another Master process (ArcMasterService.exe) is already running"));
                }

                LogService.Info("Starting ARC Master as a Service.");

                MasterService service = new MasterService();

                ServiceBase[] servicesToRun = new ServiceBase[] { service };
                // Blocks until the SCM stops the service; OnStart and OnStop drive the manager
                // from here on.
                ServiceBase.Run(servicesToRun);

                return 0;
            }

            // Mono is only logged; both runtimes take the same console path.
            if (PlatformHelper.IsOnMono)
            {
                LogService.Log(LogLevel.Debug, "Running on Mono");
            }

            // Need to handle ctrl-c, so main thread can cleanup.
            Console.CancelKeyPress += (sender, e) =>
                                      {
                                        // Cancelling the default termination keeps the process
                                        // alive so the main thread can stop the manager threads.
                                        e.Cancel = true;
                                        ExitEvent.Set();
                                      };

            try
            {
                // The result is only reported; a non-administrator still continues, and only an
                // exception from the check exits with 3.
                bool iIsElevated = IdentityHelper.IsCallerSystemAdministrator();
                Console.WriteLine("This process is" + (iIsElevated ? " " : " not ") + "being run as an Administrator.");
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                Console.WriteLine("");
                Console.WriteLine("Security settings may need to be modified before configuring RSM.");
                Console.WriteLine("Refer to the MELMEDEX, Inc. Installation Guide for your platform.");

                return 3;
            }

            // Any argument selects console mode; -clean is the only one read, others are ignored.
            _manager = new MasterManager(args.Contains("-clean"));
            _manager.StartThreads();

            // Keep executing until the exit event is set
            ExitEvent.WaitOne();

            // Cleanup code starts here
            LogService.Info("Closing Gracefully");
            // Reached only after Ctrl+C sets the event; the manager is always stopped before
            // returning 0.
            _manager.StopThreads();

            LogService.Info("Closed Gracefully");

            return 0;
        }
    }
}
