/*
 * Immutable record of one configured queue. The constructor stores its name, enabled flag, cluster
 * configuration name, queue name and type, and the read-only properties return those values
 * unchanged.
 */
using System;

namespace Melmedex.Rsm.Client.Core.Data
{
    /// <summary>
    /// Details about a configured queue.
    /// </summary>
    internal class ConfiguredQueue : IConfiguredQueue
    {
        private readonly string _name;
        private readonly bool _enabled;
        private readonly string _clusterConfigurationName;
        private readonly string _queueName;
        private readonly string _type;

        /// <summary>
        /// Arguments are stored exactly as passed. Nothing is validated, so null or empty strings
        /// are kept and returned by the matching properties.
        /// </summary>
        internal ConfiguredQueue(string name, bool enabled, string clusterConfigurationName,  string queueName, string type)
        {
            _name = name;
            _enabled = enabled;
            _clusterConfigurationName = clusterConfigurationName;
            _queueName = queueName;
            _type = type;
        }

        public string ClusterConfigurationName
        {
            get { return _clusterConfigurationName; }
        }

        public bool Enabled
        {
            get { return _enabled; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string QueueName
        {
            get { return _queueName; }
        }

        public string Type
        {
            get { return _type; }
        }
    }
}
