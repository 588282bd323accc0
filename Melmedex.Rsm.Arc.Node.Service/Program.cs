/*
 * Serves as the entry point with two modes. With no arguments, it refuses to start if more than
 * one ArcNodeService process is found, then hands NodeService to the service controller. With
 * arguments, it runs in console mode: it reports administrator status, starts a NodeManager
 * directly and blocks until Ctrl+C sets ExitEvent, then stops the threads. The static constructor
 * installs the assembly resolver and unhandled-exception handler before Main runs. It returns 0 on
 * a normal exit and 2 when the administrator check throws.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Arc.Node.Service
{
    static class Program
    {
        static NodeManager _manager;
        /// <summary>
        /// Starts unsignalled; only the Ctrl+C handler sets it, releasing the console-mode wait.
        /// </summary>
        static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);

        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            AppDomain.CurrentDomain.UnhandledException += Melmedex.Rsm.Arc.Core.Utilities.CurrentDomain_UnhandledException;
        }

        [STAThread]
        static int Main(string[] args)
        {
            return SubMain(args);
        }

        /// <summary>
        /// NoInlining keeps SubMain separately compiled, so the types it references are loaded only
        /// after the type initializer has hooked AssemblyResolve.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int SubMain(string[] args)
        {
            ServiceLogHelper.StartServiceLog(@"MelmedexRSMCluster", @"ArcNode", String.Empty);

            if (args.Length == 0)
            {
                Process[] processes = ProcessHelper.GetRsmProcessByName("ArcNodeService");
                // More than one match counts as another node process running alongside this one;
                // zero or one match proceeds.
                if (processes != null && processes.Length > 1)
                {
                    throw new InvalidOperationException("Failed to start ARC Node process. Another Node process (ArcNodeService.exe) is already running");
                }
                
                LogService.Info("Starting ARC Node as a Service.");

                ServiceBase[] ServicesToRun = new ServiceBase[]
                                                {
                                                    new NodeService()
                                                };
                // Blocks until the service controller stops the service, then the process returns
                // 0.
                ServiceBase.Run(ServicesToRun);
                return 0;
            }

            if (PlatformHelper.IsOnMono)
            {
                LogService.Log(LogLevel.Debug, "Running on Mono");
            }

            Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling stops the runtime from ending the process on Ctrl+C, so the main
                    // thread can resume after WaitOne and call StopThreads.
                    e.Cancel = true;
                    ExitEvent.Set();
                };

            try
            {
                // If this check throws, the process exits with code 2 before any NodeManager is
                // created.
                var isAdminUser = IdentityHelper.IsCallerSystemAdministrator();
                Console.WriteLine("This process is" + (isAdminUser ? " " : " not ") + "being run as an Administrator.");
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                Console.WriteLine("");
                Console.WriteLine("Security settings may need to be modified before configuring RSM.");
                Console.WriteLine("Refer to the MELMEDEX, Inc. Installation Guide for your platform.");
                return 2;
            }

            // Any arguments select console mode; only -clean changes the manager's construction,
            // and it may appear in any position.
            _manager = new NodeManager(args.Contains("-clean"));
            _manager.StartThreads();

            // Blocks the main thread while the manager's threads run, until Ctrl+C signals the
            // event.
            ExitEvent.WaitOne();

            Console.WriteLine("Closing Gracefully");
            _manager.StopThreads();
            Console.WriteLine("Closed Gracefully");

            return 0;
        }
    }
}
