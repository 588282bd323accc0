using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// Methods to create cluster configuration and queue information
    /// </summary>
    public static class ConfigurationTools
    {
        /// <summary>
        /// Default queue name
        /// </summary>
        public const string DefaultQueueName = "Local";

        /// <summary>
        /// Default cluster queue name
        /// </summary>
        public const string DefaultClusterQueueName = "local";

        /// <summary>
        /// Default cluster configuration name
        /// </summary>
        public const string DefaultClusterConfigurationName = "localhost";

        /// <summary>
        /// Create a default local host cluster and queue in the default store.
        /// </summary>
        /// <returns>location of the stored queue and configuration.</returns>
        public static string CreateDefaultLocalhostConfigurationInDefaultLocation()
        {
            // overwrite is false, so this throws ArgumentException if "localhost" or "Local"
            // already exists in memory. Since the constructor loads them from disk, that includes
            // any saved copies.
            return CreateDefaultLocalhostConfigurationInDefaultLocation(false);
        }
        
        /// <summary>
        /// Create a default local host cluster and queue in the default store.
        /// </summary>
        /// <param name="overwrite">Determines whether to overwrite existing resources.</param>
		/// <returns>location of the stored queue and configuration.</returns>
        public static string CreateDefaultLocalhostConfigurationInDefaultLocation(bool overwrite)
        {            
            ClusterConfiguration cc = CreateDefaultLocalhostClusterConfiguration();
            // SetupConfiguredQueue loads from the default directory. In the directory-taking
            // overload below, existing entries are therefore checked against the default location,
            // not the target directory.
            ConfigurationManager storage = SetupConfiguredQueue(cc, DefaultQueueName, DefaultClusterQueueName, overwrite);
            return storage.Save();
        }

        /// <summary>
        /// Create a default local host cluster and queue in the specified directory.
        /// </summary>
        /// <param name="directory">Directory in which to store cluster configuration and queue information</param>
        /// <returns>location of the stored queue and configuration.</returns>
        public static string CreateDefaultLocalhostConfigurationInSpecifiedLocation(string directory)
        {
            return CreateDefaultLocalhostConfigurationInSpecifiedLocation(directory, false);
        }

		/// <summary>
        /// Create a default local host cluster and queue in the specified directory.
        /// </summary>
        /// <param name="directory">Directory in which to store cluster configuration and queue information</param>
        /// <param name="overwrite">Determines whether to overwrite existing resources.</param>
		/// <returns>location of the stored queue and configuration.</returns>
        public static string CreateDefaultLocalhostConfigurationInSpecifiedLocation(string directory, bool overwrite)
        {
            ClusterConfiguration cc = CreateDefaultLocalhostClusterConfiguration();
            ConfigurationManager storage = SetupConfiguredQueue(cc, DefaultQueueName, DefaultClusterQueueName, overwrite);
            // Everything the manager holds is written to the target directory, including
            // configurations and queues loaded from the default location.
            return storage.Save(directory);
        }

        /// <summary>
        /// Create a basic localhost cluster and queue, with a specified name, type and (optional) scratch directory information.
        /// </summary>
        /// <param name="clusterConfigName">Name of the cluster configuration</param>
        /// <param name="type">Cluster type of the underlying cluster</param>
        /// <param name="clusterQueueName">Name of the queue on the cluster</param>
        /// <param name="localScratch">Scratch information.</param>
        /// <param name="overwrite"></param>
        /// <returns></returns>
        public static string CreateLocalhostConfigurationInDefaultLocation(string clusterConfigName, ClusterType type, string clusterQueueName, string localScratch, bool overwrite)
        {
            ClusterConfiguration cc = CreateBasicLocalhostClusterConfiguration(clusterConfigName, type, localScratch);
            // The same name is used for the manager queue and the cluster queue.
            ConfigurationManager storage = SetupConfiguredQueue(cc, clusterQueueName, clusterQueueName, overwrite);
            return storage.Save();
        }

        /// <summary>
        /// Create a cluster configuration and queue 
        /// </summary>
        /// <param name="name">Name of the cluster</param>
        /// <param name="host">Hostname of the submit host</param>
        /// <param name="platform">Operationg system of the submit hosT, default = Windows</param>
        /// <param name="type">Cluster type</param>
        /// <param name="queue">Queue name</param>
        /// <param name="clusterQueue">Clsuter queue name</param>
        /// <param name="sshAccount">ssh User account to use if external ssh client is required, null otherwise.</param>
        /// <param name="transferOption">File transfer option</param>
        /// <param name="staging">Network staging.</param>
        /// <param name="mappingDirectories">Directory mappings for elevated execution.</param>
        /// <param name="scratch">Local Scratch (only required for localhost configurations)</param>
        /// <param name="scratchUnc">Local scratch UNC</param>
        /// <param name="peSharedMemory">SGE option string for shared memory</param>
        /// <param name="peDistributedMemory">SGE option string for distributed memory</param>
        /// <param name="cleanup">true if the staging directory should be deleted, false if not deleted</param>        
        /// <param name="overwrite">Determines whether to overwrite existing resources</param>
        /// <returns>File path to the configuration file, or the configuration directory if more than one file is written.</returns>
        public static string CreateConfigurationAndQueue(string name, string host, CommandPlatform platform, ClusterType type, string queue, string clusterQueue,
            string sshAccount, FileTransferOption transferOption, string staging, System.Collections.Generic.IEnumerable<string> mappingDirectories,
            string scratch, string scratchUnc, string peSharedMemory, string peDistributedMemory, bool cleanup, bool overwrite)
        {
            ClusterConfiguration cc = CreateConfiguration(name, host, platform, type, sshAccount, transferOption, staging, mappingDirectories,
                scratch, scratchUnc, peSharedMemory, peDistributedMemory, cleanup);

            // Returns the manager's directory. Every loaded configuration and the queue file are
            // rewritten, not only the new ones.
            return SetupConfiguredQueue(cc, queue, clusterQueue, overwrite).Save();
        }

        /// <summary>
        /// Creates a Cluster Configuration for a default local host
        /// </summary>
        /// <returns></returns>
        public static ClusterConfiguration CreateDefaultLocalhostClusterConfiguration()
        {
            // The built-in cluster (ARC) with no scratch directory; the submit host is the literal
            // name "localhost".
            return CreateBasicLocalhostClusterConfiguration(DefaultClusterConfigurationName, ClusterType.ARC, null);
        }

        /// <summary>
        /// Creates a Cluster Configuration for a localhost of a specified name and type
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="type">Cluster type</param>
        /// <param name="localScratch">Local Scratch directory</param>
        /// <returns></returns>
        public static ClusterConfiguration CreateBasicLocalhostClusterConfiguration(string name, ClusterType type, string localScratch)
        {
            var cc = ConfigurationManager.CreateConfiguration(name);

            cc.SubmitHost = DefaultClusterConfigurationName;
            cc.SubmitHostPlatform = PlatformHelper.CurrentCommandPlatform;
            cc.ClusterType = type;
            cc.FileTransferOption = FileTransferOption.None;
            cc.DeleteStagingDirectory = true;
            if (!string.IsNullOrEmpty(localScratch))
            {
                cc.LocalScratchDirectory = localScratch;
            }

            return cc;
        }

        /// <summary>
        /// Creates a Cluster Configuration for Portal with a specified name
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="url">Portal url</param>
        /// <param name="overwrite">Determines whether to overwrite an existing cluster configuration</param>
        public static ClusterConfiguration CreatePortalClusterConfiguration(string name, string url, bool overwrite)
        {
            return CreateCloudClusterConfiguration(name, url, ClusterType.Portal, overwrite);
        }

        /// <summary>
        /// Creates a Cluster Configuration for XmlRpcCloud cluster type with a specified name, type, and cloud infomation.
        /// </summary>
        /// <param name="name">Name of the cluster configuration</param>
        /// <param name="url">URL of the XmlRpc Cloud Manager</param>
        /// <param name="overwrite">Determines whether to overwrite an existing cluster configuration</param>
        /// <returns></returns>
        public static ClusterConfiguration CreateXmlRpcClusterConfiguration(string name, string url, bool overwrite)
        {
            return CreateCloudClusterConfiguration(name, url, ClusterType.XmlRpcCloud, overwrite);
        }

        /// <summary>
        /// Creates a Cluster Configuration for cloud cluster types with a specified name, type and cloud infomation.
        /// </summary>
        /// <param name="name">Name of the cluster configuration</param>
        /// <param name="url">Url of the client for this configuration</param>
        /// <param name="overwrite">Determines whether to overwrite an existing cluster configuration</param>
        /// <returns></returns>
        public static ClusterConfiguration CreateCloudClusterConfiguration(string name, string url, ClusterType type, bool overwrite)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentNullException(nameof(name));
            }

            if (string.IsNullOrEmpty(url))
            {
                throw new System.ArgumentNullException(nameof(url));
            }

            if (type != ClusterType.Portal && type != ClusterType.Azure && type != ClusterType.XmlRpcCloud)
            {
                throw new System.ArgumentException(SystemMessage.Format("Cluster type {0} is not a cloud type", type.ToString()));
            }

            string prefix = null;
            switch (type)
            {
                case ClusterType.Portal:
                    prefix = GlobalProperties.GetAppSetting<string>("DefaultPortalConfigurationNamePrefix");
                    break;
                case ClusterType.Azure:
                    prefix = GlobalProperties.GetAppSetting<string>("DefaultA365ConfigurationNamePrefix");
                    break;
                case ClusterType.XmlRpcCloud:
                    prefix = GlobalProperties.GetAppSetting<string>("DefaultXmlRpcConfigurationNamePrefix");
                    break;
            }

            // The prefix comes from app settings. A missing setting, read as null, concatenates as
            // empty, leaving the name as given. For example, a prefix of "P-" and a name of "lab"
            // give "P-lab".
            name = prefix + name;
            // Only the URL's format is checked; new Uri throws UriFormatException if it is not an
            // absolute URI. The text exactly as given is stored as the submit host.
            var uri = new System.Uri(url);
            var config = ConfigurationManager.CreateConfiguration(name);
            config.SubmitHost = uri.OriginalString;
            config.SubmitHostPlatform = PlatformHelper.CurrentCommandPlatform;
            config.ClusterType = type;
            config.FileTransferOption = FileTransferOption.None;
            var configurations = new ConfigurationManager();
            // With overwrite false, an existing configuration of the prefixed name throws here,
            // before anything is saved.
            configurations.AddConfiguration(config, overwrite);
            // This saves every configuration and queue held by a fresh manager from the default
            // directory, not just the new configuration.
            configurations.Save();
            return config;
        }

        // Creates a cluster configuration given a name, host, platform, and type
        private static ClusterConfiguration CreateConfiguration(string name, string host, CommandPlatform platform, ClusterType type, string sshAccount, FileTransferOption transferOption,
           string staging, System.Collections.Generic.IEnumerable<string> mappingDirectories, string scratch, string scratchUnc, string peSharedMemory, string peDistributedMemory, bool cleanup)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentNullException(nameof(name));
            }

            if (string.IsNullOrEmpty(host))
            {
                throw new System.ArgumentNullException(nameof(host));
            }

            var cc = ConfigurationManager.CreateConfiguration(name);
            cc.SubmitHost = host;
            // Giving an ssh account also switches on the external protocol.
            if (!string.IsNullOrEmpty(sshAccount))
            {
                cc.UseExternalProtocol = true;
                cc.RemoteAccount = sshAccount;
            }

            // Unknown leaves the platform at ClusterConfiguration's own default.
            if (platform != CommandPlatform.Unknown)
            {
                cc.SubmitHostPlatform = platform;
            }

            cc.ClusterType = type;
            cc.FileTransferOption = transferOption;
            cc.DeleteStagingDirectory = cleanup;

            if (!string.IsNullOrEmpty(staging))
            {
                // For the NativeRsm and External transfer options, staging is the cluster-side
                // directory. For every other option, it is taken as a network share.
                if (transferOption == FileTransferOption.NativeRsm || transferOption == FileTransferOption.External)
                {
                    cc.StagingDirectory = staging;
                }
                else
                {
                    cc.NetworkStagingDirectory = staging;
                }
            }

            if (mappingDirectories != null)
            {
                foreach (string mapDir in mappingDirectories)
                {
                    cc.AddDirectoryMapping(mapDir);
                }
            }

            if (!string.IsNullOrEmpty(scratch))
            {
                cc.LocalScratchDirectory = scratch;
                // The UNC scratch setting is stored only when a local scratch directory is also
                // given; on its own it is ignored.
                if (!string.IsNullOrEmpty(scratchUnc))
                {
                    cc.AddOrUpdateNativeSetting("HPC_SCRATCH_UNC", scratchUnc);
                }
            }

            if (!string.IsNullOrEmpty(peSharedMemory))
            {
                cc.AddOrUpdateNativeSetting("SGE_PE_SHARED", peSharedMemory);
            }

            if (!string.IsNullOrEmpty(peDistributedMemory))
            {
                cc.AddOrUpdateNativeSetting("SGE_PE_DISTRIBUTED", peDistributedMemory);
            }

            return cc;
        }

        // Creates a cluster configuration and queue. This is a utility method which hides a bit of ugliness
        // when creating test data.
        private static ConfigurationManager SetupConfiguredQueue(ClusterConfiguration cc, string queueName, string clusterQueueName, bool overwrite)
        {
            var configs = new ConfigurationManager();
            // The configuration is added before the queue, because AddQueue needs the
            // configuration to exist. If the queue is rejected, the configuration stays in memory
            // but nothing has been saved.
            configs.AddConfiguration(cc, overwrite);
            configs.AddQueue(queueName, cc.Name, clusterQueueName, true, overwrite);
            return configs;
        }
    }
}
