/*
 * Serves the native architecture's configuration queries: cluster configurations, their queues,
 * jobs and cached credentials. It reads a lazily created ConfigurationManager, the credential
 * cache from CredentialCacheFactory, and job-management clients from the factory given at
 * construction. Queue listing for one cluster configuration runs a remote "getAllQueues" cluster
 * operation and parses its XML Python-container output. Every credential check ends in
 * ValidateCredentialsWithClusterConfiguration; the queue-name and job-id overloads first resolve
 * the cluster configuration name. Readiness, activity and resource-sharing queries return fixed
 * answers, and the portal-connection members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Native.Data.Runtime;
using Melmedex.Rsm.Client.Native.Utilities;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.PythonUtils;
using Id = Melmedex.Rsm.ManagementUtilities.Id;

namespace Melmedex.Rsm.Client.Native
{
    /// <summary>
    /// Native implementation of the abstract configuration services, where cluster configurations
    /// and queues live in one local ConfigurationManager rather than being fetched from a separate
    /// service.
    /// </summary>
    internal class NativeConfigurationServices : AbstractConfigurationServices
    {
        /// <summary>
        /// Supplies the job-management runtime and finalize clients; each method that needs one
        /// asks the factory for it at call time.
        /// </summary>
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;

        private ConfigurationManager _configurationManager;

        /// <summary>
        /// Creates the manager on first access, so members reach it through this property rather
        /// than the backing field, which stays null until then.
        /// </summary>
        private ConfigurationManager ConfigurationManager
        {
            get
            {
                if (_configurationManager == null)
                {
                    _configurationManager = new ConfigurationManager();
                }

                return _configurationManager;
            }
        }

        /// <summary>
        /// The base class receives the native submission, interaction and requirements factories,
        /// so shared base logic builds native objects.
        /// </summary>
        internal NativeConfigurationServices(JobManagementObjectFactory jobManagementObjectFactory)
            : base (Core.Advanced.SubmissionFactoryAdvanced.CreateNative(), Core.Advanced.InteractionFactoryAdvanced.CreateNative(), Core.Advanced.RequirementsAdvanced.CreateNative()) 
        {
            _jobManagementObjectFactory = jobManagementObjectFactory;
        }

        public override void WaitForReady(string clusterConfiguration)
        {
            // In native, a queue can only exist if its cluster config also exists, so the configs are always completely ready
        }
        
        /// <summary>
        /// Reports that any two configuration and queue pairs share compute resources, whatever
        /// names are passed.
        /// </summary>
        public override bool ShareComputeResource(string clusterConfiguration1, string queue1, 
                                            string clusterConfiguration2, string queue2)
        {
            return true;
        }
        
        /// <summary>
        /// A null or empty name throws ArgumentNullException and an unknown name throws
        /// ArgumentException, both before any remote call is made. The queue names come from the
        /// cluster itself, not from the queues stored in ConfigurationManager.
        /// </summary>
        public override ReadOnlyCollection<string> GetClusterQueues(string clusterConfigurationName)
        {
            if (string.IsNullOrEmpty(clusterConfigurationName))
            {
                throw new ArgumentNullException("clusterConfigurationName");
            }

            ClusterConfiguration clusterConfiguration;
            if (!ConfigurationManager.TryGetConfiguration(clusterConfigurationName, out clusterConfiguration))
            {
                throw new ArgumentException(SystemMessage.Format("Cluster configuration {0} not found.", clusterConfigurationName));
            }

            IClusterResult result;
            // The job log is read inside the catch while the client is still alive; the using
            // block disposes the client only after that.
            using (var clusterOperationClient = new ClusterOperationClient())
            {
                IClusterOperationAsyncResult job;
                try
                {
                    // Runs "getAllQueues" with an empty parameter dictionary and blocks on
                    // WaitUntilDone until the operation finishes.
                    job = clusterOperationClient.RunOperationAsync(clusterConfigurationName, new Dictionary<string, string>(),
                                                                   "getAllQueues", true);
                    result = job.WaitUntilDone();
                }
                catch (Exception exception)
                {
                    // Any failure from starting or waiting on the operation is rethrown with the
                    // operation's log messages attached, and the original exception is kept as the
                    // inner exception.
                    throw new Core.ClusterOperationClientException(
                        Message.Format("Cluster Operation {0} has failed.", "getAllQueues"),
                        clusterOperationClient.GetJobLog(false).Messages,
                        exception);
                }
            }

            var output = new PythonContainer();
            // Only the first output entry is parsed. No output, or a first entry that is blank,
            // returns an empty collection rather than an error.
            if (result.OutputData.Any() && !string.IsNullOrWhiteSpace(result.OutputData[0]))
            {
                output.FromXmlString(result.OutputData[0]);

                // The first item of the parsed container must be a Python list; any other shape
                // throws FormatException with the raw output in the message.
                if (!output[0].IsPythonList())
                {
                    string message = Message.Format("Output from getAllQueues is bad. \n {0}", result.OutputData[0]);
                    throw new FormatException(message);
                }

                // The as-cast is checked again because IsPythonList and the actual runtime type
                // could disagree; a null cast throws InvalidOperationException.
                var list = output[0] as PythonList;
                if (list == null)
                {
                    string message = Message.Format("IsPythonList is broken. \n {0}", result.OutputData[0]);
                    throw new InvalidOperationException(message);
                }

                return list.List.AsReadOnly();
            }

            return new List<string>().AsReadOnly();
        }

        /// <summary>
        /// Availability is treated as the same thing as being enabled.
        /// </summary>
        public override bool IsQueueAvailable(string clusterConfiguration, string queue)
        {
            return IsQueueEnabled(clusterConfiguration, queue);
        }
        
        public override bool IsQueueEnabled(string clusterConfiguration, string queue)
        {
            IQueueInformation queueInfo;
            // An unknown queue gives false rather than an exception, and the short-circuit means
            // queueInfo is read only when the lookup succeeded.
            return (TryGetQueue(clusterConfiguration, queue, out queueInfo) && queueInfo.Enabled);
        }
        
        public override bool IsConfiguredQueueAvailable(string configuredQueue)
        {
            return IsConfiguredQueueEnabled(configuredQueue);
        }
        
        public override bool IsConfiguredQueueEnabled(string configuredQueue)
        {
            IConfiguredQueue queueInfo;
            // Same rule as IsQueueEnabled, applied to a configured-queue name: false when it is
            // not found, otherwise its Enabled flag.
            return (TryGetConfiguredQueue(configuredQueue, out queueInfo) && queueInfo.Enabled);
        }
        
        /// <summary>
        /// Always true here, matching the empty WaitForReady.
        /// </summary>
        public override bool IsConfigurationActive(string clusterConfiguration)
        {
            return true;
        }
        
        public override bool IsConfigurationReady(string clusterConfiguration)
        {
            return true;
        }
        
        public override bool IsCallerAdministrator()
        {
            return ConfigurationManager.IsCallerAdministrator();
        }
        
        /// <summary>
        /// Keeps only jobs whose configuration name matches exactly, using ordinal string equality.
        /// </summary>
        public override ReadOnlyCollection<IJobInformation> GetAllJobInformation(string clusterConfiguration)
        {
            return GetAllJobInformation().Where(info => info.ClusterConfiguration == clusterConfiguration).ToList().AsReadOnly();
        }
        
        /// <summary>
        /// Same filter as the method above, reduced to the persistable ids.
        /// </summary>
        public override ReadOnlyCollection<IPersistableId> GetAllJobs(string clusterConfiguration)
        {
            IEnumerable<IJobInformation> allInfo = GetAllJobInformation().Where(
                info => info.ClusterConfiguration == clusterConfiguration);
            return allInfo.Select(jobInformation => jobInformation.Id).ToList().AsReadOnly();
        }
        
        /// <summary>
        /// Maps each cached entry's user name for this platform to a copy of its destinations.
        /// Dictionary.Add throws ArgumentException if two entries give the same user name.
        /// </summary>
        public override Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, IEnumerable<string>> GetCachedAccounts()
        {
            var pairs = new Dictionary<string, IEnumerable<string>>();

            ReadOnlyCollection<PasswordEntry> entries = CredentialCacheFactory.GetCredentialCache().GetAllPasswordEntries();

            foreach (PasswordEntry entry in entries)
            {
                pairs.Add(entry.GetUserNameForThisPlatform(), new List<string>(entry.Destinations));
            }

            return new Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, IEnumerable<string>>(pairs);
        }
        
        /// <summary>
        /// Removes every cached password entry for the account, across all its destinations.
        /// </summary>
        public override void ClearCredentials(string accountName)
        {
            CredentialCacheFactory.GetCredentialCache().RemoveAllPasswordEntriesForAccount(accountName);
        }
        
        /// <summary>
        /// Only the configuration list is null-checked here; the account name and password go
        /// straight to the cache.
        /// </summary>
        public override void CacheCredentialsWithClusterConfigurations(IEnumerable<string> configurations, string accountName, SecureStringWrapper password)
        {
            if(configurations == null)
            {
                throw new ArgumentNullException("configurations");
            }

            CredentialCacheFactory.GetCredentialCache().CacheCredentials(configurations, accountName, password);
        }

        /// <summary>
        /// Each queue is mapped to its cluster configuration name, and duplicates are kept. Two
        /// queues on the same cluster therefore pass the same configuration name twice.
        /// </summary>
        public override void CacheCredentials(IEnumerable<string> configuredQueues, string accountName, SecureStringWrapper password)
        {
            if (configuredQueues == null)
            {
                throw new ArgumentNullException("configuredQueues");
            }

            var clusterConfigs = new List<string>();
            foreach (var configuredQueue in configuredQueues)
            {
                string clusterConfiguration = ConfigurationManager.GetClusterConfigurationNameFromQueueName(configuredQueue);
                clusterConfigs.Add(clusterConfiguration);
            }

            CacheCredentialsWithClusterConfigurations(clusterConfigs, accountName, password);
        }
        
        /// <summary>
        /// Configurations marked UseExternalProtocol return true without reading the cache.
        /// Otherwise the cached user name and password go to a validator chosen by cluster type,
        /// together with the configuration name and submit host.
        /// </summary>
        public override bool ValidateCredentialsWithClusterConfiguration(string clusterConfigurationName, 
                                                                    bool launchUserProxy, bool clearIfInvalid)
        {
            if (string.IsNullOrEmpty(clusterConfigurationName))
            {
                throw new ArgumentNullException("clusterConfigurationName");
            }

            ClusterConfiguration config;
            if (!ConfigurationManager.TryGetConfiguration(clusterConfigurationName, out config))
            {
                throw new ArgumentException(Message.Format("Cluster configuration {0} not found.", clusterConfigurationName));
            }

            // If we do not own the credentials for this configuration, we don't have to check them.
            if (config.UseExternalProtocol)
            {
                return true;
            }

            IBasicCredentialCache cache = CredentialCacheFactory.GetCredentialCache();
            string userName;
            SecureStringWrapper password;
            // The Try result is not checked; the validator receives whatever the out parameters
            // hold.
            cache.TryGetCredentialsFromCache(clusterConfigurationName, out userName, out password);

            bool isValid = false;
            // This try-finally ensures that invalid ones are removed (if desired) - we do not want to return true or false early
            try
            {
                var credentialValidator = CredentialVerificationFactory.CreateCredentialValidator(config.ClusterType);
                isValid = credentialValidator.ValidateCredentials(userName,
                                                                  password,
                                                                  config.Name,
                                                                  config.SubmitHost);
            }
            finally
            {
                // Removal happens when clearIfInvalid is set and validation failed, and always for
                // Portal configurations. For example, a Portal configuration with clearIfInvalid
                // false and valid credentials still loses its destination and returns true. If the
                // validator throws, isValid stays false, so the removal still runs before the
                // exception propagates.
                if ((clearIfInvalid && !isValid) || config.ClusterType == ClusterType.Portal)
                {
                    cache.RemoveDestinationFromFirstMatch(config.Name, null);
                }

                // The password read from the cache is disposed here whether validation succeeded,
                // failed or threw.
                if (password != null)
                {
                    password.Dispose();
                }
            }
            return isValid;
        }
        
        /// <summary>
        /// Resolves the queue to its cluster configuration and defers to the configuration-level
        /// check with the same flags.
        /// </summary>
        public override bool ValidateCredentials(string configuredQueue, bool launchUserProxy, bool clearIfInvalid)
        {
            string clusterConfigurationName = ConfigurationManager.GetClusterConfigurationNameFromQueueName(configuredQueue);

            return ValidateCredentialsWithClusterConfiguration(clusterConfigurationName, launchUserProxy, clearIfInvalid);
        }
        
        public override bool ValidateCredentials(string persistedJobId)
        {
            // The persisted string is turned back into a job id, using a runtime client from the
            // factory.
            var jobId = NativeUtilities.ResumePersistableId(persistedJobId, _jobManagementObjectFactory.RuntimeCreator());
            // This calls the IPersistableId overload rather than this string overload again.
            return ValidateCredentials(jobId);
        }
        
        /// <summary>
        /// Two checks with the same message: the id must report the Native architecture and must
        /// also actually be a NativeJobId, because the cast needs the job-management id.
        /// </summary>
        public override bool ValidateCredentials(IPersistableId jobId)
        {
            if (jobId.GetArchitecture() != ClientArchitecture.Native)
            {
                throw new ArgumentException(SystemMessage.Format("Only Native job IDs can be used to validate credentials."));
            }

            var nativeJobId = jobId as NativeJobId;
            if (nativeJobId == null)
            {
                throw new ArgumentException(SystemMessage.Format("Only Native job IDs can be used to validate credentials."));
            }

            IJobRuntimeClient jobInformationClient = _jobManagementObjectFactory.RuntimeCreator();
            // The job's definition gives its queue, and the queue gives the cluster configuration
            // whose cached credentials are checked.
            JobDefinition jobDefinition = jobInformationClient.GetJobDefinition(nativeJobId.JobManagementJobId);

            // Goes through the cluster-configuration overload with clearIfInvalid false, so validating by job
            // never removes cached credentials.
            return ValidateCredentialsWithClusterConfiguration(jobDefinition.Queue.ClusterConfigurationName, true, false);
        }
        
        /// <summary>
        /// The destination is a cluster configuration name. A null or empty name, an unknown name,
        /// or a Portal configuration each throws before the cache is read. The result is the
        /// platform user name of each password entry stored for that destination.
        /// </summary>
        public override ReadOnlyCollection<string> GetCredentialsForDestination(string destination)
        {
            var credentialsForDestiniation = new List<string>();
            if (string.IsNullOrEmpty(destination))
            {
                throw new ArgumentNullException("destination");
            }

            ClusterConfiguration cluster;
            if (!ConfigurationManager.TryGetConfiguration(destination, out cluster))
            {
                throw new ArgumentException(Message.Format("Cluster configuration {0} not found.", destination));
            }
            if (cluster.ClusterType == ClusterType.Portal)
            {
                throw new NotSupportedException("Can not get credentials for Portal Connections");
            }
            
            ReadOnlyCollection<PasswordEntry> entries = CredentialCacheFactory.GetCredentialCache().GetAllPasswordEntriesForDestination(destination);
            foreach (PasswordEntry passwordEntry in entries)
            {
                credentialsForDestiniation.Add(passwordEntry.GetUserNameForThisPlatform());
            }

            return credentialsForDestiniation.AsReadOnly();
        }

        /// <summary>
        /// Only the queue's cluster configuration decides the answer: any FileTransferOption other
        /// than None means transfer is required.
        /// </summary>
        public override bool IsFileTransferRequired(string configuredQueue, string clientDirectory)
        {
            if (string.IsNullOrEmpty(clientDirectory))
            {
                throw new ArgumentNullException("clientDirectory");
            }

            ClusterConfiguration config = ConfigurationManager.GetClusterConfigFromQueueName(configuredQueue);

            return config.FileTransferOption != FileTransferOption.None;
        }

        #region API 2

        /// <summary>
        /// Identifies this service as Native, the value ValidateCredentials(IPersistableId) also
        /// requires of job ids.
        /// </summary>
        internal override ClientArchitecture Architecture
        {
            get { return ClientArchitecture.Native; }
        }
        
        /// <summary>
        /// Every portal-connection member throws, since native configurations have no portal
        /// connections.
        /// </summary>
        protected override IEnumerable<string> DoGetPortalConnectionNames()
        {
            throw new NotSupportedException("This method is not supported for RSM configurations");
        }
        
        protected override IEnumerable<string> DoGetPortalWorkspaceNames(string connectionName)
        {
            throw new NotSupportedException("This method is not supported for RSM configurations");
        }
        
        protected override IEnumerable<string> DoGetOpenPortalConnectionNames()
        {
            throw new NotSupportedException("This method is not supported for RSM configurations");
        }
        
        protected override IEnumerable<string> DoGetPortalConnectionNamesWithCachedCredentials()
        {
            throw new NotSupportedException("This method is not supported for RSM configurations");
        }
        
        protected override IConnection DoOpenConnection()
        {
            throw new NotSupportedException("This method is not supported for RSM configurations");
        }

        /// <summary>
        /// Portal and XML-RPC creation share one helper and differ only in the cluster type passed.
        /// </summary>
        public override void CreatePortalConfiguration(string name, string url, bool overwrite = false)
        {
            CreateCloudConfiguration(name, url, ClusterType.Portal, overwrite);
        }

        public override void CreateXmlRpcConfiguration(string name, string url, bool overwrite = false)
        {
            CreateCloudConfiguration(name, url, ClusterType.XmlRpcCloud, overwrite);
        }

        /// <summary>
        /// Any type other than Portal is built as an XML-RPC configuration. The new configuration
        /// is added to the manager with true as the second argument, then Save is called after the
        /// add so the added entry is included.
        /// </summary>
        private void CreateCloudConfiguration(string name, string url, ClusterType type, bool overwrite)
        {
            ClusterConfiguration config = type == ClusterType.Portal
                ? ConfigurationTools.CreatePortalClusterConfiguration(name, url, overwrite)
                : ConfigurationTools.CreateXmlRpcClusterConfiguration(name, url, overwrite);

            ConfigurationManager.AddConfiguration(config, true);
            ConfigurationManager.Save();
        }
        
        /// <summary>
        /// Hands the name straight to the manager; no existence check is made here.
        /// </summary>
        public override void DeleteClusterConfiguration(string name)
        {
            ConfigurationManager.RemoveConfiguration(name);
        }

        /// <summary>
        /// Returns the name of every configuration in the manager's order.
        /// </summary>
        protected override IEnumerable<string> DoGetAllClusterConfigurations(bool enabledOnly)
        {
            ReadOnlyCollection<ClusterConfiguration> configs = ConfigurationManager.Configurations;
            var configurations = new List<string>();
            configurations.AddRange(configs.Select(config => config.Name));
            return configurations;
        }
        
        /// <summary>
        /// Looks the configuration up by exact name and throws JobClientException if there is none.
        /// The manager's full queue list is then filtered to that configuration and reduced to each
        /// queue's name and enabled flag.
        /// </summary>
        protected override IEnumerable<IQueueInformation> DoGetQueues(string clusterConfiguration)
        {
            ClusterConfiguration config = ConfigurationManager.Configurations.FirstOrDefault(cfg => cfg.Name == clusterConfiguration);
            if (config == null)
            {
                throw new JobClientException(Message.Format("Cluster configuration not found"));
            }

            ReadOnlyCollection<Queue> allQueues = ConfigurationManager.Queues;
            List<QueueInformation> queueInfos = allQueues.Where(queue => queue.ClusterConfigurationName == config.Name).Select(queue => new QueueInformation(queue.Name, queue.Enabled)).ToList();
            return queueInfos;
        }
        
        /// <summary>
        /// Converts every queue across all configurations to its client form, materialized into a
        /// list at call time.
        /// </summary>
        protected override IEnumerable<IConfiguredQueue> DoGetConfiguredQueues()
        {
            ReadOnlyCollection<Queue> allQueues = ConfigurationManager.Queues;
            return allQueues.Select(queue => queue.ToClientForm()).ToList();
        }
        
        /// <summary>
        /// GetAllJobs runs immediately, but the Select is deferred, so the NativeJobId wrappers are
        /// built only when the result is enumerated.
        /// </summary>
        protected override IEnumerable<IPersistableId> DoGetAllJobsRealArchitectureOnly()
        {
            var jobInformationClient = _jobManagementObjectFactory.RuntimeCreator();
            var jmJobs = jobInformationClient.GetAllJobs();
            return jmJobs.Select(jmJob => new NativeJobId(jmJob));
        }

        /// <summary>
        /// Starts from GetAllJobs and keeps only jobs whose information can still be read. For
        /// example, a job removed between the two steps fails TryGetJobInformation and is left out
        /// rather than raising an error.
        /// </summary>
        protected override IEnumerable<IJobInformation> DoGetAllJobInformationRealArchitectureOnly()
        {
            var jobs = GetAllJobs();
            var jobInformation = new List<IJobInformation>();
            IJobInformation info;
            
            // Use TryGetJobInformation so that we quietly ignore any jobs that are no longer available
            foreach (var job in jobs)
            {
                if (RealArchitectureInteractionFactory.TryGetJobInformation(job, out info))
                {
                    jobInformation.Add(info);
                }
            }

            return jobInformation;
        }

        /// <summary>
        /// Each persisted id is resumed with the same runtime client and reduced to its
        /// job-management id. ToList forces every resume before GetStatusesAsync, so a bad id
        /// throws here, synchronously, and no query is started.
        /// </summary>
        protected override IQueryStatusesAsyncResult DoQueryStatuses(IEnumerable<string> persistedIds, bool shallow)
        {
            var runtimeClient = _jobManagementObjectFactory.RuntimeCreator();

            var jmIds = persistedIds.Select(persistedId => NativeUtilities.ResumePersistableId(persistedId, runtimeClient))
                .Select(nativeJobId => nativeJobId.JobManagementJobId)
                .ToList();

            IGetStatusesAsyncResult jmAsyncResult =
                runtimeClient.GetStatusesAsync(jmIds, shallow);

            return new NativeQueryStatusesAsyncResult(jmAsyncResult);
        }

        /// <summary>
        /// Ids are resumed with the runtime client, as in DoQueryStatuses, but the release itself
        /// goes to the finalize client. ToList again makes any resume failure surface before
        /// ReleaseJobsAsync is called.
        /// </summary>
        protected override IBulkReleaseAsyncResult DoReleaseJobs(IEnumerable<string> persistableIds, bool immediateRelease)
        {
            var runtimeClient = _jobManagementObjectFactory.RuntimeCreator();
            var finalizeClient = _jobManagementObjectFactory.FinalizeCreator();

            var jmIds = persistableIds.Select(persistedId => NativeUtilities.ResumePersistableId(persistedId, runtimeClient))
                .Select(id => id.JobManagementJobId)
                .ToList();

            var asyncResult = finalizeClient.ReleaseJobsAsync(jmIds, immediateRelease);

            return new NativeBulkReleaseAsyncResult(asyncResult);
        }

        #endregion
    }
}
