/*
 * Checks a user name and password against a remote launcher over XML-RPC: it asks the launcher to
 * start a proxy with them, then queries that proxy. A machine identifier that is local and not a
 * URL passes unchecked. Otherwise each unsuccessful outcome returns false, while malformed input
 * throws. Exceptions from the network calls are not caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using CookComputing.XmlRpc;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Core;

namespace Melmedex.Rsm.Web.XmlRpc
{
    public class XmlRpcCredentialValidator : ICredentialValidator
    {
        public bool ValidateCredentials(string userName, SecureStringWrapper password, string clusterConfigName, string machineIdentifier)
        {
            if (string.IsNullOrEmpty(machineIdentifier))
                throw new ArgumentNullException("machineIdentifier");

            // No need to validate if localhost
            if (!NetworkUtilities.IsUrl(machineIdentifier) && NetworkUtilities.IsLocalMachine(machineIdentifier))
                return true;

            // A blank user name or a missing password gives false rather than an exception; the
            // local check runs first, so a local machine passes even with no credentials.
            if (string.IsNullOrWhiteSpace(userName) || password == null)
                return false;

            if (!password.IsReadOnly)
                throw new ArgumentException("SecureString must be set as read-only before use.");

            // The prefix test is case-insensitive and also admits https; only the host and port of
            // the parsed Uri are used below, because the launcher address is rebuilt from them.
            if (!machineIdentifier.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Machine identifier should be a URL");

            var url = new Uri(machineIdentifier);

            var launcherProxy = XmlRpcProxyGen.Create<ILauncherXmlRpcClient>();
            launcherProxy.Url = LauncherXmlRpc.FormatServiceAddress(url.Host, url.Port, false);
            launcherProxy.XmlEncoding = Encoding.UTF8;
			
            // Initialized so the variable is definitely assigned after the lambda, since the
            // compiler cannot assume the lambda runs; if the action is never invoked, an empty
            // password is sent.
            char[] passwordChars = new char[0];
            password.PerformActionWithPassword(chars => GiveMeThePassword(chars, out passwordChars));

            var launchData = new ProxyLaunchData(userName, new string(passwordChars), null);
            string result = launcherProxy.LaunchProxy(launchData.Serialize(false));

            IWebResult<ProxyLaunchResult> proxyLaunchResult = Serializer.DeserializeWebResult<ProxyLaunchResult>(result);
            if (!proxyLaunchResult.Successful())
                return false;

            // Attempt to get queue details and using the credentials
            var proxy = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
            proxy.Url = proxyLaunchResult.Data.ProxyUrl;
            proxy.XmlEncoding = Encoding.UTF8;

            // This call proves the credentials work for queries. An unsuccessful outcome or
            // missing data gives false.
            result = proxy.GetClusterConfigurationsWithInformation();

            IWebResult<List<ClusterConfigurationInformation>> getConfigsResult = Serializer.DeserializeWebResult<List<ClusterConfigurationInformation>>(result);
            if (!getConfigsResult.Successful() || getConfigsResult.Data == null)
                return false;
            // remove the entry we're about to Save if it's in the list
            List<string> configurations = getConfigsResult.Data.Select(ccInfo => ccInfo.Name).ToList();
            configurations.Remove(clusterConfigName);
            return true;
        }

        /// <summary>
        /// Copies password.Length * sizeof(char) bytes, two per char, so an 8-char password copies
        /// 16 bytes into a new array that the caller owns.
        /// </summary>
        static bool GiveMeThePassword(char[] password, out char[] decryptedPassword)
        {
            decryptedPassword = new char[password.Length];
            Buffer.BlockCopy(password, 0, decryptedPassword, 0, password.Length * sizeof(char));
            return true;
        }
    }
}
