/*
 * Runs the launcher either as a Windows service or directly, with OnStart and non-service callers
 * both going through Start. Start configures TCP remoting on the configured port, registering
 * HostController as a singleton and ProxyLauncher as client-activated, then optionally starts the
 * XML-RPC API and sets Python environment variables before returning the port. The XML-RPC
 * listener is shared with HostController through its static XmlRpcApi field, so either side can
 * stop it. OnStop, OnShutdown and NonServiceStop stop and dispose that listener, clear the field
 * and call UserProxyHelper.StopAllUserProxies.
 */
namespace Melmedex.Rsm.Launcher
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Net;
    using System.Runtime.Remoting;
    using System.ServiceProcess;

    using Melmedex.Rsm.ManagementUtilities;
    using Melmedex.Rsm.UPUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Remoting;
    using LogLevel = Melmedex.Rsm.Utilities.LogLevel;
    using Message = Melmedex.Rsm.Utilities.Locale.Message;
    using Melmedex.Rsm.Web.XmlRpc;

    public class LauncherService : ServiceBase
    {
        /// <summary>
        /// True when hosted by the service control manager. When false, Start traces instead of
        /// writing to the event log, and LogEvent returns before touching the event log.
        /// </summary>
        private readonly bool _realWindowsService;
        private IContainer components;

        public LauncherService(bool realService = true)
        {
            _realWindowsService = realService;

            CanStop = true;
            CanShutdown = true;

            // InitializeComponent assigns a fixed ServiceName, so it has to run before the
            // configured name is set on the next line, which overrides it.
            InitializeComponent();

            ServiceName = ApplicationConfiguration.LauncherServiceName;
        }

        /// <summary>
        /// Always traces the message; for a real service it also writes to the Application event
        /// log. In that case Info, Warn, Error and FATAL map to entry types, Debug returns without
        /// an entry, and any other level throws ArgumentOutOfRangeException.
        /// </summary>
        internal static void LogEvent(bool realService, string message, LogLevel level)
        {
            // always log to the trace
            LogService.Log(level, message);

            if (!realService)
            {
                return;
            }

            EventLogEntryType entryType;
            switch (level)
            {
                case LogLevel.Info:
                    entryType = EventLogEntryType.Information;
                    break;
                case LogLevel.Warn:
                    entryType = EventLogEntryType.Warning;
                    break;
                case LogLevel.Error:
                case LogLevel.FATAL:
                    entryType = EventLogEntryType.Error;
                    break;
                case LogLevel.Debug: // Trace is the same level
                    return;
                default:
                    throw new ArgumentOutOfRangeException("level", level, null);
            }

            string source = ApplicationConfiguration.LauncherServiceName;
            string log = "Application";
            // CreateEventSource throws if the source already exists, so it is registered under the
            // Application log only when missing.
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, log);
            }

            var eventLog = new EventLog { Source = source };
            eventLog.WriteEntry(message, entryType);
        }

        protected override void OnStart(string[] args)
        {
            Start();
            // Start runs before base.OnStart, so a configuration failure propagates out of OnStart
            // with ExitCode already set to 1.
            base.OnStart(args);
        }

        internal int Start()
        {
            if (_realWindowsService)
            {
                LogEvent(_realWindowsService, Message.Format("Starting RSM Launcher service..."), LogLevel.Info);
            }
            else
            {
                LogService.Log(LogLevel.Info, Message.Format("Starting RSM Launcher..."));
            }
            // Threads in this AppDomain then get a Thread.CurrentPrincipal built from the Windows
            // identity they run as.
            AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);

            if (PlatformHelper.IsOnMono)
            {
                LogService.Log(LogLevel.Trace, "Running on Mono");
            }
            int serverPortNumber;
            try
            {
                // The required Port setting goes to ConfigureRemoting, which throws if remoting
                // listens elsewhere; any failure sets ExitCode, logs the error and rethrows.
                serverPortNumber = ConfigureRemoting(ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.Get<int>("Port"));

                LogService.Log(LogLevel.Info, Message.Format("RSM Launcher running on {0}:{1}", Dns.GetHostName(), serverPortNumber));
            }
            catch (Exception ex)
            {
                // The service control manager reports this code when the service stops.
                ExitCode = 1; // launcher could not start properly
                LogEvent(_realWindowsService, Message.Format("Failed to configure RSM Launcher: {0}", ex.Message), LogLevel.Error);
                throw;
            }

            LogService.Log(LogLevel.Info, "Version: {0}, Build Date: {1}", ApplicationConfiguration.GetProductDisplayVersion() + " - " + GlobalProperties.Version, GlobalProperties.BuildDate);
            LogService.Log(LogLevel.Info, "Configuration Directory: {0}", GlobalProperties.ConfigurationDirectory);

            // The result is null when the API is disabled, and may be a listener that failed to
            // start; HostController.XmlRpcListenerPort reports 0 in both cases.
            HostController.XmlRpcApi = StartXmlRpcServer();

            // Only Mono on a non-Unix platform registers the process under this name.
            if ((PlatformHelper.IsOnMono) && (Environment.OSVersion.Platform != PlatformID.Unix))
            {
                RemotingUtilities.RegisterProcess("MisaLix.Launcher");
            }

            // Runs before the RSM_PYTHON_* variables are logged, so the log shows values after it
            // has run.
            PathHelper.SetPythonHome();

            LogService.Log(LogLevel.Info, "RSM_PYTHON_HOME={0}", Environment.GetEnvironmentVariable("RSM_PYTHON_HOME"));
            LogService.Log(LogLevel.Info, "RSM_PYTHON_EXE={0}", Environment.GetEnvironmentVariable("RSM_PYTHON_EXE"));
            LogService.Log(LogLevel.Info, "RSM_IRON_PYTHON_HOME={0}", Environment.GetEnvironmentVariable("RSM_IRON_PYTHON_HOME"));

            LogService.Log(LogLevel.Info, "PATH: {0}", Environment.GetEnvironmentVariable("PATH"));

            return serverPortNumber;
        }

        protected override void OnStop()
        {
            NonServiceStop();
            base.OnStop();
            LogService.Log(LogLevel.Info, Message.Format("RSM Launcher service has stopped."));
        }

        protected override void OnShutdown()
        {
            NonServiceStop();
            base.OnShutdown();
            LogService.Log(LogLevel.Info, Message.Format("RSM Launcher service has shutdown."));
        }

        /// <summary>
        /// Shared by OnStop and OnShutdown and callable without the service control manager.
        /// Clearing XmlRpcApi makes HostController report port 0, and a second call only logs that
        /// the API was not running.
        /// </summary>
        internal void NonServiceStop()
        {
            StopXmlRpcServer(HostController.XmlRpcApi);
            HostController.XmlRpcApi = null;
            UserProxyHelper.StopAllUserProxies();
        }

        /// <summary>
        /// Configures TCP remoting on the given port and registers the service objects.
        /// </summary>
        /// <param name="port">
        /// The port.
        /// </param>
        internal static int ConfigureRemoting(int port)
        {
            // ConfigureRemotingTcp returns the port it actually listens on; a mismatch throws
            // rather than leaving the launcher on a port other than the configured one.
            int listenerPort = RemotingUtilities.ConfigureRemotingTcp(port, "Launcher");
            if (port != listenerPort)
            {
                throw new RemotingException("Launcher port was changed when configuring remoting");
            }

            if (!PlatformHelper.IsOnMono)
            {
                // CustomErrorsModes.Off sends full exception details to every remote caller; this
                // is not set on Mono.
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            }

            // One HostController instance serves every client call, while client activation gives
            // each client its own ProxyLauncher on construction.
            RemotingUtilities.RegisterSingletonServiceObject<HostController>("HostController");
            RemotingUtilities.RegisterActivatedServiceObject<ProxyLauncher>("LauncherService"); // allows instance construction

            return port;
        }

        /// <summary>
        /// Start XmlRpcServer for Launcher
        /// </summary>
        /// <returns>Listener if started</returns>
        private static LauncherXmlRpc StartXmlRpcServer()
        {
            // The API stays off unless LauncherXmlRpcEnabled is true. Only then is
            // LauncherXmlRpcPort read and required, and Secure defaults to false.
            bool launcherXmlRpcEnabled = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.TryGet<bool>("LauncherXmlRpcEnabled", false);
            if (!launcherXmlRpcEnabled)
            {
                LogService.Log(LogLevel.Info, "Launcher XmlRpc API not enabled.");
                return null;
            }

            int launcherXmlRpcPort = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.Get<int>("LauncherXmlRpcPort");
            bool launcherXmlRpcSecure = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.TryGet<bool>("LauncherXmlRpcSecure", false);

            LogService.Log(LogLevel.Info, "Starting Launcher XmlRpc API on port {0}...", launcherXmlRpcPort);
            var launcherXmlRpc = new LauncherXmlRpc();
            // A listener that fails to start is still returned, unlike in
            // HostController.StartXmlRpcListener, so stopping the service later stops and disposes
            // it.
            if (launcherXmlRpc.Start(launcherXmlRpcPort, launcherXmlRpcSecure))
            {
                LogService.Log(LogLevel.Info, "Launcher XmlRpc API started.");
            }
            return launcherXmlRpc;
        }

        /// <summary>
        /// Stops then disposes the listener; null is only logged.
        /// </summary>
        internal static void StopXmlRpcServer(LauncherXmlRpc xmlrpc)
        {
            if (xmlrpc != null)
            {
                LogService.Log(LogLevel.Info, "Stopping Launcher XmlRpc API...");
                xmlrpc.Stop();
                xmlrpc.Dispose();
                LogService.Log(LogLevel.Info, "Stopped");
            }
            else
            {
                LogService.Log(LogLevel.Info, "Launcher XmlRpc API was not running.");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "MELMEDEX RSM Launcher Service";
        }
    }
}
