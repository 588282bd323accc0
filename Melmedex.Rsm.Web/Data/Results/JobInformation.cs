/*
 * Carries the description of one submitted job as a serializable record. Either the internal
 * constructor or, after deserialization, the public setters fill it, and callers read it through
 * IJobInformation.
 */
using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// This is an immutable result data class
    /// </summary>
    [Serializable]
    internal class JobInformation : AbstractSerializableData, IJobInformation
    {
        /// <summary>
        /// The parameter order does not match the property order: clusterConfiguration comes before
        /// clusterQueue, and clusterId ends up in ClusterJobId. Swapping two string arguments still
        /// compiles but stores the values in the wrong properties.
        /// </summary>
        internal JobInformation(WebJobId jobId, string name, string owner, DateTime submitTime,
            string configuredQueue, string clusterConfiguration,
            string clusterQueue, string clusterId, string clientDirectory)
        {
            WebJobId = jobId;
            Name = name;
            Owner = owner;
            SubmitTime = submitTime;
            ConfiguredQueue = configuredQueue;
            ClusterQueue = clusterQueue;
            ClusterConfiguration = clusterConfiguration;
            ClientDirectory = clientDirectory;
            ClusterJobId = clusterId;
        }       

        #pragma warning disable 0628 // IsProtected

        /// <summary>
        /// This parameter-less constructor is needed for serialization
        /// </summary>
        public JobInformation()
        {
        }

        public WebJobId WebJobId { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public DateTime SubmitTime { get; set; }
        public string ConfiguredQueue { get; set; }
        public string ClusterQueue { get; set; }
        public string ClusterConfiguration { get; set; }
        public string ClientDirectory { get; set; }
        /// <summary>
        /// JobId returns the same WebJobId object that was set, or null if none was set.
        /// </summary>
        IWebJobId IJobInformation.JobId => WebJobId;
        public string ClusterJobId { get; set; }
    }
}
