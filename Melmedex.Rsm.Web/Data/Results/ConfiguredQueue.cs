/*
 * A named queue entry that can be enabled or disabled, tied to a cluster configuration, a queue
 * name and a ClusterType.
 */
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.Data.Results
{
    public class ConfiguredQueue : AbstractSerializableData, IConfiguredQueue
    {
		public ConfiguredQueue(string name, bool enabled, string clusterConfigurationName, string queueName, ClusterType type)
		{
			Name = name;
			Enabled = enabled;
			ClusterConfigurationName = clusterConfigurationName;
			QueueName = queueName;
			Type = type;
		}

        public ConfiguredQueue() { }

		public string ClusterConfigurationName { get; set; }

		public bool Enabled { get; set; }

		public string Name { get; set; }

		public string QueueName { get; set; }

		/// <summary>
		/// Because the setter is private, code outside this class sets Type only through the
		/// five-argument constructor.
		/// </summary>
		public ClusterType Type { get; private set; }
    }
}
