using System;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Encapsulates the Job ID returned by the QueueJob service
    /// </summary>
    [Serializable]
    internal class WebJobId : AbstractSerializableData, IWebJobId
    {
        /// <summary>
        /// Both strings are stored as given, with no validation.
        /// </summary>
        internal WebJobId(string jobId, string webData)
        {
            JobId = jobId;
            WebData = webData;
        }        
        #pragma warning disable 0628

        /// <summary>
        /// This constructor gets used during serialization
        /// </summary>
        public WebJobId()
        {
        }
        
        public string JobId { get; set; }
        public string WebData { get; set; }
    }
}
