/*
 * Runs the queues command with the process arguments, after hooking assembly resolution and
 * unhandled-exception handling so that both are in place before any command code loads.
 */
using System;
using System.Runtime.CompilerServices;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Commands;

namespace Melmedex.Rsm.Arc.Queues
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Initialize();
            SubMain(args);
        }

        /// <summary>
        /// NoInlining keeps this method out of Main, so QueuesCommand's assembly is only resolved
        /// when SubMain is compiled, after Initialize has registered the resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubMain(string[] args)
        {
            QueuesCommand.ProcessRequest(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Core.Utilities.CurrentDomain_UnhandledException);
        }
    }
}
