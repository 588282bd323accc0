/*
 * A named cluster configuration with its queues, exposed both as serializable public properties
 * and through IClusterConfigurationInformation.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Web.Data.Results
{
    public class ClusterConfigurationInformation : AbstractSerializableData, IClusterConfigurationInformation
    {
        /// <summary>
        /// Stores the queue sequence as given, without copying.
        /// </summary>
        public ClusterConfigurationInformation(string name, IEnumerable<QueueInformation> queueInformation)
        {
            Name = name;
            Queues = queueInformation;
        }

        public ClusterConfigurationInformation() {}

        public string Name { get; set; }

        public IEnumerable<QueueInformation> Queues { get; set; }

        #region IClusterConfigurationInformation

        string IClusterConfigurationInformation.Name
        {
            get { return Name; }
        }

        /// <summary>
        /// Builds a new read-only list on every read by casting each queue. A null Queues throws,
        /// and an element that is not an IQueueInformation throws InvalidCastException.
        /// </summary>
        ReadOnlyCollection<IQueueInformation> IClusterConfigurationInformation.Queues
        {
            get
            {
                return Queues.Cast<IQueueInformation>().ToList().AsReadOnly();
            }
        }

        #endregion
    }
}
