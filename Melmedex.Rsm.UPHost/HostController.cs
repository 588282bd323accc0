using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Web.XmlRpc;

namespace Melmedex.Rsm.UPHost
{
    class HostController : MarshalByRefObject, IHostController
    {
        private static readonly AutoResetEvent stopEvent = new AutoResetEvent(false);
        private bool force = false;

        private static ProxyXmlRpc xmlRpcClientApi;

        // Creates an infinite lease time.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private int port;

        public int Port
        {
            set { port = value; }
        }

        public void Run()
        {
            double ifleTimeoutMinutes = ApplicationConfiguration.AppSettingsConfiguration
                                  .UserProxySettings.Get<double>("IdleTimeoutMinutes");
            TimeSpan timeout = TimeSpan.FromMinutes(ifleTimeoutMinutes / 10);

            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                LogService.Log(LogLevel.Debug, "UserProxy running...");
            }

            // During normal operation, on a timeout, will check the number of clients and sessions
            //  If zero, the process will shutdown
            // During debugging, it will be shutdown via a call to the IHostController Stop function
            while (true)
            {
                // a timeout of zero means try now
                stopEvent.WaitOne(timeout);

                if (force || TryCanShutdown())
                {
                    break;
                }
                // Shutdown is not approved yet,
                //  so do other cleanup before we again wait for next stop event or timeout

                TryCleanupReleasedJobs();
            }

            // Done! Stop listening for incoming calls.
            RemotingServices.Disconnect(this);

            // Shutdown the User Proxy. XMLRPC would have been stopped in Main function
            var address = string.Format("tcp://localhost:{0}/UserProxy", port);
            // Construct a proxy for use through the well-known-object type 

            var userProxy = Activator.GetObject(typeof(UserProxy), address) as UserProxy;
            if (userProxy != null)
            {
                userProxy.Dispose();
            }
            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                LogService.Log(LogLevel.Debug, "UserProxy shutting down...");
            }
        }

        private void TryCleanupReleasedJobs()
        {
            try
            {
                var finalizeClient = new JobFinalizeClient();
                finalizeClient.CleanupReleasedJobHistory();
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, ex.FullExceptionTrace());
            }
        }

        private bool TryCanShutdown()
        {
            try
            {

                if (TransferManager.TransferManagerInstance.IsActive)
                {
                    LogService.Log(LogLevel.Debug, "Actively transferring files.");
                    return false;
                }

                if (ProcessActivityTracker.IsActive)
                {
                    LogService.Log(LogLevel.Debug, "ProcessActivityTracker shows activity.");
                    return false;
                }

                LogService.Log(LogLevel.Debug, "Proxy found inactive and will shutdown");
                return true;
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, "Exception checking if UserProxy can shutdown");
                LogService.Log(LogLevel.Error, ex.FullExceptionTrace());
                return false;
            }
        }

        #region IHostController Members

        public HostType Type
        {
            get { return HostType.UserProxy; }
        }

        public string Owner
        {
            get
            {
                // Get the actual identity from the current thread principle
                return IdentityHelper.CurrentIdentity;
            }
        }

        public VersionInfo Version
        {
            get { return new VersionInfo(); }
        }

        public void Stop()
        {
            LogService.Log(LogLevel.Error, "Forcing UserProxy shutdown...");
            force = true;
            stopEvent.Set();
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
                LogService.Log(LogLevel.Info, "Proxy XmlRpc API not enabled.");
                return;
            }

            LogService.Log(LogLevel.Info, "Starting Proxy XmlRpc API on port {0}...", port);

            // create and start listener
            xmlRpcClientApi = new ProxyXmlRpc();

            if (xmlRpcClientApi.Start(port, false))
            {
                LogService.Log(LogLevel.Info, "Proxy XmlRpc API started.");
                return;
            }

            // something went wrong starting the listener
            xmlRpcClientApi.Dispose();
            xmlRpcClientApi = null;
        }

        public void StopXmlRpcListener()
        {
            // is listener started?
            if (xmlRpcClientApi == null)
            {
                return;
            }

            LogService.Log(LogLevel.Info, "Stopping Proxy XmlRpc API...");

            // stop and dispose listener
            xmlRpcClientApi.Stop();
            xmlRpcClientApi.Dispose();
            xmlRpcClientApi = null;

            LogService.Log(LogLevel.Info, "Proxy XmlRpc API stopped.");
        }

        public int XmlRpcListenerPort()
        {
            // are we listening?
            if (xmlRpcClientApi == null || !xmlRpcClientApi.IsListening)
            {
                return 0;
            }

            // return what port we are listening on
            return xmlRpcClientApi.Port;
        }

        public string Indentifier()
        {
            return ProxyVerifier.Identifier;
        }

        #endregion IHostController Members
    }
}
