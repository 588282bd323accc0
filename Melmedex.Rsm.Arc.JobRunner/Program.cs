using System;
using System.Runtime.CompilerServices;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Commands;


namespace Melmedex.Rsm.Arc.JobRunner
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            //Initialize the commandline Job Runner
            Initialize();
            //Start the job runner with Command Line Arguments
            return SubMain(args);
        }

        /// <summary>
        /// NoInlining keeps the Core types out of Main's JIT compile, so they are resolved only
        /// after Initialize has hooked AssemblyResolve.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SubMain(string[] args)
        {
            // The command's return value becomes the process exit code.
            return JobRunnerCommand.ProcessRequest(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Initialize()
        {
            // Registered before any Core type is touched, so the shared libraries can be loaded
            // from the install folder.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }
    }
}
