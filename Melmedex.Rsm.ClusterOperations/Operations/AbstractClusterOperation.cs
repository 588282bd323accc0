using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.Interfaces;
using Melmedex.Rsm.ClusterIntegration.ProcessSupport;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterIntegration.Variables;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations.Operations
{
    /// <summary>
    /// Base class for cluster operations. Supports simple wrapped integration services in an easy to extend class including process monitoring, cluster commands verbosity and final platform targets
    /// </summary>
    abstract class AbstractClusterOperation : ITopLevelCommandCallbacks, IProcessCallbacks, IDisplayOutput, IDisplayDebugOutput, IDisposable
    {
        /// <summary>
        /// Holds a reference to the operations logger
        /// </summary>
        private readonly IClusterOperationsLogger _logger;

        /// <summary>
        /// Holds a reference to the cluster construction method
        /// </summary>
        private readonly ClusterInstanceCreator _clusterInstanceCreator;

        /// <summary>
        /// Holds a reference to the environment dictionary for use during execution
        /// </summary>
        protected IDictionary<string, VariableValue> Environment { get; private set; }

        /// <summary>
        /// Holds a reference to the cluster created during execution
        /// </summary>
        protected ICluster Cluster { get; private set; }

        /// <summary>
        /// Both are stored without checks; a null creator fails only later, when the cluster
        /// instance is created.
        /// </summary>
        protected AbstractClusterOperation(ClusterInstanceCreator clusterFactory, IClusterOperationsLogger logger)
        {
            _logger = logger;
            _clusterInstanceCreator = clusterFactory;
        }

        /// <summary>
        /// Called when @DISPLAY_OUT string is matched in AC, IM or SC
        /// </summary>
        /// <param name="data">The string matched</param>
        public virtual void StdoutReceived(string data)
        {
            // Standard output is logged as diagnostic, so it is hidden at the normal log level.
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.Diagnostic, LogMessageSource.ClusterOperation, 60000, data);
        }

        /// <summary>
        /// Called when @DISPLAY_ERR string is matched in AC, IM or SC
        /// </summary>
        /// <param name="data">The string matched</param>
        public virtual void StderrReceived(string data)
        {
            // Error output is also logged as diagnostic, not as an error, so it never fails the
            // job.
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.Diagnostic, LogMessageSource.ClusterOperation, 60000, data);
        }

        /// <summary>
        /// Called when a ##DISPLAY_STDERR## string is matched in AC, IM, SC or SSH
        /// </summary>
        /// <param name="message">The string matched</param>
        public virtual void DisplayDebugOutput(string message)
        {
            // Debug output from the scripts or SSH is kept at diagnostic level.
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.Diagnostic, LogMessageSource.ClusterOperation, 60000, message);
        }

        /// <summary>
        /// Called when an ##DISPLAY_OUTPUT## string is matched in AC, IM, SC or SSH
        /// </summary>
        /// <param name="message">The string matched</param>
        public virtual void DisplayOutput(string message)
        {
            // The only display callback logged as Info, so this text reaches the normal user log.
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.Info, LogMessageSource.ClusterOperation, 60000, message);
        }

        /// <summary>
        /// Executes a cluster operation using the parameters and logger supplied
        /// </summary>
        /// <param name="logger">The logger to use during execution</param>
        /// <param name="jobInfo">The job information</param>
        /// <param name="handle">The job handle to use for execution</param>
        /// <returns>The result of the execution</returns>
        public ClusterOperationResult DirectExecute(IClusterOperationsLogger logger, ClusterInfo jobInfo, IJobHandle handle)
        {
            // Initialize the environment
            IDictionary<string, VariableValue> environment;
            // The environment must be built before the cluster is created, because creation adds
            // RSM variables to this same dictionary.
            InitializeDirectEnvironment(jobInfo, logger, out environment);
            // Stored on the instance so DoExecute in derived classes can read the final
            // environment.
            Environment = environment;

            // Create the cluster
            CreateAndSetupDirectClusterInstance(jobInfo, Environment, this);

            // Do the specific execution
            return DoExecute(logger, jobInfo, handle);
        }

        /// <summary>
        /// Executes the specific behaviour for the direct cluster operation
        /// </summary>
        /// <param name="logger">The logger to use during execution</param>
        /// <param name="jobInfo">The job information</param>
        /// <param name="handle">The job handle for operation tracking</param>
        /// <returns>The result of the execution</returns>
        protected abstract ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterInfo jobInfo, IJobHandle handle);

        /// <summary>
        /// Initializes the environment for the direct operation
        /// </summary>
        /// <param name="jobInfo">The job information</param>
        /// <param name="logger">The logger to use during initialization</param>
        /// <param name="environment">The environment to be used for execution</param>
        internal static void InitializeDirectEnvironment(ClusterInfo jobInfo, IClusterOperationsLogger logger, out IDictionary<string, VariableValue> environment)
        {
            // Create dictionary from jobinfo, make sure that we don't affect the JT's environment
            var tempEnvironmentDictionary = new Dictionary<string, string>(jobInfo.Environment);
            
            // Runs on the copy, so the job's own environment dictionary is left untouched.
            PathHelper.SetPythonHomeInDictionary(tempEnvironmentDictionary);

            // Handle any behaviors
            logger.AddMessage(LogMessageType.Diagnostic, LogMessageSource.ClusterOperation, 30000, SystemMessage.Format("Behavior code: {0}", "None"));

            // Add the server's name
            EnvironmentVariableUtilities.AddVariableToEnvironment(tempEnvironmentDictionary, "RSM_COMPUTE_SERVER_MACHINE_NAME", Dns.GetHostName(), true);

            // Load and add customization
            var customizationLoader = new ClusterCustomization(logger, jobInfo.ClusterType, string.Empty, jobInfo.Keyword, "None", "Direct");
            // Customization is loaded for the Direct job type with no behavior code.
            var customizationItems = customizationLoader.Load();
            // Customization entries are merged last, after the host name, so with the overwrite
            // flag they replace any keys of the same name.
            EnvironmentVariableUtilities.AddDictionaryToDictionary(tempEnvironmentDictionary, customizationItems, true);
            // Every value is wrapped as a VariableValue with the flag true.
            environment = tempEnvironmentDictionary.ToDictionary(pair => pair.Key, pair => new VariableValue(pair.Value, true));
        }

        /// <summary>
        /// Creates and configures the direct cluster instance
        /// </summary>
        /// <param name="jobInfo">The job information</param>
        /// <param name="environment">The environment for the cluster</param>
        /// <param name="callback">The callback to use</param>
        internal void CreateAndSetupDirectClusterInstance(ClusterInfo jobInfo, IDictionary<string, VariableValue> environment, ITopLevelCommandCallbacks callback)
        {
            // The given callback is passed on as is; the caller passes itself.

            // Check to see if the remote platform is windows, this is needed when we check the staging mode and the scratch directory
            var isRemotePlatformWindows = (CommandsXmlReader.GetFinalPlatform(jobInfo.FinalPlatform) & CommandPlatform.Windows) != 0;

            // Kept on the instance so Dispose can release it; calling this again replaces the
            // earlier cluster without disposing it.
            Cluster = CreateDirectClusterInstance(_clusterInstanceCreator, _logger, jobInfo, environment, isRemotePlatformWindows, callback);
        }

        /// <summary>
        /// Creates an instance of the cluster to be used for direct cluster operation
        /// </summary>
        /// <param name="cluster">The cluster construction method to invoke</param>
        /// <param name="logger">The logger for the creation process</param>
        /// <param name="jobInfo">The job information</param>
        /// <param name="environment">The environment for the cluster</param>
        /// <param name="isRemotePlatformWindows">Flag indicating if the remote platform is windows</param>
        /// <param name="callbacks">The callback to use</param>
        /// <returns>The constructed cluster instance</returns>
        private static ICluster CreateDirectClusterInstance(ClusterInstanceCreator cluster, IClusterOperationsLogger logger, ClusterInfo jobInfo, IDictionary<string, VariableValue> environment, bool isRemotePlatformWindows, ITopLevelCommandCallbacks callbacks)
        {
            // Need to set this before invoking Create
            var workingDirectory = string.IsNullOrEmpty(jobInfo.WorkingDirectory) ? Path.GetTempPath() : jobInfo.WorkingDirectory;

            // Direct runs use fixed values: job type Direct, queues None, -1 cores, 0 memory, no
            // native settings, no exclusive node, no PE, no distribution, no local scratch.
            return CreateCompleteClusterInstance(cluster, logger, jobInfo, workingDirectory, "Direct", "None", "None", environment, isRemotePlatformWindows, -1, 0, string.Empty, false, string.Empty, false, jobInfo.ClusterStaging, string.Empty, callbacks);
        }

        /// <summary>
        /// Creates the cluster with a provided job type and queue settings
        /// </summary>
        /// <param name="cluster">The cluster initialization method to invoke</param>
        /// <param name="logger">The logger to use during creation</param>
        /// <param name="jobInfo">The job information</param>
        /// <param name="workingDirectory">The working directory to use</param>
        /// <param name="jobType">The type of job</param>
        /// <param name="clusterQueue">The cluster queue to use</param>
        /// <param name="rsmQueue">The RSM queue being used</param>
        /// <param name="environment">The cluster environment to use</param>
        /// <param name="isRemotePlatformWindows">Is the remote platform a windows platform</param>
        /// <param name="coresRequested">How many cores are being requested</param>
        /// <param name="memRequested">How much memory is being requested</param>
        /// <param name="nativeSettings">Flag indicating native settings</param>
        /// <param name="nodeExclusive">Flag indicating if the node should be exclusive</param>
        /// <param name="sgePe">The name of the parameterized environment</param>
        /// <param name="distributedRequestedAndAllowed">Flag indicating if distribution is allowed</param>
        /// <param name="clusterStaging">The cluster staging path</param>
        /// <param name="localScratchDirectory">The local scratch directory used</param>
        /// <param name="callbacks">The callbacks to expose to the cluster</param>
        /// <returns>A cluster instance</returns>
        protected static ICluster CreateCompleteClusterInstance(ClusterInstanceCreator cluster,
                                                                IClusterOperationsLogger logger,
                                                                ClusterInfo jobInfo,
                                                                string workingDirectory,
                                                                string jobType,
                                                                string clusterQueue,
                                                                string rsmQueue,
                                                                IDictionary<string, VariableValue> environment,
                                                                bool isRemotePlatformWindows,
                                                                int coresRequested,
                                                                long memRequested,
                                                                string nativeSettings,
                                                                bool nodeExclusive,
                                                                string sgePe,
                                                                bool distributedRequestedAndAllowed,
                                                                string clusterStaging,
                                                                string localScratchDirectory,
                                                                ITopLevelCommandCallbacks callbacks)
        {
            // Check to see if the local platform is linux, this is needed when we check the staging mode and the scratch directory
            var isLocalPlatformWindows = System.Environment.OSVersion.Platform == PlatformID.Unix ? false : true;

            // Resource requests are passed on unchecked; -1 cores and 0 memory are the Direct
            // defaults.
            var resourceData = new ResourceData(coresRequested, memRequested, distributedRequestedAndAllowed, nodeExclusive, sgePe, nativeSettings, clusterQueue, rsmQueue);
            // A null or empty working directory has already been replaced by the temp path before
            // this point.
            var taskData = new TaskData(workingDirectory, jobInfo.UserName, jobType);
            // Output is captured in stdout.rsmout and stderr.rsmout, with live copies in
            // stdout.live and stderr.live.
            var otherData = new OtherData(isLocalPlatformWindows, isRemotePlatformWindows, "stdout.rsmout", "stderr.rsmout", ApplicationConfiguration.AwpRootEnvironmentVariableValue, clusterStaging, localScratchDirectory, "stdout.live", "stderr.live", jobInfo.SubmitHost);

            // RSM variables come from one of two helpers, with or without SSH settings.
            IDictionary<string, VariableValue> variables;
            // Remote jobs also get SSH settings for the account and machine.
            if (jobInfo.IsRemoteJob)
            {
                // An empty key path is used unless a key path was given and the local platform is
                // not Unix.
                var keyFilePath = string.Empty;
                // The local key path is only used when running on Windows; on Unix it is ignored.
                if (isLocalPlatformWindows && !string.IsNullOrWhiteSpace(jobInfo.LocalKeyPathForSshJob))
                {
                    // Only a path given with non-whitespace text is used.
                    keyFilePath = jobInfo.LocalKeyPathForSshJob;
                }
                // Built from the remote account and machine, plus the key path chosen above.
                var sshSettings = new SshProtocolData(jobInfo.RemoteAccount, jobInfo.RemoteMachine, keyFilePath);
                // The SSH variant adds SSH-related entries to the variables.
                variables = HpcCommandsUtilities.GetRsmDefinedVariablesWithSsh(resourceData, taskData, otherData, sshSettings);
            }
            else
            {
                // Local jobs get the same variables without SSH entries.
                variables = HpcCommandsUtilities.GetRsmDefinedVariables(resourceData, taskData, otherData);
            }

            // An ARC_ROOT set in the process environment wins over the derived path.
            var arcRootEnv = System.Environment.GetEnvironmentVariable("ARC_ROOT");
            // Derived as two levels above the scripts directory, then ARC, using the remote
            // platform's path style.
            var arcRootCtx = PathHelper.Combine(false, isRemotePlatformWindows ? PlatformID.Win32NT : PlatformID.Unix, otherData.RsmScriptsDirectory, "..", "..", "ARC");
            // Add throws if the helpers already defined ARC_ROOT. The derived path is expanded
            // only for local jobs; remote jobs keep it unexpanded for the remote side.
            variables.Add("ARC_ROOT",
                          arcRootEnv != null
                              ? new VariableValue(arcRootEnv)
                              : new VariableValue(jobInfo.IsRemoteJob
                                                      ? arcRootCtx
                                                      : EnvironmentVariableUtilities.ExpandVariablesAndEnvironmentVariables(arcRootCtx)));

            // Add the variables
            VariableUtilities.AddDictionaryToDictionary(environment, variables, true);

            // Pass the callbacks to the cluster
            return cluster(jobInfo.Keyword, workingDirectory, environment, callbacks, new GenericClusterErrorNotifications(logger));
        }

        /// <summary>
        /// Handles the disposal of the cluster operation
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Disposes of the cluster operation
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            if (!_disposed)
            {
                // Suppress finalization.
                GC.SuppressFinalize(this);

                // Dispose the cluster
                if (Cluster != null)
                {
                    // Only a cluster already created is disposed; a failed creation leaves it null
                    // and skips this.
                    Cluster.Dispose();
                }

                // Set after disposal, so later calls do nothing; if Cluster.Dispose throws, the
                // flag stays false.
                _disposed = true;
            }
        }
    }
}
