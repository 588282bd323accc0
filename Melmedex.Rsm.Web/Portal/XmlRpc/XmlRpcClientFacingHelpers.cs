using System;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Web.XmlRpc;

namespace Melmedex.Rsm.Web.Portal.XmlRpc
{

    /// <summary>
    /// Provides access to certain helper properties and methods to facilitate consuming the XmlRpc protocol.
    /// </summary>
    public static class XmlRpcClientFacingHelpers
    {
        /// <summary>
        /// Used to setup an XmlRpc connection to the localhost. The xmlrpc connection is created using the
        /// Proxy URI.
        /// </summary>
#pragma warning disable 1591
        public const string InProcessConnectionName = "XmlRpc_UseInProcessMode";

        public static Uri CreateDefaultLocalhostUri()
        {
            // The port is read from the launcher settings, so the local URI follows that setting.
            var port = AppSettingsConfiguration.LauncherServiceSettings.Get<int>("LauncherXmlRpcPort");

            var proxyUri = LauncherXmlRpc.FormatServiceAddress("localhost", port, false);            
            return new Uri(proxyUri);
        }
#pragma warning restore 1591
    }
}
