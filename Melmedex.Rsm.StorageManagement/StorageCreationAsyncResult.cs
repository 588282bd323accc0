/*
 * Creates storage for a named queue as an async operation. The queue is looked up in the
 * configuration directory, and its cluster configuration gives the cluster type and file transfer
 * option that select the storage back end, which then creates storage from requirements built for
 * its architecture. A new job Id is minted around the returned storage id, a history is created
 * for it and the creation log is written there. Any failure is logged and rethrown, and
 * SetComplete still runs in the base TaskOperation.
 */
namespace Melmedex.Rsm.StorageManagement
{
    using System;
    using System.Collections.Generic;

    using Melmedex.Rsm.ManagementUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

    using ConfigurationManager = Melmedex.Rsm.ManagementUtilities.ConfigurationManager;
    using Melmedex.Rsm.ManagementUtilities.History;
    using Melmedex.Rsm.StorageManagement.Factories;
    using Melmedex.Rsm.StorageManagement;

    using ClusterConfiguration = Melmedex.Rsm.ManagementUtilities.ClusterConfiguration;
    using Queue = Melmedex.Rsm.ManagementUtilities.Queue;

    /// <summary>
    /// Encapsulates the cancellable async result for storage creation.
    /// </summary>
    internal class StorageCreationAsyncResult : AbstractStorageAsyncResult<IStorageCreationResult>, IStorageCreationAsyncResult
    {
        private readonly string _queueName;

        /// <summary>
        /// The base receives a null Id because the storage does not exist yet; the Id that
        /// identifies it is made in DoTaskOperation and returned in the result, not stored in
        /// StorageId.
        /// </summary>
        public StorageCreationAsyncResult(string queue, string configurationDirectory, IHistoryManager historyManager, IStorageManagementFactory storageFactory)
            : base(null, configurationDirectory, historyManager, storageFactory)
        {
            _queueName = queue;
        }

        protected override IStorageCreationResult DoTaskOperation()
        {
            try
            {
                var manager = new ConfigurationManager(ConfigurationDirectory);
                Queue associateQueue;
                // A missing queue or cluster configuration ends the operation with
                // ArgumentException before any storage is created or history written.
                if (! manager.TryGetQueue(_queueName, out associateQueue))
                {
                    throw new ArgumentException(Message.Format("Queue does not exist."));
                }

                ClusterConfiguration clusterConfig;
                if (! manager.TryGetConfiguration(associateQueue.ClusterConfigurationName, out clusterConfig))
                {
                    throw new ArgumentException(Message.Format("Cluster configuration does not exist."));
                }

                IStorageManagement storageManagement = StorageUtilities.CreateStorageManagementObject(StorageManagementFactory, clusterConfig.ClusterType, clusterConfig.FileTransferOption);

                ICreationResult creationResult = storageManagement.Create(StorageUtilities.CreateStorageRequirements(storageManagement.Architecture, clusterConfig));
                Id id = Id.CreateNewJobId();
                id.RealId = creationResult.StorageId;
                // A null or empty storage id leaves FullyDefined false; a history is still created
                // and logged for that Id, but the result reports failure.
                id.FullyDefined = !string.IsNullOrEmpty(creationResult.StorageId);
                HistoryManager.CreateHistory(id, clusterConfig);
                HistoryManager.UpdateLog(id, creationResult.LogMessages);

                // Success is reported only when the back end reports success and returned a storage id.
                return new StorageCreationResult(creationResult.Success && id.FullyDefined, id);
            }
            catch (Exception Ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format("Exception Creating storage: {0}", Ex.Message));
                throw;
            }
        }
    }
}
