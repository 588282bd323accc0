using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Lifetime;
using System.Security;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Logon;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.UPUtilities
{
    /// <summary>
    /// Launch or locate a UserProxy process for the current user or the user account provided
    /// </summary>
    internal class UserProxyLauncher
    {
        private static readonly int _timeout = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.Get<int>("UserProxyConnectTimeout");        // total ms to wait for PMF file after launching UserProxy
        private static readonly int _timeoutSleep = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.Get<int>("UserProxyConnectTimeoutInterval");  // ms to wait during each end point read retry loop
        private IUserProxy _userProxy;
        private readonly MessageCollection _messages;
        private readonly GenericLogon _logon;
        private readonly LogonType _logonType;
        private bool _logonRequired;
        private string _logonAccount;
        private IntPtr _hToken;

        // The CommandLineCommand is used to hold onto the process that linux starts as rsmadmin.
        // We keep a hold of it, to keep the windows.Process alive, so that the .ExitTime attribute can
        // still be evaluated even after the process exits
        private CommandLineCommand _userProxyCommand;

        // The CommandExpectProcess uses the 'expect' library to start a process and grab the stdout
        // We keep a hold of it so that we can detect when the process exits, and dispose of the command when that happens
        private CommandExpectProcess _userProxyCommandExpect;

        // an optimization when UPs are exposed to users - does not remove all mmf polling
        private static readonly bool _minimizeMmfAccess = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet<bool>("OptimizeUserProxyMmfAccess", true);

        internal UserProxyLauncher(int port)
        {
            StartupDirectory = ApplicationConfiguration.WriteableDataDirectoryPath;
            if (!File.Exists(StartupDirectory))
            {
                Directory.CreateDirectory(StartupDirectory);
            }
            Port = port;
            _logonRequired = true;
            _hToken = IntPtr.Zero;
            Password = null;
            _logon = GenericLogon.CreateLogonForCurrentPlatform();
            _logonType = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet<LogonType>("LogonType", LogonType.NetworkClear);
            _messages = new MessageCollection();
            FoundAlreadyRunning = false;
        }

        internal string Identifier
        {
            get;
            private set;
        }
        internal int Port
        {
            get;
            private set;
        }
        internal int Pid
        {
            get;
            private set;
        }
        internal int XmlRpcPort
        {
            get;
            private set;
        }
        internal bool FoundAlreadyRunning
        {
            get;
            private set;
        }
        internal string PrimaryAccount
        {
            get;
            set;
        }
        internal string LogonAccount
        {
            get
            {
                return _logonAccount;
            }
            set
            {
                _logonAccount = value;
                // for linux we only need to the user name, the domain is stripped and is ignored by UserProxy and the credentials are not used for executable permissions (the primary account is used for that)
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    var identity = IdentityHelper.SplitIdentity(value);
                    _logonAccount = identity.Item2;
                }
            }
        }
        internal SecureStringWrapper Password
        {
            get;
            set;
        }
        internal string StartupDirectory
        {
            get;
            set;
        }

        internal IEnumerable<ILogMessage> GetMessages()
        {
            return _messages.AsEnumerable();
        }

        internal void ClearMessages()
        {
            _messages.Clear();
        }

        /// <summary>
        /// Forces logon of user account and verification of password
        /// </summary>
        /// <param name="forceLogon"></param>
        /// <returns></returns>
        internal int Launch(bool forceLogon)
        {
            bool launchCancelled;
            return Launch(forceLogon, 0, null, out launchCancelled);
        }

        internal int Launch(bool forceLogon, int xmlRpcPort)
        {
            bool launchCancelled;
            return Launch(forceLogon, xmlRpcPort, null, out launchCancelled);
        }

        internal int Launch(bool forceLogon, int xmlRpcPort, ICancelHandle launchHandle, out bool launchCancelled)
        {
            bool createdNewMutex;
            using (var launcherMutex = MutexFactory.CreateMutex(true, "UserProxyLauncherLock", out createdNewMutex))
            {
                if (!createdNewMutex)
                {
                    const int lockScanIntervalInMilliseconds = 500;
                    if (launchHandle != null)
                    {
                        while (!launcherMutex.WaitOne(lockScanIntervalInMilliseconds))
                        {
                            if (launchHandle.CancelRequested)
                            {
                                // The out flag is only set to true on this path, when a caller's
                                // cancel handle fires while another launcher still holds the named
                                // lock; the returned 0 is not a port.
                                launchCancelled = true;
                                return 0;
                            }
                        }
                    }
                    else
                    {
                        // Without a cancel handle this waits with no timeout, so a holder that
                        // never releases the lock blocks this call for good.
                        launcherMutex.WaitOne();
                    }
                }

                // Assigned after the wait because an out parameter must be set on every return
                // path, including the early returns below.
                launchCancelled = false;

                try
                {
                    // Checked inside the lock so two launchers for the same account cannot both
                    // decide nothing is running and each start a helper.
                    FoundAlreadyRunning = AlreadyRunning(xmlRpcPort);
                    if (FoundAlreadyRunning)
                    {
                        AddMessage(LogMessageType.Special, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("UserProxy running on {0}:{1} [{2}] as {3}", Dns.GetHostName(), Port, Pid, LogonAccount));
                        return Port;
                    }

                    // Logon happens only after the running check, so a helper that is already up
                    // is reused without needing a password.
                    LogonUser(LogonAccount, forceLogon);

                    if (!string.IsNullOrEmpty(LogonAccount))
                    {
                        AddMessage(LogMessageType.Info, Melmedex.Rsm.Utilities.Locale.Message.Format("Launching UserProxy as: {0}", LogonAccount));
                    }

                    // The directory is expanded here rather than in the constructor, so a value
                    // set by the caller after construction is expanded too.
                    StartupDirectory = Environment.ExpandEnvironmentVariables(StartupDirectory);

                    bool noErrorsLaunchingUserproxy;
                    Action showErrorMessages;

                    // The Linux logon path runs the helper through expect as the target user;
                    // every other case runs the script directly, with the token from LogonUser or
                    // with a zero token when no logon was needed.
                    if (Environment.OSVersion.Platform == PlatformID.Unix && _logonRequired)
                    {
                        noErrorsLaunchingUserproxy = LaunchUserProxyLinuxWithLogon(xmlRpcPort, out showErrorMessages);
                    }
                    else // windows logon (+-) or linux no logon
                    {
                        noErrorsLaunchingUserproxy = LaunchUserProxyWindowsLogonOrLinuxNoLogon(xmlRpcPort, out showErrorMessages);
                    }

                    if (!noErrorsLaunchingUserproxy)
                    {
                        AddMessage(LogMessageType.Error, Melmedex.Rsm.Utilities.Locale.Message.Format("UserProxy did not start"));
                        showErrorMessages();
                        // The launcher's process output is written to the service log before
                        // throwing, so the reason for the failure survives the exception.
                        throw new InvalidOperationException(Melmedex.Rsm.Utilities.Locale.Message.Format("UserProxy did not start"));
                    }

                    // A process that started is not enough; the helper must also publish its port,
                    // answer on remoting and report an identifier before Launch returns.
                    StartupVerification(xmlRpcPort, showErrorMessages);

                    AddMessage(LogMessageType.Info, Melmedex.Rsm.Utilities.Locale.Message.Format("UserProxy started on {0}:{1} [{2}] as {3}", Dns.GetHostName(), Port, Pid, LogonAccount));

                    return Port;
                }
                catch (ThreadAbortException abortException)
                {
                    try
                    {
                        AddMessage(LogMessageType.Warning, "User Proxy Launcher Launch method caught a thread abort exception.  Aborting threads while in this method is probably not a good idea");
                    }
                    finally // of try-finally
                    {
                        // A thread abort is rethrown so the catch below never kills the helper;
                        // the runtime would re-raise the abort at the end of the handler anyway.
                        throw abortException;
                    }
                }
                catch (Exception ex)
                {
                    AddMessage(LogMessageType.OperationError, Melmedex.Rsm.Utilities.Locale.Message.Format("Exception launching UserProxy: {0}", ex.Message));
                    AddMessage(LogMessageType.StackTrace, ex.StackTrace);
                    // Kill uses the last known Pid, which a partial startup may still have left at
                    // zero; in that case it only logs a warning.
                    Kill();
                    throw;
                }
                finally
                {
                    // The lock is released on every path, including failures, so the next launch
                    // is not blocked.
                    launcherMutex.ReleaseMutex();
                }
            }
        }

        private void StartupVerification(int xmlRpcPort, Action showMessages)
        {
            // wait for the UserProxyHost to start and write to the mmf file
            int counter = 0;
            // The sleep comes before the first read, so even a helper that is already up costs at
            // least one interval.
            do
            {
                Thread.Sleep(_timeoutSleep);
                if (Port != 0)
                {
                    break;
                }

                Port = UserProxyHelper.GetRunningPortAndPid(PrimaryAccount, LogonAccount).Item1;
                if (Port != 0)
                {
                    break;
                }

                // With a 30000 ms timeout and a 500 ms interval this gives about 61 reads; the
                // loop ends on the first non-zero port through the breaks.
                counter += _timeoutSleep;
            } while (Port != 0 || counter <= _timeout);

            if (Port == 0)
            {
                showMessages();
                throw new InvalidOperationException(Melmedex.Rsm.Utilities.Locale.Message.Format("Timeout getting UserProxy port for user {1} [{2}] on {0}", Dns.GetHostName(), LogonAccount, PrimaryAccount));
            }

            // wait for the UserProxyHost to start and connect to the remoting object
            counter = 0;
            // GetUserProxy clears Pid and sets it again from the remote process id, so after this
            // loop Pid belongs to the connected helper.
            var up = GetUserProxy();
            while (up == null)
            {
                System.Threading.Thread.Sleep(_timeoutSleep);
                up = GetUserProxy();
                counter += _timeoutSleep;
                if (up == null && counter > _timeout)
                {
                    break;
                }
            }

            if (up == null)
            {
                showMessages();
                throw new InvalidOperationException(Melmedex.Rsm.Utilities.Locale.Message.Format("Timeout connecting to UserProxy for user {1} [{2}] on {0}", Dns.GetHostName(), LogonAccount, PrimaryAccount));
            }

            Identifier = GetHostIdentifier(Port);
            if (String.IsNullOrEmpty(Identifier))
            {
                showMessages();
                throw new InvalidOperationException(Melmedex.Rsm.Utilities.Locale.Message.Format("Failed to get UserProxy identifier string for user {1} [{2}] on {0}", Dns.GetHostName(), LogonAccount, PrimaryAccount));
            }

            // This is called only after the Pid was refreshed, because it reads the helper's
            // command line by that Pid.
            XmlRpcPort = VerifyXmlRpcPort(Pid, Port, xmlRpcPort);
        }

        internal bool IsRunning
        {
            get
            {
                return AlreadyRunning(0);
            }
        }

        /// <summary>
        /// Checks the MMF file and the UserProxy process to see if a proxy host is already running
        /// </summary>
        /// <returns>True if already running, false otherwise </returns>
        private bool AlreadyRunning(int xmlRpcPort)
        {
            // When the optimisation is on and the cached Pid is still alive, the shared port file
            // is not read again and the cached Port and Pid are trusted.
            if (!_minimizeMmfAccess || !FirstPassRunningCheck(Port, Pid)) // attempt to avoid MMF access
            {
                int currentPort = Port;
                var result = UserProxyHelper.GetRunningPortAndPid(PrimaryAccount, LogonAccount);
                Port = result.Item1;
                Pid = result.Item2;
                if (currentPort != Port)
                {
                    // A changed port means a different helper, so the cached remoting proxy must
                    // not be reused.
                    ClearInterfaceCache();
                }

                if (Port == 0)
                {
                    Pid = 0;
                    ClearInterfaceCache();
                    // A helper process with no readable port is treated as an error rather than as
                    // "not running", so that a second helper is not started beside it.
                    if (UserProxyHelper.IsUserProxyRunningForUser(PrimaryAccount, LogonAccount))
                    {
                        throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "UserProxy process running for {0}|{1} but couldn't get port number.", PrimaryAccount, LogonAccount));
                    }
                    return false;
                }
            }

            // Reached both on a fresh read and on the fast path, so the identifier and XML-RPC
            // port are refreshed on every positive check.
            Identifier = GetHostIdentifier(Port);
            XmlRpcPort = VerifyXmlRpcPort(Pid, Port, xmlRpcPort);
            return true;
        }

        private static string GetHostIdentifier(int port)
        {
            IHostController proxyHost = Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.GetRemoteHost(Dns.GetHostName(), port, true);
            return proxyHost != null ? proxyHost.Indentifier() : String.Empty;
        }

        private static int VerifyXmlRpcPort(int pid, int remotingPort, int xmlRpcPort)
        {
            if (xmlRpcPort == 0) // if we don't ask for it we don't need to check it
            {
                return 0;
            }
            ReadOnlyCollection<string> processArgs = ProcessUtilities.GetProcessArguments(pid);
            // The helper's command line is expected to hold "-xmlrpc" followed directly by the
            // port as the next argument.
            int xmlRpcArgIndex = processArgs.IndexOf("-xmlrpc");
            if (xmlRpcArgIndex == -1)
            {
                LogService.Log(LogLevel.Info, "Starting Proxy XmlRpc API for already running Proxy...");
                // we have a running proxy that does not have an xmlrpc listener and we want one so start it
                return StartXmlRpcInRunningProxy(remotingPort, xmlRpcPort);
            }
            // If "-xmlrpc" is the last argument, the index past the end throws instead of reaching
            // the error below.
            if (Int32.TryParse(processArgs[xmlRpcArgIndex + 1], out xmlRpcPort))
            {
                return xmlRpcPort;
            }
            throw new InvalidOperationException("Running Proxy has -xmlrpc argument but no port found");
        }

        private static int StartXmlRpcInRunningProxy(int remotingPort, int xmlRpcPort)
        {
            IHostController proxyHost = Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.GetRemoteHost(Dns.GetHostName(), remotingPort, true);
            if (proxyHost == null)
            {
                return 0; // signifies failure
            }
            int listenerPort = proxyHost.XmlRpcListenerPort();
            if (listenerPort != 0)
            {
                // A listener that already exists wins over the requested port, so callers must use
                // the returned value.
                return listenerPort; // shouldn't happen, but is possible
            }
            // start the listener and return the port
            proxyHost.StartXmlRpcListener(xmlRpcPort);
            // The requested port is returned without checking that the listener actually bound to
            // it.
            return xmlRpcPort;
        }

        private static bool FirstPassRunningCheck(int port, int pid)
        {
            // if we don't have previous values - we know nothing is running
            if (port == 0 || pid == 0)
            {
                // Zero means this launcher has never seen a helper, so the full check has to read
                // the shared port file.
                return false;
            }
            // now check the PID - if it is not running return false
            if (!ProcessHelper.IsProcessRunning(pid))
            {
                return false;
            }

            // leave the rest of the checks to AlreadyRunning, which is very similar to the original control flow and was well tested
            return true;
        }

        private void ClearInterfaceCache()
        {
            _userProxy = null;
        }

        /// <summary>
        /// Returns the UserProxy associated with this launcher, but does not check the pid
        /// </summary>
        /// <returns>The UserProxy interface</returns>
        private IUserProxy GetUserProxy()
        {
            // Pid is cleared first, so any failure below leaves it at zero rather than pointing at
            // a previous helper.
            Pid = 0;
            if (Port == 0)
            {
                AddMessage(LogMessageType.Verbose, "UserProxy port is zero");
                return null; // We lost track of the port number - unable to connect
            }
            try
            {
                // see if we really have a valid connection to a UserProxy
                if (_userProxy != null)
                {
                    // Reading ProcessId goes over remoting, so a dead helper throws here and drops
                    // the cached proxy.
                    Pid = _userProxy.ProcessId;
                    return _userProxy;
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Warning, "Exception validating UserProxy interface: {0}", ex.Message);
                ClearInterfaceCache();
            }
            _userProxy = UserProxyHelper.GetUserProxy(Dns.GetHostName(), Port);
            if (_userProxy == null)
            {
                AddMessage(LogMessageType.Verbose, "Failed to get UserProxy");
            }
            else
            {
                Pid = _userProxy.ProcessId;
            }
            return _userProxy;
        }

        internal void Shutdown()
        {
            try
            {
                // With no known port there is no helper to reach, so nothing is stopped and
                // nothing is logged.
                if (Port == 0)
                {
                    return;
                }
                LogService.Log(LogLevel.Info, "Stopping UserProxy on port {0}...", Port);
                IHostController proxyHost = Melmedex.Rsm.Utilities.Remoting.RemotingUtilities.GetRemoteObject<IHostController>(Dns.GetHostName(), Port, true);
                if (proxyHost == null)
                {
                    return;
                }
                // The command objects are released only after Stop succeeds; if Stop throws, they
                // stay held until the next launch replaces them.
                proxyHost.Stop();

                // cleanup the UserProxy command if it still exists
                if (_userProxyCommand != null)
                {
                    _userProxyCommand.EndAsyncCommand();
                    _userProxyCommand = null;
                }

                // cleanup the CommandExpect command if it still exists
                if (_userProxyCommandExpect != null)
                {
                    _userProxyCommandExpect.Dispose();
                    _userProxyCommandExpect = null;
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Warning, "Exception stopping UserProxy: {0}", ex.Message);
                return;
            }

            LogService.Log(LogLevel.Info, "Success");
        }

        internal void Kill()
        {
            if (Pid == 0)
            {
                LogService.Warn(Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Attempted to kill UserProxy but PID is unknown"));
                return;
            }

            bool success = false;
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                Process p;
                try
                {
                    p = Process.GetProcessById(Pid);
                }
                catch (Exception)
                {
                    p = null;
                }
                if (p == null)
                {
                    // GetProcessById throws when the process has exited, so a missing process is
                    // simply skipped and no result message is written.
                    return; // process doesn't even exist
                }

                ManagedProcess.KillProcessTree(p.Id);
                success = true;
            }
            else // non-windows
            {
                try
                {
                    // This cast assumes the constructor's factory made a LinuxLogon on Unix; a
                    // cast failure is caught and reported as a failed kill.
                    var logon = (LinuxLogon)_logon;

                    string domain;
                    string username;
                    IdentityHelper.SplitIdentity(LogonAccount, out domain, out username);
                    // On Linux the kill is run as the logon user with the stored password rather
                    // than as the service account.
                    success = logon.KillProcessAs(Pid, username, Password);
                }
                catch (Exception e)
                {
                    success = false;
                    AddMessage(LogMessageType.Info, e.Message);
                    AddMessage(LogMessageType.StackTrace, e.StackTrace);
                }
            }
            AddMessage(LogMessageType.Info, success ? "Killed UserProxy [{0}]" : "Failed to kill UserProxy [{0}]", Pid);
        }

        private bool LaunchUserProxyWindowsLogonOrLinuxNoLogon(int xmlRpcPort, out Action showErrorMessages )
        {
            // On Windows the config folder is located by searching from the bin directory; the
            // depth of 3 is passed on to that search.
            var command = Environment.OSVersion.Platform == PlatformID.Unix ? Path.Combine(PathHelper.RSMConfigDirectory, "tools/linux/rsmuserproxy") : Path.Combine(PathHelper.LocateConfigFolder(PathHelper.RSMBinDirectory, 3), @"tools\win\rsmuserproxy.cmd");
            if (!File.Exists(command))
            {
                throw new FileNotFoundException(String.Format(CultureInfo.CurrentCulture, "{0} does not exist", command));
            }

            string args = UserProxyHelper.FormatUserProxyLaunchArgs(Port, PrimaryAccount, xmlRpcPort);

            AddMessage(LogMessageType.Info, "UserProxy launch command: " + command + " " + args);

            // If the user proxy was started previously, we need to end the old async command to clean things up.
            if (_userProxyCommand != null)
            {
                _userProxyCommand.EndAsyncCommand();
                _userProxyCommand = null;
            }

            // The command object is kept in a field so its Process, and that process's exit data,
            // stay reachable after the helper exits.
            _userProxyCommand = new CommandLineCommand(command, args, StartupDirectory, true);

            AddMessage(LogMessageType.Info, Melmedex.Rsm.Utilities.Locale.Message.Format("AsyncRun"));
            _userProxyCommand.AsyncRun(_hToken);

            // define the action to display error messages
            showErrorMessages = () => DisplayProcessLogsInServiceLog(_userProxyCommand);

            return _userProxyCommand.Process != null;
        }

        /// <summary>
        /// Takes the regular info that's required to start the usrerproxy and uses the CommandExpect methodology
        /// to retrieve the logs that the process prints
        /// </summary>
        /// <returns>True, if no errors</returns>
        private bool LaunchUserProxyLinuxWithLogon(int xmlRpcPort, out Action showErrorMessages)
        {
            // NOTE: the command is hard coded.  It assumes RSM is installed into .Rsm/v172/config, so the userproxy will be found at .Rsm/v172/config/tools/linux/rsmuserproxy
            var command = Path.Combine(PathHelper.RSMConfigDirectory, "tools/linux/rsmuserproxy");

            string args = UserProxyHelper.FormatUserProxyLaunchArgs(Port, PrimaryAccount, xmlRpcPort);

            // The argument string is split into a list because the expect launcher takes separate
            // arguments rather than one command line.
            var argList = ConvertibleList.CreateListOfArguments(args);
            AddMessage(LogMessageType.Special, "UserProxy launch command: " + command + " " + (string)argList);

            // If the user proxy was started previously, we need to dispose of the old CommandExpectProcess to clean things up.
            if (_userProxyCommandExpect != null)
            {
                _userProxyCommandExpect.Dispose();
                _userProxyCommandExpect = null;
            }

            string domain;
            string username;
            IdentityHelper.SplitIdentity(LogonAccount, out domain, out username);
            AddMessage(LogMessageType.Special, "Starting Process as Domain: {0} & Username: {1}", domain, username);
            var logon = new LinuxLogon();
            // The domain part of the account is dropped here because only the user name is passed
            // to the run-as call.
            _userProxyCommandExpect = logon.GetRunAsProcess(command, argList, username, Password, true);

            // Some logging stuff for help debugging if the process failed to launch
            showErrorMessages = () => DisplayProcessLogsInServiceLog(_userProxyCommandExpect);

            return _userProxyCommandExpect.Process != null;  // did we successfully launch the process?
        }

        #region logging helper functions

        public static void DisplayProcessLogsInServiceLog(CommandExpectProcess command)
        {
            if (command == null)
            {
                return;
            }

            var lines = command.GetLinesFromCache(CommandExpectProcess.OutputSource.Stdout);
            foreach (var line in lines)
            {
                LogService.Debug(line);
            }

            lines = command.GetLinesFromCache(CommandExpectProcess.OutputSource.Stderr);
            foreach (var line in lines)
            {
                LogService.Warn(line);
            }
        }

        // Different command object for unix & windows platforms
        public static void DisplayProcessLogsInServiceLog(CommandLineCommand command)
        {
            if (command == null)
            {
                return;
            }

            var lines = command.ReceivedStdOutMessages;
            foreach (var line in lines)
            {
                LogService.Debug(line);
            }

            lines = command.ReceivedStdErrMessages;
            foreach (var line in lines)
            {
                LogService.Warn(line);
            }
        }

        #endregion

        /// <summary>
        /// Forces the user proxy launcher to login as the target user and obtain an authentication token.  It does not launch a process.
        ///
        /// After a valid token is obtained, it is cached and used for subsequent launches.
        /// 
        /// This is intended to be used for guaranteeing that a launcher was valid for launching commands for external users, since that is what rsm-bg-ctrl is used externally for
        /// </summary>
        public void VerifyCredentials()
        {
            LogonUser(LogonAccount, true, loadProfile: false);
        }

        private void LogonUser(string logonIdentity, bool forceLogon, bool loadProfile = true)
        {
            // The first value decides the launch path in Launch, so it is stored even when no
            // logon follows.
            _logonRequired = forceLogon || IsLogonRequired(IdentityHelper.CurrentIdentity, logonIdentity);
            if (!_logonRequired)
            {
                return;
            }
            // after this point assume we have to attempt logon to launch userproxy

            // sanity checks
            if (String.IsNullOrEmpty(logonIdentity))
            {
                throw new SecurityException(Melmedex.Rsm.Utilities.Locale.Message.Format("UserName not provided"));
            }
            // _logonRequired is always true at this point, so this checks only that a password was
            // given.
            if (_logonRequired && Password == null)
            {
                throw new SecurityException(Melmedex.Rsm.Utilities.Locale.Message.Format("Password not provided for {0}", logonIdentity));
            }

            AddMessage(LogMessageType.Info, Melmedex.Rsm.Utilities.Locale.Message.Format("Logging on {0}...", logonIdentity));
            string domain;
            string username;
            IdentityHelper.SplitIdentity(logonIdentity, out domain, out username);
            _hToken = _logon.LogonUser(username, domain, Password, _logonType, LogonProvider.Default, false);

            // VerifyCredentials stops here, so the token is cached but the profile is not loaded
            // and the post-logon tasks are not run.
            if (!loadProfile)
            {
                return;
            }

            _logon.LoadUserProfile(username);
            _logon.WorkingDirectory = StartupDirectory;

            _logon.PostLogonTasks(username, domain, Password);
        }


        /// <summary>
        /// Compares the current user with the provided logon identity and determines if logon is required.
        /// </summary>
        /// <param name="currentUser"></param>
        /// <param name="logonIdentity"></param>
        /// <returns></returns>
        public static bool IsLogonRequired(string currentUser, string logonIdentity)
        {
            bool logonRequired = !String.IsNullOrEmpty(logonIdentity) && !currentUser.Equals(logonIdentity, StringComparison.OrdinalIgnoreCase);

            // if the account is a system account then we are required to logon
            if (currentUser.Equals(@"NT AUTHORITY\SYSTEM") || currentUser.Equals("root") || currentUser.Equals("rsmadmin"))
            {
                logonRequired = true;
            }

            // if the user asked for Windows SYSTEM/Linux root we fail - launching as SYSTEM/root is a security risk
            if (!String.IsNullOrEmpty(logonIdentity))
            {
                // The EndsWith check is case sensitive, and it also rejects any account whose name
                // ends in "SYSTEM".
                if (logonIdentity.EndsWith("SYSTEM", StringComparison.Ordinal) || logonIdentity.Equals("root"))
                {
                    throw new InvalidOperationException(Melmedex.Rsm.Utilities.Locale.Message.Format("UserProxy cannot run as {0}.", logonIdentity));
                }
            }

            return logonRequired;
        }

        private void AddMessage(LogMessageType logMessageType, string format, params object[] args)
        {
            _messages.Add(new LogMessage(logMessageType, string.Format(CultureInfo.CurrentCulture, format, args)));

            // Special messages are kept in the collection only and never reach the service log.
            if (logMessageType == LogMessageType.Special) // messages on the special channel are used for providing extra info for SADev, not to display
                return;

            // send messages to service log
            LogLevel logLevel = LogLevel.Info;

            // The message type is tested as bit flags, so a combined type takes the first matching
            // level in this order: warning, then trace, then debug.
            if ((logMessageType & LogMessageType.Error) != 0 ||
                (logMessageType & LogMessageType.Warning) != 0)
            {
                logLevel = LogLevel.Warning;
            }
            else if ((logMessageType & LogMessageType.StackTrace) != 0 ||
                     (logMessageType & LogMessageType.Verbose) != 0)
            {
                logLevel = LogLevel.Trace;
            }
            else if ((logMessageType & LogMessageType.Exception) != 0)
            {
                logLevel = LogLevel.Debug;
            }
            // The raw format and arguments are passed again, so the service log formats them
            // itself rather than reusing the string made above.
            LogService.Log(logLevel, format, args);
        }
    }
}
