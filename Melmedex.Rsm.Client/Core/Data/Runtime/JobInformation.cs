/*
 * Immutable snapshot of a submitted job: its id, name, owner, submit time, configured and cluster
 * queue details, client directory and an optional portal connection name. A constructor fills it
 * once, and plain getters read it.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using System;

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    internal class JobInformation : IJobInformationAdvanced
    {
        private readonly IPersistableId _id;
        private readonly string _name;
        private readonly string _owner;
        private readonly DateTime _submitTime;
        private readonly string _configuredQueue;
        private readonly string _clusterConfiguration;
        private readonly string _clusterQueue;
        private readonly string _clusterId;
        private readonly string _clientDirectory;
        private readonly string _connectionName;
        /// <summary>
        /// Neither constructor assigns this, so every instance reports Submitted as true.
        /// </summary>
        private readonly bool _submitted = true;

        /// <summary>
        /// Chains to the nine-argument constructor, which sets every shared field before this body
        /// adds the portal connection name.
        /// </summary>
        internal JobInformation(IPersistableId id, string name, string owner,
            DateTime submitTime, string configuredQueue, string clusterConfiguration,
            string clusterQueue, string clusterId, string clientDirectory, string connectionName)
            : this(id, name, owner, submitTime, configuredQueue, clusterConfiguration, clusterQueue, clusterId, clientDirectory)
        {
            _connectionName = connectionName;
        }     

        /// <summary>
        /// Nothing is validated, so null id or strings are stored as given; _connectionName stays
        /// null, so PortalConnectionName returns null for instances built this way.
        /// </summary>
        internal JobInformation(IPersistableId id, string name, string owner,
            DateTime submitTime, string configuredQueue, string clusterConfiguration,
            string clusterQueue, string clusterId, string clientDirectory)
        {
            _id = id;
            _name = name;
            _owner = owner;
            _submitTime = submitTime;
            _configuredQueue = configuredQueue;
            _clusterConfiguration = clusterConfiguration;
            _clusterQueue = clusterQueue;
            _clusterId = clusterId;
            _clientDirectory = clientDirectory;
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string ClusterConfiguration
        {
            get { return _clusterConfiguration; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string ClusterQueue
        {
            get { return _clusterQueue; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string ClusterJobId
        {
            get { return _clusterId; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string ClientDirectory
        {
            get { return _clientDirectory; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public IPersistableId Id
        {
            get { return _id; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string Queue
        {
            // Queue returns the configuredQueue argument, while ClusterQueue returns the separate
            // clusterQueue argument; the two values are never combined.
            get { return _configuredQueue; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string Owner
        {
            get { return _owner; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public DateTime SubmitTime
        {
            // The submit time is returned exactly as passed in, with no conversion of its kind or
            // time zone.
            get { return _submitTime; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public string PortalConnectionName
        {
            // Null unless the ten-argument constructor was used.
            get { return _connectionName; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public bool Submitted
        {
            get { return _submitted; }
        }
    }
}
