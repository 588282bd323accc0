using System;
using System.Runtime.CompilerServices;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Commands;

namespace Melmedex.Rsm.Arc.Status
{
    /// <summary>
    /// Entry point for the status command.
    /// </summary>
    static class Program
    {
        //======================================================================
        // STAThreadAttribute indicates that the COM threading model for the
        // application apartment
        //
        //  Our product customers are using Powershell ISE as their main source
        //  for submitting RSM jobs. This environment uses .NET runtime built
        //  in STA (Single Threaded Apartment) model. Therefore this RSM
        //  ARC customize command line application must be backward compatible
        //  with Single Thread apartment model.
        //
        [STAThread]
        static int Main(string[] args)
        {
            //------------------------------------------------------------------
            // Load handling routine for RsmClientApi not located direct in the
            // application folder.
            //
            Initialize();

            // Order matters: calling SubMain before Initialize would leave dependent assemblies
            // unresolved. Its return value becomes the process exit code.
            return SubMain(args);
        }

        // NoInlining disables compiler optimizer inlining the method SubMain content within the Main method. This mean
        // the JIT compiler will only try to load required assemblies once internal SubMain some method requires its
        // dependent assembly, therefore our resolving handler is successfully done.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int SubMain(string[] args)
        {
            // The JIT compiles this call only when SubMain first runs, after Initialize, so the
            // resolver can locate StatusCommand's assembly.
            return StatusCommand.ProcessRequest(args);
        }

        /// <summary>
        /// Kept out of line so the handlers are registered before Main's body is compiled. This
        /// keeps the resolver hookup apart from SubMain, whose code is what needs the
        /// install-folder assemblies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Initialize()
        {
            // Load handling routine for RsmClientApi not located direct in the application folder
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            //
            // Load handling routine for handled or unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }
    }
}
