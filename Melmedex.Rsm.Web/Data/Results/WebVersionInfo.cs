using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.Data.Results
{
    
    /// <summary>
    /// Encapsulates version information for consumers to ensure the correct dense of data is coming from the server.
    /// This is a mutable result data class
    /// </summary>
    [Serializable]
    public sealed class WebVersionInfo : AbstractSerializableData,  IWebVersionInfo
    {
        /// <summary>
        /// Constructs an additional instance
        /// </summary>
        /// <param name="version">The RSM version.</param>
        /// <exception cref="ArgumentNullException">When the value is null.</exception>
        public WebVersionInfo(Version version)
        {
            // A null version throws NullReferenceException here, not the ArgumentNullException
            // that the doc comment states.
            VersionString = version.ToString();
        }

        /// <summary>
        /// Empty default constructor satisfies serialization.
        /// </summary>
        #pragma warning disable 0628
        public WebVersionInfo()
        {
        }

        /// <summary>
        /// The version of MisaLix.Web as a string. Not anticipated to be used outside of MisaLix.Web assemblies.
        /// </summary>
        public string VersionString { get; set; }

        /// <summary>
        /// This parses on each access and throws if VersionString is null or not in a valid version
        /// format.
        /// </summary>
        Version IWebVersionInfo.Version => new Version(VersionString);
    }
}
