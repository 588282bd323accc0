using System;
using System.Runtime.CompilerServices;
using Melmedex.Rsm.Arc.Core;

namespace Melmedex.Rsm.Arc.Credentials
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for this program: caches the user's password for the built-in cluster.
        /// </summary>
        /// <param name="args">Arguments to the program.</param>
        /// <returns><c>0</c> if the operation was successful; some non-zero value otherwise.</returns>
        [STAThread]
        private static int Main(string[] args)
        {
            Initialize();
            return SubMain(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SubMain(string[] args)
        {
            return Melmedex.Rsm.Arc.Core.Commands.SetCredentialsCommand.ProcessRequest(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }
    }
}
