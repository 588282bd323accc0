using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Permissions;
using System.Threading;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.ServiceProcess;

namespace Melmedex.Rsm.Utilities.ProcessUtils;

public static class ProcessUtilities
{
    /// <summary>
    /// Runs a single background thread that polls watched process ids and calls every registered
    /// notification once that process has exited, then forgets the id.
    /// </summary>
    internal class ProcMonitor
    {
        // holds pending request for notification
        // the value is a thread that if exists is active when in watching mode
        private object _locker;
        private Thread _scanner;
        private static AutoResetEvent _resetEvent;
        static Dictionary<int, List<Notification>> _notebook = null;

        internal ProcMonitor(IProcessUtils _pUtil)
        {
            _locker = new object();
            _scanner = null;
            _resetEvent = new AutoResetEvent(false);
            _notebook = new Dictionary<int, List<Notification>>();
        }

        /// <summary>
        /// Several notifications can be queued for the same pid; they are called in the order
        /// added.
        /// </summary>
        internal void AddNotification(int pid, Notification note)
        {
            lock (_locker)
            {
                // add or update a process reference
                if (_notebook.ContainsKey(pid))
                {
                    _notebook[pid].Add(note);
                }
                else
                {
                    List<Notification> newList = new List<Notification>();
                    newList.Add(note);
                    _notebook.Add(pid, newList);
                }

                // set signal to start processing 
                _resetEvent.Set();

                // if thread is dead start it
                if (_scanner == null)
                {
                    _scanner = new Thread(new ThreadStart(ScanProcs));
                    _scanner.IsBackground = true;
                    _scanner.Start();
                }
            }
        }
        
        /// <summary>
        /// Separate a list of process when ready to exit and actuate
        /// otherwise wait until signaled that there might be processes to check
        /// or timeout after a certain amount of time if not signaled since the last scans
        /// </summary>
        private void ScanProcs()
        {
            // The thread ends only after a full 10 second wait with no signal while the notebook
            // is empty; a signal without new work just repeats the loop.
            while (true) // loop until list is empty, then return
            {
                if (HasProcs())
                {
                    // Pending processes are polled every 250 ms, so an exit is reported up to
                    // about a quarter second late.
                    Thread.Sleep(250);
                    continue;
                }
                else
                {
                    // wait for signal or timeout
                    if (!_resetEvent.WaitOne(10000 /*10 seconds*/, false))
                    {
                        // no signal received
                        lock (_locker)
                        {
                            // if no pend processes left, end the thread
                            if (_notebook.Count <= 0)
                            {
                                // The thread is cleared and the loop ends under the same lock that
                                // AddNotification takes, so a new request either lands before this
                                // check and keeps the thread alive, or sees a null scanner and
                                // starts a fresh one.
                                _scanner = null;
                                break;
                            }
                        }
                    }
                }
            }
        }

        private bool HasProcs()
        {
            lock (_locker)
            {
                // The event is cleared under the lock before scanning, so only an AddNotification
                // made after this point can wake the idle wait early.
                _resetEvent.Reset();
                // if notebook has processes
                if (_notebook.Count > 0)
                {
                    // The keys are copied because entries are removed inside the loop, and
                    // enumerating the dictionary directly while removing would throw.
                    List<int> keys = new List<int>(_notebook.Keys);
                    // for all processes on list
                    for (int i = 0; i <= keys.Count - 1; i++)
                    {
                        int pid = keys[i];
                        // check if exited
                        if (_pUtils.HasExited(pid))
                        {
                            // make callback to notify request
                            for (int j = 0; j < _notebook[pid].Count; j++)
                            {
                                // An exception thrown by one callback is swallowed so the
                                // remaining callbacks for this process still run and the entry is
                                // still removed.
                                try
                                {
                                    // free lock during callback to avoid deadlock
                                    Monitor.Exit(_locker);
                                    // The lock is released around each callback so a callback can
                                    // call NotifyOnExit or AddNotification for another process
                                    // without blocking on this same lock; the key list was copied
                                    // beforehand, so new entries added meanwhile are picked up on
                                    // a later pass.
                                    _notebook[pid][j](pid);
                                }
                                catch (Exception)
                                {
                                    // do not do anything about it
                                }
                                finally
                                {
                                    // get lock back
                                    Monitor.Enter(_locker);
                                }
                            }
                            // clear
                            _notebook.Remove(pid);
                        }
                    }
                    // Returns true whenever anything was pending at the start of the scan, even if
                    // nothing exited, so the scanner keeps polling every 250 ms rather than
                    // waiting on the event.
                    return true;
                }
            }
            return false;
        }
    }

