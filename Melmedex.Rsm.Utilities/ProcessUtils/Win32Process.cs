/*
 * Launches a Windows process, either detached under this process's own token or, with a supplied
 * token, as that user with redirected pipes, and exposes it through IProcess. Start quotes the
 * command line, builds a sorted Unicode environment from the user's profile plus extra variables,
 * and on the token path puts the suspended child in a kill-on-close job before resuming it. It
 * then closes the child's pipe ends here and wraps the parent ends in streams, read through the
 * sync accessors or AsyncPipeReader; redirectionMode allows one style per object. Kill ends the
 * job or runs taskkill on the tree; Dispose releases streams and handles.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Melmedex.Utilities;
using Melmedex.Rsm.GeneralUtilities;
using NativeMethods = Melmedex.Rsm.GeneralUtilities.NativeMethods;
using Microsoft.Win32.SafeHandles;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Code heavily based on Microsoft's implementation of the Process class for .NET 2.0
    /// with portions copied from BackgroundProcess class present in AppInvoke.
    /// </summary>
    class Win32Process : IProcess, IDisposable
    {
        #region Constructor
        /// <summary>
        /// Instances are filled in by Start; one built directly has no process, so HasExited and
        /// WaitForExit report true and Id is 0.
        /// </summary>
        public Win32Process()
        {
        }

        /// <summary>
        /// The finalizer passes false, so only the native resources (process, thread and job
        /// handles, the environment block) are released and the managed streams are left to their
        /// own finalizers.
        /// </summary>
        ~Win32Process()
        {
            Dispose(false);
        }
        #endregion

        #region IDisposable Methods
        /// <summary>
        /// This private method implements the IDispose pattern.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Managed objects are touched only on an explicit Dispose; each is set to null after
            // disposal, so a second call skips it.
            if (disposing)
            {
                if (dotNetProcess != null)
                {
                    dotNetProcess.Dispose();
                    dotNetProcess = null;
                }
                if(standardInput != null)
                {
                    standardInput.Dispose();
                    standardInput = null;
                }
                if(standardOutput != null)
                {
                    standardOutput.Dispose();
                    standardOutput = null;
                }

                if(standardError != null)
                {
                    standardError.Dispose();
                    standardError = null;
                }
            }
            // Runs on both paths. Closing hJob, when it is the last handle to a job that Start
            // gave KILL_ON_JOB_CLOSE, ends every process still in that job.
            CloseProcessHandles();
            if (pEnvironment != IntPtr.Zero)
            {
                NativeMethods.DestroyEnvironmentBlock(pEnvironment);
                pEnvironment = IntPtr.Zero;
            }
            // HasCompleted reports this flag.
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer would only repeat the native cleanup already done here, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private Member Variables
        bool disposed = false;
        IntPtr pEnvironment = IntPtr.Zero;
        /// <summary>
        /// Id of a process started by the child, found through performance counters; -1 means
        /// unknown, and Kill uses it only when it is positive.
        /// </summary>
        int spawnedProcessId = -1;
        /// <summary>
        /// Filled only on the token path by SetupStartupInfo; on the other path its handle fields
        /// stay null, which the finally block in Start checks before closing them.
        /// </summary>
        NativeMethods.StartupInfo startupInfo;
        /// <summary>
        /// Process and thread handles and the id from process creation, plus the job handle that
        /// Start adds; CloseProcessHandles zeroes each handle it closes.
        /// </summary>
        NativeMethods.ProcessInformation processInfo;
        private Win32ProcessStartInfo processStartInfo;
        /*
        __________________
        Process Information

        If the startInfo.RedirectStandardOutput is false, the standard output handle
        of the startup info is the one we open using GetStdHandle, dont be perturbed
        .. it is just the standard output handle for the main AppDomain process.
        We do not create copies.

        In close process handle make sure to treat these handles appropriately.
        We are subtly influenced by the implementation of this feature in .NET framework.
        */
        SafeFileHandle hReadStdOut;
        /// <summary>
        /// Parent-side read end of the stderr pipe, made non-inheritable by DuplicateHandle in
        /// SetupStartupInfo; stays null when stderr is not redirected.
        /// </summary>
        SafeFileHandle hReadStdErr;
        /// <summary>
        /// Parent-side write end of the stdin pipe, also non-inheritable; Start wraps it in
        /// standardInput.
        /// </summary>
        SafeFileHandle hWriteStdIn;
        #endregion

        #region Process Information Methods and Property Definitions
        /// <summary>
        /// Zero is NoRedirection, so a new instance starts with no mode chosen; the first sync
        /// accessor or BeginAsyncOutputRead fixes the mode for the life of the object.
        /// </summary>
        internal enum RedirectionMode
        {
            NoRedirection       = 0x00000000,
            SyncRedirectionMode = 0x00000001,
            AsyncRedirectionMode= 0x00000002
        }
        RedirectionMode redirectionMode;
        /// <summary>
        /// Created by the first BeginAsyncOutputRead and reused on later calls; WriteStandardInput
        /// and CancelAsyncOutputRead depend on it.
        /// </summary>
        AsyncPipeReader pipeReader;

        /// <summary>
        /// Handler that OutputReadNotifyUser invokes for each piece of data the pipe reader
        /// delivers; also reachable through the OutputDataReceived property.
        /// </summary>
        public EventHandler<DataReceivedEventArgs> outputDataReceived;

        private String spawnedProcessName;

        /// <summary>
        /// Streams over the parent pipe ends, created in Start's finally block only for redirected
        /// streams; Dispose disposes them.
        /// </summary>
        System.IO.StreamWriter standardInput;
        System.IO.StreamReader standardOutput;
        System.IO.StreamReader standardError;
        /// <summary>
        /// Managed view of the child, looked up by id after creation; HasExited, WaitForExit,
        /// WaitForInputIdle and the taskkill fallback in Kill all go through it.
        /// </summary>
        System.Diagnostics.Process dotNetProcess;

        /// <summary>
        /// Each non-zero handle is closed and zeroed, so a repeated call does nothing; the result
        /// is false if any CloseHandle fails, but all three are still tried.
        /// </summary>
        bool CloseProcessHandles()
        {
            bool succeeded = true;
            if (this.processInfo.hProcess != IntPtr.Zero)
            {
                succeeded &= NativeMethods.CloseHandle(this.processInfo.hProcess);
                this.processInfo.hProcess = IntPtr.Zero;
            }
            if (this.processInfo.hThread != IntPtr.Zero)
            {
                succeeded &= NativeMethods.CloseHandle(this.processInfo.hThread);
                this.processInfo.hThread = IntPtr.Zero;
            }
            if (this.processInfo.hJob != IntPtr.Zero)
            {
                succeeded &= NativeMethods.CloseHandle(this.processInfo.hJob);
                this.processInfo.hJob = IntPtr.Zero;
            }
            return succeeded;
        }

        /// <summary>
        /// Returns null when the current process token or the environment block cannot be obtained,
        /// and throws Win32Exception when creation or job setup fails. Otherwise it returns the
        /// process, even if the later id lookup failed.
        /// </summary>
        public static Win32Process Start(Win32ProcessStartInfo win32psi, IDictionary<string, string> additionalEnvironment, bool overwriteEnvironment)
        {
            ProcessStartInfo psi = win32psi.ProcessStartInfo;
            bool status = false;
            IntPtr newEnvironment = IntPtr.Zero;
            Win32Process process = new Win32Process();
            NativeMethods.CreateProcessFlags flags =
                NativeMethods.CreateProcessFlags.CREATE_BREAKAWAY_FROM_JOB |
                NativeMethods.CreateProcessFlags.DETACHED_PROCESS |
                NativeMethods.CreateProcessFlags.CREATE_UNICODE_ENVIRONMENT;
            IntPtr token = win32psi.hToken;
            // A non-zero hToken selects CreateProcessAsUser with pipes and a job; zero selects a
            // plain CreateProcess under this process's own token.
            bool impersonated = token != IntPtr.Zero;

            try
            {
                if (!impersonated)
                {
                    // The current process token is used instead, so
                    // ExpandEnvironmentStringsForUser and CreateEnvironmentBlock still have a user
                    // profile to work from.
                    status = NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TOKEN_ALL_ACCESS, out token);
                    if (!status)
                    {
                        return null;
                    }
                }
                process.processInfo = new NativeMethods.ProcessInformation();
                process.processStartInfo = win32psi;
                // A file name containing a space is wrapped in quotes unless it already starts
                // with one, so it is not split at the space: C:\Program Files\a.exe becomes
                // "C:\Program Files\a.exe", and the arguments follow after one space.
                string fullCommandline = (psi.FileName.Contains(" ") && !psi.FileName.StartsWith("\"")) ? "\"" + psi.FileName + "\"" : psi.FileName;
                if (!String.IsNullOrEmpty(psi.Arguments))
                {
                    fullCommandline += " " + psi.Arguments;
                }
                StringBuilder expandedCommandline = new StringBuilder(4096);
                // Environment references in the command line are expanded against the token's user
                // profile into a buffer of 4096 characters; the expanded text is what gets
                // launched, while error messages show the unexpanded form.
                NativeMethods.ExpandEnvironmentStringsForUser(token, fullCommandline, expandedCommandline, 4096);

                // DETACHED_PROCESS is always in flags here, so this is false and the block built
                // from the token does not inherit this process's own environment.
                bool setEnvironmentVariables = ((flags & NativeMethods.CreateProcessFlags.DETACHED_PROCESS) == 0);
                status = NativeMethods.CreateEnvironmentBlock(ref newEnvironment,token, setEnvironmentVariables);
                if (!status)
                {
                    return null;
                }
                // The native block is copied into a dictionary and merged with
                // additionalEnvironment, with overwriteEnvironment passed on to the merge.
                IDictionary<string, string> newEnvironmentDictionary = GetDictionaryFromEnvironmentBlock(newEnvironment);
                EnvironmentVariableUtilities.AddDictionaryToDictionary(newEnvironmentDictionary, additionalEnvironment, overwriteEnvironment);
                // A block from CreateEnvironmentBlock must be released with
                // DestroyEnvironmentBlock, so it is freed right after copying and the variable is
                // reset before the rebuilt HGlobal block replaces it.
                NativeMethods.DestroyEnvironmentBlock(newEnvironment);
                newEnvironment = IntPtr.Zero;
                newEnvironment = CreateNewUnicodeEnvironmentBlock(newEnvironmentDictionary);
                process.pEnvironment = newEnvironment;
                // Suppresses system error dialogs for file-open failures, crashes and critical
                // errors in this process; a created process inherits this error mode, so an
                // unattended child does not stop on a dialog.
                NativeMethods.SetErrorMode(NativeMethods.ErrorModes.SEM_NOOPENFILEERRORBOX |
                                           NativeMethods.ErrorModes.SEM_NOGPFAULTERRORBOX |
                                           NativeMethods.ErrorModes.SEM_FAILCRITICALERRORS);
                // Inheritable attributes are needed for the pipe handles SetupStartupInfo creates;
                // the same structure also serves for the process, thread and job objects.
                NativeMethods.SecurityAttributes saProcess = CreateSecurityAttributes(true);
                if (!impersonated)
                {
                    if ((flags & NativeMethods.CreateProcessFlags.DETACHED_PROCESS) != 0)
                    {
                        // Ensure that we don't inherit the standard IO handles when creating a detached process.
                        saProcess = CreateSecurityAttributes(false);
                    }
                    NativeMethods.STARTUPINFO si = new NativeMethods.STARTUPINFO();
                    // Handle inheritance is off and a default STARTUPINFO is passed, so the
                    // detached child gets no pipes and no streams are created for it.
                    status = NativeMethods.CreateProcess(null,
                                                         expandedCommandline.ToString(),
                                                         ref saProcess,
                                                         ref saProcess,
                                                         false,
                                                         (uint) flags,
                                                         process.pEnvironment,
                                                         (psi.WorkingDirectory == String.Empty ? null : psi.WorkingDirectory),
                                                         ref si,
                                                         ref process.processInfo);
                }
                else
                {
                    // The pipes must exist before creation so the child can inherit its ends;
                    // SetupStartupInfo also stores the parent ends in process.
                    process.startupInfo = SetupStartupInfo(process, psi, ref saProcess);
                    // Starting suspended lets the job be set up and the process assigned to it
                    // before any of its code runs, so processes it starts right away also land in
                    // the job. Only this path adds the flag, so only token launches get a job.
                    flags |= NativeMethods.CreateProcessFlags.CREATE_SUSPENDED;
                    status = NativeMethods.CreateProcessAsUser(token,
                                                               null,
                                                               expandedCommandline.ToString(),
                                                               ref saProcess,
                                                               ref saProcess,
                                                               true,
                                                               (uint) flags,
                                                               process.pEnvironment,
                                                               (psi.WorkingDirectory == String.Empty ? null : psi.WorkingDirectory),
                                                               ref process.startupInfo,
                                                               ref process.processInfo);

                }

                if (!status)
                {
                    // The error code is read right after the failed call, before any other call
                    // can overwrite the last error.
                    int errorCode = Marshal.GetLastWin32Error();
                    string errorMessage = new Win32Exception(errorCode).Message;
                    if (!impersonated)
                    {
                        throw new Win32Exception(errorCode,
                            String.Format("{0} [Starting {1} in {2}] (CreateProcess)", errorMessage, fullCommandline, psi.WorkingDirectory));
                    }
                    else
                    {
                        throw new Win32Exception(errorCode,
                            String.Format("{0} [Starting {1} in {2}] (CreateProcessAsUser)", errorMessage, fullCommandline, psi.WorkingDirectory));
                    }
                }

                // True only on the token path, where CREATE_SUSPENDED was added.
                if ((flags & NativeMethods.CreateProcessFlags.CREATE_SUSPENDED) != 0)
                {
                    process.processInfo.hJob = NativeMethods.CreateJobObject(ref saProcess, null);

                    // First get existing limit setting (GetInformationJobObject)
                    int queryLen;
                    // The structure goes through unmanaged memory of its exact marshalled size for
                    // both the query and the set call.
                    int extendedInfoLen = Marshal.SizeOf(typeof(NativeMethods._JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
                    IntPtr extendedInfo = Marshal.AllocHGlobal(extendedInfoLen);
                    status = NativeMethods.QueryInformationJobObject(process.processInfo.hJob,
                                                                     NativeMethods.JOBOBJECTINFOCLASS.JobObjectExtendedLimitInformation,
                                                                     extendedInfo, extendedInfoLen, out queryLen);
                    if (!status)
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        string errorMessage = new Win32Exception(errorCode).Message;
                        // The job handle is cleared before Kill, so Kill takes its taskkill branch
                        // against the process just looked up; the process has not been assigned to
                        // the job yet.
                        NativeMethods.CloseHandle(process.processInfo.hJob);
                        process.processInfo.hJob = IntPtr.Zero;

                        process.dotNetProcess = Process.GetProcessById(process.processInfo.dwProcessId);
                        process.Kill();
                        throw new Win32Exception(errorCode, errorMessage + " [" + expandedCommandline.ToString() + "] (QueryJobObject)");
                    }

                    NativeMethods._JOBOBJECT_EXTENDED_LIMIT_INFORMATION extendedInfoS =
                        (NativeMethods._JOBOBJECT_EXTENDED_LIMIT_INFORMATION)
                        Marshal.PtrToStructure(extendedInfo, typeof(NativeMethods._JOBOBJECT_EXTENDED_LIMIT_INFORMATION));

                    // set job info to kill the children too
                    extendedInfoS.BasicLimitInformation.flags = (uint)NativeMethods.JOBOBJECTLIMIT.JOB_OBJECT_LIMIT_BREAKAWAY_OK;
                    // The first assignment replaces whatever limit flags the query returned.
                    // KILL_ON_JOB_CLOSE ends all processes in the job when its last handle closes;
                    // BREAKAWAY_OK lets processes started with CREATE_BREAKAWAY_FROM_JOB leave the
                    // job.
                    extendedInfoS.BasicLimitInformation.flags |= (uint)NativeMethods.JOBOBJECTLIMIT.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;

                    // Copies the edited structure back into the same buffer for
                    // SetInformationJobObject.
                    Marshal.StructureToPtr(extendedInfoS, extendedInfo, false);
                    status = NativeMethods.SetInformationJobObject(process.processInfo.hJob,
                                                 NativeMethods.JOBOBJECTINFOCLASS.JobObjectExtendedLimitInformation,
                                                 extendedInfo, extendedInfoLen);
                    if (!status)
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        string errorMessage = new Win32Exception(errorCode).Message;
                        NativeMethods.CloseHandle(process.processInfo.hJob);
                        process.processInfo.hJob = IntPtr.Zero;

                        process.dotNetProcess = Process.GetProcessById(process.processInfo.dwProcessId);
                        process.Kill();
                        throw new Win32Exception(errorCode, errorMessage + " [" + expandedCommandline.ToString() + "] (SetJobObject)");
                    }

                    status = NativeMethods.AssignProcessToJobObject(process.processInfo.hJob, process.processInfo.hProcess);
                    if (!status)
                    {
                        // If we failed to add the process to a job, we might as well just close the handle to the job and use the
                        // process by itself - this is probably a non-recoverable error
                        NativeMethods.CloseHandle(process.processInfo.hJob);
                        process.processInfo.hJob = IntPtr.Zero;
                    }

                    // The child's primary thread was created suspended, so nothing in it runs
                    // until this resume.
                    status = NativeMethods.ResumeThread(process.processInfo.hThread) >= 0;
                    if (!status)
                    {

                        int errorCode = Marshal.GetLastWin32Error();
                        string errorMessage = new Win32Exception(errorCode).Message;

                        // A child that cannot be resumed is killed; hJob is still set if the
                        // assignment worked, so Kill terminates it through the job.
                        process.dotNetProcess = Process.GetProcessById(process.processInfo.dwProcessId);
                        process.Kill();
                        throw new Win32Exception(errorCode, errorMessage + " [" + expandedCommandline.ToString() + "]");
                    }
                }
            }
            catch (Win32Exception)
            {
                // Both handlers release the rebuilt environment block and rethrow, so the caller
                // sees the original exception.
                if (newEnvironment != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(newEnvironment);
                }
                // Rethrow exception
                throw;
            }
            catch(Exception)
            {
                if (newEnvironment != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(newEnvironment);
                }
                //Rethrow Exception
                throw;
            }
            finally
            {
                process.pEnvironment = IntPtr.Zero;

                /*
                 This is a no-op in the original .NET implementation. We have
                 replicated it here in the finally clause to consolidate the code.
                */
                if (psi.RedirectStandardInput && process.startupInfo.hStdInput != null && !process.startupInfo.hStdInput.IsInvalid)
                {
                    // The child holds its own inherited copies of these pipe ends, so closing them
                    // here means the parent's readers see end of file once the child exits. On the
                    // CreateProcess path these fields are null and the checks skip them.
                    process.startupInfo.hStdInput.Close();
                }
                if (psi.RedirectStandardOutput && process.startupInfo.hStdOutput != null && !process.startupInfo.hStdOutput.IsInvalid)
                {
                    process.startupInfo.hStdOutput.Close();
                }
                if (psi.RedirectStandardError && process.startupInfo.hStdError != null && !process.startupInfo.hStdError.IsInvalid)
                {
                    process.startupInfo.hStdError.Close();
                }

                /*
                 Current Semantics of handling std inputs outputs and error handles

                 If we are redirecting any of the three streams, then the process streams
                 should be shown, otherwise they have 0 or NULL value depending on whether
                 the use is asking for redirection or simply creating process with RSM.
                */
                if (psi.RedirectStandardInput && process.hWriteStdIn != null && !process.hWriteStdIn.IsInvalid)
                {
                    // A synchronous write-only FileStream over the parent pipe end with 4096-byte
                    // buffers; AutoFlush makes each write reach the child without an explicit
                    // Flush.
                    process.standardInput = new StreamWriter(new FileStream(process.hWriteStdIn, FileAccess.Write, 4096, false),
                            Console.InputEncoding, 4096);
                    process.standardInput.AutoFlush = true;
                }
                if (psi.RedirectStandardOutput && process.hReadStdOut != null && !process.hReadStdOut.IsInvalid)
                {
                    Encoding enc = (psi.StandardOutputEncoding != null) ? psi.StandardOutputEncoding : Console.OutputEncoding;
                    // Uses the requested encoding or else the console's output encoding; the true
                    // argument lets a byte order mark in the child's output override it.
                    process.standardOutput = new StreamReader(new FileStream(process.hReadStdOut, FileAccess.Read, 4096, false), enc, true, 4096);
                }
                if (psi.RedirectStandardError && process.hReadStdErr != null && !process.hReadStdErr.IsInvalid)
                {
                    Encoding enc = (psi.StandardErrorEncoding != null) ? psi.StandardErrorEncoding : Console.OutputEncoding;
                    process.standardError = new StreamReader(new FileStream(process.hReadStdErr, FileAccess.Read, 4096, false), enc, true, 4096);
                }
            }

            // Without this workaround, the Id immediately after startup can be incorrect e.g. due to created child process
            // being paused briefly and thus getting ID of child, not parent.
            try
            {
                // Up to three lookups one second apart; if all fail, dotNetProcess stays null and
                // HasExited and WaitForExit then report the process as finished.
                for (int x = 0; x < 3; x++)
                {
                    try
                    {
                        process.dotNetProcess = Process.GetProcessById(process.processInfo.dwProcessId);
                        break;
                    }
                    catch (Exception e1)
                    {
                        Console.WriteLine("Exception getting the process by ID {0} : {1}", process.processInfo.dwProcessId, e1.Message);
                        Console.WriteLine("Couldnt get launched process, Retrying.");
                        Thread.Sleep(1000);
                    }
                }

                process.spawnedProcessName = process.SpawnedProcessName;

                // The priority change and the spawned-id lookup run only when both a managed
                // process and a spawned name exist.
                if (process.dotNetProcess != null && process.spawnedProcessName != null)
                {
                    process.dotNetProcess.PriorityClass = ProcessPriorityClass.High;
                    // Give the spawned client a moment to start so that it can be found via the
                    // performance counters, then keep track of its process id.
                    Thread.Sleep(1000);
                    process.dotNetProcess.PriorityClass = ProcessPriorityClass.Normal;
                    // Stored for Kill, which kills this process directly when no job handle is
                    // held.
                    process.spawnedProcessId = process.SpawnedProcessId;
                }
            }
            catch (Win32Exception e)
            {
                // Failures here are only printed; the process object is still returned.
                Console.WriteLine("Win32Exception: " + e.ToFullStackTrace());
            }
            catch (SystemException e)
            {
                Console.WriteLine("SystemException: " + e.ToFullStackTrace());
            }
            return process;
        }

        /// <summary>
        /// dwLength must hold the marshalled size of the structure, and a zero descriptor means
        /// default security; bInheritHandle decides whether handles created with these attributes
        /// can pass to a child.
        /// </summary>
        static NativeMethods.SecurityAttributes CreateSecurityAttributes(bool inherit)
        {
            NativeMethods.SecurityAttributes securityAttributes = new NativeMethods.SecurityAttributes();
            securityAttributes.bInheritHandle = inherit;
            securityAttributes.lpSecurityDescriptor = IntPtr.Zero;
            securityAttributes.dwLength = Marshal.SizeOf(securityAttributes);
            return securityAttributes;
        }
        /// <summary>
        /// Builds the startup data for CreateProcessAsUser and, for each redirected stream, a pipe
        /// whose child end goes into the structure and whose parent end goes into process.
        /// </summary>
        static NativeMethods.StartupInfo SetupStartupInfo(Win32Process process, ProcessStartInfo psi, ref NativeMethods.SecurityAttributes saProcess)
        {
            NativeMethods.StartupInfo startupInfo = new NativeMethods.StartupInfo();
            startupInfo.lpReserved = IntPtr.Zero;
            startupInfo.lpDesktop = "";

            startupInfo.lpTitle = AppDomain.CurrentDomain.FriendlyName;

            startupInfo.dwX = 0;
            startupInfo.dwY = 0;
            startupInfo.dwXSize = 0;
            startupInfo.dwYSize = 0;
            startupInfo.dwXCountChars = 0;
            startupInfo.dwYCountChars = 0;
            startupInfo.dwFillAttribute = 0;
            startupInfo.dwFlags = 0;
            // The system reads wShowWindow only when STARTF_USESHOWWINDOW is set, which happens
            // below only when a window is wanted.
            startupInfo.wShowWindow = (short)(psi.CreateNoWindow ? NativeMethods.ShowWindow.SW_HIDE : NativeMethods.ShowWindow.SW_SHOW);
            startupInfo.cbReserved2 = 0;

            startupInfo.lpReserved2 = IntPtr.Zero;
            // These wrappers do not own their values; each is replaced below by a pipe end or by
            // one of this process's std handles.
            startupInfo.hStdInput = new SafeFileHandle(IntPtr.Zero, false);
            startupInfo.hStdOutput = new SafeFileHandle(IntPtr.Zero, false);
            startupInfo.hStdError = new SafeFileHandle(IntPtr.Zero, false);

            // cb must hold the marshalled size of the structure for the system to accept it.
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            if (!psi.CreateNoWindow)
            {
                startupInfo.dwFlags |= NativeMethods.STARTF_USESHOWWINDOW;
            }

            SafeFileHandle hStdOutReadTmp = null;
            if (psi.RedirectStandardOutput)
            {
                // Once this flag is set the system takes all three std handles from this
                // structure, so the streams that are not redirected must still be filled with this
                // process's own handles.
                startupInfo.dwFlags |= NativeMethods.STARTF_USESTDHANDLES;
                // Both pipe ends are inheritable through saProcess. The read end is duplicated as
                // non-inheritable into hReadStdOut and the original is closed, so the child
                // inherits only the write end; a child holding the read end as well would keep the
                // pipe open.
                NativeMethods.CreatePipe(out hStdOutReadTmp, out startupInfo.hStdOutput, ref saProcess, 0);
                NativeMethods.DuplicateHandle(NativeMethods.GetCurrentProcess(), hStdOutReadTmp,
                                              NativeMethods.GetCurrentProcess(), out process.hReadStdOut, 0, false, NativeMethods.DUPLICATE_SAME_ACCESS);
                hStdOutReadTmp.Close();
            }
            else /* DO not open a pipe if we are not asked to */
            {
                // ownsHandle is false, so disposing this wrapper never closes this process's own
                // standard output.
                startupInfo.hStdOutput = new SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_OUTPUT_HANDLE), false);
            }

            SafeFileHandle hStdErrReadTmp = null;
            if (psi.RedirectStandardError)
            {
                startupInfo.dwFlags |= NativeMethods.STARTF_USESTDHANDLES;
                // Same pattern as stdout: only the write end stays inheritable, and the read end
                // goes to hReadStdErr.
                NativeMethods.CreatePipe(out hStdErrReadTmp, out startupInfo.hStdError, ref saProcess, 0);
                NativeMethods.DuplicateHandle(NativeMethods.GetCurrentProcess(), hStdErrReadTmp,
                                              NativeMethods.GetCurrentProcess(), out process.hReadStdErr, 0, false, NativeMethods.DUPLICATE_SAME_ACCESS);
                hStdErrReadTmp.Close();
            }
            else /* DO not open a pipe if we are not asked to */
            {
                startupInfo.hStdError = new SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_ERROR_HANDLE), false);
            }

            SafeFileHandle hStdInWriteTmp = null;
            if (psi.RedirectStandardInput)
            {
                startupInfo.dwFlags |= NativeMethods.STARTF_USESTDHANDLES;
                // Reversed for stdin: the child gets the read end, and the write end is duplicated
                // as non-inheritable into hWriteStdIn.
                NativeMethods.CreatePipe(out startupInfo.hStdInput, out hStdInWriteTmp, ref saProcess, 0);
                NativeMethods.DuplicateHandle(NativeMethods.GetCurrentProcess(), hStdInWriteTmp,
                                              NativeMethods.GetCurrentProcess(), out process.hWriteStdIn, 0, false, NativeMethods.DUPLICATE_SAME_ACCESS);
                hStdInWriteTmp.Close();
            }
            else /* DO not open a pipe if we are not asked to */
            {
                startupInfo.hStdInput = new SafeFileHandle(NativeMethods.GetStdHandle(NativeMethods.STD_INPUT_HANDLE), false);
            }
            return startupInfo;
        }

        /// <summary>
        /// Converts the environment block or memory ptr into a Dictionary
        /// </summary>
        /// <param name="ptr"></param>
        /// <returns></returns>
        static IDictionary<string, string> GetDictionaryFromEnvironmentBlock(IntPtr ptr)
        {
            Dictionary<string, string> envDictionary = new Dictionary<string, string>();
            // Reads the double-null-terminated Unicode block one string at a time, stopping at the
            // empty string that the final null produces.
            string s = Marshal.PtrToStringUni(ptr);
            do
            {
                // The '=' search starts at index 1, so names that begin with '=' keep it:
                // "=C:=C:\x" splits at index 3 into "=C:" and "C:\x", and "PATH=a" splits at 4
                // into "PATH" and "a". An entry with no '=' after its first character is logged
                // and not added.
                int sep = s.IndexOf('=', Math.Min(1, s.Length));
                string[] pair = sep > 0 ? new string[] { s.Substring(0, sep), s.Substring(sep + 1) } : new string[] { s };
                if (pair.Length == 2)
                {
                    // Add throws on a repeated name, which ends the parse.
                    envDictionary.Add(pair[0], pair[1]);
                }
                else
                {
                    LogService.Error("Environment variable was found with the wrong number of '=' signs: {0}", pair.Length);
                }
                // Advances past the string and its terminator at two bytes per UTF-16 unit: "A=1"
                // has length 3, so the pointer moves 8 bytes.
                ptr = new IntPtr((ptr.ToInt64() + (s.Length + 1) * 2));
                s = Marshal.PtrToStringUni(ptr);
            } while (!string.IsNullOrEmpty(s));
            return envDictionary;
        }

        /// <summary>
        /// Creates a unicode environment block out of the passed in environment dictionary.
        /// </summary>
        /// <param name="environment"></param>
        /// <returns></returns>
        static IntPtr CreateNewUnicodeEnvironmentBlock(IDictionary<string, string> environment )
        {
            // Each entry becomes "name=value", and the list is sorted with the default string
            // comparison.
            List<string> environmentVariables =
                (from object key in environment.Keys select key.ToString() + "=" + environment[key.ToString()]).ToList();
            environmentVariables.Sort();
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // The entries are joined with nulls and one more null is appended;
                // StringToHGlobalUni adds its own terminator, so the block ends in two nulls.
                // {B:2, A:1} gives A=1\0B=2\0 plus the terminator, and an empty dictionary gives
                // just two nulls. The memory is released with FreeHGlobal.
                ptr = Marshal.StringToHGlobalUni(string.Join("\0", environmentVariables) + "\0");
            }
            catch (Exception ex)
            {
                LogService.Error(Diagnostics.FullExceptionTrace(ex));
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
                throw;
            }
            return ptr;
        }

        /// <summary>
        /// Kills all spawned child processes and also the root process.
        /// </summary>
        public void Kill()
        {
            // With a job handle, TerminateJobObject ends every process assigned to the job,
            // including children started inside it.
            if (this.processInfo.hJob != IntPtr.Zero)
            {
                int count;
                NativeMethods.TerminateJobObject(this.processInfo.hJob, out count);
            }
            else
            {
                // since the processInfo.hJob is closed we have to kill the job process if it exists
                // this case occurs when we are trying to run a 3rd party bat/cmd as the 
                // main process.
                if (spawnedProcessId > 0)
                {
                    // GetProcessById throws if that process has already exited. Otherwise the
                    // spawned process is killed and awaited first, and then taskkill ends the root
                    // and its remaining descendants.
                    Process spawnedProc = Process.GetProcessById(spawnedProcessId);
                    spawnedProc.Kill();
                    spawnedProc.WaitForExit();
                }
                KillProcessTree(dotNetProcess);
            }
        }

        private static void KillProcessTree(Process rootProcess)
        {
            // Issue the proper taskkill command with the right options on
            // a hidden windows command window.
            ProcessStartInfo psi = new ProcessStartInfo("taskkill.exe",
                                                        string.Format("/PID {0} /T /F", rootProcess.Id));
            // For root id 1234 the command is taskkill.exe /PID 1234 /T /F, where /T includes
            // descendants and /F forces termination; it runs without a shell or window, with its
            // output redirected.
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;


            using (Process taskKill = Process.Start(psi))
            {
                // The output is read to the end before WaitForExit, so taskkill cannot block on a
                // full pipe.
                while (!taskKill.StandardOutput.EndOfStream)
                {
                    Console.WriteLine(taskKill.StandardOutput.ReadLine());
                }
                taskKill.WaitForExit();
            }
        }

        public bool WaitForExit(int timeOut)
        {
            // With no managed process this returns true at once, treating the process as exited.
            if (dotNetProcess == null)
            {
                return true;
            }
            return dotNetProcess.WaitForExit(timeOut);
        }

        public StreamReader StandardOutput
        {
            get
            {
                // Returns null when stdout was not redirected, without fixing a mode; otherwise
                // the first sync access locks the object into sync mode, and async mode makes this
                // throw.
                if (standardOutput == null)
                {
                    return null;
                }
                if (redirectionMode == RedirectionMode.NoRedirection)
                {
                    redirectionMode = RedirectionMode.SyncRedirectionMode;
                }
                else if (redirectionMode != RedirectionMode.SyncRedirectionMode)
                {
                    throw new InvalidOperationException("CantMixSyncAsyncOperation");
                }
                return standardOutput;
            }
        }

        public StreamReader StandardError
        {
            get
            {
                // Same rules as StandardOutput, applied to stderr.
                if (standardError == null)
                {
                    return null;
                }
                if (redirectionMode == RedirectionMode.NoRedirection)
                {
                    redirectionMode = RedirectionMode.SyncRedirectionMode;
                }
                else if (redirectionMode != RedirectionMode.SyncRedirectionMode)
                {
                    throw new InvalidOperationException("CantMixSyncAsyncOperation");
                }
                return standardError;
            }
        }

        public StreamWriter StandardInput
        {
            get
            {
                // Unlike the two readers, a missing stdin stream throws instead of returning null.
                if (standardInput == null)
                {
                    throw new InvalidOperationException("Unable to get Standard Input");
                }
                if (redirectionMode == RedirectionMode.NoRedirection)
                {
                    redirectionMode = RedirectionMode.SyncRedirectionMode;
                }
                else if (redirectionMode != RedirectionMode.SyncRedirectionMode)
                {
                    throw new InvalidOperationException("CantMixSyncAsyncOperation");
                }
                return standardInput;
            }
        }

        public EventHandler<DataReceivedEventArgs> OutputDataReceived
        {
            get { return outputDataReceived; }
            set { outputDataReceived = value; }
        }

        public void WriteStandardInput(string line)
        {
            // In async mode stdin writes go through pipeReader, which holds standardInput; in sync
            // mode, or with no mode chosen yet, this throws.
            if (redirectionMode != RedirectionMode.AsyncRedirectionMode)
            {
                throw new InvalidOperationException("CantMixSyncAsyncOperation");
            }
            pipeReader.WriteLine(line);
        }
        public void WriteStandardInput(char[] data)
        {
            if (redirectionMode != RedirectionMode.AsyncRedirectionMode)
            {
                throw new InvalidOperationException("CantMixSyncAsyncOperation");
            }
            pipeReader.Write(data);
        }
        /// <summary>
        /// Gets the id of the process spawned by the main process. It is looked up
        /// through the .NET performance counter class, by matching the instance whose
        /// parent process id is the main process. Returns -1 if it cannot be found.
        /// </summary>
        public int SpawnedProcessId
        {
            get
            {
                try
                {
                    // A null name skips the counter lookup and returns -1; any exception during
                    // the lookup also gives -1.
                    string spawnedName = SpawnedProcessName;
                    if (spawnedName != null)
                    {
                        PerformanceCounter pc = null;
                        AsyncPerformanceCounterLibrary pcl = null;
                        if ((pcl = (AsyncPerformanceCounterLibrary)
                                   AppDomain.CurrentDomain.GetData("AsyncPerformanceCounterLibrary")) != null)
                        {
                            /// fetch the spawned processes parent id from the performance counter library
                            /// we just created, this method internally targets all the instances in the
                            /// "Process" category for the parent process id. Each instance has a unique
                            /// ID Process value from the point of view of the OS, so we can map it to the
                            /// parent ID. This is a sufficiently useful technique to get inter-process
                            /// details for RSM.
                            pc = pcl.GetCounterBySpawnedNameAndParentId(processInfo.dwProcessId,
                                                                        SpawnedProcessName, "ID Process");
                        }
                        else
                        {
                            /// if the parent ID for the child process isnt already known to us
                            /// (meaning that there was no "BeginAsyncOutputRead"), then we go
                            /// ahead and fetch the parent ID for this child process, but it will
                            /// take a little longer time for doing so due to the use of
                            /// Performance counter. This situation arises when the user has
                            /// a 3rd party application run which does not call back/refer to
                            /// RSM and simply launches a console app
                            pc = new AsyncPerformanceCounterLibrary().GetCounterBySpawnedNameAndParentId(
                                                        processInfo.dwProcessId,
                                                        SpawnedProcessName, "ID Process");
                        }
                        // The raw value of the "ID Process" counter is the process id.
                        return (int)pc.RawValue;
                    }
                }
                catch (Exception)
                { }
                return -1;
            }
        }

        public string SpawnedProcessName
        {
            get 
            {
                return null;
            }
        }

        public string Command
        {
            get
            {
                // Joins file name and arguments with one space, unquoted and unexpanded, so the
                // result can differ from the launched command line; with no arguments it ends in a
                // space.
                ProcessStartInfo psi = processStartInfo.ProcessStartInfo;
                    return psi.FileName + " " + psi.Arguments;
            }
        }

        public bool HasCompleted
        {
            // True once Dispose has run, called directly or from the finalizer; it does not show
            // whether the process exited.
            get { return disposed; }
        }

        public bool HasExited
        {
            get
            {
                // A missing managed process means none was found after start, and that is reported
                // as exited.
                if (dotNetProcess == null)
                {
                    return true;
                }
                else
                {
                    return dotNetProcess.HasExited;
                }
            }
        }

        public int ExitCode
        {
            get 
            {
                // Reads the code through the native handle; while the process runs, the system
                // reports STILL_ACTIVE (259). After Dispose the handle is zero and -1 is returned.
                if (processInfo.hProcess != IntPtr.Zero)
                {
                    int ec;
                    NativeMethods.GetExitCodeProcess(processInfo.hProcess, out ec);
                    return ec;
                }
                else
                {
                    return -1;
                }
            }
        }

        public int Id
        {
            get
            {
                // The id reported by process creation; 0 on an instance that never started.
                return processInfo.dwProcessId;
            }
        }

        public ProcessStartInfo StartInfo
        {
            get { return processStartInfo.ProcessStartInfo; }
        }

        public string ProcessName
        {
            get
            {
                try
                {
                    // The process is looked up again on every call; once it has exited the lookup
                    // throws and "NA" is returned.
                    Process managedProc = Process.GetProcessById(processInfo.dwProcessId);
                    return managedProc.ProcessName;
                }
                catch (SystemException)
                {
                }
                return "NA";
            }
        }

        #endregion

        #region Private Methods
        private bool WaitForInputIdle(int milliseconds)
        {
            if (dotNetProcess == null)
            {
                return false;
            }
            // Zero or a negative value waits with no time limit.
            if (milliseconds <= 0)
            {
                return dotNetProcess.WaitForInputIdle();
            }
            else
            {
                return dotNetProcess.WaitForInputIdle(milliseconds);
            }
        }

        private void OutputReadNotifyUser(String data, OutputSource source)
        {
            // Avoid a race condition with the thread: on Process1.Kill(), the
            // user's callback can try to remove the event handler causing an NPE!
            if (outputDataReceived != null)
            {
                DataReceivedEventArgs e = new DataReceivedEventArgs(data, source);
                outputDataReceived(this, e);
            }
        }

        public void BeginAsyncOutputRead()
        {
            // The first call locks the object into async mode; after any use of a sync accessor
            // this throws.
            if (redirectionMode == RedirectionMode.NoRedirection)
            {
                redirectionMode = RedirectionMode.AsyncRedirectionMode;
            }
            else if (redirectionMode != RedirectionMode.AsyncRedirectionMode)
            {
                throw new InvalidOperationException("CantMixSyncAsyncOperation");
            }
            if (pipeReader == null)
            {
                /// These are setup by the AFTER call to create process, where the information
                /// about RedirectStandardOutput and Error are setup and validated
                if (standardInput == null || standardOutput == null || standardError == null)
                {
                    throw new InvalidOperationException("CantGetStandardStreams");
                }
                pipeReader = new AsyncPipeReader(standardInput,
                    hReadStdOut, hReadStdErr, new UserCallBack(OutputReadNotifyUser), standardOutput.CurrentEncoding);
            }
            // Called on every BeginAsyncOutputRead, including repeat calls that reuse the existing
            // reader.
            pipeReader.BeginAsyncReading();
        }

        public void CancelAsyncOutputRead()
        {
            // Throws when BeginAsyncOutputRead never created a reader.
            if (pipeReader == null)
            {
                throw new InvalidOperationException("NoAsyncOperation");
            }
            pipeReader.CancelOperation();
        }
        #endregion
    }
}
