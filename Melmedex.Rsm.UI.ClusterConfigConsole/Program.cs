/*
 * Starts the shared UI core in cluster configuration mode, after the static constructor registers
 * assembly resolution and unhandled exception handlers.
 */
#region References

using System;
using System.Diagnostics.CodeAnalysis;
using Melmedex.Rsm.UI.Core;

#endregion

namespace Melmedex.Rsm.UI.ClusterConfigConsole
{
    internal static class Program
    {
        #region Constructor

        static Program()
        {
            // These run before Main, so assembly lookups that fail during startup reach the core's
            // resolver.
            AppDomain.CurrentDomain.AssemblyResolve += Melmedex.Rsm.UI.Core.Program.CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.UnhandledException += Melmedex.Rsm.Utilities.ExceptionHandling.UnhandledExceptionHandler;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// STAThread gives the main thread a single-threaded apartment, which COM-based UI needs.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            // The true argument starts the cluster configuration window rather than the job monitor.
            Melmedex.Rsm.UI.Core.Program.SubMain(args, true);
        }
        #endregion
    }
}
