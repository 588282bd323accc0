using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Public interface to provide external access to a Configured Queue
    /// </summary>
    public interface IConfiguredQueue
    {
        /// <summary>
        /// Name of the configured queue that clients pick.
        /// </summary>
        string Name { get; }
        bool Enabled { get; }
        /// <summary>
        /// The configured queue maps onto this configuration and one of its cluster queues.
        /// </summary>
        string ClusterConfigurationName { get; }
        string QueueName { get; }
        /// <summary>
        /// Cluster kind behind this queue.
        /// </summary>
        ClusterType Type { get; }
    }
}
