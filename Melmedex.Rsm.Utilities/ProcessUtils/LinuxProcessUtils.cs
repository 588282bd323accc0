using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// The Linux side of process lookups by id, read from the /proc file system. Lookups of
    /// missing processes are treated as exited or as empty results.
    /// </summary>
    class LinuxProcessUtils : IProcessUtils
    {
        /// <summary>
        /// Terminates the specified process.
        /// </summary>
        public void Kill(int pid)
        {
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (Exception)
            {
                // if the process has already exited, do nothing.
            }
        }

        /// <summary>
        /// A process is exited when it has no /proc entry or is a zombie waiting to be reaped.
        /// </summary>
        public bool HasExited(int pid)
        {
            var stat = ReadStat(pid);
            return stat == null || stat.Item1 == 'Z';
        }

        /// <summary>
        /// Gets the child processes of a process, by the parent id in /proc/[pid]/stat.
        /// </summary>
        public ReadOnlyCollection<Process> EnumerateProcesses(Process proc, bool recursive)
        {
            var relatedProcesses = new List<Process>();
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(directory), out pid))
                {
                    continue;
                }
                var stat = ReadStat(pid);
                if (stat == null || stat.Item2 != proc.Id)
                {
                    continue;
                }
                Process p;
                try
                {
                    p = Process.GetProcessById(pid);
                }
                catch (ArgumentException)
                {
                    // Process has already exited.
                    continue;
                }
                relatedProcesses.Add(p);
                if (recursive)
                {
                    relatedProcesses.AddRange(EnumerateProcesses(p, recursive));
                }
            }
            return relatedProcesses.AsReadOnly();
        }

        /// <summary>
        /// Gets the arguments used to start the given process, without the executable itself.
        /// </summary>
        public ReadOnlyCollection<string> GetProcessArguments(int pid)
        {
            var argList = GetCommandLine(pid);
            if (argList.Count > 0)
            {
                argList.RemoveAt(0);
            }
            return argList.AsReadOnly();
        }

        /// <summary>
        /// Gets the executable the process was started with, or an empty string if not found.
        /// </summary>
        public string GetProcessExecutablePath(int pid)
        {
            var argList = GetCommandLine(pid);
            return argList.Count > 0 ? argList[0] : "";
        }

        /// <summary>
        /// /proc/[pid]/cmdline holds the arguments separated by NUL characters.
        /// </summary>
        private static List<string> GetCommandLine(int pid)
        {
            try
            {
                var cmdLine = File.ReadAllText("/proc/" + pid + "/cmdline");
                return cmdLine.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            catch (IOException)
            {
                return new List<string>();
            }
            catch (UnauthorizedAccessException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads the state letter and the parent id from /proc/[pid]/stat, or null if there is no
        /// such process. The command name in parentheses may hold spaces, so fields are counted from
        /// the last closing parenthesis.
        /// </summary>
        private static Tuple<char, int> ReadStat(int pid)
        {
            string stat;
            try
            {
                stat = File.ReadAllText("/proc/" + pid + "/stat");
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            var fields = stat.Substring(stat.LastIndexOf(')') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int parentId;
            if (fields.Length < 2 || !int.TryParse(fields[1], out parentId))
            {
                return null;
            }
            return Tuple.Create(fields[0][0], parentId);
        }
    }
}
