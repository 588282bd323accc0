using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;

using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// Class to store/retrieve Cluster Configurations and Queues
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="storageDirectory">Directory in which to store/retrieve configurations</param>
        public ConfigurationManager(string storageDirectory)
        {
            // A null or empty directory falls back to the default configuration directory, so both
            // loaders below always get a usable path.
            _storageDirectory = string.IsNullOrEmpty(storageDirectory) ? AppSettingsConstants.ConfigurationDirectory : storageDirectory;
            // Configurations and queues are read once here; later changes live only in memory
            // until one of the Save methods writes them out.
            _configurations = LoadConfigurations(_storageDirectory);
            _queues = LoadQueues(_storageDirectory);
        }

        /// <summary>
        /// Constructor using default storage location
        /// </summary>
        public ConfigurationManager() : this(AppSettingsConstants.ConfigurationDirectory) { }

        /// <summary>
        /// Gets a Cluster Definition with the given name
        /// </summary>
        /// <param name="name">Name to look for</param>
        /// <param name="config">Cluster Definition found</param>
        /// <returns>True if the configuration is found</returns>
        public bool TryGetConfiguration(string name, out ClusterConfiguration config)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // The default local configuration is only created when that exact name is asked for
            // and not yet known. The check sits outside the lock, so two callers can both build
            // and save it; TryAdd keeps just the first one in memory.
            if (name == ConfigurationTools.DefaultClusterConfigurationName && !_configurations.ContainsKey(ConfigurationTools.DefaultClusterConfigurationName))
            {
                // Lazy creation of default local configuration.
                lock (LockDefaultConfigurationCreation)
                {
                    var defaultLocalConfig = ConfigurationTools.CreateDefaultLocalhostClusterConfiguration();
                    // It enters the dictionary only if the file write succeeded. If the write
                    // fails, this method returns false for the default name, and the next call
                    // tries again.
                    if (TrySaveConfiguration(_storageDirectory, defaultLocalConfig))
                    {
                        _configurations.TryAdd(ConfigurationTools.DefaultClusterConfigurationName, defaultLocalConfig);
                    }
                }
            }

            // Lookups ignore case, because the dictionaries are built with OrdinalIgnoreCase. So
            // "LOCALHOST" finds the default entry, but it does not trigger the lazy creation
            // above, which compares names exactly.
            config = _configurations.TryGetValue(name, out var configurationValue) ? configurationValue : null;

            return config != null;
        }

        /// <summary>
        /// Indicates whether or not a configuration with the given name exists
        /// </summary>
        /// <param name="name">Name to look for</param>
        /// <returns>true if the configuration exists, false if it does not exist</returns>
        public bool ConfigurationExists(string name)
        {
            // Unlike TryGetConfiguration, this never creates the default local configuration, so
            // it returns false for it until something else has created it.
            return _configurations.ContainsKey(name);
        }

        /// <summary>
        /// Add the given Cluster configuration
        /// Add the given Cluster configuration.
        /// </summary>
        /// <param name="config">Configuration to add</param>
        /// <param name="overwrite">
		/// Determines whether to overwrite a configuration with the same name. Defaults to false.
		/// If false and a configuration of the same name already exists and exception will be thrown.
		/// If true, a configuration of the same name will be replaced with this configuration without warning.
		/// </param>
		/// ///     <exception cref="System.ArgumentException">
		/// Thrown when overwrite=false and the configuration name already exists.
		/// </exception>
		/// ///     <exception cref="System.InvalidOperationException">
		/// Thrown when a configuration cannot be added to or updated.
		/// </exception>
		/// <returns>True if the configuration was successfully added</returns>
        public bool AddConfiguration(ClusterConfiguration config, bool overwrite = false)
        {
            // A null config throws NullReferenceException here rather than ArgumentNullException.
            if (!overwrite && ConfigurationExists(config.Name))
            {
                throw new ArgumentException("Configuration already exists");
            }

            // TryUpdate succeeds only if the stored value is still the one just read. If another
            // thread changes or removes the entry in between, the call fails and the
            // InvalidOperationException below is thrown. The new configuration is not written to
            // disk here; a Save call is needed.
            bool success = _configurations.TryGetValue(config.Name, out var existingConfig)
                ? _configurations.TryUpdate(config.Name, config, existingConfig)
                : _configurations.TryAdd(config.Name, config);

            if (!success)
            {
                throw new InvalidOperationException("Configuration was not added or updated");
            }

            return true;
        }

        /// <summary>
        /// Removed the specified configuration
        /// </summary>
        /// <param name="name">Name of configuration to remove</param>
        /// <returns>True if no errors</returns>
        public bool RemoveConfiguration(string name)
        {
            // Removal is in memory first; the file is deleted only if an entry was actually
            // removed. File.Delete does nothing if the file is already gone.
            bool success = _configurations.TryRemove(name, out var definition);
            if (success)
            {
                DeleteConfiguration(_storageDirectory, definition);
            }

            return success;
        }

        /// <summary>
        /// Gets the configurations
        /// </summary>
        public ReadOnlyCollection<ClusterConfiguration> Configurations
        {
            get
            {
                // This checks the queue dictionary for the configuration name, not the
                // configuration dictionary. Its only effect is to call TryGetConfiguration, which
                // itself creates the default configuration if it is absent.
                if (!_queues.ContainsKey(ConfigurationTools.DefaultClusterConfigurationName))
                {
                    TryGetConfiguration(ConfigurationTools.DefaultClusterConfigurationName, out _);
                }

                return _configurations.Values.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Saves the Cluster Configurations
        /// </summary>
        public void SaveConfigurations()
        {
            SaveConfigurations(_storageDirectory, _configurations);
        }

        /// <summary>
        /// Saves the ClusterConfigurations to the specified location
        /// </summary>
        /// <param name="storageDirectory">Directory to save configurations</param>
        public void SaveConfigurations(string storageDirectory)
        {
            SaveConfigurations(storageDirectory, _configurations);
        }

        /// <summary>
        /// Writes one configuration to this manager's directory without touching the in-memory
        /// dictionary.
        /// </summary>
        internal void SaveClusterConfiguration(ClusterConfiguration config)
        {
            SaveConfiguration(_storageDirectory, config);
        }

        /// <summary>
        /// Gets the configured queues
        /// </summary>
        public ReadOnlyCollection<Queue> Queues
        {
            get
            {
                // Reading Queues can create and save the default queue, and with it the default
                // local configuration, so this getter may write files.
                if (!_queues.ContainsKey(ConfigurationTools.DefaultQueueName))
                {
                    TryGetQueue(ConfigurationTools.DefaultQueueName, out _);
                }

                return _queues.Values.ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Gets the queue for the specified name
        /// </summary>
        /// <param name="name">Name of the queue</param>
        /// <param name="queue">Queue instance found</param>
        /// <returns>True if found</returns>
        public bool TryGetQueue(string name, out Queue queue)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Calling TryGetConfiguration from inside the lock is fine: it takes the same lock
            // again, and C# locks can be re-entered on the same thread.
            if (name == ConfigurationTools.DefaultQueueName && !_queues.ContainsKey(ConfigurationTools.DefaultQueueName))
            {
                // Lazy creation of default local queue.
                lock (LockDefaultConfigurationCreation)
                {
                    if (TryGetConfiguration(ConfigurationTools.DefaultClusterConfigurationName, out var defaultLocalConfig))
                    {
                        // The default queue points at cluster queue "local" on the default
                        // configuration and is enabled.
                        var defaultLocal = new Queue(ConfigurationTools.DefaultQueueName, "local", ConfigurationTools.DefaultClusterConfigurationName, defaultLocalConfig.ClusterType, true);
                        _queues.TryAdd(defaultLocal.Name, defaultLocal);

                        // The whole queue file is rewritten. If that fails, the default queue is
                        // taken back out, so memory does not claim a queue that was never stored.
                        if (!TrySaveQueues(_storageDirectory))
                        {
                            _queues.TryRemove(defaultLocal.Name, out defaultLocal);
                        }
                    }
                }
            }

            queue = _queues.TryGetValue(name, out var queueValue) ? queueValue : null;
            return queue != null;
        }

        /// <summary>
        /// Gets the name of the ClusterConfiguration for the given queue name
        /// </summary>
        /// <param name="queueName">Name of the queue to get the ClusterConfiguration for</param>
        /// <returns>The name of the associated ClusterConfiguration</returns>
        public string GetClusterConfigurationNameFromQueueName(string queueName)
        {
            if (string.IsNullOrEmpty(queueName))
            {
                throw new ArgumentNullException(nameof(queueName));
            }

            if (!TryGetQueue(queueName, out Queue queue))
            {
                throw new InvalidOperationException(SystemMessage.Format("Queue {0} not found.", queueName));
            }

            if (string.IsNullOrEmpty(queue.ClusterConfigurationName))
            {
                throw new ArgumentException(SystemMessage.Format("Cluster configuration name is undefined."));
            }

            return queue.ClusterConfigurationName;
        }

        /// <summary>
        /// Gets the ClusterConfiguration assigned to the queue of the given name
        /// </summary>
        /// <param name="queueName">Name of the queue to get the ClusterConfiguration for</param>
        /// <returns>The associated ClusterConfiguration</returns>
        public ClusterConfiguration GetClusterConfigFromQueueName(string queueName)
        {
            // This can throw in three ways: the queue is missing, the queue has an empty
            // configuration name, or the named configuration is missing.
            string ccName = GetClusterConfigurationNameFromQueueName(queueName);
            if (!TryGetConfiguration(ccName, out ClusterConfiguration cc))
            {
                throw new ArgumentException(SystemMessage.Format("Cluster configuration {0} not found.", ccName));
            }

            return cc;
        }

        /// <summary>
        /// Add a queue with the given name and associated cluster name to this configuration manager
        /// </summary>
        /// <param name="name">Name of the RSM queue</param>
        /// <param name="clusterConfigurationName">Name of the Cluster Configuration to associate the queue with</param>
        /// <param name="clusterQueueName">Name of the queue on the cluster</param>
        /// <param name="enabled">Indicates whether or not the queue is enabled for use</param>
        /// <param name="overwrite">
		/// Determines whether to overwrite a queue with the same name. Defaults to false.
		/// If false and a queue of the same name already exists and exception will be thrown.
		/// If true, a queue of the same name will be replaced with this queue without warning.
		/// </param>
		/// ///     <exception cref="System.ArgumentException">
		/// Thrown if the ClusterConfiguration does not exist or if overwrite=false and the queue name already exists.
		/// </exception>
		/// ///     <exception cref="System.InvalidOperationException">
		/// Thrown when a queue cannot be added or updated.
		/// </exception>
        public void AddQueue(string name, string clusterConfigurationName, string clusterQueueName, bool enabled = true, bool overwrite = false)
        {
            // The configuration must exist first; asking for the default name here creates it if
            // it is missing. A null or empty name throws ArgumentNullException from
            // TryGetConfiguration.
            if (!TryGetConfiguration(clusterConfigurationName, out var config))
            {
                throw new ArgumentException("ClusterConfiguration not found");
            }

            if (!overwrite && _queues.TryGetValue(name, out _))
            {
                throw new ArgumentException("Queue name already in use");
            }

            // Each branch builds its own Queue. As in AddConfiguration, a concurrent change
            // between the read and TryUpdate makes the update fail. Nothing is saved to disk here.
            bool success = _queues.TryGetValue(name, out var existingQueue)
                ? _queues.TryUpdate(name, new Queue(name, clusterQueueName, clusterConfigurationName, config.ClusterType, enabled), existingQueue)
                : _queues.TryAdd(name, new Queue(name, clusterQueueName, clusterConfigurationName, config.ClusterType, enabled));

            if (!success)
            {
                throw new InvalidOperationException("Queue was not added or updated");
            }
        }

        /// <summary>
        /// Remove the queue with the given name
        /// </summary>
        /// <param name="name">Name of the queue to remove</param>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown when a queue cannot be removed.
        /// </exception>
        public void RemoveQueue(string name)
        {
            // Only the in-memory set changes; the queue file keeps the queue until the next
            // SaveQueues.
            if (!_queues.TryRemove(name, out _))
            {
                throw new InvalidOperationException("Queue was not removed");
            }
        }

        /// <summary>
        /// Saves the queues to the default storage location
        /// </summary>
        public void SaveQueues()
        {
            SaveQueues(_storageDirectory);
        }

        /// <summary>
        /// Save the queues
        /// </summary>
        /// <param name="storageDirectory">Directory to save queues</param>
        internal bool TrySaveQueues(string storageDirectory)
        {
            // Any exception is swallowed here, and false is returned. SaveQueues has already
            // logged the exception before rethrowing it.
            try
            {
                SaveQueues(storageDirectory);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Save the queues
        /// </summary>
        /// <param name="storageDirectory">Directory to save queues</param>
        internal void SaveQueues(string storageDirectory)
        {
            SaveQueues(storageDirectory, _queues.Values);
        }

        /// <summary>
        /// Saves Cluster Configurations and Queues to the specified location
        /// </summary>
        /// <returns>The name of the directory where the files were written</returns>
        public string Save()
        {
            return Save(_storageDirectory);
        }

        /// <summary>
        /// Saves Cluster Configurations and Queues to the specified location
        /// </summary>
        /// <returns>The name of the directory where the files were written</returns>
        internal string Save(string directory)
        {
            // Configurations are written before the queue file. If a configuration write throws,
            // the queue file is left untouched.
            SaveConfigurations(directory);
            SaveQueues(directory);
            return directory;
        }

        /// <summary>
        /// Gets the default storage directory for this application and environment
        /// </summary>
        public static string StorageDirectory => AppSettingsConstants.ConfigurationDirectory;

        /// <summary>
        /// Creates a new Cluster Configuration with default settings.
        /// Use the properties of the configuration and the various Set methods to store information.
        /// To save a configuration, call the Save() method on this instance or call the Save() method
        /// on this class.
        /// </summary>
        /// <param name="name">Name of the Cluster Configuration</param>
        /// <returns></returns>
        public static ClusterConfiguration CreateConfiguration(string name)
        {
            return new ClusterConfiguration(name);
        }

        /// <summary>
        /// Creates a new instance of Cluster Configuration.
        /// If a configuration already exists with the given name, the existing configuration is returned.
        /// If a configuration does not exist, a new one with the given name is created.
        /// </summary>
        /// <param name="name">Name of the Cluster Configuration</param>
        /// <returns></returns>
        public static ClusterConfiguration CreateOrLoadConfiguration(string name)
        {
            // This reads from the default directory, not from any manager's directory. The name
            // "Default" is a special case and never touches the disk.
            if (!LoadConfiguration(name, out ClusterConfiguration cc))
            {
                cc = new ClusterConfiguration(name);
            }

            return cc;
        }

        /// <summary>
        /// Saves a cluster configuration to the default storage location
        /// </summary>
        /// <param name="configuration">Configuration to save</param>
        /// <exception cref="System.UnauthorizedAccessException"></exception>
        public static void SaveConfiguration(ClusterConfiguration configuration)
        {
            SaveConfiguration(AppSettingsConstants.ConfigurationDirectory, configuration);
        }

        /// <summary>
        /// Attempts to save a cluster configuration to the specified directory
        /// </summary>
        /// <param name="directory">Directory to save the configuration</param>
        /// <param name="configuration">Configuration to save</param>
        /// <returns>true if successful, false otherwise</returns>
        internal static bool TrySaveConfiguration(string directory, ClusterConfiguration configuration)
        {
            try
            {
                SaveConfiguration(directory, configuration);
                return true;
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Warning, SystemMessage.Format("{0}: {1}", ex.GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.Warning, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Saves a cluster configuration to the specified directory, creating the directory if needed
        /// </summary>
        /// <param name="directory">Directory to save the configuration</param>
        /// <param name="configuration">Configuration to save</param>
        internal static void SaveConfiguration(string directory, ClusterConfiguration configuration)
        {
            // CreateDirectory also makes any missing parent folders.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The file name comes from the configuration's name, in upper case. Renaming a
            // configuration therefore writes a new file and leaves the old one behind.
            configuration.SaveToFile(MakeConfigurationFilePath(directory, configuration.Name));
        }

        /// <summary>
        /// Remove a configuration from the specified storage directory
        /// </summary>
        /// <param name="directory">Directory holding the configuration</param>
        /// <param name="configuration">The configuration to remove</param>
        public static void DeleteConfiguration(string directory, ClusterDefinition configuration)
        {
            string fileName = MakeConfigurationFilePath(directory, configuration.Name);
            File.Delete(fileName);
        }

        /// <summary>
        /// Remove a configuration from the default storage directory
        /// </summary>
        /// <param name="configuration">The configuration to remove</param>
        public static void DeleteConfiguration(ClusterDefinition configuration)
        {
            DeleteConfiguration(AppSettingsConstants.ConfigurationDirectory, configuration);
        }

        private static bool LoadConfiguration(string directory, string name, out ClusterConfiguration result)
        {
            // The name "Default" always returns a built-in configuration for this machine and
            // never reads a file, even if one exists.
            if (name == 
    DefaultName)
            {
                result = new ClusterConfiguration(name)
                {
                    SubmitHost = System.Net.Dns.GetHostName(),
                    FileTransferOption = FileTransferOption.None,
                    ClusterType = ClusterType.Undefined,
                    SubmitHostPlatform = Environment.OSVersion.Platform == PlatformID.Unix ? CommandPlatform.UnixLinux : CommandPlatform.Windows,
                };
                return true;
            }

            result = null;

            string cfgPath = MakeConfigurationFilePath(directory, name);

            if (!File.Exists(cfgPath))
            {
                return false;
            }

            // A file that exists but is broken throws; it does not return false.
            LoadConfigurationFromFile(cfgPath, out result);

            return true;
        }

        /// <summary>
        /// Attempts to load a Cluster Configuration from a file in the default storage directory.
        /// </summary>
        /// <param name="name">Cluster name</param>
        /// <param name="result">Hpc Object containing the data loaded from the cluster file</param>
        public static bool LoadConfiguration(string name, out ClusterConfiguration result)
        {
            return LoadConfiguration(AppSettingsConstants.ConfigurationDirectory, name, out result);
        }

        private static void LoadConfigurationFromFile(string filePath, out ClusterConfiguration result)
        {
            result = null;
            ClusterConfiguration clusterDefinition;
            try
            {
                // The placeholder name is replaced by whatever name LoadFromFile reads from the
                // file.
                clusterDefinition = new ClusterConfiguration("temp");
                clusterDefinition.LoadFromFile(filePath);

                // Validate name
                string correctFileName = MakeConfigurationFilePath(Path.GetDirectoryName(filePath), clusterDefinition.Name);
                // The file name wins over the stored name. If the file was renamed on disk, the
                // configuration takes the name of its file. This is checked by comparing full
                // paths exactly, including case.
                if (correctFileName != filePath)
                {
                    LogService.Log(LogLevel.Warning, "Cluster Configuration name {0} does not match filename {1}", clusterDefinition.Name, filePath);
                    clusterDefinition.Name = Path.GetFileNameWithoutExtension(filePath);
                }
            }
            catch (Exception e)
            {
                LogService.Log(LogLevel.Warning, SystemMessage.Format("Error loading ClusterConfiguration: {0}", e.Message));
                throw;
            }

            result = clusterDefinition;
        }

        private static ConcurrentDictionary<string, ClusterConfiguration> LoadConfigurations(string directory)
        {
            var configs = new ConcurrentDictionary<string, ClusterConfiguration>(StringComparer.OrdinalIgnoreCase);

            if (Directory.Exists(directory))
            {
                String[] files = Directory.GetFiles(directory);

                foreach (string file in files)
                {
                    // Only files ending in ".rsmcc", in any case, are read. One unreadable file
                    // throws, and that exception stops the whole constructor.
                    if (file.EndsWith(ConfigurationExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        LoadConfigurationFromFile(file, out ClusterConfiguration cfg);
                        // Two files whose names differ only in case collide in this
                        // case-insensitive dictionary. The first file enumerated is kept.
                        configs.TryAdd(cfg.Name, cfg);
                    }
                }
            }

            return configs;
        }

        private static void SaveConfigurations(string directory, IEnumerable<KeyValuePair<string, ClusterConfiguration>> configs)
        {
            foreach (var pair in configs)
            {
                SaveConfiguration(directory, pair.Value);
            }
        }

        private static string MakeConfigurationFilePath(string directory, string name)
        {
            // Example: "my cluster" becomes "MY CLUSTER", passed through
            // ConvertNameToDiskWritableFileName with '_' as the replacement character, plus
            // ".rsmcc". Names that differ only in case share one file.
            return Path.Combine(directory, PathHelper.ConvertNameToDiskWritableFileName(name.ToUpperInvariant(), '_') + ConfigurationExtension);
        }

        private static ConcurrentDictionary<string, Queue> LoadQueues(string storageDirectory)
        {
            var queues = new ConcurrentDictionary<string, Queue>(StringComparer.OrdinalIgnoreCase);
            string queueFile = Path.Combine(storageDirectory, QueueFileName);
            if (!File.Exists(queueFile))
            {
                return queues;
            }

            // Setting XmlResolver to null stops external entities and DTD references in the queue
            // file from being resolved.
            var xmlDoc = new XmlDocument { XmlResolver = null };
            xmlDoc.Load(queueFile);
            // A missing or empty root element gives an empty queue set; it is not an error.
            XmlNode queuesNode = xmlDoc.SelectSingleNode(TopLevelQueuesTag);
            if (queuesNode == null)
            {
                return queues;
            }

            XmlNodeList queueList = queuesNode.SelectNodes(QueueTag);
            if (queueList == null)
            {
                return queues;
            }

            foreach (XmlNode qn in queueList)
            {
                var queue = new Queue();
                queue.FromTopLevelXmlNode(qn);
                // A repeated queue name keeps the first entry. The names are compared without
                // regard to case.
                queues.TryAdd(queue.Name, queue);
            }

            return queues;
        }

        internal static void SaveQueues(string storageDirectory, IEnumerable<Queue> queues)
        {
            FileStream qStream = null;
            try
            {
                if (!Directory.Exists(storageDirectory))
                {
                    Directory.CreateDirectory(storageDirectory);
                }

                string queueFile = Path.Combine(storageDirectory, QueueFileName);
                // FileMode.Create truncates the existing file before anything is written. A
                // failure partway through leaves a partial or empty queues file.
                qStream = new FileStream(queueFile, FileMode.Create, FileAccess.Write, FileShare.None);
                var writer = new XmlTextWriter(qStream, System.Text.Encoding.UTF8)
                {
                    Formatting = Formatting.Indented,
                    Indentation = 4,
                    IndentChar = ' '
                };

                writer.WriteStartDocument();
                writer.WriteStartElement(TopLevelQueuesTag);

                foreach (Queue queue in queues)
                {
                    queue.ToXmlWriter(writer);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }
            catch (Exception e)
            {
                LogService.Log(LogLevel.Warning, SystemMessage.Format("Exception saving Queues: {0}", e.Message));
                LogService.Log(LogLevel.Warning, e.StackTrace);
                // The exception is logged and then rethrown, so callers still see it.
                // TrySaveQueues is the one that turns it into false.
                throw;
            }
            finally
            {
                // The stream is closed even if the writer was never created. Closing it twice,
                // after writer.Close, is harmless.
                qStream?.Close();
            }
        }

        /// <summary>
		/// Determines if the calling application has access to modify the global configuration.
		/// </summary>
		/// <returns>True is the call can change global configuration.</returns>
        public static bool IsCallerAdministrator()
        {
            // "Administrator" here means only that the default configuration directory can be
            // written to.
            return FileUtilities.TryWritabilityTest(AppSettingsConstants.ConfigurationDirectory);
        }

        /// <summary>
        /// Object to lock when doing lazy creation of localhost CC or Queue.
        /// </summary>
        private static readonly object LockDefaultConfigurationCreation = new object();
        private readonly string _storageDirectory;
        private readonly ConcurrentDictionary<string, ClusterConfiguration> _configurations;
        private readonly ConcurrentDictionary<string, Queue> _queues;
        private const string TopLevelQueuesTag = "Queues";
        private const string DefaultName = "Default";
        private const string ConfigurationExtension = ".rsmcc";
        private const string QueueFileName = "queues.rsmq";
        private const string QueueTag = "Queue";
    }
}
