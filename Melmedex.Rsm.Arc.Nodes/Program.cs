/*
 * Registers process-wide assembly-resolve and unhandled-exception handlers, then passes the
 * command-line arguments to the nodes command processor.
 */
namespace Melmedex.Rsm.Arc.Nodes
{
    using System;

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Initialize();
            // Runs after Initialize so the resolver is registered before any Core type loads.
            SubMain(args);
        }

        /// <summary>
        /// NoInlining keeps Core type references out of Main's JIT compilation, which happens
        /// before the resolver exists.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SubMain(string[] args)
        {
            Melmedex.Rsm.Arc.Core.Commands.NodesCommand.ProcessRequest(args);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Melmedex.Rsm.Arc.Core.AssemblyResolver.LoadFromRsmFolder;
            AppDomain.CurrentDomain.UnhandledException += Melmedex.Rsm.Arc.Core.Utilities.CurrentDomain_UnhandledException;
        }
    }
}
