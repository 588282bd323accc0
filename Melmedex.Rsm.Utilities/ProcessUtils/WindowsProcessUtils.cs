using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// This wraps System.Diagnostics and WMI lookups by process id. Lookups of missing processes
    /// are treated as exited or as empty results.
    /// </summary>
    class WindowsProcessUtils : IProcessUtils
    {
        /// <summary>
        /// Terminates the specified process.
        /// </summary>
        /// <param name="pid"></param>
        public void Kill(int pid)
        {
            // All exceptions are swallowed, including access-denied errors.
            try
            {
                Process p = System.Diagnostics.Process.GetProcessById(pid);
                p.Kill();
            }
            catch (Exception)
            {
                // if the process has already exited, do nothing.
            }
        }

        /// <summary>
        /// Returns whether the process with the given PID has exited.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        public bool HasExited(int pid)
        {
            try
            {
                Process p = System.Diagnostics.Process.GetProcessById(pid);
                return p.HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        /// <summary>
        /// Gets all processes related to a process by searching the windows management infrastructure (WMI).
        /// </summary>
        /// <param name="proc">Process whose related processes are to be obtained.</param>
        /// <param name="recursive">If true, subprocesses are also returned.</param>
        /// <returns></returns>
        public ReadOnlyCollection<Process> EnumerateProcesses(Process proc, bool recursive)
        {
            List<Process> relatedProcesses = new List<Process>();

            using (ManagementObjectSearcher searcher =
                           new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + proc.Id))
            {
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject mo in collection)
                    {
                        Process p = null;
                        try
                        {
                            p = Process.GetProcessById(Convert.ToInt32(mo["ProcessID"]));
                        }
                        catch(ArgumentException)
                        {
                            // Process has already exited.
                            continue;
                        }
                        finally
                        {
                            mo.Dispose();
                        }
                        if (p != null)
                        {
                            relatedProcesses.Add(p);
                        }

                        // The recursion is depth-first, and each child is listed before its own
                        // children.
                        if (recursive)
                        {
                            relatedProcesses.AddRange(EnumerateProcesses(p, recursive));
                        }
                    }
                    return relatedProcesses.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Gets the arguments used to start the given process.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns>The arguments used to start the process, or an empty collection if the process could not be found.</returns>
        public ReadOnlyCollection<string> GetProcessArguments(int pid)
        {
            string cmdLine = string.Empty;
            // The string is passed by value, so cmdLine here stays empty.
            List<string> argList = GetCommandLine(pid, cmdLine);
            if (argList.Count > 0)
            {
                //The first element of the list is the executable itself, "discard" it
                argList.RemoveAt(0);
            }
            return argList.AsReadOnly();
        }

        /// <summary>
        /// Gets the path of the given process' main executable.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns>The path of the given process' main executable, or an empty string if the process could not be found.</returns>
        public string GetProcessExecutablePath(int pid)
        {
            string cmdLine = string.Empty;
            List<string> argList = GetCommandLine(pid, cmdLine);
            if (argList.Count > 0)
            {
                return argList[0];
            }
            return "";
        }


        /// <summary>
        /// If no process matches, or its CommandLine is null, the argument list is built from an
        /// empty or null string.
        /// </summary>
        private List<string> GetCommandLine(int pid, string cmdLine)
        {
            using (ManagementObjectSearcher searcher =
                      new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId="
                      + pid))
            {
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject mo in collection)
                    {
                        try
                        {
                            cmdLine = (string)mo["CommandLine"];
                        }
                        finally
                        {
                            mo.Dispose();
                        }
                    }
                    return ConvertibleList.CreateListOfArguments(cmdLine).ToList();
                }
            }
        }
    }
}
