/*
 * Exposes a launcher service over XML-RPC that starts, or finds already running, per-account proxy
 * processes, launches servo processes through those proxies, and answers read-only queries about
 * locally stored cluster configurations and queues. Each public entry point returns a serialized
 * web result, and exceptions become failure results instead of reaching the XML-RPC layer. A servo
 * launch first runs the proxy launch, then calls the proxy's own XML-RPC endpoint and merges the
 * proxy's URL, token and already-running flag into the servo result. Proxy launches are serialized
 * through a named mutex, and in server mode each launch first picks and registers an HTTP port
 * through an external command-line tool. An injected launcher switches the class into an
 * in-process client mode that skips port setup and listener checks.
 */
namespace Melmedex.Rsm.Web.XmlRpc
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using Melmedex.Rsm.ManagementUtilities;
    using Melmedex.Rsm.UPUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Web.Core;
    using Melmedex.Rsm.Web.Data.Inputs;
    using Melmedex.Rsm.Web.Data.Results;
    using Melmedex.Rsm.Web.Data.Results.Generic;
    using CookComputing.XmlRpc;

    /// <summary>
    /// The public XmlRpc interface for the launcher service
    /// </summary>
    public class LauncherXmlRpc : XmlRpcListener, ILauncherXmlRpc
    {
        /// <summary>
        /// Token that, only in client mode, lets the already-running credential check pass without
        /// a matching proxy token.
        /// </summary>
        internal const string XmlRpcTestingToken = "XmlRpcTestingToken";
        /// <summary>
        /// Read once when the class is first used, from the launcher settings with a default of
        /// true; when false, a request for an already running proxy is never rejected for a token
        /// mismatch.
        /// </summary>
        internal static bool TokenVerification =
            ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.TryGet(
                "TokenVerification", true);

        /// <summary>
        /// The service name to advertise over http
        /// </summary>
        public const string ServiceName = "LauncherService";

        /// <summary>
        /// Folder handed to every configuration query; each query builds a new configuration
        /// manager from it, so no configuration data is cached between calls.
        /// </summary>
        internal string ConfigurationStorageDirectory { get; set; }

        /// <summary>
        /// Null means server mode, where each launch builds its own launcher for the requested
        /// account; non-null means client mode, which changes port setup, listener checks and token
        /// checks in the private launch method.
        /// </summary>
        private readonly IProxyLauncher _launcher;

        /// <summary>
        /// Constructor
        /// </summary>
        public LauncherXmlRpc()
        {
            // The public constructor leaves the launcher unset, so XML-RPC hosting always runs in
            // server mode.
            _launcher = null;
        }

        /// <summary>
        /// Used in-process to inject a launcher, which turns on client mode for every later proxy
        /// launch on this instance.
        /// </summary>
        internal LauncherXmlRpc(IProxyLauncher launcher) : this()
        {
            _launcher = launcher;
        }

        /// <summary>
        /// Format the service address for calls
        /// </summary>
        /// <param name="machine"></param>
        /// <param name="port"></param>
        /// <param name="secure"></param>
        /// <returns></returns>
        public static string FormatServiceAddress(string machine, int port, bool secure)
        {
            string protocol = secure ? "https" : "http";
            return string.Format(CultureInfo.InvariantCulture,
                "{3}://{0}:{1}/{2}/",
                machine, port, ServiceName, protocol);
        }

        /// <summary>
        /// Return the service identifier
        /// </summary>
        /// <returns></returns>
        protected override string ServiceIdentifier()
        {
            return ServiceName;
        }

        /// <summary>
        /// Format the service prefix for http calls
        /// </summary>
        /// <param name="machine"></param>
        /// <param name="port"></param>
        /// <param name="secure"></param>
        /// <returns></returns>
        protected override string FormatServicePrefix(string machine, int port, bool secure)
        {
            return FormatServiceAddress(machine, port, secure);
        }

        /// <summary>
        /// Clears any left-over connections
        /// </summary>
        /// <param name="url"></param>
        /// <param name="openContexts"></param>
        protected override void ClearRequests(Uri url, int openContexts)
        {
            // Sends one version request to this service's own URL for each open context, so
            // openContexts 3 makes three calls and zero or a negative count makes none.
            var client = XmlRpcProxyGen.Create<ILauncherXmlRpcClient>();
            client.Url = url.OriginalString;
            client.XmlEncoding = Encoding.UTF8;
            for (int i = openContexts; i > 0; i--)
            {
                client.GetRsmVersion();
            }
        }

        /// <summary>
        /// Gets the RSM version this service is exposed through
        /// </summary>
        /// <returns></returns>
        public string GetRsmVersion()
        {
            // Wraps the configured version in a generic result so the caller gets the same
            // serialized envelope as every other call.
            var vResult = WebResult.Create<IWebVersionInfo>(new WebVersionInfo(ApplicationConfiguration.VersionInfo.Version));

            return vResult.Serialize();
        }

        /// <summary>
        /// Launch a user proxy prcocess, or return a reference to an already running one
        /// </summary>
        /// <param name="proxyLaunchData">Serialized <see cref="ProxyLaunchData"/></param>
        public string LaunchProxy(string proxyLaunchData)
        {
            // Checked before deserializing so empty input gives a plain failure message rather
            // than a parser exception.
            if (string.IsNullOrEmpty(proxyLaunchData))
            {
                return WebResult.CreateFailure<ProxyLaunchResult>("ProxyLaunchData is null or empty.").Serialize();
            }

            try
            {
                ProxyLaunchData parameters = Serializer.Deserialize<ProxyLaunchData>(proxyLaunchData);
                // The plain-text password from the payload is moved into a secure wrapper before
                // it reaches the launcher.
                SecureStringWrapper securePwd = new SecureStringWrapper(false).FromString(parameters.Password);

                return LaunchProxy(parameters.Account, securePwd, parameters.Token).Serialize();
            }
            catch (Exception e)
            {
                // Deserialization, launch and security failures all end up here as a serialized
                // failure result typed for the proxy launch data.
                return XmlRpcUtilities.CreateExceptionWebResult<ProxyLaunchResult>(e).Serialize();
            }
        }

        /// <summary>
        /// Launch a Servo process under the provided account, or return a reference to a currently running Servo
        /// </summary>
        /// <param name="servoLaunchData"><see cref="ServoLaunchData"/></param>
        /// <returns></returns>
        public string LaunchServo(string servoLaunchData)
        {
            // Empty input is rejected with a non-generic failure result before any proxy is
            // started.
            if (string.IsNullOrEmpty(servoLaunchData))
            {
                return WebResult.CreateFailure("ServoLaunchData is null or empty.").Serialize();
            }

            WebResult<ProxyLaunchResult> proxyInfo;
            try
            {
                ServoLaunchData parameters = Serializer.Deserialize<ServoLaunchData>(servoLaunchData);
                SecureStringWrapper securePwd = new SecureStringWrapper(false).FromString(parameters.Password);

                // The servo always runs through a per-account proxy, so that proxy is launched or
                // found first; its URL is needed by the retry loop below.
                proxyInfo = LaunchProxy(parameters.Account, securePwd, parameters.Token);
                if (proxyInfo.Successful())
                {
                    ProxyXmlRpc.LogXmlRpcCall(LogLevel.Debug, SystemMessage.Format("Proxy listening at {0}...", proxyInfo.Data.ProxyUrl));
                }
                else
                {
                    XmlRpcUtilities.LogException(proxyInfo.FailureMessage, proxyInfo.StackTrace);
                    // A failed proxy launch is rebuilt as a non-generic result that keeps its
                    // outcome, message and stack trace, and no servo call is made.
                    var errorResult = new WebResult(proxyInfo.Outcome, proxyInfo.FailureMessage, proxyInfo.StackTrace);
                    return errorResult.Serialize();
                }
            }
            catch(Exception e)
            {
                return XmlRpcUtilities.CreateExceptionWebResult<ServoLaunchResult>(e).Serialize();
            }

            // At most two attempts: the first exception is logged as a warning and the call is
            // repeated, and the second is returned as a failure result.
            for (int retries = 0; ; retries++)
            {
                try
                {
                    ProxyXmlRpc.LogXmlRpcCall(LogLevel.Debug, SystemMessage.Format("Launching Servo..."));

                    var proxy = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
                    proxy.Url = proxyInfo.Data.ProxyUrl;
                    proxy.XmlEncoding = Encoding.UTF8;
                    // The original serialized launch data is forwarded unchanged, so the proxy
                    // deserializes and reads the same fields itself.
                    var launchResult = proxy.LaunchServo(servoLaunchData);

                    return ProcessLaunchServoResult(launchResult, proxyInfo.Data);
                }
                catch (Exception ex)
                {
                    if (retries > 0)
                    {
                        return XmlRpcUtilities.CreateExceptionWebResult<ServoLaunchResult>(ex).Serialize();
                    }

                    ProxyXmlRpc.LogXmlRpcCall(LogLevel.Warn, SystemMessage.Format("Retrying servo launch after exception: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Expects the proxy's serialized result; a failure string is passed through untouched,
        /// while a success is rebuilt with the proxy details added.
        /// </summary>
        internal static string ProcessLaunchServoResult(string launchResult, ProxyLaunchResult proxyLaunchResult)
        {
            // Deserialized only to read the outcome and to enrich the success data; a failure
            // string is returned as it came in.
            WebResult<ServoLaunchResult> wResult = Serializer.Deserialize<WebResult<ServoLaunchResult>>(launchResult);

            ProxyXmlRpc.LogXmlRpcCall(LogLevel.Debug, wResult.Outcome == ServiceCallOutcome.Success
                ? SystemMessage.Format("Servo running at PID {0}", wResult.Data.ServoProcessId)
                : SystemMessage.Format("Servo launch failed: {0}", wResult.FailureMessage));

            //if not successful, just return the wResult
            if (wResult.Outcome != ServiceCallOutcome.Success) return launchResult;
            //if successful,
            //copy the serialized launchResult, 
            //add the proxy launch result properties to it, 
            //and return it to the client for XmlRpc deserialization
            wResult.Data.ProxyUrl = proxyLaunchResult.ProxyUrl;
            // The token handed back is the proxy's own token from the launch, which a caller can
            // send on later launches to pass the already-running check.
            wResult.Data.ProxyToken = proxyLaunchResult.Token;
            wResult.Data.ProxyAlreadyRunning = proxyLaunchResult.AlreadyRunning;
            // A new success result is built from the enriched data, so any extra fields of the
            // incoming envelope are not carried over.
            return WebResult.Create(wResult.Data).Serialize();
        }

        /// <summary>
        /// Gets a list of the cluster configurations that have been configured locally.
        /// </summary>
        /// <returns>A serialized WebResult of a List of ClusterConfigurationDetails</returns>
        public string GetClusterConfigurations()
        {
            // Every query goes through the catch-all wrapper, so an unreadable folder or a missing
            // configuration comes back as a typed failure result.
            return CatchAllInvoke(() => GetClusterConfigurationsEx(ConfigurationStorageDirectory));
        }


        /// <summary>
        /// Gets the configured cluster configured on this client with some basic information about the configuration.
        /// </summary>
        /// <returns>A serialized WebResult of a List of ClusterConfigurationInformation</returns>
        public string GetClusterConfigurationsWithInformation()
        {
            return CatchAllInvoke(() => GetClusterConfigurationsWithInformationEx(ConfigurationStorageDirectory));
        }

        /// <summary>
        /// Gets a particular cluster configuration by name.
        /// </summary>
        /// <param name="clusterConfigurationName">The name of the cluster configuration to get the settings from.</param>
        /// <returns>A serialized WebResult of a ClusterConfiguration</returns>
        public string GetClusterConfiguration(string clusterConfigurationName)
        {
            return CatchAllInvoke(() => GetClusterConfigurationEx(ConfigurationStorageDirectory, clusterConfigurationName));
        }

        /// <summary>
        /// Gets all configured queues by cluster configuration name.
        /// </summary>
        /// <param name="configurationName">The name of the cluster configuration to get the queues from.</param>
        /// <returns>A serialized WebResult of a List of QueueInformation</returns>
        public string GetQueues(string configurationName)
        {
            // The name is matched exactly against configuration names; an unknown name becomes a
            // failure result through the wrapper.
            return CatchAllInvoke(() => GetQueuesEx(configurationName));
        }

        /// <summary>
        /// Gets a list of all configured queues.
        /// </summary>
        /// <returns>A serialized WebResult of a List of ConfiguredQueue</returns>
        public string GetConfiguredQueues()
        {
            return CatchAllInvoke(() => GetConfiguredQueuesEx(ConfigurationStorageDirectory));
        }

        #region Internals

        /// <summary>
        /// Holds the shared named mutex for the whole launch, so concurrent requests for any
        /// account are handled one at a time.
        /// </summary>
        private WebResult<ProxyLaunchResult> LaunchProxy(string account, SecureStringWrapper securePwd, string clientToken)
        {
            ProxyXmlRpc.LogXmlRpcCall("LaunchProxy START: {0}", account);

            bool mutexCreatedNew;
            // Asks for initial ownership: if the mutex is new this thread already owns it,
            // otherwise it must wait below.
            using (IMutex mutex = MutexFactory.CreateMutex(true, "UserProxyXmlRpcLock", out mutexCreatedNew))
            {
                try
                {
                    if (!mutexCreatedNew)
                    {
                        // Waits in one-second slices so a debug line is logged every second until
                        // the current holder releases.
                        while (!mutex.WaitOne(1000))
                        {
                            LogService.Debug("LaunchProxy {0}:{1} is waiting on the UserProxyXmlRpc Mutex...", account, clientToken);
                        }
                    }

                    //If a proxy launcher implementation has been provided to the XmlRpc class then we are in client mode, meaning the proxy is being
                    //launched explicitly within the same process (i.e. for testing) and not via an actual Xml-rpc request to this same class.
                    bool clientMode = _launcher != null;
                    // In server mode a fresh launcher is built for the requested account on every
                    // call.
                    IProxyLauncher proxyLauncher = _launcher ?? new ProxyLauncher(account, null);

                    proxyLauncher.SetPassword(securePwd);

                    //If proxy XmlRpc port has already been configured (this is how the proxy does it when launched under alternate user) then skip port configuration
                    int port = clientMode ? 1 : ConfigureProxyXmlRpcPort(account);
                    // The returned tuple supplies the proxy token as Item1, the listening port as
                    // Item3 and the already-running flag as Item4.
                    var proxyInfo = proxyLauncher.LaunchProxyProcess(port);

                    // The proxy address always uses plain http and this machine's host name, with
                    // the port the launcher reports rather than the one requested.
                    string url = ProxyXmlRpc.FormatServiceAddress(Dns.GetHostName(), proxyInfo.Item3, false);

                    if (proxyInfo.Item4)
                    {
                        ProxyXmlRpc.LogXmlRpcCall("Proxy was already running.");
                    }

                    ProxyXmlRpc.LogXmlRpcCall("LaunchProxy: {0}", url);

                    // In server mode a proxy that does not answer a version call is treated as a
                    // failed launch, and the exception becomes a failure result in the public
                    // callers.
                    if (!clientMode && !VerifyProxyXmlRpc(url))
                        throw new InvalidOperationException(
                            Message.Format("Proxy XmlRpc listener did not respond."));

                    ProxyXmlRpc.LogXmlRpcCall("LaunchProxy: XmlRpc verified");

                    // Only a reused proxy is checked; the launch is refused when verification is
                    // on, the caller is not the client-mode test token, the supplied token differs
                    // from the proxy's token, and the account credentials fail to validate.
                    if (TokenVerification && proxyInfo.Item4 &&
                        !(clientMode && clientToken == XmlRpcTestingToken) &&
                        clientToken != proxyInfo.Item1 &&
                        !proxyLauncher.ValidateCredentials())
                        throw new SecurityException(
                            Message.Format("Authentication failed for account {0}", account));

                    ProxyXmlRpc.LogXmlRpcCall("LaunchProxy END: {0}", account);

                    return WebResult.Create(new ProxyLaunchResult(url, proxyInfo.Item1, proxyInfo.Item4));
                }
                finally
                {
                    // Released on every path, including thrown security and listener errors, so
                    // queued launches can continue.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Makes one version call against the proxy URL; any network error escapes to the caller
        /// and is turned into a failure there.
        /// </summary>
        private static bool VerifyProxyXmlRpc(string proxyUrl)
        {
            var proxy = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
            proxy.Url = proxyUrl;
            proxy.XmlEncoding = Encoding.UTF8;
            String version = proxy.GetRsmVersion();

            IWebResult webResult = Serializer.DeserializeWebResult(version);
            return webResult.Outcome == ServiceCallOutcome.Success;
        }

        /// <summary>
        /// The generic type lets a thrown exception still produce a result typed like the success
        /// case, so the client can deserialize either one the same way.
        /// </summary>
        private static string CatchAllInvoke<TWebResultDataType>(Func<WebResult<TWebResultDataType>> func)
        {
            try
            {
                return func.Invoke().Serialize();
            }
            catch (Exception ex)
            {
                return XmlRpcUtilities.CreateExceptionWebResult<TWebResultDataType>(ex).Serialize();
            }
        }

        /// <summary>
        /// Returns only configuration names, in the order the manager lists them; no stored
        /// configurations gives an empty list.
        /// </summary>
        internal static WebResult<List<string>> GetClusterConfigurationsEx(string configurationStorageDirectory)
        {
            ConfigurationManager configs = new ConfigurationManager(configurationStorageDirectory);

            var configurations = configs.Configurations;
            var configurationNames = new List<string>();
            configurationNames.AddRange(configurations.Select(config => config.Name));

            return WebResult.Create(configurationNames);
        }

        internal static WebResult<WebClusterConfiguration> GetClusterConfigurationEx(string configurationStorageDirectory, string clusterConfigurationName)
        {
            ConfigurationManager configs = new ConfigurationManager(configurationStorageDirectory);

            ClusterConfiguration configuration;
            // A missing name throws instead of returning an empty result, and the catch-all
            // wrapper turns that into a failure.
            if (!configs.TryGetConfiguration(clusterConfigurationName, out configuration))
            {
                throw new ArgumentException(SystemMessage.Format("Cluster configuration {0} not found.", clusterConfigurationName));
            }

            // Converts the job-management configuration into its web form before it is serialized.
            var webConfiguration = WebClusterConfiguration.JobManagementToWeb(configuration);

            return WebResult.Create(webConfiguration);
        }

        internal static WebResult<List<ClusterConfigurationInformation>> GetClusterConfigurationsWithInformationEx(string configurationStorageDirectory)
        {
            ConfigurationManager configs = new ConfigurationManager(configurationStorageDirectory);

            var configurations = configs.Configurations;
            var queues = configs.Queues;

            var configurationInformations = new List<ClusterConfigurationInformation>();

            foreach (var configuration in configurations)
            {
                // Matches queues to configurations by name, so a configuration with no queues
                // still appears, with an empty queue list.
                var associatedQueues = queues.Where(queue => queue.ClusterConfigurationName == configuration.Name).Select(queue => new QueueInformation(queue.Name, queue.Enabled)).ToList();
                configurationInformations.Add(new ClusterConfigurationInformation(configuration.Name, associatedQueues));
            }

            return WebResult.Create(configurationInformations);
        }

        private WebResult<List<QueueInformation>> GetQueuesEx(string configurationName)
        {
            ConfigurationManager configs = new ConfigurationManager(ConfigurationStorageDirectory);

            // Takes the first configuration with an exactly equal name; none found throws, which
            // the wrapper reports as a failure.
            var config = configs.Configurations.FirstOrDefault(cfg => cfg.Name == configurationName);
            if (config == null)
            {
                throw new InvalidOperationException("Cluster configuration not found");
            }
            var queues = configs.Queues;

            // Both enabled and disabled queues are returned, each with its enabled flag.
            var queueInformations = queues.Where(queue => queue.ClusterConfigurationName == config.Name).Select(queue => new QueueInformation(queue.Name, queue.Enabled)).ToList();

            return WebResult.Create(queueInformations);
        }

        internal static WebResult<List<ConfiguredQueue>> GetConfiguredQueuesEx(string configurationStorageDirectory)
        {
            ConfigurationManager configs = new ConfigurationManager(configurationStorageDirectory);

            var queues = configs.Queues;
            // Only enabled queues are kept, so every entry in the result carries an enabled flag
            // of true.
            var configuredQueues = queues.Where(queue => queue.Enabled).Select(queue => new ConfiguredQueue(queue.Name, queue.Enabled, queue.ClusterConfigurationName, queue.ClusterQueueName, queue.ClusterType)).ToList();

            return WebResult.Create(configuredQueues);
        }

        /// <summary>
        /// Prefers a port that is already registered, then falls back to a configured range or any
        /// free TCP port, and registers only a newly chosen port.
        /// </summary>
        private static int ConfigureProxyXmlRpcPort(string account)
        {
            if (string.IsNullOrEmpty(account)) throw new ArgumentNullException("account");

            // On Unix this is null, so the reuse step is skipped and a new port is always chosen.
            int[] ports = GetExistingPortsFromNetsh();

            if (ports != null && ports.Length > 0)
            {
                // A return of zero means no listed port is free, so the code falls through to pick
                // a new one.
                int port = NetworkHelper.FindAvailablePort(ports);
                if (port != 0)
                {
                    return port;
                }
            }

            // The range setting is optional; without it the parsed range starts at zero.
            string range = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.TryGet<string>("ProxyXmlRpcPortRange", null);

            int[] portRange = NetworkHelper.ParsePortRange(range);

            int newPort;
            // A zero first element marks "no range", e.g. a missing setting, and any free TCP port
            // is taken instead.
            if (portRange[0] == 0) //check for existence of zero port instead of null
            {
                newPort = NetworkHelper.GetFreeTcpPort();
            }
            else
            {
                //definitely in range scope
                newPort = NetworkHelper.FindAvailablePort(portRange[0], portRange[1]);

                // Zero means every port in the configured range is busy, which ends the launch
                // with an error rather than going outside the range.
                if (newPort == 0)
                {
                    throw new InvalidOperationException(
                        Message.Format("Could not find available port in specified range {0}-{1}", portRange[0],
                            portRange[1]));
                }
            }

            // A new port must be registered before the proxy can listen on it; a non-zero tool
            // exit fails the launch.
            if (!ConfigureNetshUrlacl(newPort))
            {
                throw new InvalidOperationException(Message.Format("Failed to configure http port.  Launcher may not be running as service."));
            }

            return newPort;
        }

        /// <summary>
        /// Registers the port by running the bundled command-line tool and treats exit code zero as
        /// success.
        /// </summary>
        private static bool ConfigureNetshUrlacl(int port)
        {
            //netsh only available on windows, and rsm.exe now installs a service on linux....
            if(Environment.OSVersion.Platform == PlatformID.Unix) return true;

            var rsmPath = Path.Combine(PathHelper.RSMBinDirectory, "rsm.exe");
            string args = string.Format(CultureInfo.InvariantCulture, "xmlrpc add -port {0}", port);

            var processStartInfo = new ProcessStartInfo(rsmPath, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (var process = Process.Start(processStartInfo))
            {
                if (process == null) throw new InvalidOperationException("rsm.exe did not start");
                // Standard output is read to its end before waiting for exit, so a full output
                // pipe cannot block the child while this thread waits.
                while (!process.StandardOutput.EndOfStream)
                {
                    var line = process.StandardOutput.ReadLine();
                    ProxyXmlRpc.LogXmlRpcCall(LogLevel.Trace, line);
                }

                process.WaitForExit();
                // Only the exit code decides success; the logged output does not.
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Lists already registered ports by running the tool in ports-only mode and parsing one
        /// port per line.
        /// </summary>
        private static int[] GetExistingPortsFromNetsh()
        {
            //netsh only available on windows, and rsm.exe now installs a service on linux....
            if (Environment.OSVersion.Platform == PlatformID.Unix) return null;

            var rsmPath = Path.Combine(PathHelper.RSMBinDirectory, "rsm.exe");

            var processStartInfo = new ProcessStartInfo(rsmPath, "xmlrpc show -portsOnly")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Stays empty if the tool prints nothing numeric, which the caller treats the same as
            // no registered ports.
            var portsFound = new List<int>();

            using (var process = Process.Start(processStartInfo))
            {
                if (process == null) throw new InvalidOperationException("rsm.exe did not start");
                while (!process.StandardOutput.EndOfStream)
                {
                    var line = process.StandardOutput.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        int port;
                        // Lines that are not whole integers are skipped, so output "8080", "" and
                        // "header" gives just [8080].
                        if (Int32.TryParse(line, out port))
                        {
                            portsFound.Add(port);
                        }
                    }
                }

                // The exit code is not checked here; whatever parsed before exit is returned.
                process.WaitForExit();
            }

            return portsFound.ToArray();
        }

        #endregion
    }
}
