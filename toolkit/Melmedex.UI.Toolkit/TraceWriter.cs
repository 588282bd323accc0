using System.Diagnostics;

namespace Melmedex.Utilities
{
    /// <summary>Writes a formatted line to the trace listeners.</summary>
    public static class TraceWriter
    {
        public static void WriteLine(string format, params object[] args)
        {
            Trace.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
