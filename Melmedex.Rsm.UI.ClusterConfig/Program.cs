namespace Melmedex.Rsm.UI.ClusterConfig
{
    internal static class Program
    {
        // Catch unhandled exceptions within the UI code.

        static Program()
        {
            // Registered in the static constructor so the resolve handler is in place before Main
            // first touches the shared UI assembly; a type missing from the probing path would
            // otherwise fail to load.
            System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(Melmedex.Rsm.UI.Core.Program.CurrentDomain_AssemblyResolve);
            System.AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(Melmedex.Rsm.Utilities.ExceptionHandling.UnhandledExceptionHandler);
        }

        // The [STAThread] marking is required to use the Windows-based clipboard stuff.

        [System.STAThread]
        private static void Main(string[] args)
        {
            // Hands all startup to the shared UI routine, passing the arguments unchanged.
            Melmedex.Rsm.UI.Core.Program.SubMain(args, true);
        }
    }
}
