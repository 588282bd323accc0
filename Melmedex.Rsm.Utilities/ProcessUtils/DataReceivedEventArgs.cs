using System;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// A piece of output read from a process, with the stream it came from.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(string data, OutputSource source)
        {
            Data = data;
            Source = source;
        }

        /// <summary>The text read.</summary>
        public string Data { get; }

        /// <summary>Standard output or standard error.</summary>
        public OutputSource Source { get; }
    }
}
