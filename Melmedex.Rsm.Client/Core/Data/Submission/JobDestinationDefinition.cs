using System;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Internally used definition of the job destination
    /// </summary>
    /// <remarks>
    /// Either a cluster configuration with a queue, or a configured queue.
    /// </remarks>
    public class JobDestinationDefinition
    {
        #region Constructors
        /// <summary>
        /// Construct a new instance of <see cref="JobDestinationDefinition" /> with a known cluster configuration and queue name.
        /// </summary>
        public JobDestinationDefinition(string clusterConfiguration, string queue)
        {
            if (String.IsNullOrEmpty(clusterConfiguration))
                throw new ArgumentNullException("clusterConfiguration");
            if (String.IsNullOrEmpty(queue))
                throw new ArgumentNullException("queue");

            // In this form ConfiguredQueue stays null.
            ClusterConfiguration = clusterConfiguration;
            Queue = queue;
        }

        /// <summary>
        /// Construct a new instance of <see cref="JobDestinationDefinition" /> with a configured queue.
        /// </summary>
        public JobDestinationDefinition(string configuredQueue)
        {
            if (String.IsNullOrEmpty(configuredQueue))
                throw new ArgumentNullException("configuredQueue");

            // Only ConfiguredQueue is set, so Queue and ClusterConfiguration stay null for this
            // form.
            this.ConfiguredQueue = configuredQueue;
        }
        #endregion

        #region Public API

        /// <summary>
        /// Configured queue of this destination.
        /// This could be null if this is a legacy cluster configuration and queue destination.
        /// </summary>
        public string ConfiguredQueue { get; private set; }

        /// <summary>
        /// User selected queue when doing a JobType + User submit action.
        /// This could be null if this submission destination is a configured queue.
        /// </summary>
        public string Queue { get; private set; }

        /// <summary>
        /// User selected cluster configuration when doing a JobType + User submit action.
        /// </summary>
        public string ClusterConfiguration { get; private set; }

        #endregion

        /// <summary>
        /// <code>true</code> if this is a configured queue destination and not a legacy JobType + User Type + Destination.
        /// </summary>
        public bool IsConfiguredQueueDestination
        {
            get
            {
                // The property returns false for the cluster-and-queue form. It returns true
                // otherwise.
                if (string.IsNullOrEmpty(ConfiguredQueue))
                {
                    return false;
                }
                return true;
            }
        }
    }
}
