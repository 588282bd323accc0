using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Commands;
using System;
using System.Runtime.CompilerServices;

namespace Melmedex.Rsm.Arc.Config
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Initialize();

            // Returns the processor's exit code unchanged as the process exit code.
            return SubMain(args);
        }

        /// <summary>
        /// NoInlining keeps this body out of Main, so types from ConfigCommand are resolved only
        /// when SubMain is JIT-compiled, after Initialize has registered the resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SubMain(string[] args)
        {
            return ConfigCommand.ProcessRequest(args);
        }

        /// <summary>
        /// Initialization is kept in a separate method so that the assembly resolver is registered
        /// before SubMain is JIT-compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Initialize()
        {
            // Must be registered before any type from the install folder is touched.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;

            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }
    }
}
