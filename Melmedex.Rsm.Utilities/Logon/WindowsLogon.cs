/*
 * Logs a Windows user on and keeps the resulting token, loads and unloads that user's profile, and
 * after logon caches the user's password with cluster credential tools. LogonUser turns a
 * read-only secure password into a primary token and stores it in _hToken. LoadUserProfile,
 * LogOffUser and SetCredentials all work on that token, so LogonUser must run before them.
 * PostLogonTasks starts each credential tool as the logged-on user, watches its output for a
 * password prompt and enters the password once. LogOffUser releases the profile first and then the
 * token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.Utilities.Logon
{
    /// <summary>
    /// The profile and token handles live in fields, so one instance handles one logged-on user at
    /// a time.
    /// </summary>
    public class WindowsLogon : GenericLogon
    {
        #region Variables

        /// <summary>
        /// Counts password prompts seen in the credential tool's output. It goes from 0 to 1 on the
        /// first line containing "password", to 2 once SetCredentials has entered the password, and
        /// SetCredentials resets it to 0 for each tool run.
        /// </summary>
        private int _promptNumber;
        /// <summary>
        /// Set by LoadUserProfile and cleared by LogOffUser; LogOffUser unloads a profile only when
        /// this is non-zero.
        /// </summary>
        private IntPtr _hProfile;
        /// <summary>
        /// Primary token from the last successful LogonUser. Zero means nobody is logged on, and
        /// LoadUserProfile refuses to run in that state.
        /// </summary>
        private IntPtr _hToken;

        #endregion

        public WindowsLogon()
        {
            _promptNumber = 0;
        }

        /// <summary>
        /// Checks the arguments, calls the native logon with the password as a BSTR, and duplicates
        /// the handle into a primary token. It then closes the first handle, stores the copy and
        /// returns it. Every failure throws, and no failure returns zero.
        /// </summary>
        public override IntPtr LogonUser(string user, string domain, SecureStringWrapper password,
                                         LogonType type,
                                         LogonProvider provider, bool doRetry)
        {
            if (password == null)
            {
                throw new InvalidOperationException("LogonUser: No password provided");
            }

            // Only a read-only secure password is accepted. A writable one is rejected before any
            // native call is made.
            if (!password.IsReadOnly)
            {
                throw new InvalidOperationException("LogonUser: SecureString is not Read Only");
            }

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(domain))
            {
                throw new InvalidOperationException("LogonUser: User or Domain not specified");
            }

            var handle = IntPtr.Zero;
            // The plain-text password is exposed only inside this callback. The logon handle
            // leaves it through the captured out variable.
            bool ok = password.PerformActionWithPassword(
                (passwordBstr) => LogonUserWithBstr(passwordBstr, user, domain, (int)type, (int)provider, out handle));
            // The error code is read right after the logon attempt, before any later native call
            // can replace it.
            int error = Marshal.GetLastWin32Error();

            if (!ok)
            {
                // The Win32 error text is joined to the format string. Domain CORP and user bob
                // give "CORP\bob on <host name>" followed by the system's reason.
                throw new SecurityException(Message.Format(
                                                "Error trying to login as {0}\\{1} on {2}: " + new Win32Exception(error).Message,
                                                domain, user, Dns.GetHostName()));
            }

            // bInheritHandle = true makes the duplicated token handle inheritable.
            var sa =
                new NativeMethods.SecurityAttributes
                    {dwLength = Marshal.SizeOf(typeof(NativeMethods.SecurityAttributes)), lpSecurityDescriptor = IntPtr.Zero, bInheritHandle = true};
            var hNewToken = new IntPtr();
            // This is the Win32 MAXIMUM_ALLOWED access mask. It asks for every access right the
            // caller can be granted on the new token.
            const int
                maximumAllowed = 0x2000000; // see http://social.msdn.microsoft.com/Forums/eu/clr/thread/d015b122-89b0-4f53-8bfb-52bb9ee72039
            // The copy is made as a primary token at impersonation level. Process creation and
            // profile loading need this form, not the handle returned by the logon call.
            ok = NativeMethods.DuplicateTokenEx(handle, maximumAllowed, ref sa,
                (int)SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                (int)NativeMethods.TOKEN_TYPE.TokenPrimary, ref hNewToken);

            if (!ok) // Even though admin, the privileges escalated token may not be valid (bug?)
            {
                error = Marshal.GetLastWin32Error();
                throw new SecurityException(new Win32Exception(error).Message);
            }

            // The handle from the logon call is closed once the duplicate exists. From here on
            // only the duplicate is kept.
            NativeMethods.CloseHandle(handle);

            handle = hNewToken;

            if (handle == IntPtr.Zero)
            {
                throw new SecurityException("LogonUser: Authentication token is invalid");
            }

            _hToken = handle;
            return _hToken;
        }

        /// <summary>
        /// Decrypts the stored password for this platform, and uses user-level encryption when that
        /// is available. It then hands the password to the other overload. The using block disposes
        /// the decrypted password as soon as the logon returns or throws.
        /// </summary>
        public override IntPtr LogonUser(string currentUser, string user, string domain,
                                        PasswordEntry credentials,
                                         LogonType type, LogonProvider provider, bool doRetry, IDictionary<string, string> environment = null)
        {
            var username = credentials.GetUserNameForThisPlatform();
            var encryptedPassword = credentials.GetEncryptedPasswordForThisPlatform();
            bool useUserKey = EncryptionUtilities.CanUseUserLevelEncryption;

            using (var password = EncryptionUtilities.GetPassword(username, encryptedPassword, useUserKey))
            {
                return LogonUser(user, domain, password, type, provider, doRetry);
            }
        }

        private static bool LogonUserWithBstr(IntPtr passwordBstr, string user, string domain, int type, int provider,
                                              out IntPtr handle)
        {
            return NativeMethods.LogonUser(user, domain, passwordBstr, type, provider, out handle);
        }

        /// <summary>
        /// Looks up the privilege's LUID and changes the given token in two steps. The first
        /// AdjustTokenPrivileges call sends attributes 0 and gets the privilege's previous state
        /// back in tpPrevious. The second call sends that state back with the enabled bit (2,
        /// SE_PRIVILEGE_ENABLED) ORed in. Each failure throws a Win32Exception that carries the
        /// last error.
        /// </summary>
        internal override void AdjustTokenPrivilege(ref IntPtr token, string privilege)
        {
            NativeMethods.LUID luid = new NativeMethods.LUID();

            bool ok = NativeMethods.LookupPrivilegeValue(null, privilege, ref luid);
            if (!ok)
            {
                throw new Win32Exception();
            }

            IntPtr htokennow = IntPtr.Zero;
            if (token == IntPtr.Zero)
            {
                ok = false;
                if (!ok)
                {
                    throw new Win32Exception();
                }
            }
            else
            {
                htokennow = token;
            }

            // A single privilege entry with attributes 0. The main purpose of this first call is
            // to fill tpPrevious.
            var tp = new NativeMethods.TOKEN_PRIVILEGES()
                                 {
                                     PrivilegeCount = 1,
                                     Privileges = {Luid = luid, Attributes = 0}
                                 };

            NativeMethods.TOKEN_PRIVILEGES tpPrevious = new NativeMethods.TOKEN_PRIVILEGES() { PrivilegeCount = 1 };

            int cbPrevious = Marshal.SizeOf(tpPrevious);
            ok = NativeMethods.AdjustTokenPrivileges(htokennow, false, ref tp, Marshal.SizeOf(tpPrevious),
                ref tpPrevious, ref cbPrevious);
            if (!ok)
            {
                if (token == IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(htokennow);
                }

                throw new Win32Exception();
            }

            // The returned previous state is rebuilt as a one-entry list for this LUID, with its
            // old attributes kept and the enabled bit added.
            tpPrevious.PrivilegeCount = 1;
            tpPrevious.Privileges.Luid = luid;
            tpPrevious.Privileges.Attributes |= 2;

            cbPrevious = Marshal.SizeOf(tpPrevious);
            ok = NativeMethods.AdjustTokenPrivileges(htokennow, false, ref tpPrevious, cbPrevious, ref tp,
                ref cbPrevious);
            if (!ok)
            {
                if (token == IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(htokennow);
                }

                throw new Win32Exception();
            }

            if (token == IntPtr.Zero)
            {
                NativeMethods.CloseHandle(htokennow);
            }
        }

        /// <summary>
        /// Needs the token from LogonUser. PI_NOUI stops the profile load from showing any UI, and
        /// the returned profile handle is kept for LogOffUser.
        /// </summary>
        public override void LoadUserProfile(string username)
        {
            if (_hToken == IntPtr.Zero)
            {
                throw new InvalidOperationException("LoadUserProfile: User not logged in");
            }

            var profileInfo = new NativeMethods.ProfileInfo();
            profileInfo.dwSize = Marshal.SizeOf(profileInfo);
            profileInfo.lpUserName = username;
            profileInfo.dwFlags = (int)NativeMethods.UserProfile.PI_NOUI;

            var ok = NativeMethods.LoadUserProfile(_hToken, ref profileInfo);
            if (!ok)
            {
                throw new Win32Exception();
            }
            _hProfile = profileInfo.hProfile;
        }

        /// <summary>
        /// The profile is unloaded before the token is closed, because the unload call needs the
        /// token. Each handle field is set to zero before its result is checked. If an exception is
        /// thrown, a second call therefore does not use the released handle again.
        /// </summary>
        public override void LogOffUser()
        {
            var unloadOk = false;

            if (_hToken != IntPtr.Zero && _hProfile != IntPtr.Zero)
            {
                unloadOk = NativeMethods.UnloadUserProfile(_hToken, _hProfile);
                _hProfile = IntPtr.Zero;
                if (!unloadOk)
                {
                    throw new Win32Exception();
                }
            }

            if (_hToken != IntPtr.Zero)
            {
                var closeOk = NativeMethods.CloseHandle(_hToken);
                _hToken = IntPtr.Zero;
                if (!closeOk)
                {
                    throw new Win32Exception();
                }
            }
        }

        /// <summary>
        /// HPC caching runs only when the CCP_SCHEDULER environment variable is non-empty. ARC
        /// caching runs in every case. A non-zero exit code is only logged as a warning, so a
        /// failure here never stops the logon.
        /// </summary>
        public override void PostLogonTasks(string user, string domain, SecureStringWrapper password)
        {
            bool ccpScheduler = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("CCP_SCHEDULER"));
            LogMessage(SystemMessage.Format("Post LOGON Tasks is running."));

            if (ccpScheduler)
            {
                var exitcode = HpcSetCredentials(password, WorkingDirectory);
                if (exitcode != 0)
                {
                    LogMessage(LogLevel.WARN,
                        SystemMessage.Format(
                            "Failed to automatically cache password with HPC. You may need to cache HPC password manually if that has not already been done. Please read RSM documentation D.4. (Additional HPC Details, Password) for details."));
                }
                else
                {
                    LogMessage(SystemMessage.Format("Password cached with HPC."));
                }
            }

            {
                var exitcode = ArcSetCredentials(password, WorkingDirectory);
                if (exitcode != 0)
                {
                    LogMessage(LogLevel.WARN,
                        "Failed to automatically cache password with ARC. You may need to cache ARC password manually if that has not already been done. Exitcode: " +
                        exitcode);
                }
                else
                {
                    LogMessage(SystemMessage.Format("Password cached with ARC."));
                }
            }
        }

        /// <summary>
        /// Runs ArcCredentials.exe from the ARC bin directory with "-c", and returns the tool's
        /// exit code.
        /// </summary>
        private int ArcSetCredentials(SecureStringWrapper password, string workingDirectory)
        {
            LogMessage(Message.Format("Caching password with Melmedex Rsm Cluster (ARC)..."));
            string arcExecutable = Path.Combine(PathHelper.ArcBinDirectory, "ArcCredentials.exe");
            string arguments = "-c";

            return SetCredentials(arcExecutable, arguments, password, workingDirectory);
        }

        /// <summary>
        /// hpcutils.exe is looked for next to the running assembly. If it is missing, -1 is
        /// returned without starting anything, and the caller logs this as a failed caching
        /// attempt.
        /// </summary>
        private int HpcSetCredentials(SecureStringWrapper password, string workingDirectory)
        {
            LogMessage(Message.Format("Caching password with HPC..."));
            var applicationRootDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var hpcUtilsPath = Path.Combine(applicationRootDirectory, "hpcutils.exe");
            if (!File.Exists(hpcUtilsPath))
            {
                LogMessage(
                    SystemMessage.Format(
                        "HPC utility does not exist at {0}", hpcUtilsPath));
                return -1;
            }

            string arguments = "setcreds";

            return SetCredentials(hpcUtilsPath, arguments, password, workingDirectory);
        }

        /// <summary>
        /// Runs the tool as the logged-on user and polls every 250 ms. Once LogOutput has counted a
        /// prompt, the password is entered once. Returns the tool's exit code, or 1 if an exception was
        /// caught.
        /// </summary>
        private int SetCredentials(string application, string arguments, SecureStringWrapper password, string workingDirectory)
        {
            var process = new CommandDrivenProcess(application, arguments, workingDirectory);
            process.LogOutput += LogOutput;

            // Reset for each tool run, so a prompt counted in an earlier run cannot trigger
            // password entry in this one.
            _promptNumber = 0;
            // -1 marks "no exception caught". The finally block then replaces it with the
            // process's own exit code. For example, a tool that exits with 0 makes this method
            // return 0.
            int exitCode = -1;
            try
            {
                // The tool runs under _hToken, so LogonUser has to come before this.
                process.Run(_hToken);

                while (!process.IsCommandDone())
                {
                    // The password is entered only when the count is exactly 1. Raising it to 2
                    // afterwards stops a second entry, and LogOutput stops counting once the value
                    // is no longer 0.
                    if (_promptNumber == 1)
                    {
                        // LogOutput is detached while the password is typed, so any output
                        // produced during entry is neither counted nor logged. It is attached
                        // again afterwards.
                        process.LogOutput -= LogOutput;
                        password.EnterPasswordAtPrompt(process);
                        _promptNumber++;
                        process.LogOutput += LogOutput;
                    }

                    Thread.Sleep(250);
                }
            }
            catch (Exception e)
            {
                LogMessage(LogLevel.ERROR, Message.Format("Exception: {0}", e.Message));
                LogService.Error("Exception trying to cache password");
                LogService.Error(e.ToFullStackTrace());
                exitCode = 1;
            }
            finally
            {
                // The process is killed whether the loop finished or an exception was thrown, and
                // the exit code is read after that.
                process.Kill();
                if (exitCode == -1)
                {
                    exitCode = process.ExitCode;
                }

                process.EndCommand();
            }

            return exitCode;
        }

        /// <summary>
        /// Empty lines are ignored. The first line containing lowercase "password" moves the prompt
        /// count from 0 to 1, and later matches leave it unchanged.
        /// </summary>
        private void LogOutput(string message, OutputSource source)
        {
            // Empty lines are neither counted nor logged.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // No way of detecting HPC prompts. Check hpcutils.exe code is available
            if (_promptNumber == 0 && message.Contains("password"))
            {
                _promptNumber++;
            }

            // Every non-empty line is logged, the prompt line included.
            LogMessage(message);
        }
    }
}
