using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.Utilities.Communication
{
    /// <summary>
    /// This class defines general communication configuration options
    /// </summary>
    public static class CommunicationConfiguration
    {
        /// <summary>
        /// All settings come from the "MelmedexRSMCluster" section and are read once, when the
        /// class is first used.
        /// </summary>
        private static T Get<T>(string settingName)
        {
            return ApplicationConfiguration.AppSettingsConfiguration.GetSection("MelmedexRSMCluster").Get<T>(settingName);
        }
        
        /// <summary>
        /// Specifies whether IPv6 must be used
        /// </summary>
        public static readonly bool UseIpV6 = Get<bool>("UseIPv6");

        /// <summary>
        /// Specifies timeout (in ms) used for socket connections
        /// </summary>
        public static readonly int SocketTimeout = Get<int>("CommunicationTimeoutMs");

        /// <summary>
        /// Specifies the max queue depth for receiving socket connections
        /// </summary>
        public static readonly int QueueDepth = Get<int>("MaxQueueDepth");

        /// <summary>
        /// Specifies if communication must be over SslStream
        /// </summary>
        public static readonly bool UseSsl = Get<bool>("UseSSL");

        /// <summary>
        /// Specifies the duration between node updates (in ms)
        /// </summary>
        public static readonly uint CommunicationTime = Get<uint>("NodeCommunicationIntervalSeconds") * 1000;

        /// <summary>
        /// Specifies the name of the .pfx certificate used for client identifications with Ssl
        /// </summary>
        public static readonly string SslCertificateName = Get<string>("PfxCertificateFileForSsl");
    }
}
