using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Remoting;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.GeneralUtilities.Encryption;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Remoting;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities
{
    public static class Utilities
    {
        public static bool ValidateJobName(string jobName)
        {
            // The first character is checked separately below, so this pattern alone still accepts
            // names that start with a symbol.
            const string ValidCharactersRegex = @"^[\w~#%',=/\^\&\(\)\-\+\<\>\.]+$";
            const string ValidCharactersForError = "~#%^&,\'()-_+=/<>";

            // A name of exactly 15 characters passes and 16 fails, which matches the "less than
            // 16" wording of the error.
            var maxJobNameLength = 15;

            // 1. null or empty should be ok
            if (string.IsNullOrEmpty(jobName))
            {
                // Null or empty means no name was given, so it counts as valid rather than raising
                // an error.
                return true;
            }

            // 2. length must be <= 'maxJobNameLength'
            if (jobName.Length > maxJobNameLength)
            {
                throw new JobOperationException(
                    Locale.Message.Format(
                        "Shorten the entered RSM job name '{0}'. The job name must be less than 16 characters long.",
                        jobName));
            }

            // 3. must pass the regular expression
            var regex = new Regex(ValidCharactersRegex);
            if (!regex.IsMatch(jobName))
            {
                throw new JobOperationException(
                    Locale.Message.Format(
                        "Remove invalid character(s) from the entered RSM job name '{0}'. The job name can contain letters, numbers, and the characters '{1}'.",
                        jobName,
                        ValidCharactersForError));
            }

            // 4. First character must be alphanumeric
            if (!char.IsLetterOrDigit(jobName[0]))
            {
                throw new JobOperationException(
                    Locale.Message.Format(
                        "Change the first character of the entered RSM job name '{0}'. The job name must begin with a letter or a number.",
                        jobName));
            }

            return true;
        }

        /// <summary>
        /// The remote object is always non-null on return; a zero port or a failed activation
        /// throws RemotingException instead.
        /// </summary>
        private static T ActivateRemoteObject<T>(int port, string machine, object[] constructorArgs, bool logErrors = true)
            where T : class, IOptimizedRemotingObject
        {
            var format = "Creating {2} on {0}:{1}";
            LogService.Log(LogLevel.Info, string.Format(CultureInfo.InvariantCulture, format, machine, port, typeof(T)));

            // Zero is the value the proxy-port methods return for a local host, so it must never
            // be used as a remote endpoint.
            if (port == 0)
            {
                throw new RemotingException(
                    string.Format(CultureInfo.InvariantCulture, "Attempt to create object {0} but port is zero", typeof(T)));
            }

            var result = RemotingUtilities.ActivateRemoteObject<T>
                ("JobManagementService", constructorArgs, machine, port, logErrors);
            if (result == null)
            {
                throw new RemotingException(
                    string.Format(
                    CultureInfo.InvariantCulture, 
                    "Object {0} not created at {1}:{2}",
                    typeof(T),
                    machine,
                    port));
            }

            return result;
        }

        /// <summary>
        /// Local interaction is used for an external protocol, the local machine or a URL
        /// destination; only a plain remote host name goes through the proxy.
        /// </summary>
        internal static bool UseLocalJobInteraction(bool usingExternalProtocal, string destinationMachine)
        {
            return (
                usingExternalProtocal ||
                NetworkUtilities.IsLocalMachine(destinationMachine) || 
                NetworkUtilities.IsUrl(destinationMachine)
                );
        }

        /// <summary>
        /// Returns 0 for a local submit host, otherwise the port of a newly launched proxy; the
        /// launch is repeated on every call because nothing is cached here.
        /// </summary>
        internal static int GetUserProxyPort(string passwordDestination, string submitHost)
        {
            // If we will run locally, then we do not have to use UserProxy to impersonate any user.
            if (NetworkUtilities.IsLocalMachine(submitHost))
            {
                return 0;
            }

            // If the server is running as a service then we need to instruct the launch service on the machine to 
            // attempt to start a new instance of the UserProxyMain after changing identification. If successful then 
            // the process identification and port number of the UserProxyMain is obtained. This port and other data is 
            // then used to access the server.  
            var data = InitalizeUserProxyWithPasswordFromCache(passwordDestination, submitHost);

            // Item2 is the port and Item1 is the process identifier; both must be present, or the
            // launch is treated as failed.
            if (data.Item2 == 0)
            {
                throw new InvalidOperationException(Locale.Message.Format(
                    "Proxy process port could not be determined. Probably couldn't be started."));
            }

            if (string.IsNullOrEmpty(data.Item1))
            {
                throw new InvalidOperationException(Locale.Message.Format(
                    "Proxy process identifier could not be determined. Probably couldn't be started."));
            }

            return data.Item2;
        }

        // Need a catchall Exception, so we capture exceptions from UserProxyMainStub.
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Exception was logged and needs to be rethrown")]
        internal static int GetUserProxyPort(Id jobId, IHistoryManager jobHistory, string passwordDestination, string submitHost)
        {
            // If we will run locally, then we do not have to use UserProxy to impersonate any user.
            if (NetworkUtilities.IsLocalMachine(submitHost))
            {
                return 0;
            }

            // If it has an URL (ex. http://servername:port) then we convert it to the host name of the current machine
            if (NetworkUtilities.IsUrl(submitHost))
            {
                // URL submit hosts are reduced to a host name here because remoting activation
                // needs a machine name and not a URL.
                submitHost = NetworkUtilities.GetHostNameFromUrl(submitHost);
            }

            // First we need to check if a cached proxy port is present in the job store file.
            var cachedProxyPort = jobHistory.GetCachedProxyData(jobId);

            // If we found a cached proxy port on a remote machine, check if we can connect to it
            if (cachedProxyPort.Item1 != 0)
            {
                // A RemotingException means the cached proxy is gone or unreachable, so the code
                // falls through and launches a new one; any other exception is logged and
                // rethrown.
                try
                {
                    // Errors are not logged by the activation because an unreachable cached proxy
                    // is an expected case.
                    var proxyVerifier = ActivateRemoteObject<ProxyVerifier>(cachedProxyPort.Item1, submitHost, 
                       null, false);

                    // The cached identifier has to match, so a different process that now listens
                    // on the same port is not reused.
                    if (proxyVerifier.Verify(cachedProxyPort.Item2))
                    {
                        return cachedProxyPort.Item1;
                    }
                }
                catch (RemotingException)
                {
                }
                catch (Exception e)
                {
                    LogService.Log(LogLevel.Error, Locale.SystemMessage.Format("Exception verifying remote proxy: {0}", e.Message));
                    throw;
                }
            }

            // When we can't use a remote cached proxy, get a new one
            var newProxyPort = InitalizeUserProxyWithPasswordFromCache(passwordDestination, submitHost);

            if (newProxyPort.Item2 == 0)
            {
                throw new InvalidOperationException(Locale.Message.Format(
                    "Proxy process port could not be determined. Probably couldn't be started."));
            }

            if (string.IsNullOrEmpty(newProxyPort.Item1))
            {
                throw new InvalidOperationException(Locale.Message.Format(
                    "Proxy process identifier could not be determined. Probably couldn't be started."));
            }

            // The new port and identifier are cached only after both were validated, so a later
            // call can try to reuse this proxy.
            jobHistory.SetCachedProxyData(jobId, newProxyPort.Item2, newProxyPort.Item1);

            return newProxyPort.Item2;
        }

        /// <summary>
        /// Encrypts the password under the current user and registers it with the launcher on the
        /// machine; the caller owns the returned launcher and must dispose it.
        /// </summary>
        internal static ProxyLauncher InitializeProxyLauncher(string username, SecureStringWrapper password, 
            string machine)
        {
            // check inputs
            if (string.IsNullOrWhiteSpace(username)) { throw new ArgumentException("username can not be null or empty"); }
            if (password == null) { throw new ArgumentNullException("password"); }
            if (string.IsNullOrEmpty(machine)) { throw new ArgumentNullException("machine"); }

            // Get connection details
            var port = AppSettingsConfiguration.GetSection("LauncherService").Get<int>("Port");

            // Create a proxylauncher
            var constructorArgs = new object[] { IdentityHelper.CurrentIdentity, null };
            var launcher = RemotingUtilities.ActivateRemoteObject<ProxyLauncher>(
                "LauncherService", constructorArgs, machine, port);

            // Check to see if it's backward compatible
            CheckLauncherVersionOkay(launcher, machine);

            // check that the credentials can be encrypted
            Melmedex.Rsm.Utilities.Credentials.Utilities.CheckIfCurrentUserCanEncryptCredentials(true);

            // add entry to launcher's password store
            var passwordEntry = new PasswordEntry(IdentityHelper.CurrentIdentity, username,
                EncryptionUtilities.EncryptSecureString(password, username, true), new List<string>());

            try
            {
                RegisterClientPasswordWithLauncher(launcher, passwordEntry);
            }
            finally
            {
                // The entry holds encrypted credentials, so it is disposed even when registration
                // throws.
                if (passwordEntry != null) { passwordEntry.Dispose(); }
            }

            // result
            return launcher;
        }

        /// <summary>
        /// A launcher that cannot report its version is accepted as an older build; only a reported
        /// version below the minimum is rejected.
        /// </summary>
        private static void CheckLauncherVersionOkay(ProxyLauncher launcher, string machine)
        {
            var versionInfo = new VersionInfo();

            Version launcherVersion;
            try { launcherVersion = launcher.LauncherVersion; }
            catch (RemotingException) { return; } // if it fails to get version from launcher, then it's an old launcher

            if (versionInfo.LauncherMinimumVersion > launcherVersion)
            {
                throw new InvalidOperationException(
                    Locale.Message.Format(
                        "Launcher Service version {1} running on {2} is not compatible with client version {0}.",
                        versionInfo.Version.ToString(),
                        launcherVersion.ToString(),
                        machine));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Exception was logged and needs to be rethrown")]
        private static DataSet<string, int, int, bool> InitalizeUserProxyWithPasswordFromCache(string passwordDestination, string submitHost)
        {
            // Throws InvalidCredentialException when no credentials are cached for the
            // destination; the password is disposed on every path.
            var credCache = CredentialCacheFactory.GetCredentialCache();

            // First check cached passwords
            SecureStringWrapper password = null;
            string username;
            bool successfulLookup;
            try
            {
                successfulLookup = credCache.TryGetCredentialsFromCache(passwordDestination, out username, out password);
                if (!successfulLookup)
                {
                    throw new InvalidCredentialException(
                        Locale.Message.Format("Credentials not cached for destination: {0}", passwordDestination));
                }

                // The launcher is disposed once the launch result is returned, so the remote
                // connection stays open only for this one call.
                using (var proxyLauncher = InitializeProxyLauncher(username, password, submitHost))
                {
                    // Launching the UserProxy process is time consuming, so we get the result, and disconnect.
                    return proxyLauncher.LaunchProxyProcess(0);
                }
            }
            finally
            {
                if (password != null) { password.Dispose(); }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Object will be disposed")]
        private static void RegisterClientPasswordWithLauncher(IProxyLauncher launcher, PasswordEntry passwordEntry)
        {
            // These start as null so that the finally block can clear whatever was created before
            // a failure partway through.
            List<byte> encryptedBlobForLauncher = null;
            byte[] packetDataForLauncher = null;
            List<byte> encryptedBlobForProxy = null;
            byte[] packetDataForProxy = null;

            try
            {
                // get public key from launcher
                byte[] publicKeyPacketData;
                // The launcher's public key is fetched first, because both payloads are encrypted
                // for transport with it.
                launcher.SecurityHandshake(out publicKeyPacketData);

                // encrypt blob for launcher
                encryptedBlobForLauncher = passwordEntry.ChangeEncryptionFromLocalToTransport(publicKeyPacketData, true, false);
                // convert encrypted blob to array to transport
                packetDataForLauncher = encryptedBlobForLauncher.ToArray();
                // dump password entry object into GPB, encrypt with launcher public key, and set to pass across
                encryptedBlobForProxy = passwordEntry.ToPacketData(true);
                // convert encrypted blob to array to transport
                packetDataForProxy = encryptedBlobForProxy.ToArray();

                // The launcher payload and the proxy payload are sent together in one call.
                launcher.SetPassword(packetDataForLauncher, packetDataForProxy);
            }
            finally
            {
                // The list and array copies are cleared separately, because ToArray gives a second
                // buffer that holds the same encrypted bytes.
                EncryptionHelper.SecureClear(encryptedBlobForLauncher);
                EncryptionHelper.SecureClear(packetDataForLauncher);
                EncryptionHelper.SecureClear(encryptedBlobForProxy);
                EncryptionHelper.SecureClear(packetDataForProxy);
            }
        }
    }
}
