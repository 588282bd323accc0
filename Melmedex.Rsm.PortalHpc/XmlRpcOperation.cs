/*
 * Shared base for portal XML-RPC commands: it parses -url, chooses between in-process and remote
 * mode, and builds the launcher or proxy clients the commands call. The literal localhost selects
 * in-process objects; any other URL is reduced to host and port and reformatted as the launcher
 * service address. For remote proxies it reads cached credentials for a cluster configuration,
 * asks the launcher to start a proxy, and records the returned token in Token. Subclasses pass
 * that token on their proxy calls and must run ProcessOperationArgs before the client getters so
 * the URL fields and InProc are set.
 */
using System;
using System.IO;
using System.Security.Authentication;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.XmlRpc;
using CookComputing.XmlRpc;

namespace Melmedex.Rsm.PortalHpc
{
    internal abstract class XmlRpcOperation : AbstractConsoleOperation
    {
        /// <summary>
        /// Compared case-insensitively with the -url value; a match means no network client is
        /// created.
        /// </summary>
        protected const string XmlRpcInProcIndicator = "localhost";

        /// <summary>
        /// The -url value exactly as given. It is used in the credential error message and must be
        /// non-empty.
        /// </summary>
        protected string LauncherUrlArg;

        /// <summary>
        /// Launcher service address: the argument itself in-process, otherwise rebuilt from the
        /// URL's host and port.
        /// </summary>
        protected string LauncherUrlFull;

        /// <summary>
        /// True once -url is localhost. It switches both getters to in-process objects and lets
        /// subclasses fall back to the proxy verifier identifier.
        /// </summary>
        protected bool InProc;

        /// <summary>
        /// Set by LaunchProxy in remote mode; subclasses fill it in-process when it is empty.
        /// </summary>
        protected string Token;

        public XmlRpcOperation(string[] args) : base(args)
        {
        }

        protected override void ProcessOperationArgs()
        {
            for (int i = 1; i < Args.Length; i++)
            {
                if (Args[i].Equals("-url"))
                {
                    if (i + 1 == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting URL");
                    }
                    LauncherUrlArg = Args[++i];
                    // Case-insensitive, so LOCALHOST also selects in-process mode.
                    if (LauncherUrlArg.Equals(XmlRpcInProcIndicator, StringComparison.OrdinalIgnoreCase))
                    {
                        InProc = true;
                        LauncherUrlFull = LauncherUrlArg;
                    }
                    else
                    {
                        var uri = new Uri(LauncherUrlArg);
                        LauncherUrlFull = LauncherXmlRpc.FormatServiceAddress(uri.Host, uri.Port, false);
                    }
                }
            }
            if (string.IsNullOrEmpty(LauncherUrlArg))
            {
                throw new ArgumentException("URL not defined");
            }
        }

        protected IProxyXmlRpc GetXmlRpcProxy(string ccName, string launcherUrlArg, string launcherUrlFull)
        {
            if (!InProc)
            {
                // Remote mode starts a proxy through the launcher, which also sets Token as a side
                // effect.
                return LaunchProxy(ccName, launcherUrlArg, new Uri(launcherUrlFull));
            }
            return new ProxyXmlRpc();
        }

        protected ILauncherXmlRpc GetXmlRpcLauncher(string launcherUrl)
        {
            if (InProc)
            {
                return new LauncherXmlRpc();
            }
            var uri = new Uri(launcherUrl);
            // A generated XML-RPC client pointed at the given URL that sends UTF-8 XML.
            ILauncherXmlRpcClient launcherClient = XmlRpcProxyGen.Create<ILauncherXmlRpcClient>();
            launcherClient.Url = uri.OriginalString;
            launcherClient.XmlEncoding = System.Text.Encoding.UTF8;
            return launcherClient;
        }

        private IProxyXmlRpc LaunchProxy(string configName, string launcherUrl, Uri launcherUri)
        {
            ILauncherXmlRpcClient launcherClient = XmlRpcProxyGen.Create<ILauncherXmlRpcClient>();
            launcherClient.Url = launcherUri.OriginalString;
            launcherClient.XmlEncoding = System.Text.Encoding.UTF8;
            string username;
            SecureStringWrapper secureStringWrapper;
            DefaultCredentialCache defaultCredentialCache = new DefaultCredentialCache();
            // Credentials are looked up by configuration name; if none are cached, an
            // authentication exception names the launcher URL.
            if (!defaultCredentialCache.TryGetCredentialsFromCache(configName, out username, out secureStringWrapper))
            {
                throw new InvalidCredentialException(SystemMessage.Format("Credentials not found for {0}", new object[]
                {
                    launcherUrl
                }));
            }
            // Stays empty if the callback never runs, in which case an empty password is sent.
            var decryptedPassword = new char[0];
            // The password is only reachable inside this callback, so it is copied out into a char
            // array there.
            secureStringWrapper.PerformActionWithPassword((chars) => GiveMeThePassword(chars, out decryptedPassword));
            string arg = new ProxyLaunchData(username, new string(decryptedPassword), null).Serialize(false);
            string xmlRpcResult = launcherClient.LaunchProxy(arg);
            IWebResult<ProxyLaunchResult> webResult = Serializer.DeserializeWebResult<ProxyLaunchResult>(xmlRpcResult);
            // A refused launch is reported as a credential exception carrying the server's failure
            // message.
            if (!webResult.Successful())
            {
                throw new InvalidCredentialException(webResult.FailureMessage);
            }
            Console.WriteLine("Proxy URL: {0}", webResult.Data.ProxyUrl);
            var proxyClient = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
            proxyClient.Url = webResult.Data.ProxyUrl;
            proxyClient.XmlEncoding = System.Text.Encoding.UTF8;
            // Stored for subclasses, which pass it with each proxy call.
            Token = webResult.Data.Token;
            return proxyClient;
        }

        private static bool GiveMeThePassword(char[] password, out char[] decryptedPassword)
        {
            decryptedPassword = new char[password.Length];
            // BlockCopy counts bytes and a char is two bytes, so an 8-char password copies 16
            // bytes, which is the whole array.
            Buffer.BlockCopy(password, 0, decryptedPassword, 0, password.Length * 2);
            return true;
        }
    }
}
