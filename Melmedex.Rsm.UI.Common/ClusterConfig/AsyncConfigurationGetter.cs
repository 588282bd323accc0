/*
 * Keeps one shared ConfigurationManager for the UI, loads it on a background thread, and mirrors
 * its configuration and queue names in lists that callers get as copies. The constructor starts
 * the load, and until the first load finishes the manager is null, so most lookups return null,
 * false or empty lists while IsConfigurationReadOnly reports true. The manager, the name lists and
 * the rename maps are all guarded by _lock. The save and delete methods change the manager, write
 * the files right away, and keep the name lists and rename maps in step. StopPolling, which
 * Dispose also calls, drops the manager so later calls that need it return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Locale = Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// AsyncConfigurationGetter loads the cluster configurations and the
    /// configured queues in a separate thread, and saves, renames and
    /// deletes them.
    /// </summary>
    class AsyncConfigurationGetter: IDisposable
    {
        /// <summary>
        /// Created on first access to Instance and cleared by Dispose, so the next access builds a
        /// new object and starts a new load.
        /// </summary>
        private static AsyncConfigurationGetter _instance;
        private bool _disposed;
        private ConfigurationManager _configurationManager;
        /// <summary>
        /// Starts true so the UI treats the configuration as read-only until the background load
        /// has checked whether the caller is an administrator.
        /// </summary>
        private bool _readOnlyConfigurationManager = true;
        /// <summary>
        /// Configuration names copied from the manager and kept sorted; the Add/Remove/Rename
        /// helpers keep this list in step, so readers do not need the manager.
        /// </summary>
        private readonly List<string> _availableClusterConfigurations = new List<string>();
        /// <summary>
        /// Queue names in the manager's order; names added later are appended at the end.
        /// </summary>
        private readonly List<string> _availableConfiguredQueues = new List<string>();
        /// <summary>
        /// Old name to new name for each cluster configuration renamed by SaveClusterConfiguration,
        /// kept until GetRenamedClusterConfigurations reads and clears it.
        /// </summary>
        private readonly Dictionary<string, string> _renamedClusterConfigurations = new Dictionary<string, string>();
        /// <summary>
        /// Old name to new name for each queue renamed by SaveCofiguredQueues, kept until
        /// GetRenamedConfiguredQueues reads and clears it.
        /// </summary>
        private readonly Dictionary<string, string> _renamedConfiguredQueues = new Dictionary<string, string>();

        private readonly object _lock = new object();
        /// <summary>
        /// Volatile because the load thread writes these flags while the UI reads them without
        /// taking the lock.
        /// </summary>
        private volatile bool _isInitializing;
        private volatile string _initializationError;

        // Singleton
        public static AsyncConfigurationGetter Instance
        {
            // No lock is taken here; the first access runs the constructor, which starts the
            // background load.
            get { return _instance ?? (_instance = new AsyncConfigurationGetter()); }
        }

        /// <summary>
        /// Set to false by the constructor, so the save methods write files at once; when true,
        /// writing waits for StopPolling.
        /// </summary>
        private static bool SaveConfigurationOnExitOnly { get; set; }


        public bool IsInitializing
        {
            get
            {
                return _isInitializing;
            }
        }

        public string InitializationError
        {
            get
            {
                return _initializationError;
            }
        }

        /// <summary>
        /// Returns a snapshot copied under the lock, so callers can enumerate it while a reload or
        /// a save changes the real list.
        /// </summary>
        public List<string> AvailableClusterConfigurationListCopy
        {
            get
            {
                lock (_lock)
                {
                    return new List<string>(_availableClusterConfigurations);
                }
            }
        }

        public List<string> AvailableConfiguredQueueList
        {
            get
            {
                lock (_lock)
                {
                    return new List<string>(_availableConfiguredQueues);
                }
            }
        }

        /// <summary>
        /// Copies the map and, by default, empties it so each rename is reported only once; pass
        /// false to read without clearing. Example: after renaming A to B, the first call returns
        /// {A: B} and a second call returns an empty map.
        /// </summary>
        public Dictionary<string, string> GetRenamedClusterConfigurations(bool markConsumed = true)
        {
            lock (_lock)
            {
                Dictionary<string, string> renamedClusterConfigurations = new Dictionary<string, string>(_renamedClusterConfigurations);
                if (markConsumed)
                    _renamedClusterConfigurations.Clear();
                return renamedClusterConfigurations;
            }
        }

        public Dictionary<string, string> GetRenamedConfiguredQueues(bool markConsumed = true)
        {
            lock (_lock)
            {
                Dictionary<string, string> renamedConfiguredQueues = new Dictionary<string, string>(_renamedConfiguredQueues);
                if (markConsumed)
                    _renamedConfiguredQueues.Clear();
                return renamedConfiguredQueues;
            }
        }

        #region Life cycle

        private AsyncConfigurationGetter()
        {
            SaveConfigurationOnExitOnly = false; // every modification is written immediately to the config files after SaveClusterConfiguration()

            InitializeConfigurationManager();
        }

        ~AsyncConfigurationGetter()
        {
            Dispose(false);
        }

        #endregion

        #region
        public bool IsConfigurationReadOnly()
        {
            lock (_lock)
            {
                return _readOnlyConfigurationManager;
            }
        }

        /// <summary>
        /// Builds a new ClusterConfigurationInformation from the manager's entry and all queues;
        /// that object works on clones, so edits reach the manager only through
        /// SaveClusterConfiguration.
        /// </summary>
        public ClusterConfigurationInformation GetClusterConfigurationInformation(string configName)
        {
            lock (_lock)
            {
                ClusterConfiguration clusterConfiguration;
                if (_configurationManager != null && _configurationManager.TryGetConfiguration(configName, out clusterConfiguration))
                    return new ClusterConfigurationInformation(clusterConfiguration, _configurationManager.Queues);
                return null;
            }
        }

        public ConfiguredQueueInformation GetConfiguredQueueInformation(string cqName)
        {
            lock (_lock)
            {
                Queue queue;
                if (_configurationManager != null && _configurationManager.TryGetQueue(cqName, out queue))
                    return new ConfiguredQueueInformation(queue, true);
                return null;
            }
        }

        public string GetClusterConfigurationName(string configuredQueueName)
        {
            lock (_lock)
            {
                Queue queue;
                return _configurationManager != null && _configurationManager.TryGetQueue(configuredQueueName, out queue)
                    ? queue.ClusterConfigurationName : null;
            }
        }

        /// <summary>
        /// Checks the cached name list, so it answers false until the load finishes, while
        /// HasConfiguredQueueName asks the manager's Queues directly.
        /// </summary>
        public bool HasClusterConfigurationName(string configName)
        {
            lock (_lock)
            {
                return _availableClusterConfigurations.Contains(configName);
            }
        }

        public bool HasConfiguredQueueName(string queueName)
        {
            lock (_lock)
            {
                return _configurationManager != null && _configurationManager.Queues.Any(queue => queue.Name.Equals(queueName));
            }
        }
        #endregion

        public void SaveConfigurations()
        {
            lock (_lock)
            {
                if (_configurationManager != null)
                    _configurationManager.Save();
            }
        }

        /// <summary>
        /// For a rename, removes the entry under OriginalName, adds a clone, points the queues at
        /// the new name and updates the cached list and rename map; it then saves the queues.
        /// Returns null on success or an error message. The queue save runs after this lock is
        /// released, and SaveCofiguredQueues takes the lock again.
        /// </summary>
        public string SaveClusterConfiguration(ClusterConfigurationInformation configInfo)
        {
            lock (_lock)
            {
                if (_configurationManager == null)
                    return null;

                string origConfigName = configInfo.IsRenamed ? configInfo.OriginalName : null;
                if (origConfigName != null)
                {
                    try
                    {
                        // If the old entry is missing or its removal throws, this is only logged
                        // and the new configuration is still added.
                        if (!_configurationManager.RemoveConfiguration(configInfo.OriginalName))
                            Console.WriteLine(@"The cluster configuration '{0}' was not found for removal.", origConfigName);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(@"File.Delete for the cluster configuration '{0}' failed: {1}", origConfigName, ex.Message);
                    }
                }

                try
                {
                    // A clone is stored so that later edits to configInfo.ClusterConfiguration do
                    // not change the manager's copy.
                    ClusterConfiguration config = configInfo.ClusterConfiguration.Clone();
                    _configurationManager.AddConfiguration(config, true);
                    if (!SaveConfigurationOnExitOnly)
                        ConfigurationManager.SaveConfiguration(config);
                    if (origConfigName != null)
                    {
                        // Rename the cluster configurations the associated configured queues.
                        string newConfigName = configInfo.ClusterConfiguration.Name;
                        // The queue objects are changed before SaveCofiguredQueues runs, so the
                        // queue save that follows sees the new configuration name.
                        foreach (ConfiguredQueueInformation cqInfo in configInfo.ConfiguredQueues)
                            cqInfo.ConfigurationQueue.ClusterConfigurationName = newConfigName;
                        RenameAvailableConfig(configInfo, newConfigName);
                    }
                    else
                        AddToAvailableConfigs(config.Name);
                    configInfo.MarkSaved();
                }
                catch (Exception ex)
                {
                    // On an error the queue save below is skipped and the message is returned.
                    return ex.Message;
                }
            }

            return SaveCofiguredQueues(configInfo.ConfiguredQueues);
        }

        /// <summary>
        /// Removes the configuration by OriginalName and drops it from the cached list only if the
        /// manager had it, then deletes its queues after the lock is released.
        /// </summary>
        public string DeleteClusterConfiguration(ClusterConfigurationInformation configInfo)
        {
            lock (_lock)
            {
                if (_configurationManager == null)
                    return null;

                try
                {
                    if (_configurationManager.RemoveConfiguration(configInfo.OriginalName))
                        RemoveFromAvailableConfigs(configInfo.OriginalName);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }

            return DeleteCofiguredQueues(configInfo.ConfiguredQueues);
        }

        /// <summary>
        /// Sorts the edits into removals and additions: unassociated queues are removed; renamed
        /// ones are removed under the old name, added under the new one and recorded in the rename
        /// map; modified ones are added again. Removals run first, so a name that is both removed
        /// and added in the same call ends up present.
        /// </summary>
        public string SaveCofiguredQueues(IEnumerable<ConfiguredQueueInformation> queuesInformations)
        {
            string addError = null;
            lock (_lock)
            {
                if (_configurationManager == null)
                    return null;

                var configuredQueuesToRemove = new List<string>();
                var configuredQueuesToAdd = new List<Queue>();
                foreach (ConfiguredQueueInformation cqInfo in queuesInformations)
                {
                    if (!cqInfo.IsAssociated)
                        configuredQueuesToRemove.Add(cqInfo.OriginalName);
                    else if (cqInfo.IsRenamed)
                    {
                        configuredQueuesToRemove.Add(cqInfo.OriginalName);
                        configuredQueuesToAdd.Add(cqInfo.ConfigurationQueue);
                        _renamedConfiguredQueues[cqInfo.OriginalName] = cqInfo.ConfigurationQueue.Name;
                    }
                    else if (cqInfo.IsModifieded)
                        configuredQueuesToAdd.Add(cqInfo.ConfigurationQueue);
                    cqInfo.MarkSaved();
                }

                bool anything = false;
                foreach (string cqName in configuredQueuesToRemove)
                {
                    try
                    {
                        // Only names found in the cached list are removed from the manager;
                        // unknown names are skipped, and an exception is ignored so the other
                        // names are still processed.
                        if (TryToRemoveFromAvailableQueues(cqName))
                        {
                            _configurationManager.RemoveQueue(cqName);
                            anything = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                foreach (Queue queue in configuredQueuesToAdd)
                {
                    try
                    {
                        _configurationManager.AddQueue(queue.Name, queue.ClusterConfigurationName, queue.ClusterQueueName, queue.Enabled, true);
                        AddToAvailableQueues(queue.Name);
                        anything = true;
                    }
                    catch (Exception ex)
                    {
                        // Only the last add error is kept, and the queues after it are still
                        // added.
                        addError = ex.Message;
                    }
                }

                // The queue file is written once and only if something changed; a write error is
                // returned in place of any add error.
                if (anything && !SaveConfigurationOnExitOnly)
                {
                    try
                    {
                        _configurationManager.SaveQueues();
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }
            // Null means every add succeeded.
            return addError;
        }

        /// <summary>
        /// Removes each queue by its OriginalName with the same skip rules as SaveCofiguredQueues;
        /// returns null unless writing the queue file fails.
        /// </summary>
        public string DeleteCofiguredQueues(IEnumerable<ConfiguredQueueInformation> queuesToRemove)
        {
            lock (_lock)
            {
                if (_configurationManager == null)
                    return null;

                bool anything = false;

                foreach (string cqName in queuesToRemove.Select(queueInfo => queueInfo.OriginalName))
                {
                    try
                    {
                        if (TryToRemoveFromAvailableQueues(cqName))
                        {
                            _configurationManager.RemoveQueue(cqName);
                            anything = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (anything && !SaveConfigurationOnExitOnly)
                {
                    try
                    {
                        _configurationManager.SaveQueues();
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a new background load; the current manager stays in use until the new one
        /// replaces it under the lock.
        /// </summary>
        internal void SynchronizeConfigurationManager()
        {
            InitializeConfigurationManager();
        }

        private void InitializeConfigurationManager()
        {
            Thread initializeConfigurationManagerThread = new Thread(InitializeConfigurationManagerAndAvailableConfigs)
            {
                Name = "InitializeConfigurationManager Thread"
            };
            // The flags are set before Start, so a caller that checks IsInitializing right after
            // this returns sees true.
            _isInitializing = true;
            _initializationError = null;
            initializeConfigurationManagerThread.Start();
        }

        /// <summary>
        /// Runs on the background thread. The manager is built outside the lock so loading does not
        /// block the UI; only the swap and the list rebuild happen under the lock. On failure the
        /// previous manager and lists stay and the error text is stored; the finally block clears
        /// IsInitializing in both cases.
        /// </summary>
        private void InitializeConfigurationManagerAndAvailableConfigs()
        {
            try
            {
                ConfigurationManager tempConfigurationManager = new ConfigurationManager();
                bool readOnlyConfig = !ConfigurationManager.IsCallerAdministrator();
                lock (_lock)
                {
                    _readOnlyConfigurationManager = readOnlyConfig;
                    _configurationManager = tempConfigurationManager;
                    UpdateAvailableConfigs();
                }
            }
            catch (Exception ex)
            {
                _initializationError = Locale.Message.Format("Error loading Cluster Configurations:") + "\n\n" + Diagnostics.FullExceptionTrace(ex);
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Caller must hold _lock. The lists are cleared and refilled; configuration names are
        /// sorted and queue names keep the manager's order.
        /// </summary>
        private void UpdateAvailableConfigs()
        {
            _availableClusterConfigurations.Clear();
            _availableClusterConfigurations.AddRange(_configurationManager.Configurations.Select(config => config.Name));
            _availableClusterConfigurations.Sort();
            _availableConfiguredQueues.Clear();
            _availableConfiguredQueues.AddRange(_configurationManager.Queues.Select(queue => queue.Name));
        }

        private void RemoveFromAvailableConfigs(string configName)
        {
            int index = _availableClusterConfigurations.IndexOf(configName);
            if (index >= 0)
                _availableClusterConfigurations.RemoveAt(index);
        }

        /// <summary>
        /// Replaces the cached name in place, records it in the rename map and sets
        /// configInfo.OriginalName to the new name, so the next save is not treated as a rename.
        /// Example: for the list [A, C], renaming C to B gives [A, B] and the map {C: B}. Nothing
        /// happens if the old name is not cached.
        /// </summary>
        private void RenameAvailableConfig(ClusterConfigurationInformation configInfo, string newConfigName)
        {
            string origConfigName = configInfo.OriginalName;
            int index = _availableClusterConfigurations.IndexOf(origConfigName);
            if (index < 0)
                return;
            _renamedClusterConfigurations[origConfigName] = newConfigName;
            _availableClusterConfigurations[index] = newConfigName;
            configInfo.OriginalName = newConfigName;
        }

        /// <summary>
        /// Skips duplicates, then sorts again so the list stays in name order.
        /// </summary>
        private void AddToAvailableConfigs(string configName)
        {
            if (_availableClusterConfigurations.Contains(configName))
                return;
            _availableClusterConfigurations.Add(configName);
            _availableClusterConfigurations.Sort();
        }

        /// <summary>
        /// The return value tells the callers whether to remove the queue from the manager as well.
        /// </summary>
        private bool TryToRemoveFromAvailableQueues(string queueName)
        {
            int index = _availableConfiguredQueues.IndexOf(queueName);
            if (index < 0)
                return false;
            _availableConfiguredQueues.RemoveAt(index);
            return true;
        }

        private void AddToAvailableQueues(string queueName)
        {
            if (!_availableConfiguredQueues.Contains(queueName))
                _availableConfiguredQueues.Add(queueName);
        }

        /// <summary>
        /// With immediate writes, the default set in the constructor, nothing is written here.
        /// Setting the manager to null makes later lookups, saves and deletes that use it return
        /// early.
        /// </summary>
        public void StopPolling()
        {
            lock (_lock)
            {
                if (_configurationManager == null)
                    return;

                if (SaveConfigurationOnExitOnly)
                    _configurationManager.Save();
                _configurationManager = null;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Perform the disposal of this manager.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Perform the disposal of this manager.
        /// </summary>
        /// <param name="disposing">True when disposed via Dispose call; otherwise, false.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against a second call from Dispose and the finalizer.
            if (_disposed)
                return;

            // Stop any operations in progress as soon as possible
            StopPolling();

            _disposed = true;
            // Clearing the singleton lets Instance build a fresh getter.
            _instance = null;
        }

        #endregion
    }
}
