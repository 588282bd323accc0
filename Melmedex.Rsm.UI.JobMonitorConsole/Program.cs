using System;
using Melmedex.Rsm.UI.Core;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.UI.JobMonitorConsole
{
    static class Program
    {
        /// <summary>
        /// Handlers are hooked in the static constructor so they are in place before Main runs and
        /// before any dependent assembly loads.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve +=
                Core.Program.CurrentDomain_AssemblyResolve;

            AppDomain.CurrentDomain.UnhandledException += ExceptionHandling.UnhandledExceptionHandler;
        }


        [STAThread]
        static void Main(string[] args)
        {
            // The false argument starts the job monitor rather than the cluster configuration window.
            Core.Program.SubMain(args, false);
        }
        
    }
}
