using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Interface which exposes process handling functions
    /// </summary>
    interface IProcessUtils
    {
        /// <summary>
        /// Forces a process to exit
        /// </summary>
        /// <param name="pid">Process ID value</param>
        void Kill(int pid);

        /// <summary>
        /// Determines if the process has completed or not
        /// </summary>
        /// <param name="pid">Process ID value</param>
        bool HasExited(int pid);

        /// <summary>
        /// Gets a list of processes that are child processes of the selected process 
        /// </summary>
        /// <param name="process">Parent process</param>
        /// <param name="recursive">Traverse child process tree.</param>
        /// <returns>List of child processes of the given parent</returns>
        ReadOnlyCollection<Process> EnumerateProcesses(Process process, bool recursive);

        /// <summary>
        /// Extract argument list for a process
        /// </summary>
        /// <param name="pid">Process ID for which to look for 'arguments'</param>
        /// <returns>List of arguments</returns>
        ReadOnlyCollection<string> GetProcessArguments(int pid);

        /// <summary>
        /// Gets the full path to the executable that was launched for a process
        /// </summary>
        string GetProcessExecutablePath(int pid);
    }

    /// <summary>
    /// Callback for one chunk of process output; the source argument tells standard output from
    /// standard error.
    /// </summary>
    internal delegate void UserCallBack(string data, OutputSource source);
    /// <summary>
    /// Identifies which redirected stream a piece of output came from.
    /// </summary>
    public enum OutputSource
    {
        StdOut,
        StdErr
    }
}
