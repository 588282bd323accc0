using Melmedex.Rsm.Utilities.ProcessUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.GeneralUtilities;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melmedex.Rsm.Utilities
{
    public static class ProcessHelper
    {
        public static Process[] GetRsmProcessByName(string appExeName)
        {
            if (string.IsNullOrEmpty(appExeName))
            {
                throw new ArgumentException("appExeName");
            }
            var processes = GetProcessesByName(appExeName);
            // A null from the name lookup is passed through as null rather than an empty array.
            if (processes == null) return null;
            var rsmProcesses = new List<Process>();
            var rsmInstallFolder = PathHelper.InstallDirectory;
            foreach (var process in processes)
            {
                // Only processes whose executable path lies under the install directory are kept,
                // so instances from other installs of the same program are excluded.
                if (ProcessIsRunningFromThisInstall(process.Id, rsmInstallFolder))
                {
                    rsmProcesses.Add(process);
                }
            }
            return rsmProcesses.ToArray();
        }

        /// <summary>
        /// ProcessIsRunningFromThisInstall
        /// </summary>
        /// <param name="installDirectory">Normally this would be the install folder or bin folder</param>
        public static bool ProcessIsRunningFromThisInstall(int processId, string installDirectory)
        {
            if (string.IsNullOrEmpty(installDirectory)) throw new ArgumentNullException("installDirectory");
            // The prefix must end at a separator, so a sibling folder whose name begins with the
            // install path does not match.
            installDirectory = installDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;

            //Can not perform on this platform using OSDepedent.GetRunningProcess
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                ReadOnlyCollection<string> args;
                try
                {
                    args = ProcessUtilities.GetProcessArguments(processId);
                }
                catch (Exception)
                {
                    // Any failure reading the arguments, such as the process having exited, counts
                    // as not from this install.
                    return false;
                }

                // The match is a case-insensitive prefix test of the first argument, the assembly
                // path under mono.
                return args.Count > 0 && args[0] != null && args[0].StartsWith(installDirectory, StringComparison.InvariantCultureIgnoreCase);
            }

            var process = GetRunningProcess(processId);
            if (process == null)
            {
                return false;
            }

            // MainModule can throw for processes this one may not inspect; such a process counts
            // as not from this install.
            string filename;
            try
            {
                filename = process.MainModule.FileName;
            }
            catch (Exception)
            {
                return false;
            }
            return filename.StartsWith(installDirectory, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Gets processes by name.
        /// </summary>
        public static Process[] GetProcessesByName(string appExeName)
        {
            //Process.GetProcessesByName not work under Linux for self-contained Mono app
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                var processes = Process.GetProcessesByName(appExeName);
                // Try other patterns
                if (processes == null || processes.Length == 0)
                {
                    var processesMono = Process.GetProcessesByName("mono");
                    var processesMonoBoehm = Process.GetProcessesByName("mono-boehm").Concat(Process.GetProcessesByName("mono-sgen")).ToArray();

                    if (processesMono != null)
                    {
                        processes = processesMono;
                    }
                    if (processesMonoBoehm != null)
                    {
                        if (processes != null)
                        {
                            var newList = new List<Process>(processes);
                            newList.AddRange(processesMonoBoehm);
                            processes = newList.ToArray();
                        }
                        else
                        {
                            processes = processesMonoBoehm;
                        }
                    }
                   
                    if (processes != null)
                    {
                        var newList = new List<Process>();
                        foreach (var process in processes)
                        {
                            try
                            {
                                var args = ProcessUtilities.GetProcessArguments(process.Id);
                                // Only the file name without extension is compared, and the
                                // comparison is case-sensitive.
                                if (args.Count > 0 && args[0] != null && Path.GetFileNameWithoutExtension(args[0]) == appExeName)
                                {
                                    newList.Add(process);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        return newList.ToArray();
                    }
                }
                return processes;
            }
            else
            {
                return Process.GetProcessesByName(appExeName);
            }
        }

        public static int[] ProcessesByNameAndUser(string appExeName, string args, string identity, bool checkSession)
        {
            // The Linux path matches on the ps command line and the Windows path on the process
            // owner's account name.
            var processes = (Environment.OSVersion.Platform == PlatformID.Unix) ? ProcessesByNameAndUserLinux(appExeName, identity) : ProcessesByNameAndUserWindowsNative(appExeName, identity);
            // Need to verify session id for Windows.
            if (checkSession && processes.Count > 0)
            {
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    // The session filter only runs on Windows; on Unix checkSession is ignored.
                    int sessionId = Process.GetCurrentProcess().SessionId;
                    // Iterate over a copy because matching pids are removed from the list being
                    // filtered.
                    var candidates = new List<int>(processes);
                    foreach (var pid in candidates)
                    {
                        Process process = GetRunningProcess(pid);
                        if (process == null || process.SessionId != sessionId)
                        {
                            processes.Remove(pid);
                        }
                    }
                }
            }

            // Optional: filter out processes that don't have specified args.
            if (processes.Count > 0 && !string.IsNullOrEmpty(args))
            {
                var candidates = new List<int>(processes);
                foreach (var pid in candidates)
                {
                    try
                    {
                        // Every space-separated token of args must appear among the process
                        // arguments.
                        if (!ProcessContainsArguments(pid, args))
                        {
                            processes.Remove(pid);
                        }
                    }
                    catch (Exception)
                    { //process is not there anymore.
                        processes.Remove(pid);
                    }
                }
            }

            return processes.ToArray();
        }

        /// <summary>
        /// Gets the sid attached to the handle passed in.
        /// </summary>
        private static bool GetSidFromProcessHandle(IntPtr processHandle, out IntPtr sid)
        {
            var dwDesiredAccess = NativeMethods.TOKEN_QUERY;
            var isSuccess = false;
            sid = IntPtr.Zero;

            try
            {
                IntPtr hToken;

                // Get the token for the process
                if (NativeMethods.OpenProcessToken(processHandle, dwDesiredAccess, out hToken))
                {
                    isSuccess = ProcessTokenToSid(hToken, out sid);
                    // The token handle is closed only after the SID has been read out of it.
                    NativeMethods.CloseHandle(hToken);
                }
                return isSuccess;
            }
            catch (Exception err)
            {
                LogService.Error("Error Getting User Info from process.");
                LogService.LogException(err);
                return false;
            }
        }
        /// <summary>
        /// ProcessTokenToSid
        /// </summary>
        private static bool ProcessTokenToSid(IntPtr token, out IntPtr sid)
        {
            // this size has to be this large.
            IntPtr buffer = Marshal.AllocHGlobal(256);
            sid = IntPtr.Zero;

            try
            {
                var length = 256;
                bool result = NativeMethods.GetTokenInformation(token, NativeMethods.TokenInformationClass.TokenUser, buffer, length, ref length);
                if (result)
                {
                    var tokenUser = (NativeMethods.TokenUser)Marshal.PtrToStructure(buffer, typeof(NativeMethods.TokenUser));
                    // The SID is copied out of the buffer, which the finally block frees; the
                    // caller releases the copy with Marshal.FreeHGlobal.
                    var source = tokenUser.User.Sid;
                    var sidLength = 8 + 4 * Marshal.ReadByte(source, 1);
                    var sidBytes = new byte[sidLength];
                    Marshal.Copy(source, sidBytes, 0, sidLength);
                    sid = Marshal.AllocHGlobal(sidLength);
                    Marshal.Copy(sidBytes, 0, sid, sidLength);
                }
                return result;
            }
            catch (Exception err)
            {
                LogService.Error("Error Getting SID from Process");
                LogService.LogException(err);
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static string ExGetProcessInfoByPid(int pid, out string stringSecurityId)
        {
            stringSecurityId = string.Empty;
            try
            {
                var process = Process.GetProcessById(pid);
                IntPtr sid;
                if (GetSidFromProcessHandle(process.Handle, out sid))
                {
                    NativeMethods.ConvertSidToStringSid(sid, ref stringSecurityId);
                    Marshal.FreeHGlobal(sid);
                }

                // "Unknown" is returned for any failure, including a process that exited between
                // listing and lookup.
                return process.ProcessName;

            }
            catch
            {
                // Will have these exceptions when we get a process id, but then it has exited by the time
                // we want to get the name. If the process has exited then we don't want that pid. 
                return "Unknown";

            }
        }


        private static string GetIdentityFromSid(byte[] sid)
        {
            var name = new StringBuilder();
            uint cchName = (uint)name.Capacity;
            var referencedDomainName = new StringBuilder();
            uint cchReferencedDomainName = (uint)referencedDomainName.Capacity;
            NativeMethods.SidNameUse sidUse = default(NativeMethods.SidNameUse);

            int err = 0;
            // The first call uses empty buffers; on ERROR_INSUFFICIENT_BUFFER the lengths it
            // reports are used to size a second call.
            if (!NativeMethods.LookupAccountSid(null, sid, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, ref sidUse))
            {
                err = Marshal.GetLastWin32Error();

                if (err == NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                {
                    name.EnsureCapacity((int)cchName);
                    referencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
                    err = 0;
                    if (!NativeMethods.LookupAccountSid(null, sid, name, ref cchName,
                            referencedDomainName, ref cchReferencedDomainName, ref sidUse))
                        err = Marshal.GetLastWin32Error();
                }
            }

            // Success is signalled by err staying zero; any other Win32 error gives null.
            if (err == 0)
            {
                Console.WriteLine("Found account {0} : {1}\\{2}", sidUse, referencedDomainName.ToString(), name.ToString());
                return IdentityHelper.MakeIdentity(referencedDomainName.ToString(), name.ToString()).ToString();
            }

            Console.WriteLine("Error : {0}", err);
            return null;
        }

        private static List<int> ProcessesByNameAndUserWindowsNative(string appExeName, string identity)
        {
            // Process.GetProcessesByName expects the name without ".exe", so a trailing lowercase
            // ".exe" is removed.
            if (appExeName.EndsWith(".exe"))
            {
                appExeName = appExeName.Replace(".exe", "");
            }
            var processes = Process.GetProcessesByName(appExeName);
            var foundPids = new List<int>();
            foreach (var process in processes)
            {
                IntPtr sid = IntPtr.Zero;
                var stringSid = string.Empty;
                try
                {
                    if (GetSidFromProcessHandle(process.Handle, out sid))
                    {
                        NativeMethods.ConvertSidToStringSid(sid, ref stringSid);
                        Marshal.FreeHGlobal(sid);
                    }

                    // When no SID was obtained the string stays empty, the constructor throws, and
                    // that process is logged and skipped.
                    var securityIdentifier = new SecurityIdentifier(stringSid);
                    var generatedIdentity = securityIdentifier.Translate(typeof(NTAccount)).ToString();
                    // The owner account is compared as a case-insensitive DOMAIN\name string.
                    if (string.Compare(generatedIdentity, identity, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        foundPids.Add(process.Id);
                    }
                }
                catch (Exception e)
                {
                    LogService.LogException(e);
                }
            }

            return foundPids;
        }

        private static List<int> ProcessesByNameAndUserLinux(string appExeName, string identity)
        {
            var pids = new List<int>();
            try
            {
                // The user name is quoted so names with spaces or quotes reach ps as one argument.
                var arguments = string.Format("-f -u {0}", QuoteArgument(identity));
                var psInfo = new ProcessStartInfo("ps", arguments);
                psInfo.UseShellExecute = false;
                psInfo.RedirectStandardOutput = true;
                psInfo.RedirectStandardError = true;

                using (var proc = Process.Start(psInfo))
                {
                    var errors = string.Empty;
                    var worker = new Thread(() =>
                    {
                        errors = proc.StandardError.ReadToEnd();
                    });

                    worker.Start();

                    // Output is read before waiting for exit, while the worker drains the error
                    // stream, so neither pipe can fill and block ps.

                    while (!proc.StandardOutput.EndOfStream)
                    {
                        var outputline = proc.StandardOutput.ReadLine();
                        // A plain substring match, so any line whose command mentions the name,
                        // including other programs' arguments, is taken.
                        if (outputline.Contains(appExeName))
                        {
                            //UID        PID  PPID  C STIME TTY          TIME CMD
                            // where appExeName="Melmedex.Rsm.NodeManager"
                            //user     25104     1  0 Dec29 ?        00:00:00 mono /opt/rsm/linx64/bin/Melmedex.Rsm.NodeManager.exe
                            var columns = outputline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                            int pid;
                            // Column two of ps -f output is the pid; lines where it does not
                            // parse, such as the header, are skipped.
                            if (int.TryParse(columns[1], out pid))
                            {
                                pids.Add(pid);
                                LogService.Log(LogLevel.DEBUG, "Found process " + pid);
                            }
                        }
                    }

                    proc.WaitForExit();
                    worker.Join();
                    if (!string.IsNullOrEmpty(errors))
                    {
                        LogService.Log(LogLevel.ERROR, errors);
                    }

                    while (!proc.StandardError.EndOfStream)
                    {
                        var error = proc.StandardError.ReadLine();
                        LogService.Log(LogLevel.ERROR, error);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.ERROR, Locale.SystemMessage.Format("ProcessesByNameAndUserLinux {0}: {1}", ex.GetType().ToString(), ex.Message));
            }

            return pids;
        }

        private static string QuoteArgument(string value)
        {
            // Backslashes are escaped before quotes so the added escape characters are not
            // doubled; for example a"b becomes "a\"b".
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Will return the process filename. In the case of mono
        /// the filename of the launching process [usually mono] is returned.
        /// </summary>
        /// <returns>The path to the main image or the application</returns>
        public static string GetProcessName(Process process)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                var name = process.ProcessName;

                // There can be a case where the mono process takes another name. 
                string[] pieces = name.Split(new char[] { Path.DirectorySeparatorChar });
                // A name whose last piece is not "mono" (or "mono-sgen") is returned as is; only a mono
                // host is resolved to its managed program.
                if (pieces.Length > 0 && pieces[pieces.Length - 1] != "mono" && pieces[pieces.Length - 1] != "mono-sgen") return name;
                try
                {
                    var args = ProcessUtilities.GetProcessArguments(process.Id);
                    if (args.Count > 0 && args[0] != null)
                    {
                        return Path.GetFileNameWithoutExtension(args[0]);
                    }
                }
                catch (Exception)
                {
                }
                // Null means a mono host whose arguments could not be read.
                return null;
            }
            else
            {
                //MainModule not supported under Linux frame work
                return process.ProcessName;
            }
        }

        public static Process Start(string fileName)
        {
            return Start(new ProcessStartInfo(fileName));
        }

        public static Process Start(string fileName, string arguments)
        {
            return Start(new ProcessStartInfo(fileName, arguments));
        }

        public static Process Start(ProcessStartInfo startInfo)
        {
            if (startInfo == null) throw new ArgumentNullException("startInfo");

            // Under Mono the target is run by the mono executable, with the original file name
            // quoted as its first argument.
            if (PlatformHelper.IsOnMono)
            {
                string monoPath = ProcessHelper.GetMonoExePath();
                startInfo.Arguments = string.Format("\"{0}\" {1}", startInfo.FileName, startInfo.Arguments);
                startInfo.FileName = monoPath;
            }
            
            return Process.Start(startInfo);
        }



        /// <summary>
        /// This will just try to search for the script in the scripts folder and call it.
        /// </summary>
        public static Process StartUsingToolsScript(string startupScript, string arguments)
        {
            var platformFolder = Environment.OSVersion.Platform == PlatformID.Unix ? "linux" : "win";
            // The config folder is searched from the bin directory, up to the depth given by the
            // second argument.
            var toolsFolder =  PathHelper.LocateConfigFolder(PathHelper.RSMBinDirectory, 3);
            startupScript = Path.Combine(toolsFolder, "tools", platformFolder, startupScript);
         
            ProcessStartInfo psi = new ProcessStartInfo(startupScript, arguments);
            psi.CreateNoWindow = true;
            // Shell execute is needed for scripts; CreateNoWindow and Hidden keep the console from
            // showing.
            psi.UseShellExecute = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            if (!File.Exists(psi.FileName))
            {
                throw new InvalidOperationException(Locale.Message.Format("Startup script {0} does not exist. Check installation.", psi.FileName));
            }

            // Child processes inherit this process's environment, so MW variables are removed from
            // the current process itself before the start.
            StripMainWinEnvironment();

            return Process.Start(psi);
        }

        /// <summary>
        /// Start processes using the set of startup scripts provided in WB installation
        /// Works only for Linux and mono!
        /// </summary>
        /// <remarks>make sure we don't get the lib issue on Linux using the startup scripts</remarks>
        public static Process StartUsingWorkbenchScript(ProcessStartInfo startInfo)
        {
            if (startInfo == null) throw new ArgumentNullException("startInfo");

            if (Environment.OSVersion.Platform != PlatformID.Unix || !PlatformHelper.IsOnMono)
                throw new InvalidOperationException(Locale.Message.Format("Starting a process using the Workbench script only works on Linux."));

            StripMainWinEnvironment();

            var workBenchScript = PathHelper.WorkBenchStartScriptPath;
      
            if (File.Exists(workBenchScript))
            {
                // Use the startup script
                var content = string.Format("-cmd mono {0} {1}", startInfo.FileName, startInfo.Arguments);
                startInfo.FileName = workBenchScript;
                startInfo.Arguments = content;
            }
            else
            {
                var content = string.Format("{0} {1}", startInfo.FileName, startInfo.Arguments);
                // Without the script, mono is launched directly with the file name first.
                startInfo.FileName = ProcessHelper.GetMonoExePath();
                startInfo.Arguments = content;
            }
                return Process.Start(startInfo);
        }

        private static void StripMainWinEnvironment()
        {
            var toRemove = new List<string>();
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Process))
            {
                var key = (string)entry.Key;
                // Case-sensitive prefix match; only variables starting with uppercase "MW" are
                // removed, and they stay removed for the rest of this process.
                if (key.StartsWith("MW"))
                {
                    toRemove.Add(key);
                }
            }

            // Strip our own environment, no way to create ProcessStartInfo with non defaults env? :(
            foreach (var e in toRemove)
            {
                Environment.SetEnvironmentVariable(e, null, EnvironmentVariableTarget.Process);
            }
        }

        public static string GetMonoExePath()
        {
            var monoExe = MonoLocator.MonoExePath;
            // A relative result means mono will be found through PATH at start time.
            if (!Path.IsPathRooted(monoExe))
            {
                LogService.Log(LogLevel.WARN, Locale.SystemMessage.Format("Cannot find mono from WB installation, using mono from PATH"));
            }
            return monoExe;
        }

        /// <summary>
        /// Determine whether a process is running given the pid
        /// </summary>
        /// <param name="pid">Process id</param>
        public static bool IsProcessRunning(int pid)
        {
            //Have to test with a try with Mono as they like to use an unknown id 2147483647
            try
            {
                // The Process is disposed at once since only the lookup's success matters.
                using (Process.GetProcessById(pid))
                {
                    return true;
                }
            }
            catch (ArgumentException)
            { }
            catch (InvalidOperationException)
            { }
            return false;
        }

        /// <summary>
        /// Returns a Process object that corresponds the running OS process of the supplied process id. Returns 
        /// null if there is no such running process.
        /// </summary>
        public static Process GetRunningProcess(int pid)
        {
            try
            {
                return Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                //Swallow argument exceptions. This results from running processes no longer existing by the time the call is made. Thats OK
            }
            catch (InvalidOperationException)
            {
                //Swallow operating exceptions. This results from running processes no longer existing by the time the call is made. Thats OK
            }
            return null; //If the specified process is no longer running, we need to return null from GetRunningProcess
        }

        /// <summary>
        /// Determine if a process with a given path to the mono executable exist within the given boundaries of the current user. 
        /// </summary>
        /// <remarks>The check where unable to reflect processes that where not part of the current user
        /// context.</remarks>
        public static bool IsMonoProcessRunning(string monoExe, string userScope)
        {
            if (string.IsNullOrEmpty(monoExe)) throw new ArgumentNullException("monoExe");

            if (Environment.OSVersion.Platform != PlatformID.Unix || !PlatformHelper.IsOnMono)
                throw new InvalidOperationException(Locale.Message.Format("IsMonoProcessRunning is only available on Linux."));

            var startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.FileName = "pgrep";

            if (!string.IsNullOrEmpty(userScope))
            {
                // pgrep -f matches against the full command line, and -l prints the process name
                // with each pid.
                startInfo.Arguments = string.Format("-fl -u {0} {1}", QuoteArgument(userScope), QuoteArgument(monoExe));
            }
            else
            {
                startInfo.Arguments = string.Format("-fl {0}", QuoteArgument(monoExe));
            }

            var child = Process.Start(startInfo);
            var currentProcess = Process.GetCurrentProcess();
            var foundRunningMonoProcess = false;
            while (!child.StandardOutput.EndOfStream)
            {
                var pidAndFullPath = child.StandardOutput.ReadLine();

                // Check if this process is the current one. The output will look like this:
                // 16752 mono /home/user/rsm/linx64/bin/Melmedex.Rsm.ClusterMonitor.exe

                if (!pidAndFullPath.Contains(currentProcess.Id.ToString()))
                {
                    foundRunningMonoProcess = true;
                    break;
                }
            }
            return foundRunningMonoProcess;
        }

        /// <summary>
        /// ProcessContainsArguments
        /// </summary>
        public static bool ProcessContainsArguments(int processId, string arguments)
        {
            if (string.IsNullOrEmpty(arguments)) throw new ArgumentNullException("arguments");
            // Tokens are split on spaces only, so a quoted argument with spaces cannot be matched
            // as one token.
            var argsToFind = arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var args = ProcessUtilities.GetProcessArguments(processId);
            // Each token must equal a whole argument exactly; substrings do not match.
            return argsToFind.All(arg => args.Contains(arg));
        }

        /// <summary>
        /// GetArgList
        /// </summary>
        /// <returns>List of strings</returns>
        public static List<string> GetArgList(string input)
        {
            var args = new List<string>();
            if (string.IsNullOrEmpty(input))
            {
                return args;
            }
            var currentArg = new StringBuilder();
            var inQuotes = false;

            for (var i = 0; i < input.Length; i++)
            {
                // A quote toggles quoting and is not kept; closing a quote always adds the
                // argument, even when it is empty.
                if (input[i] == '\"')
                {
                    if (inQuotes)
                    {
                        //we're at the end of quotes, add the arg

                        args.Add(currentArg.ToString());
                        currentArg = new StringBuilder();
                    }
                    inQuotes = !inQuotes;
                }
                else if (input[i] == ' ' && !inQuotes)
                {
                    //if we're not in quotes, add the arg to the list and reset the string builder

                    if (currentArg.Length != 0)
                    {
                        args.Add(currentArg.ToString());
                    }
                    currentArg = new StringBuilder();

                }
                else
                {
                    currentArg.Append(input[i]);
                }
            }

            // Text left after the last space, or after an unclosed quote, becomes the final
            // argument.
            if (currentArg.Length > 0)
            {
                args.Add(currentArg.ToString());
            }
            return args;
        }

        public static int GetCurrentProcessID()
        {
            return Process.GetCurrentProcess().Id;
        }
    }
}
