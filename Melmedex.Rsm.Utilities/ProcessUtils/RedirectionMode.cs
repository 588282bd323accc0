using System;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Type of standard output redirection to use when launching a process
    /// </summary>
    public enum RedirectionMode
    {
        /// <summary>
        /// No redirection specified
        /// </summary>
        NoRedirection = 0x00000000,
        /// <summary>
        /// Redirection of the standard output of the process in file, or pipe
        /// </summary>
        SyncRedirectionMode = 0x00000001,
        /// <summary>
        /// Redirection  of the standard output of the process with event handler
        /// </summary>
        AsyncRedirectionMode = 0x00000002
    }
}
