/*
 * Hooks assembly resolution and unhandled-exception handling for the process, then passes startup
 * and its arguments to the shared Core.Program.SubMain.
 */
using System;
using System.Windows.Forms;
using Melmedex.Rsm.UI.Core;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.UI.JobMonitor
{
    internal static class Program
    {
        /// <summary>
        /// The static constructor runs before Main, so both handlers are registered before SubMain
        /// executes.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Core.Program.CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.UnhandledException += ExceptionHandling.UnhandledExceptionHandler;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // false starts the job monitor rather than the cluster configuration window.
            Core.Program.SubMain(args, false);
        }
    }
}
