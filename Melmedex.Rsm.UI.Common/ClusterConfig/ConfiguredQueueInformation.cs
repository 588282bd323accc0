using Melmedex.Rsm.ManagementUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// Holds data associated with configured queues.
    /// </summary>
    internal class ConfiguredQueueInformation
    {
        #region Fields & Properties

        /// <summary>
        /// Current configuration queue object
        /// </summary>
        public Queue ConfigurationQueue { get; private set; }

        /// <summary>
        /// Configured queue name before it modified.
        /// </summary>
        public string OriginalName { get; private set; }
        /// <summary>
        /// Original cluster queue name
        /// </summary>
        public string OriginalQueueName { get; private set; }
        /// <summary>
        /// Original cluster
        /// </summary>
        public string OriginalClusterName { get; private set; }
        /// <summary>
        /// Original state of enabled before change.
        /// </summary>
        public bool OriginalEnabled { get; private set; }

        /// <summary>
        /// Defines whether it is marked readonly
        /// </summary>
        public bool OriginalReadOnly { get; private set; }
        /// <summary>
        /// Defines whether configured queue is new one, which is imported from .rsmq file.
        /// </summary>
        public bool Imported { get; set; }

        /// <summary>
        /// Defines whether there is at least one cluster queue associated with the configured queue.
        /// </summary>
        public bool IsAssociated { get; set; }

        /// <summary>
        /// Defines whether the configured queue should be included in the test process.
        /// </summary>
        public bool IncludeInTest { get; set; }

        /// <summary>
        /// Defines whether the configured queue is a new one being duplicated in the dialog
        /// </summary>
        public bool IsDuplicating { get; set; }

        /// <summary>
        /// Defines whether the configured queue is Local queue defined on localhost.
        /// </summary>
        public bool IsReserved { get; private set; }


        /// <summary>
        /// Defines whether configured queue is renamed.
        /// </summary>
        public bool IsRenamed
        {
            get
            {
                // A queue being duplicated is new, so a name that differs from the source does not
                // count as a rename.
                return !IsDuplicating && !OriginalName.Equals(ConfigurationQueue.Name, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Defines whether configured queue is modified.
        /// </summary>
        public bool IsModifieded
        {
            get
            {
                // Enabled is compared but ReadOnly is not, so a change to ReadOnly alone is not
                // reported as a modification.
                return IsDuplicating ||
                       !OriginalName.Equals(ConfigurationQueue.Name, StringComparison.Ordinal) ||
                       !OriginalQueueName.Equals(ConfigurationQueue.ClusterQueueName, StringComparison.Ordinal) ||
                       !OriginalClusterName.Equals(ConfigurationQueue.ClusterConfigurationName, StringComparison.Ordinal) ||
                       OriginalEnabled != ConfigurationQueue.Enabled;
            }
        }
        #endregion


        #region Constructors
        /// <summary>
        /// Creates an object for the given configured queue.
        /// </summary>
        public ConfiguredQueueInformation(Queue queue, bool isAssociated = true)
        {
            // The queue is cloned so edits in the dialog leave the passed object alone, and the
            // Original values can still be compared or restored.
            ConfigurationQueue = queue.Clone();
            OriginalName = queue.Name;
            OriginalQueueName = queue.ClusterQueueName;
            OriginalClusterName = queue.ClusterConfigurationName;
            OriginalEnabled = queue.Enabled;
            OriginalReadOnly = queue.ReadOnly;
            IsAssociated = isAssociated;
            Imported = false;
            IncludeInTest = true;
            IsDuplicating = false;
            // Exact, case-sensitive match: only a queue named "Local" on cluster "localhost" is
            // reserved. This is fixed at construction and never recomputed.
            IsReserved = (OriginalClusterName == "localhost" && OriginalName == "Local");
        }
        #endregion

        #region Methods
        /// <summary>
        /// Current state is saved and no longer modified state.
        /// </summary>
        public void MarkSaved()
        {
            // After this IsModifieded is false and IsRenamed is false, since each original now
            // equals its current value and IsDuplicating is cleared.
            OriginalName = ConfigurationQueue.Name;
            OriginalQueueName = ConfigurationQueue.ClusterQueueName;
            OriginalClusterName = ConfigurationQueue.ClusterConfigurationName;
            OriginalEnabled = ConfigurationQueue.Enabled;
            IsDuplicating = false;
        }

        /// <summary>
        /// Restores original data.
        /// </summary>
        public void ResetFromOriginal()
        {
            // OriginalReadOnly is not written back, and IsDuplicating is left as is, so a
            // duplicating queue still reports as modified after this.
            ConfigurationQueue.Name = OriginalName;
            ConfigurationQueue.ClusterQueueName = OriginalQueueName;
            ConfigurationQueue.ClusterConfigurationName = OriginalClusterName;
            ConfigurationQueue.Enabled = OriginalEnabled;
        }
        #endregion
    }
}
