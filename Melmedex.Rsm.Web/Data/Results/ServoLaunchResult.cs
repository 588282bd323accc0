using System;
using System.Diagnostics.CodeAnalysis;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Contains info about launching a Servo process so that Web code can get the process id and
    /// the Proxy URL and Token don't get returned as OUT parameters.
    /// </summary>
    [Serializable]
    public class ServoLaunchResult : AbstractSerializableData
    {
        /// <summary>
        /// Create an instance
        /// </summary>
        /// <param name="pid">Process Id for the Servo</param>
        public ServoLaunchResult(int pid)
        {
            // Only the process id is set here; the proxy URL, token and running flag are left at
            // their defaults until they are assigned.
            ServoProcessId = pid;
        }
   
        #pragma warning disable 0628

        /// <summary>
        /// This parameter-less default constructor is needed for Xml Serialization
        /// </summary>
        public ServoLaunchResult()
        {            
        }

        /// <summary>
        /// ProcessId of the spawned Servo
        /// </summary>
        public int ServoProcessId { get; set; }        

        /// <summary>
        /// URL for browsing to the Proxy that communicates with the Servo process
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings", Justification="Proxies use https protocol, and strings are better for deserialization.")]
        public string ProxyUrl { get; set; }
        /// <summary>
        /// Token related to the user, that the Proxy uses to prevent unauthorized access to a Servo
        /// </summary>
        public string ProxyToken { get; set; }
        /// <summary>
        /// If true, the Proxy process was already running so the Proxy Token could be null
        /// </summary>
        public bool ProxyAlreadyRunning { get; set; }
    }
}
