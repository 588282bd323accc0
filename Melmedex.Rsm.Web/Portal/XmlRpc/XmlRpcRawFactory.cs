/*
 * Builds the XML-RPC portal service for a connection, choosing between an in-process proxy and a
 * remote one. The connection name "XmlRpc_UseInProcessMode" gives local launcher and proxy objects
 * and needs no URI or user. Any other connection must point at a launcher service. The launcher is
 * asked to start a proxy for the user, and the proxy must report exactly the client's version
 * before the service is returned with the token from the launch result.
 */
using System;
using CookComputing.XmlRpc;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.XmlRpc;

namespace Melmedex.Rsm.Web.Portal.XmlRpc
{
    class XmlRpcRawFactory : IRawFactory
    {
        /// <summary>
        /// Always false for this architecture.
        /// </summary>
        public bool AllowAboutToOpenExistingConnectionCallback
        {
            get { return false; }
        }

        public IPortalServiceRaw CreateService(IConnection connection)
        {
            // Exact, case-sensitive name match; this branch skips every URI and user name check
            // below.
            if(connection.Name == "XmlRpc_UseInProcessMode")
            {
                var rpcApi = new ProxyXmlRpc();
                return new XmlRpcPortalService(new LauncherXmlRpc(), rpcApi, ProxyVerifier.Identifier);
            }
            
            if(connection.Uri == null) { throw new InvalidOperationException("A uri must be specified in order to use an external/remote XmlRpc instance");}
            // A plain case-sensitive substring test on the URI text as originally given.
            if(!connection.Uri.OriginalString.Contains("LauncherService") )  {throw new InvalidOperationException("Connection must be to a Launcher Service");}

            if(string.IsNullOrEmpty(connection.UserName)) {throw new InvalidOperationException("Connection must have a user name");}
// ReSharper disable once PossibleNullReferenceException
            var launcher = XmlRpcProxyGen.Create<ILauncherXmlRpcClient>();
            launcher.Url = connection.Uri.OriginalString;
            launcher.XmlEncoding = System.Text.Encoding.UTF8;

            var launchData = new ProxyLaunchData(connection.UserName, null, "XmlRpcTestingToken");
            var result = launcher.LaunchProxy(launchData.Serialize());
            var wProxyResult = Serializer.DeserializeWebResult<ProxyLaunchResult>(result);

            // Fails when the launch outcome is not Success or when no proxy URL came back, even if
            // the outcome was Success.
            if(wProxyResult.Outcome != ServiceCallOutcome.Success || string.IsNullOrEmpty(wProxyResult.Data.ProxyUrl))
            {
                throw new InvalidOperationException("Proxy was not launched. Check cached password.");
            }

            var xProxy = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
// ReSharper disable once PossibleNullReferenceException
            xProxy.Url = wProxyResult.Data.ProxyUrl;
            xProxy.XmlEncoding = System.Text.Encoding.UTF8;

            // The version comes from the newly launched proxy, and any difference from the
            // client's version throws, not only major changes.
            result = xProxy.GetRsmVersion();
            var wVersion = Serializer.DeserializeWebResult<WebVersionInfo, IWebVersionInfo>(result);

            if(wVersion.Data.Version != ApplicationConfiguration.VersionInfo.Version)
            {
                throw new InvalidOperationException(SystemMessage.Format("Proxy version {0} may not be compatible with client version {1}", wVersion.Data.Version.ToString(), ApplicationConfiguration.VersionInfo.Version));
            }

            // The launcher client also serves as the launcher interface, and the proxy's own token
            // replaces the in-process identifier.
            return new XmlRpcPortalService(launcher, xProxy, wProxyResult.Data.Token);
        }

        public IPortalConnectionFactory CreateConnectionFactory()
        {
            return new XmlRpcConnectionFactory();
        }
    }
}
