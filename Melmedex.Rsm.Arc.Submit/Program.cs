/*
 * Registers an assembly-resolve handler and an unhandled-exception handler, then passes the
 * arguments to SubmitCommand.ProcessRequest and returns its result as the exit code.
 */
using System;
using System.Runtime.CompilerServices;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Commands;

namespace Melmedex.Rsm.Arc.Submit
{
  internal static class Program
  {
    [STAThread]
    private static int Main(string[] args)
    {
      Initialize();
      return SubMain(args);
    }

    /// <summary>
    /// Not inlined, so assemblies it references load when it is JIT-compiled, after Initialize has
    /// hooked AssemblyResolve.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int SubMain(string[] args)
    {
      return SubmitCommand.ProcessRequest(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Initialize()
    {
      AppDomain.CurrentDomain.AssemblyResolve +=
        AssemblyResolver.LoadFromRsmFolder;
      AppDomain.CurrentDomain.UnhandledException +=
        Core.Utilities.CurrentDomain_UnhandledException;
    }
  }
}
