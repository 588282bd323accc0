namespace Melmedex.Rsm.Launcher
{
    using System;
    using System.Globalization;
    using System.Runtime.Remoting;
    using System.Threading;
    using Melmedex.Rsm.GeneralUtilities.FileSystem;
    using Melmedex.Rsm.UPUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Web.XmlRpc;

    /// <summary>
    /// HostControler is a marshall by reference object that
    /// tells the Host what to do - Stop or Run on a given port.
    /// </summary>
    /// <remarks>
    /// It uses an AutoResetEvent to make Run wait until Stop is called.
    /// </remarks>
    public class HostController : MarshalByRefObject, IHostController
    {
        private static readonly AutoResetEvent StopEvent;

        /// <summary>
        /// The launcher's XML-RPC API while it runs: started by the launcher service from its settings
        /// or through StartXmlRpcListener, stopped by the service or through StopXmlRpcListener.
        /// </summary>
        internal static LauncherXmlRpc XmlRpcApi;

        static HostController()
        {
            StopEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Run in current thread
        /// </summary>
        /// <param name="portNumber">
        /// Port launcher is running on
        /// </param>
        public void Run(int portNumber)
        {
            AppDomain.CurrentDomain.UnhandledException += ExceptionHandling.UnhandledExceptionHandler;

            // just wait until a stop is requested.
            StopEvent.WaitOne();
            
            RemotingServices.Disconnect(this);
        }

        /// <summary>
        /// Create a "well known" client url for the launcher service.
        /// We currently only support TCP at localhost on the "well known" port.
        /// </summary>
        /// <param name="objectUri">
        /// The object uri. 
        /// </param>
        /// <param name="port">
        /// The port.
        /// </param>
        /// <returns>
        /// a valid url
        /// </returns>
        internal static string GetServerUrl(string objectUri, int port)
        {
            LogService.Log(LogLevel.Trace, "Activating {0} on port {1}", objectUri, port);
            return string.Format(CultureInfo.InvariantCulture, "tcp://localhost:{0}/{1}", port, objectUri);
        }

        public void Stop()
        {
            LogService.Log(LogLevel.Info, SystemMessage.Format("Host Stopping..."));

            StopEvent.Set();
        }

        public HostType Type
        {
            get
            {
                return HostType.RSMLauncher;
            }
        }

        public string Owner
        {
            get
            {
                return IdentityHelper.CurrentIdentity;
            }
        }

        public VersionInfo Version
        {
            get
            {
                return new VersionInfo();
            }
        }

        public string GetLocalPathFromUNC(string uncPath)
        {
            try
            {
                return WindowsPathUtilities.GetLocalPathFromUnc(uncPath);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public void StartXmlRpcListener(int port)
        {
            // port zero means don't want to start it
            if (port == 0)
            {
                return;
            }

            var launcherXmlRpc = new LauncherXmlRpc();
            if (launcherXmlRpc.Start(port, false))
            {
                XmlRpcApi = launcherXmlRpc;
                return;
            }

            launcherXmlRpc.Dispose();
        }

        public void StopXmlRpcListener()
        {
            LauncherService.StopXmlRpcServer(XmlRpcApi);
            XmlRpcApi = null;
        }

        public int XmlRpcListenerPort()
        {
            return XmlRpcApi == null || !XmlRpcApi.IsListening ? 0 : XmlRpcApi.Port;
        }

        public string Indentifier()
        {
            return ProxyVerifier.Identifier;
        }
    }
}
