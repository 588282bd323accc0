/*
 * Static helpers that keep one UserProxyLauncher per primary/logon account pair, build names and
 * command-line switches for user proxy processes, and reach running proxies. Launchers live in a
 * lock-guarded dictionary keyed by the name MakePortFileName builds. GetUserProxyLauncher creates
 * or reuses one and refreshes its accounts and password on every call, while StopAllUserProxies
 * shuts each one down. GetRunningPortAndPid reads a port and pid from a memory-mapped file under
 * that same name and treats a dead process as not running. GetUserProxy connects over .NET
 * Remoting TCP and checks that the remote object answers.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.Remoting;
using Melmedex.Rsm.Utilities;
using System.Globalization;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.UPUtilities
{
    public static class UserProxyHelper
    {
        static readonly object _proxyLaunchersLock = new object();
        /// <summary>
        /// Keyed by the upper-cased port-file name; nothing in this class removes entries.
        /// </summary>
        static readonly Dictionary<string, UserProxyLauncher> _proxyLaunchers = new Dictionary<string, UserProxyLauncher>();

        public static void StopAllUserProxies()
        {
            lock (_proxyLaunchersLock)
            {
                // Every launcher is shut down while the lock is held, so none can be added or
                // swapped during the sweep.
                foreach (KeyValuePair<string, UserProxyLauncher> kvp in _proxyLaunchers)
                {
                    UserProxyLauncher launcher = kvp.Value;
                    launcher.Shutdown();
                }
            }
        }

        public static string MakePortFileName(string primary, string alternate)
        {
            if (String.IsNullOrEmpty(primary))
            {
                throw new ArgumentNullException("primary");
            }

            if (String.IsNullOrEmpty(alternate))
            {
                alternate = primary;
            }

            // The name has the form UserProxy<service version>_<primary>_<alternate>, with each
            // account first passed through FileNameValidForm. An empty alternate repeats the
            // primary.
            string portFile = string.Format(CultureInfo.InvariantCulture,
                "UserProxy{0}_{1}_{2}",
                ApplicationConfiguration.VersionInfo.ServiceVersionString,
                IdentityHelper.FileNameValidForm(primary),
                IdentityHelper.FileNameValidForm(alternate));

            // Upper-casing makes account names that differ only in letter case map to one file
            // name and one dictionary key.
            return portFile.ToUpperInvariant();
        }

        internal static UserProxyLauncher GetUserProxyLauncher(string primary, string alternate, SecureStringWrapper pword)
        {
            if (String.IsNullOrEmpty(primary))
            {
                throw new ArgumentNullException("primary");
            }

            // The same defaulting as MakePortFileName, so a missing alternate reuses the primary
            // account's launcher.
            if (String.IsNullOrEmpty(alternate))
            {
                alternate = primary;
            }

            lock (_proxyLaunchersLock)
            {
                string portFile = MakePortFileName(primary, alternate);
                UserProxyLauncher upl;

                // Since LaunchProxy is possibly being called repeatedly, make launcher an instance property
                // so that upl.Launch() can determine if a LaunchOperation is already in progress and wait for it to complete
                if (! _proxyLaunchers.TryGetValue(portFile, out upl))
                {
                    // A launcher is made on the first request for a name and stored, so later
                    // requests for the same pair get the same instance.
                    upl = new UserProxyLauncher(0);
                    _proxyLaunchers.Add(portFile, upl);
                }
                // These are overwritten on every call, even for an existing launcher, so the
                // latest caller's accounts and password replace the stored ones.
                upl.PrimaryAccount = primary;
                upl.LogonAccount = alternate;
                upl.Password = pword;
                return upl;
            }
        }

        public static IUserProxy GetUserProxy(string machine, int port)
        {
            if (string.IsNullOrEmpty(machine))
            {
                // An empty machine name means the local host.
                machine = Dns.GetHostName();
            }

            string uri = String.Format(CultureInfo.CurrentCulture, "tcp://{0}:{1}/UserProxy", machine, port);
            try
            {
                // Activator.GetObject only builds a remoting proxy without contacting the server.
                // Reading ProcessId forces a real call, so an unreachable host fails here and a
                // zero id yields null.
                IUserProxy proxy = Activator.GetObject(typeof(IUserProxy), uri) as IUserProxy;
                if (proxy != null)
                {
                    // Verify the proxy object is responding
                    if (proxy.ProcessId != 0)
                    {
                        return proxy;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                string message = SystemMessage.Format("Failed to reach UserProxy at {0}: {1}", uri, e.Message);
                LogService.Log(LogLevel.Error, message);
                // Any failure is logged and rethrown as a RemotingException carrying the original
                // as its inner exception.
                throw new RemotingException(message, e);
            }
        }

        internal static Tuple<int, int> GetRunningPortAndPid(string primary, string alternate)
        {
            string portFile = MakePortFileName(primary, alternate);

            var tuple = MemoryMappedFileWrapper.GetPortAndPid(portFile);

            // port from file will be 0 if port file doesn't exist or can't be read
            if (tuple.Item1 == 0)
            {
                // (0, 0) is the "not running" result for both a missing file and a stale one.
                return new Tuple<int, int>(0, 0);
            }

            // we have a port, but was UserProxy shut down without emptying the port file?
            // (port file was not empty but referenced UserProxy process; we won't empty it if we shut it down properly)
            // if so UserProxy is not really running 
            if ( ! ProcessHelper.IsProcessRunning(tuple.Item2))
            {
                LogService.Log(LogLevel.Debug, "Port file exists but UserProxy not running");
                return new Tuple<int, int>(0, 0);
            };

            // port file not empty && process is running -- return port and pid
            return tuple;
        }

        // a port value of 0 leaves the port switch out
        public static string FormatUserProxyLaunchArgs(int port, string primaryAccount, int xmlRpcPort)
        {
            // Only the later switches start with a space, so nulls from zero ports concatenate as
            // empty. Example: port 9000 with xmlRpcPort 0 gives "-port 9000 -primary <account>";
            // port 0 leaves a leading space.
            string launchArgs = FormatUserProxyLaunchPortArg(port);
            launchArgs += FormatUserProxyLaunchPrimaryAccountArg(primaryAccount);
            launchArgs += FormatUserProxyLaunchXmlRpcArg(xmlRpcPort);
            return launchArgs;
        }

        static string FormatUserProxyLaunchPortArg(int port)
        {
            if (port != 0)
            {
                return String.Format(CultureInfo.CurrentCulture, "-port {0}", port);
            }
            return null;
        }

        static string FormatUserProxyLaunchPrimaryAccountArg(string primaryAccount)
        {
            if (string.IsNullOrEmpty(primaryAccount))
            {
                throw new ArgumentNullException("primaryAccount");
            }
            // An account containing whitespace is quoted on other platforms but rejected on Unix
            // with NotSupportedException.
            bool needs_quotes = primaryAccount.Any(char.IsWhiteSpace);
            if( needs_quotes && System.Environment.OSVersion.Platform == PlatformID.Unix) 
            {
                throw new NotSupportedException("RSM does not support Linux accounts with whitespace.");
            }
            string baseSwitch = needs_quotes ? " -primary \"{0}\"" : " -primary {0}";
            return string.Format(CultureInfo.CurrentCulture, baseSwitch, IdentityHelper.FileNameValidForm(primaryAccount));
        }

        static string FormatUserProxyLaunchXmlRpcArg(int port)
        {
            if (port != 0)
            {
                return string.Format(CultureInfo.CurrentCulture, " -xmlrpc {0}",port);
            }
            return null;
        }

        internal static bool IsUserProxyRunningForUser(string primaryAccount, string logonAccount)
        {
            // look for processes running MisaLix.UPHost.exe with arguments indicated this PrimaryAccount.
            string arguments = FormatUserProxyLaunchPrimaryAccountArg(primaryAccount);
            // The launch switch text is the search pattern, so finding a host depends on it
            // matching what FormatUserProxyLaunchPrimaryAccountArg produced at launch.
            int[] pids = ProcessHelper.ProcessesByNameAndUser("MisaLix.UPHost.exe",
                arguments, logonAccount, true);            

            if(pids.Length == 0)
            {
                LogService.Log(LogLevel.Trace,
                    SystemMessage.Format("No UserProxy processes having arguments \"{0}\" found for account {1}",
                              arguments, logonAccount));
                return false;
            }

            // check for a matching host running from this install
            return pids.Any(pid =>
                ProcessHelper.ProcessIsRunningFromThisInstall(pid, Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)));
        }

        /// <summary>
        /// Callback shape for passing on a message with its type, source, numeric id and text.
        /// </summary>
        internal delegate void AddMessageCallback(
           LogMessageType mType, LogMessageSource mSource,
           int msgId, string message);
    }
}
