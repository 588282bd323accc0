using System;
using System.Diagnostics.CodeAnalysis;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Contains info about launching the Proxy process so that Web code can get the URL and
    /// the Proxy URL and Token don't get returned as OUT parameters.
    /// </summary>
    [Serializable]
    public class ProxyLaunchResult : AbstractSerializableData
    {
        /// <summary>
        /// URL for browsing to the Proxy
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings", Justification = "Proxies use https protocol, and strings are better for deserialization.")]
        public string ProxyUrl { get; set; }
        /// <summary>
        /// Token needed by the Proxy to prevent unauthorized access
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// If true, the process was already running so the Token is null
        /// </summary>
        public bool AlreadyRunning { get; set; }

        /// <summary>
        /// Create an instance
        /// </summary>
        /// <param name="proxyUrl">URL for browsing to the Proxy</param>
        /// <param name="token">Token to identify the user</param>
        /// <param name="alreadyRunning">Whether the Proxy process was already running</param>
        public ProxyLaunchResult(string proxyUrl, string token, bool alreadyRunning)
        {
            // When alreadyRunning is true, Token may be null; consumers must check AlreadyRunning
            // before they use Token.
            ProxyUrl = proxyUrl;
            Token = token;
            AlreadyRunning = alreadyRunning;
        }

        #pragma warning disable 0628 // IsProtected

        /// <summary>
        /// This parameter-less default constructor is needed for Xml Serialization
        /// </summary>
        public ProxyLaunchResult()
        {
        }
    }
}
