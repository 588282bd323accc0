/*
 * Hooks assembly resolution and unhandled-exception handling first, then passes the command-line
 * arguments to the launch command and returns its result as the process exit code.
 */
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Commands;
using System;
using System.Runtime.CompilerServices;

namespace Melmedex.Rsm.Arc.Launch
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Initialize();
            return SubMain(args);
        }

        /// <summary>
        /// Not inlining keeps this call's types out of Main, so they are resolved only after
        /// Initialize has hooked the resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int SubMain(string[] args)
        {
            return LaunchCommand.ProcessRequest(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }
    }
}
