using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Public interface to provide external access to Cluster Configuration information.
    /// </summary>
    public interface IClusterConfigurationInformation
    {
        /// <summary>
        /// Cluster configuration name, used as the key in queue calls.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Queues in this configuration; read-only to callers.
        /// </summary>
        ReadOnlyCollection<IQueueInformation> Queues { get; }
    }
}
