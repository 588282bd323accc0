using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// The ClusterConfigurationInformation class is used to bundle a ClusterConfiguration with the associated Queues,
    /// and provided some support for creating a new ClusterConfiguration, and for tracking modifications.
    /// 
    /// The ClusterConfiguration provided in the constructor is copied.
    /// The original reference is not used internally, so once the ClusterConfigurationInformation is constructed and modifications are made,
    /// the changes can then easily be checked and sent to the real configuration. 
    /// As a copy of the original configuration is stored internally,
    /// <see cref="OriginalReadOnly"/> contains the ReadOnly setting of the original configuration.
    /// 
    /// When a List of all Queues is provided, the Queues associated with the Cluster Configuration is retrieved and a 
    /// configured queue created for each queue. 
    /// Where two or more Queues are associated with the same ClusterQueue, the configured queues created
    /// for the second and later Queues are placed last and, unless cluster queue editing is enabled, will not be associated.</summary>
    class ClusterConfigurationInformation
    {
        private ClusterConfiguration _originalConfiguration;
        private readonly List<ConfiguredQueueInformation> _configuredQueues = new List<ConfiguredQueueInformation>();

        public ClusterConfigurationInformation(ClusterConfiguration clusterConfiguration, IEnumerable<Queue> allQueues = null)
        {
            // The check is an exact, case-sensitive match on the name at construction time.
            IsReserved = clusterConfiguration.Name == "localhost";
            OriginalReadOnly = clusterConfiguration.ReadOnly;

            // Two separate clones: the first keeps the state to compare against for IsRenamed and
            // IsModifieded, the second is the copy that gets edited.
            _originalConfiguration = clusterConfiguration.Clone();
            ClusterConfiguration = _originalConfiguration.Clone();
            IsDuplicating = false;

            if (allQueues == null)
                return;

            var map = new SortedDictionary<string, ConfiguredQueueInformation>();
            var extras = new List<ConfiguredQueueInformation>();
            // Ordinal comparison, so queue names that differ only in case belong to different
            // configurations.
            foreach (Queue queue in allQueues.Where(queue => clusterConfiguration.Name.Equals(queue.ClusterConfigurationName, StringComparison.Ordinal)))
            {
                ConfiguredQueueInformation configuredQueueInformation = new ConfiguredQueueInformation(queue, true);
                // The first queue seen for a cluster queue name is kept in the map; later ones
                // with the same name go to extras, in their input order.
                if (map.ContainsKey(queue.ClusterQueueName))
                    extras.Add(configuredQueueInformation);
                else
                    map.Add(queue.ClusterQueueName, configuredQueueInformation);
            }

            // The Queues are ordered by cluster queue name, the extra queues go last
            foreach (KeyValuePair<string, ConfiguredQueueInformation> kvp in map)
                _configuredQueues.Add(kvp.Value);
            // Example: queues on cluster queues B, A, A give order A (first), B, then the second
            // A.
            _configuredQueues.AddRange(extras);

            // Unassociate all extra queues
            if (ClusterConfigurationProxy.IsClusterQueueEditEnabled)
                return;
            // Unassociated extras are removed from the manager on the next SaveCofiguredQueues.
            foreach (var ccExtra in extras)
                ccExtra.IsAssociated = false;

        }

        /// <summary>
        /// Does nothing, so IsRenamed and IsModifieded keep comparing against the values from
        /// construction, except OriginalName, which a rename save updates.
        /// </summary>
        public void MarkSaved()
        {
        }

        /// <summary>
        /// The ClusterConfiguration associated with the ClusterConfigurationInformation.
        /// By accessing the ClusterConfiguration and any "property" of it may be modified.
        /// </summary>
        public ClusterConfiguration ClusterConfiguration { get; private set; }

        /// <summary>
        /// A list of the Queues associated with the ClusterConfiguration.
        /// The list is read-only - to add Queues use AddQueue.
        /// </summary>
        public ReadOnlyCollection<ConfiguredQueueInformation> ConfiguredQueues
        {
            get
            {
                return _configuredQueues.AsReadOnly();
            }
        }

        /// <summary>
        /// True if the Name of the ClusterConfiguration is "localhost", in which case it cannot be renamed, and only limited modification is allowed.
        /// </summary>
        public bool IsReserved { get; private set; }

        /// <summary>
        /// Used to keep the ReadOnly setting of the Original ClusterConfiguration.
        /// The ClusterConfiguration copy used internally has a setting of ReadOnly = false.
        /// </summary>
        public bool OriginalReadOnly { get; private set; }

        /// <summary>
        /// The name of the ClusterConfiguration before changes may have been made. This is not rename the ClusterConfiguration -
        /// <see cref="ClusterConfigurationInformation.ClusterConfiguration"/> and update that to rename.
        /// <seealso cref="IsRenamed"/> compares the ClusterConfiguration Name to the OriginalName.
        /// </summary>
        public string OriginalName
        {
            get
            {
                return _originalConfiguration.Name;
            }
            set
            {
                // Setting this changes the comparison copy, so setting it to the current name
                // makes IsRenamed false.
                _originalConfiguration.Name = value;
            }
        }

        /// <summary>
        /// True when the ClusterConfiguration is a duplicate; it is then considered modified and not renamed.
        /// </summary>
        public bool IsDuplicating
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true if the ClusterConfiguration name has changed. The ClusterConfiguration Name property does not actually have to
        /// be changed - the ClusterConfigurationInformation check compares the ClusterConfiguration Name with the OriginalName.
        /// </summary>
        public bool IsRenamed
        {
            get
            {
                return !IsDuplicating && _originalConfiguration.Name != ClusterConfiguration.Name;
            }
        }

        /// <summary>
        /// Returns true if the ClusterConfiguration is different from the Cluster configuration that
        /// was used to create the ClusterConfigurationInformation.
        /// </summary>
        public bool IsModifieded
        {
            get
            {
                // Deep compare against the copy from construction; a duplicate always counts as
                // modified.
                return IsDuplicating || !_originalConfiguration.EqualsDeep(ClusterConfiguration);
            }
        }

        /// <summary>
        /// Adds a new Queue to the ClusterConfigurationInformation. 
        /// The Queue is put in a ConfiguredQueueInformation object that is added to the ConfiguredQueues property.
        /// </summary>
        public ConfiguredQueueInformation AddQueue(Queue newQueue)
        {
            var configuredQueue = new ConfiguredQueueInformation(newQueue, true);
            _configuredQueues.Add(configuredQueue);
            return configuredQueue;
        }

        /// <summary>
        /// Returns the ConfiguredQueue whose configuration queue name matches <paramref name="configuredQueueName"/>.
        /// </summary>
        /// <param name="configuredQueueName">the Name of the queue</param>
        /// <returns>the queue or null if not found</returns>
        public ConfiguredQueueInformation GetQueue(string configuredQueueName)
        {
            if(configuredQueueName != null)
            {
                // Returns the first match only, and ordinal equality applies, so names must match
                // in case.
                return _configuredQueues.FirstOrDefault(cq => cq.ConfigurationQueue.Name == configuredQueueName);
            }

            return null;
        }
    }
}