    // Holds the default OS specific API implementation
    private static IProcessUtils? _pUtils;
    // Monitors processes and sets callback on exit
    private static ProcMonitor? _procMonitor;

    // Get access to the proper system API
    public static void getAPI()
    {
        // Any non-Unix platform, including macOS reported as Unix or not, falls to the Windows
        // implementation only when the platform is not Unix.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            ProcessUtilities._pUtils = new LinuxProcessUtils();
        }
        else
        {
            ProcessUtilities._pUtils = new WindowsProcessUtils();
        }

        // The monitor is created once and kept, even if this method is called again and replaces
        // the API object.
        if (ProcessUtilities._procMonitor == null)
        {
            ProcessUtilities._procMonitor = new ProcMonitor(ProcessUtilities._pUtils);
        }
    }

    /// <summary>
    /// Kills the process having id given.
    /// </summary>
    /// <param name="processID"></param>
    public static void Kill(int processID)
    {
        // init
        if (ProcessUtilities._pUtils == null)
        {
            ProcessUtilities.getAPI();
        }
        ProcessUtilities._pUtils.Kill(processID);
    }

    /// <summary>
    /// Tells if process with id given has ended.
    /// </summary>
    /// <param name="processID">Unique process ID</param>
    /// <returns>True if process ended (normally or abnoramly)</returns>
    public static bool HasExited(int processID)
    {
        //init
        if (ProcessUtilities._pUtils == null)
        {
            ProcessUtilities.getAPI();
        }
        return ProcessUtilities._pUtils.HasExited(processID);
    }

    // Notification delegate
    public delegate void Notification(int processID);

    /// <summary>
    /// Notifies the caller when a specific process has ended.
    /// The function returns immediately and does not wait untill the process has ended.
    /// </summary>
    /// <param name="processID">Process Id to wait for</param>
    /// <param name="note">A delegate method OnProcessExited(int processID) to be notified when the process ended.
    /// processID is the same as given</param>
    public static void NotifyOnExit(int processID, Notification note)
    {
        // init
        if (ProcessUtilities._pUtils == null)
        {
            ProcessUtilities.getAPI();
        }

        // An already exited process gets its notification immediately on the calling thread;
        // otherwise the call is made later from the monitor thread.
        if (ProcessUtilities._pUtils.HasExited(processID))
        {
            note(processID);
        }
        else
        {
            //pass off to the procmon
            ProcessUtilities._procMonitor.AddNotification(processID, note);
        }
    }

    /// <summary>
    /// Enumerates child processes of a parent process non-recursively
    /// Use <see cref="Process.GetProcesses()"/> to get all processes in the machine
    /// </summary>
    /// <param name="process">Parent process</param>
    /// <returns>Read-only collection of child processes</returns>
    public static ReadOnlyCollection<Process> EnumerateProcesses(Process process)
    {
        return EnumerateProcesses(process, false);
    }

    /// <summary>
    /// EnumerateProcesses
    /// </summary>
    public static ReadOnlyCollection<Process> EnumerateProcesses(
        Process process,
        bool recursive)
    {
        // init
        if (ProcessUtilities._pUtils == null)
        {
            ProcessUtilities.getAPI();
        }
        return ProcessUtilities._pUtils.EnumerateProcesses(process, recursive);
    }

    /// <summary>
    /// Gets all child processes (recursively) of current process.
    /// </summary>
    /// <returns>Read-only list of child process ids of current process</returns>
    public static ReadOnlyCollection<int> GetChildProcessIdsOfCurrentProcess()
    {
        return GetChildProcessIds(Process.GetCurrentProcess());
    }

    /// <summary>
    /// Gets all child processes (recursively) of a process.
    /// </summary>
    /// <param name="process">Parent process</param>
    /// <returns>Read-only list of child process ids</returns>
    public static ReadOnlyCollection<int> GetChildProcessIds(Process process)
    {
        List<int> ret = (from p in ProcessUtilities.EnumerateProcesses(process, true) select p.Id).ToList<int>();
        return ret.AsReadOnly();
    }

    /// <summary>
    /// The program and arguments that kill the given processes with all their descendants:
    /// "taskkill.exe /T /F /PID id ..." on Windows, "kill -9 descendants... ids..." on Unix.
    /// </summary>
    public static Tuple<string, ConvertibleList> GetKillTreeCommandAndArguments(IEnumerable<int> processIds)
    {
        var arguments = new ConvertibleList();
        if (Environment.OSVersion.Platform != PlatformID.Unix)
        {
            arguments.Add("/T");
            arguments.Add("/F");
            foreach (var id in processIds)
            {
                arguments.Add("/PID");
                arguments.Add(id.ToString());
            }
            return new Tuple<string, ConvertibleList>("taskkill.exe", arguments);
        }
        arguments.Add("-9");
        foreach (var id in processIds)
        {
            try
            {
                foreach (var child in GetChildProcessIds(Process.GetProcessById(id)))
                {
                    arguments.Add(child.ToString());
                }
            }
            catch (ArgumentException)
            {
                // The process has already ended; kill then reports it as no such process.
            }
            arguments.Add(id.ToString());
        }
        return new Tuple<string, ConvertibleList>("kill", arguments);
    }

    /// <summary>
    /// Gets command-line arguments of a process
    /// </summary>
    public static ReadOnlyCollection<string>? GetProcessArguments(int processID)
    {
        // init
        if (ProcessUtilities._pUtils == null)
        {
            ProcessUtilities.getAPI();
        }
        return ProcessUtilities._pUtils.GetProcessArguments(processID);
    }

    /// <summary>
    /// Gets the executable name of a process
    /// </summary>
    public static string? GetProcessExecutable(int processID)
    {
        // init
        if (ProcessUtilities._pUtils == null)
        {
            ProcessUtilities.getAPI();
        }
        return ProcessUtilities._pUtils.GetProcessExecutablePath(processID);
    }

    /// <summary>
    /// Waits for a process and all of its decendents to exit
    /// </summary>
    /// <param name="process">Process to wait for</param>
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
    public static void WaitForProcessTreeToExit(Process process)
    {
        if (process == null)
        {
            throw new ArgumentNullException(nameof(process));
        }

        ProcessUtilities.PerformActionOnProcessTree(
            process,
            false,
            true
        );
    }

    /// <summary>
    /// Kills a process and all of its decendents.
    /// </summary>
    /// <param name="process">Process to kill</param>
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
    public static void KillProcessTree(Process process)
    {
        ProcessUtilities.KillProcessTree(process, true);
    }

    /// <summary>
    /// Kills a process and all of its decendents.
    /// </summary>
    /// <param name="process">Process to kill</param>
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
    public static void KillProcessTree(Process process, bool waitForExit)
    {
        if (process == null)
        {
            throw new ArgumentNullException(nameof(process));
        }
        // A process that has already ended is skipped entirely, so its children, if any remain,
        // are not killed.
        if (!process.HasExited)
        {
            ProcessUtilities.PerformActionOnProcessTree(
                process,
                true,
                waitForExit
            );
        }
    }

    /// <summary>
    /// Find all processes associated with a directory and kill them
    /// </summary>
    /// <param name="directory">Directory to scan from</param>
    public static void KillProcessesAssociatedWithDirectory(string directory)
    {
        // Each matching process tree is killed in parallel and waited on, so this returns only
        // after every tree has ended or the kill failed.
        Parallel.ForEach<Process>(
            GetProcessesAssociatedWithDirectory(directory), 
            new Action<Process>(ProcessUtilities.KillProcessTree)
        );
    }

    /// <summary>
    /// Finds whether a process is associated with a directory
    /// </summary>
    public static bool IsProcessAssociatedWithDirectory(Process process, string directory)
    {
        // test Executable Path:
        try
        {
            if (PathHelper.IsPathUnderDirectory(process.MainModule.FileName, directory))
            {
                return true;
            }

            // test any of loaded Assemblies/Librararies
            foreach (ProcessModule module in process.Modules)
            {
                if (PathHelper.IsPathUnderDirectory(module.FileName, directory))
                {
                    return true;
                }
            }

            // search arguments too
            ReadOnlyCollection<string>? args = ProcessUtilities.GetProcessArguments(process.Id);
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (!string.IsNullOrEmpty(arg) && ArgumentContainsDirectory(arg, directory))
                    {
                        return true;
                    }
                }
            }
        }
        // Catch exceptions of inaccessible properties aka Access Denied
        catch (InvalidOperationException)
        {
        }
        catch (Win32Exception)
        {
        }

        // default false
        return false;
    }

    private static bool ArgumentContainsDirectory(string arg, string directory)
    {
        if (directory.Length == 0 || directory.EndsWith("/") || directory.EndsWith("\\"))
        {
            return arg.Contains(directory);
        }
        int index = arg.IndexOf(directory, StringComparison.Ordinal);
        while (index >= 0)
        {
            int end = index + directory.Length;
            if (end == arg.Length || arg[end] == '/' || arg[end] == '\\')
            {
                return true;
            }
            index = arg.IndexOf(directory, index + 1, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Find all processes associated with a directory to some depth
    /// </summary>
    /// <param name="directory">Directory path</param>
    /// <returns>List of matching processes</returns>
    public static IEnumerable<Process> GetProcessesAssociatedWithDirectory(string directory)
    {
        // when we add to the list make sure locking is ok
        SynchronizedCollection<Process> matches = new SynchronizedCollection<Process>();

        Parallel.ForEach<Process>(
            Process.GetProcesses(),
            delegate (Process p)
            {
                if (IsProcessAssociatedWithDirectory(p, directory))
                {
                    matches.Add(p);
                }
            }
        );
        // A plain copy is returned so callers do not keep the synchronized wrapper.
        return new List<Process>(matches);
    }

    /// <summary>
    /// Only Windows is handled here; the Linux variant must be called directly and returns success
    /// instead of a process id.
    /// </summary>
    public static int StartDetachedProcess(string application, string? arguments, Dictionary<string, string>? environment, string workingDirectory)
    {
        if (PlatformHelper.IsOnWindows)
        {
            return StartDetachedProcessWindows(application, arguments, environment, workingDirectory);
        }
        else
        {
            throw new NotImplementedException("Detached process is not implement in Linux yet.");
        }
    }

    /// <summary>
    /// Starts a new windows process detached from this one
    /// </summary>
    private static int StartDetachedProcessWindows(string application, string? arguments, Dictionary<string, string>? environment, string workingDirectory)
    {
        //Set up the environment for the process if null
        if (environment == null)
        {
            environment = new Dictionary<string, string>();
        }

        IProcess process = ProcessManager.Start(application, arguments, workingDirectory, RedirectionMode.NoRedirection, environment,
            true, true);
        return process.Id;
    }

    /// <summary>
    /// Launches the application through /usr/bin/env -i, so the child starts with an empty
    /// environment except HOME and the given entries, then runs it inside the configured shell with
    /// -c.
    /// </summary>
    public static bool StartDetachedProcessLinux(string application, string? arguments, Dictionary<string, string>? environment, string workingDirectory)
    {
        // The shell comes from the LinuxShellToUse setting; it is added after the variable
        // assignments so env runs it with those variables.
        string shell = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<string>("LinuxShellToUse");

        ConvertibleList argumentConversion = new ConvertibleList(arguments);

        //insert the application name to the beginning of the argument list
        //this makes sure if the application has spaces in the name i.e. "echo abs >" that its putin with quotes "echo abs >" in the call to nohup
        argumentConversion.Insert(0, application);

        //Use /usr/bin/env here so as to not have absolute paths evey where the user launch the executable from the interactive settings
        ConvertibleList daemonArguments = new ConvertibleList();
        daemonArguments.Add("-i");

        string? home = Environment.GetEnvironmentVariable("HOME");
        if (home != null)
        {
            daemonArguments.Add("HOME=\"" + home + "\"");
        }

        if (environment != null)
        {
            foreach (KeyValuePair<string, string> entry in environment)
            {
                daemonArguments.Add(string.Format("\"{0}\"=\"{1}\"", entry.Key, entry.Value));
            }
        }

        daemonArguments.Add(shell);

        //Add an extra -l if we are doing a bash start, this makes sure that this process starts up as
        //an interactive process and behaves just as if the user was doing the work themselves
        if (!shell.Contains("csh"))
        {
            daemonArguments.Add("-l");
        }

        daemonArguments.Add("-c");

        //we now add the program and it's arguments to this startProcessName command        
        //The application name and the arguments here have to be wraped in quotes
        daemonArguments.Add(argumentConversion.GetQuotedStringForArgumentsWithSpaces("\""));

        // The whole env argument list is quoted with single quotes, so the double quotes inside
        // the -c command survive intact.
        Process? p = System.Diagnostics.Process.Start(new ProcessStartInfo("/usr/bin/env", daemonArguments.GetQuotedStringForArgumentsWithSpaces("'"))
        {
            //the working directory
            WorkingDirectory = workingDirectory,
            RedirectStandardError = false,
            RedirectStandardOutput = false,
            RedirectStandardInput = false,
            CreateNoWindow = true
        });

        if (p != null)
        {
            //this is necessary so that the nohup output file is created before exits
            p.WaitForExit();
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if a process is a .NET Process. This method has runtime issues running 
    /// in a 64 bit application trying to check a 32 bit process.  It is necessary to ignore these
    /// 32 bit processes from the 64 bit application or a different process needs to be used.
    /// If 32 bit processes are not ignored an exception NotSupportedException will be thrown and
    /// ignored as 32 bit processes won't get checked since it is not possible.
    /// </summary>
    public static bool IsDotNetProcess(this Process process)
    {
        return ProcessUtilities.IsDotNetProcess(process, true);
    }

    /// <summary>
    /// Checks if a process is a .NET Process
    /// </summary>
    /// <exception cref="NotSupportedException">This method does not support checking if a 32bit processes
    /// is a .NET process from a 64 bit application</exception>
    public static bool IsDotNetProcess(Process process, bool ignore32BitProcesses)
    {
        try
        {
            var clrModules = process.Modules.Cast<ProcessModule>().Where(m => m.ModuleName.StartsWith("mscor", StringComparison.InvariantCultureIgnoreCase));
            return clrModules.Any();
        }
        catch(Win32Exception w32e)
        {
            // Only a Win32 error whose message mentions 32 bit is treated as the bitness case;
            // every other Win32 error means false.
            if(w32e.Message.Contains("32 bit"))
            {
                if (ignore32BitProcesses)
                {
                    return false;
                }
                else
                {
                    throw new NotSupportedException("This method does not support checking if a 32bit processes is a .NET process from a 64 bit application");
                }
            }
            else
            {
                return false;
            }
        }
        catch (InvalidOperationException)
        {
            // process could be already closed
            return false;
        }
    }

    /// <summary>
    /// Does the process match the given .NET process name (the process call name)
    /// Lowercase doesn't matter
    /// Can contain optional extension
    /// Example assembly name scheduler, scheduler.exe
    /// </summary>
    public static bool DoesDotNetProcessNameMatch(Process process, string name)
    {
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                if (process.MainModule.ModuleName == name)
                {
                    return true;
                }

                //Name exe as argument 0, unless its empty
                string? fullCallName = GetProcessArguments(process.Id)?.FirstOrDefault();
                
                if (!string.IsNullOrEmpty(fullCallName))
                {
                    //mono schedule.exe
                    return fullCallName.EndsWith(name);
                }

                return false;
            }
            else
            {
                // On Windows the comparison ignores case, and the extension is optional.
                string moduleName = process.MainModule.ModuleName;
                return string.Equals(moduleName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileNameWithoutExtension(moduleName), name, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            // process could be already closed
            return false;
        }
        catch (Win32Exception)
        {
            // presumably we don't have permissions to view the process
            // perhaps it is running under a different user
            return false;
        }
    }

    public static IEnumerable<Process> GetDotNetProcesses()
    {
        // when we add to the list make sure locking is ok
        SynchronizedCollection<Process> matches = new SynchronizedCollection<Process>();

        Parallel.ForEach<Process>(
            Process.GetProcesses(),
            delegate (Process p)
            {
                if (ProcessUtilities.IsDotNetProcess(p))
                {
                    matches.Add(p);
                }
            }
        );

        return new List<Process>(matches);
    }

    /// <summary>
    /// Gets all the dotnet processes by a name.  Valid names are scheduler, scheduler.exe, 
    /// or the full path name.
    /// </summary>
    public static IEnumerable<Process> GetDotNetProcessesByName(string name)
    {
        // when we add to the list make sure locking is ok
        SynchronizedCollection<Process> matches = new SynchronizedCollection<Process>();

        // Null and empty names are both rejected before any scan, with the same exception type.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentNullException(nameof(name));
        }

        Parallel.ForEach<Process>(
                Process.GetProcesses(),
                delegate (Process p)
                {
                    if (ProcessUtilities.DoesDotNetProcessNameMatch(p, name))
                    {
                        matches.Add(p);
                    }
                }
            );

        return new List<Process>(matches);
    }

    public static void KillDotNetProcessesByName(string name)
    {
        Parallel.ForEach<Process>(
            GetDotNetProcessesByName(name),
            new Action<Process>(ProcessUtilities.KillProcessTree)
        );
    }

    /// <summary>
    /// Kills all of the decendents of a process and then the process itself
    /// </summary>
    private static void PerformActionOnProcessTree(Process? process, bool kill, bool waitForExit)
    {
        if (process == null)
        {
            return;
        }

        try
        {
            foreach (Process child in ProcessUtilities.EnumerateProcesses(process))
            {
                ProcessUtilities.PerformActionOnProcessTree(child, kill, waitForExit);
            }
        }
        catch (FormatException)
        {
            // this function throws an exception if PerformActionOnProcessTree process was not given a parent
        }

        // A kill or wait on a process that ends between this check and the call is absorbed by the
        // catches below.
        if(!process.HasExited)
        {
            try
            {
                if(kill)
                {
                    process.Kill();
                }
                if(waitForExit)
                {
                    process.WaitForExit();
                }
            }
            catch(InvalidOperationException)
            {
                //process already exited
            }
            catch (Win32Exception)
            {
                // process could not be waited on or doesn'te exist 
            }
        }
    }
}
