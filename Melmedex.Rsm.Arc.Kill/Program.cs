using System;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using Melmedex.Rsm.Arc.Core;

namespace Melmedex.Rsm.Arc.Kill
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for this program.
        /// </summary>
        /// <param name="args">Arguments to the program.</param>
        /// <returns><c>0</c> if the operation was successful; some non-zero value otherwise.</returns>
        [STAThread]
        private static int Main(string[] args)
        {
            // Register the assembly resolver and the unhandled exception handler.
            Initialize();

            // Call the separate entry point. It is important to avoid using
            // the actual type Utilities within this method.
            return SubMain(args);
        }

        /// <summary>
        /// A separate entry point from Main.
        /// </summary>
        /// <param name="args">Command line arguments to the program.</param>
        /// <returns>Return code from the program.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SubMain(string[] args)
        {
            // The JIT resolves KillCommand's assembly only when compiling this method, and
            // NoInlining keeps that from happening inside Main before the resolver is registered.
            return Melmedex.Rsm.Arc.Core.Commands.KillCommand.ProcessRequest(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Initialize()
        {
            // This must run before any shared-library type is needed, or loading fails without the
            // install-folder lookup.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            // This is registered after the resolver, so loading Utilities can already use the
            // install-folder lookup.
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }
    }
}
