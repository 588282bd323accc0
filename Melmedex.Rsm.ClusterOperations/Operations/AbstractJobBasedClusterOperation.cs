namespace Melmedex.Rsm.ClusterOperations.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Melmedex.Rsm.ClusterIntegration;
    using Melmedex.Rsm.ClusterIntegration.Interfaces;
    using Melmedex.Rsm.ClusterIntegration.ProcessSupport;
    using Melmedex.Rsm.ClusterIntegration.TopLevel;
    using Melmedex.Rsm.ClusterIntegration.Variables;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.CommandsXml;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

#pragma warning disable IDE0010 // Add missing cases

    /// <summary>
    /// Base for operations that act on one job: Execute builds the job environment and cluster
    /// instance first, then hands off to the subclass DoExecute. It also forwards process output
    /// and debug text to the operation logger.
    /// </summary>
    internal abstract class AbstractJobBasedClusterOperation : AbstractClusterOperation, IClusterOperation, ITopLevelCommandCallbacks, IProcessCallbacks, IDisplayOutput, IDisplayDebugOutput, IDisposable
    {
        private readonly IClusterOperationsLogger _logger;
        private readonly bool _showInitializationOutput;
        private readonly string _directoryId;
        private readonly string _workingDirectory;
        private readonly string _clusterStagingPath;
        private readonly bool _allowDistributed;
        private readonly bool _usingLocalScratch;
        private readonly string _clusterLocalScratchPath;
        private readonly string _clusterLocalScratchUncPath;
        private readonly string _fileExclusions;
        private readonly string _inquireExclusions;
        private readonly string _uploadExclusions;
        private readonly ClusterInstanceCreator _clusterInstanceCreator;
        private readonly IBehaviors _behaviors;
        private bool _disposed;

        /// <summary>
        /// Gets the working directory for this cluster operation
        /// </summary>
        protected string WorkingDirectory
        {
            get { return _workingDirectory; }
        }

        /// <summary>
        /// Gets the cluster path to the cluster staging directory
        /// </summary>
        protected string ClusterStagingPath
        {
            get { return _clusterStagingPath; }
        }

        /// <summary>
        /// Gets a value indicating whether this operation can distribute the work to more than one machine
        /// </summary>
        protected bool AllowDistributed
        {
            get { return _allowDistributed; }
        }

        /// <summary>
        /// Gets a value indicating whether using local scratch
        /// </summary>
        protected bool UsingLocalScratch
        {
            get { return _usingLocalScratch; }
        }

        /// <summary>
        /// Gets the cluster path to the local scratch on the compute node
        /// </summary>
        protected string ClusterLocalScratchPath
        {
            get
            {
                // Only a submit operation may read the local scratch path; every other subclass
                // gets an exception.
                if (this is SubmitOperation)
        {
            return _clusterLocalScratchPath;
        }

                throw new InvalidDataException(Message.Format("{0} can not be used after Submit", "ClusterLocalScratchPath"));
            }
        }

        /// <summary>
        /// Gets the local scratch unc path to this staging directory
        /// </summary>
        protected string ClusterLocalScratchUncPath
        {
            get
            {
                // As with ClusterLocalScratchPath, this value is only readable from a submit
                // operation.
                if (this is SubmitOperation)
        {
            return _clusterLocalScratchUncPath;
        }

                throw new InvalidDataException(Message.Format("{0} can not be used after Submit", "ClusterLocalScratchUncPath"));
            }
        }

        /// <summary>
        /// Gets the file name exclusion pattern used to upload files, for this job.
        /// </summary>
        protected string UploadExclusions
        {
            get { return _uploadExclusions; }
        }

        /// <summary>
        /// Gets the file name exclusion pattern used to download files, for this job. 
        /// </summary>
        protected string FileExclusions
        {
            get { return _fileExclusions; }
        }

        /// <summary>
        /// Gets the file name exclusion pattern used to determine if the job has finished downloading, for this job. 
        /// </summary>
        protected string InquireExclusions
        {
            get { return _inquireExclusions; }
        }

        /// <summary>
        /// Gets the directory identifier of the remote job execution directory
        /// </summary>
        protected string DirectoryId
        {
            get { return _directoryId; }
        }

        /// <summary>
        /// Gets the environment variables currently set for this job
        /// </summary>
        protected IDictionary<string, VariableValue> Environment { get; private set; }

        /// <summary>
        /// Gets the parallel environment string
        /// </summary>
        protected string ParallelEnvironment { get; private set; }

        /// <summary>
        /// Gets the generic commands xml data for this job
        /// </summary>
        protected GenericCommands CommandGroup { get; private set; }

        /// <summary>
        /// Gets the cluster instance currently in use.
        /// </summary>
        protected ICluster Cluster { get; private set; }

        /// <summary>
        /// Exclusion patterns are worked out once here and stay fixed for the life of the
        /// operation.
        /// </summary>
        protected AbstractJobBasedClusterOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IBehaviors behaviors, GenericCommands commandGroup, bool allowDistributed, bool showInitializationOutput)
            : base(clusterFactory, logger)
        {
            _logger = logger;
            _allowDistributed = allowDistributed;
            _directoryId = jobInfo.DirectoryIdentifier;
            _workingDirectory = jobInfo.WorkingDirectory;
            _clusterStagingPath = jobInfo.ClusterStaging;
            _clusterInstanceCreator = clusterFactory;
            _behaviors = behaviors;
            _showInitializationOutput = showInitializationOutput;
            _usingLocalScratch = jobInfo.UsesLocalScratch;
            _clusterLocalScratchPath = jobInfo.ClusterLocalScratch;
            _clusterLocalScratchUncPath = jobInfo.ClusterLocalPartialUncScratch;

            CommandGroup = commandGroup;

            // A non-distributed job is only logged here; the single-machine limit is applied later
            // when useDistributed is computed.
            if (!allowDistributed)
            {
                logger.AddMessage(Message.Format("This job must run on a single machine."));
            }

            var exclusions = SetupFileExclusions(jobInfo.FileDefinition, jobInfo.CommandsFileName);
            _fileExclusions = exclusions.Item1;
            _inquireExclusions = exclusions.Item2;
            _uploadExclusions = exclusions.Item3;
        }

        /// <summary>
        /// Returns (output exclusions, inquire exclusions, upload exclusions), each a single
        /// ';'-joined pattern string. Output and inquire share the same patterns, so a file skipped
        /// on download is also ignored when checking whether downloading has finished.
        /// </summary>
        private static Tuple<string, string, string> SetupFileExclusions(FileHandlingDefinition fileDefinition, string commandsFileName)
        {
            // Create a list of file name patterns that we should NOT transfer back, or care about for the INQUIRE operation.
            var filePatternsExcludedOnOutput = new HashSet<string>(RsmClusterConstantsAndFiles.RsmInternalFilesFinalize);
            // Cancel input files are excluded on output so that cancel markers uploaded to the
            // remote side are not downloaded back.
            filePatternsExcludedOnOutput.UnionWith(RsmClusterConstantsAndFiles.RsmInternalFilesRelease);
            filePatternsExcludedOnOutput.UnionWith(fileDefinition.SearchPatternsForExcludedOutputFiles);
            filePatternsExcludedOnOutput.UnionWith(fileDefinition.SearchPatternsForCancelInputFiles);
            // Blank patterns are dropped so the joined string never holds an empty entry such as
            // "a;;b".
            filePatternsExcludedOnOutput.RemoveWhere(string.IsNullOrWhiteSpace);

            var excludeOnOutput = string.Join(";", filePatternsExcludedOnOutput.ToArray());
            var excludeForInquire = excludeOnOutput;

            // The commands file is always excluded on upload. Unlike the output set, blank
            // patterns are not removed here.
            var filePatternsExcludedOnInput = new HashSet<string> { commandsFileName };
            filePatternsExcludedOnInput.UnionWith(fileDefinition.SearchPatternsForExcludedInputFiles);
            var excludeOnInput = string.Join(";", filePatternsExcludedOnInput.ToArray());

            return Tuple.Create(excludeOnOutput, excludeForInquire, excludeOnInput);
        }

        /// <summary>
        /// Execute the operation specific work for the job.
        /// </summary>
        /// <param name="logger">The logger for the operation</param>
        /// <param name="jobInfo">The information about the job</param>
        /// <param name="handle">The progress update handle for file transfers</param>
        /// <returns>The sucess status</returns>
        protected abstract ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle);

        /// <summary>
        /// Execute the command as a direct command. Not supported by JobBasedClusterOperators. 
        /// </summary>
        /// <param name="logger">The logger for operation</param>
        /// <param name="jobInfo">The job information about the job to be executed</param>
        /// <param name="handle">The progress update handle for file transfers.</param>
        /// <returns>The Sucess Status.</returns>
        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterInfo jobInfo, IJobHandle handle)
        {
            throw new NotSupportedException("JobBasedClusterOperations does not support DirectClusterJobInfo Methods.");
        }

        /// <summary>
        /// Setup and execute cluster operations
        /// </summary>
        /// <param name="logger">The logger for the operation</param>
        /// <param name="jobInfo">The information about the job</param>
        /// <param name="handle">The progress update handle for file transfers</param>
        /// <returns>The sucess status</returns>
        public ClusterOperationResult Execute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            IDictionary<string, VariableValue> initializedEnvironment;
            var logForInitialization = _logger;

            // When initialization output is hidden, setup messages go to a NoLogger. The logger
            // passed to DoExecute is still used for the operation itself.
            if (!_showInitializationOutput)
            {
                logForInitialization = new NoLogger();
            }

            var isSubmit = this is SubmitOperation;

            // The environment must exist before CreateAndSetupClusterInstance runs, because the
            // cluster instance is built from it.
            InitializeEnvironment(jobInfo, logForInitialization, _behaviors, out initializedEnvironment);
            Environment = initializedEnvironment;

            // Post-submit operations also learn whether the remote directory is shared. Add throws
            // if the key is already present in the environment.
            if (!isSubmit)
            {
                Environment.Add("RSM_HPC_DIRECTORY_SHARED", new VariableValue(jobInfo.RemoteDirectoryIsShared ? "TRUE" : "FALSE", false));
            }

            ParallelEnvironment = CreateAndSetupClusterInstance(
                logForInitialization,
                jobInfo,
                CommandGroup,
                Environment,
                _allowDistributed,
                _clusterStagingPath,
                _clusterLocalScratchPath,
                this);

            return DoExecute(logger, jobInfo, handle);
        }

        /// <summary>
        /// Builds the job environment from a copy of jobInfo.Environment, so the caller's
        /// dictionary is never changed. Cluster customization values are merged in last, and every
        /// variable is wrapped as VariableValue(value, true).
        /// </summary>
        internal static void InitializeEnvironment(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IBehaviors behaviors, out IDictionary<string, VariableValue> environment)
        {
            var environmentVariables = new Dictionary<string, string>(jobInfo.Environment);
            PathHelper.SetPythonHomeInDictionary(environmentVariables);

            logger.AddMessage(
                LogMessageType.SimpleMessage,
                LogMessageSource.Unknown,
                30000,
                SystemMessage.Format("Behavior code: {0}", behaviors.GetType()));

            EnvironmentVariableUtilities.AddVariableToEnvironment(environmentVariables, "RSM_TASK_WORKING_DIRECTORY", jobInfo.WorkingDirectory, true);
            EnvironmentVariableUtilities.AddVariableToEnvironment(environmentVariables, "RSM_USE_SSH_LINUX", jobInfo.ShouldUseSshForMpi ? "True" : "False", true);

            EnvironmentVariableUtilities.AddVariableToEnvironment(
                environmentVariables,
                "RSM_QUEUE_NAME",
                jobInfo.ClusterQueue,
                true);

            EnvironmentVariableUtilities.AddVariableToEnvironment(
                environmentVariables,
                "RSM_CONFIGUREDQUEUE_NAME",
                jobInfo.ConfiguredQueue,
                true);

            EnvironmentVariableUtilities.AddVariableToEnvironment(
                environmentVariables,
                "RSM_COMPUTE_SERVER_MACHINE_NAME",
                System.Net.Dns.GetHostName(),
                true);

            EnvironmentVariableUtilities.AddVariableToEnvironment(environmentVariables, "RSM_HPC_JOBNAME", jobInfo.JobName, true);

            var clusterCustomization = new ClusterCustomization(logger, jobInfo.ClusterType, jobInfo.WorkingDirectory, jobInfo.Keyword, jobInfo.ClusterQueue, jobInfo.JobType);
            var customizedVariables = clusterCustomization.Load();

            // Customized variables are merged after the standard RSM_ variables, so with the
            // overwrite flag set they can replace them.
            EnvironmentVariableUtilities.AddDictionaryToDictionary(environmentVariables, customizedVariables, true);
            environment = environmentVariables.ToDictionary(pair => pair.Key, pair => new VariableValue(pair.Value, true));
        }

        /// <summary>
        /// Create and initialize the cluster instance for this job.
        /// </summary>
        /// <param name="logger">The logger used for this instance</param>
        /// <param name="jobInfo">The information about the job</param>
        /// <param name="commandGroup">The override commands xml data if any</param>
        /// <param name="environment">The environment variables to use when building out the cluster instance</param>
        /// <param name="allowDistributed">Whether or not to allow the use of more than one machine to run the job</param>
        /// <param name="clusterStaging">Cluster path to cluster staging directory</param>
        /// <param name="clusterLocalScratch">Cluster path to cluster local scratch directory</param>
        /// <param name="callback">The ITopLevelCommandCallbacks to use when building out the cluster instance</param>
        /// <returns>The parallel environment, may be null if distributed execution is not allowed or not required for the job</returns>
        internal string CreateAndSetupClusterInstance(
            IClusterOperationsLogger logger,
            ClusterJobInfo jobInfo,
            GenericCommands commandGroup,
            IDictionary<string, VariableValue> environment,
            bool allowDistributed,
            string clusterStaging,
            string clusterLocalScratch,
            ITopLevelCommandCallbacks callback)
        {
            ITopLevelCommandCallbacks usedCallback = callback;

            // When initialization output is hidden, a proxy callback is used so that cluster
            // commands run during setup show no output.
            if (!_showInitializationOutput)
            {
                usedCallback = new NoDebugOrOutputCallbacksProxy();
            }

            var parallelEnvironment = string.Empty;
            // With no command group (cancel and finalize pass null), only a minimal post-submit
            // instance is built and the parallel environment stays empty.
            if (CommandGroup == null)
            {
                var finalPlatformIsWindows = (CommandsXmlReader.GetFinalPlatform(jobInfo.FinalPlatform) & CommandPlatform.Windows) != 0;
                Cluster = CreateClusterInstanceForPostSubmit(
                    _clusterInstanceCreator,
                    _logger,
                    jobInfo,
                    environment,
                    finalPlatformIsWindows,
                    clusterStaging,
                    string.Empty,
                    usedCallback);

                return parallelEnvironment;
            }

            // force alternate native options for withoutXmls scenarios
            if (string.IsNullOrEmpty(commandGroup.NativeSettings) && !string.IsNullOrEmpty(jobInfo.AlternateNativeOptions))
            {
                commandGroup.NativeSettings = jobInfo.AlternateNativeOptions;
            }

            var remotePlatformIsWindows = (commandGroup.Platform & CommandPlatform.Windows) != 0;
            // Distributed execution needs both the operation's permission and the command group's
            // request.
            var useDistributed = allowDistributed && commandGroup.Distributed;
            parallelEnvironment = HandleParallelEnvironment(
                logger,
                useDistributed,
                commandGroup,
                jobInfo.ParallelEnvironmentShared,
                jobInfo.ParallelEnvironmentDistributed);

            Cluster = CreateCompleteClusterInstance(
                _clusterInstanceCreator,
                _logger,
                jobInfo,
                jobInfo.WorkingDirectory,
                jobInfo.JobType,
                jobInfo.ClusterQueue,
                jobInfo.ConfiguredQueue,
                environment,
                remotePlatformIsWindows,
                commandGroup.Cores,
                commandGroup.Memory,
                commandGroup.NativeSettings,
                commandGroup.NodeExclusive,
                parallelEnvironment,
                useDistributed,
                clusterStaging,
                clusterLocalScratch,
                usedCallback);

            return parallelEnvironment;
        }

        /// <summary>
        /// Call cluster creator with a subset of its parameters, relevant to use after Submit command has been run. 
        /// </summary>
        /// <param name="cluster">The clustere instance creator</param>
        /// <param name="logger">The logger for this operation</param>
        /// <param name="jobInfo">The initial information about the job</param>
        /// <param name="environment">The environment variables to use when creating the cluster instance</param>
        /// <param name="isRemotePlatformWindows">Is the remote platform windows</param>
        /// <param name="clusterStaging">The cluster staging directory</param>
        /// <param name="localScratchDirectory">The local scratch directory</param>
        /// <param name="callbacks">The top level command callbacks for use with this cluster instance</param>
        /// <returns>A cluster instance</returns>
        private static ICluster CreateClusterInstanceForPostSubmit(
            ClusterInstanceCreator cluster,
            IClusterOperationsLogger logger,
            ClusterJobInfo jobInfo,
            IDictionary<string, VariableValue> environment,
            bool isRemotePlatformWindows,
            string clusterStaging,
            string localScratchDirectory,
            ITopLevelCommandCallbacks callbacks)
        {
            // Fixed values stand in for the resource settings (cores -1, memory 0, no native
            // settings, not exclusive, no parallel environment, not distributed), because these
            // settings only matter when a job is submitted.
            return CreateCompleteClusterInstance(
                cluster,
                logger,
                jobInfo,
                jobInfo.WorkingDirectory,
                jobInfo.JobType,
                jobInfo.ClusterQueue,
                jobInfo.ConfiguredQueue,
                environment,
                isRemotePlatformWindows,
                -1,
                0,
                null,
                false,
                null,
                false,
                clusterStaging,
                localScratchDirectory,
                callbacks);
        }

        /// <summary>
        /// Chooses the parallel environment name. Returns null when no defaults are configured,
        /// when "-pe" is already present in the native settings (which are then rewritten to
        /// include a cores count), or for single-core jobs. Throws if "-pe" has no name after it,
        /// or if a multi-core job has no suitable default.
        /// </summary>
        internal static string HandleParallelEnvironment(IClusterOperationsLogger logger, bool distributedRequestedAndAllowed, GenericCommands command, string defaultSharedPe, string defaultDistributedPe)
        {
            // If the user did not specify a parallel environment and there is no default value, then we just return null. A job that doesn't need a parallel environment will probably not need it to be specified
            // Cannot look at command.Distributed here, because we only want to require a parallel environment if we allow nonlocal execution.
            if (string.IsNullOrWhiteSpace(defaultDistributedPe) && string.IsNullOrWhiteSpace(defaultSharedPe))
            {
                return null;
            }

            logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 60000, "Checking for Parallel Environment");
            string usedParallelEnvironment;
            var nativeSettings = command.NativeSettings;
            // Contains only pre-screens the string; the loop below accepts "-pe" only as a whole
            // token.
            if (!string.IsNullOrEmpty(nativeSettings) && nativeSettings.Contains("-pe"))
            {
                var splitNativeSettings = nativeSettings.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < splitNativeSettings.Length; i++)
                {
                    if (!splitNativeSettings[i].Equals("-pe"))
                    {
                        continue; // if its not pe continue to next token
                    }

                    // For example, with ["-pe"] and i=0 the length is 1, which is less than 2, so
                    // the name is missing.
                    if (splitNativeSettings.Length < (i + 2))
                    {
                        throw new GenericClusterException(Message.Format("{0} option is used in Job Submission Arguments, but parallel environment name is not specified.", "-pe"));
                    }

                    // parallel environment is specified in job submission arguments. Get the parallel environment name and core counts.
                    usedParallelEnvironment = splitNativeSettings[i + 1];
                    logger.AddMessage(LogMessageType.Transcript, LogMessageSource.Unknown, 60000, Message.Format("parallel environment specified from Job Submission Arguments '{0}' will be used to run the job.", usedParallelEnvironment));
                    var updatedNativeSettings = new List<string>();

                    // Native settings should be pe followed by the pe name followed by a positive cores number or some token that is not a cores number
                    for (var j = 0; j < i + 2; j++) // Add up to and including pe name
                    {
                        updatedNativeSettings.Add(splitNativeSettings[j]);
                    }

                    // Update cores based on RSM calculations if not specified, e.g. %RSM_HPC_CORES%
                    if (splitNativeSettings.Length > (i + 2))
                    {
                        int cores;
                        var parsedCoresVal = int.TryParse(splitNativeSettings[i + 2], out cores);

                        // Use the RSM calculated cores value if the user did not specify one
                        if (!parsedCoresVal && splitNativeSettings[i + 2] != "%RSM_HPC_CORES%")
                        {
                            updatedNativeSettings.Add(command.Cores.ToString(CultureInfo.InvariantCulture));
                        }

                        // Add the rest
                        for (var j = i + 2; j < splitNativeSettings.Length; j++)
                        {
                            updatedNativeSettings.Add(splitNativeSettings[j]);
                        }
                    }
                    else
                    {
                        updatedNativeSettings.Add(command.Cores.ToString(CultureInfo.InvariantCulture));
                    }

                    // The rewritten settings are written back into the command group, so they
                    // change what is later passed to CreateCompleteClusterInstance.
                    nativeSettings = string.Join(" ", updatedNativeSettings.ToArray());
                    command.NativeSettings = nativeSettings;

                    logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 60000, SystemMessage.Format("PE setting with cores: {0}", nativeSettings));

                    // Null is returned because the parallel environment now travels inside the
                    // native settings rather than as a separate value.
                    return null;
                }
            }

            // Only multi-core jobs need a default parallel environment. Distributed jobs use the
            // distributed default; all others use the shared default.
            if (command.Cores > 1)
            {
                usedParallelEnvironment = distributedRequestedAndAllowed ? defaultDistributedPe : defaultSharedPe;

                if (string.IsNullOrEmpty(usedParallelEnvironment))
                {
                    throw new GenericClusterException(Message.Format("This job requires a parallel environment to run. Please check Distributed Parallel Environment name is specified from Compute Server dialog."));
                }

                logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 60000, SystemMessage.Format("Using PE name from configuration: {0}", usedParallelEnvironment));
                return usedParallelEnvironment;
            }

            logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 60000, "No Parallel Environment Required for 1 core job");
            return null;
        }

        /// <summary>
        /// Called when there is a line on standard out to be logged/displayed.
        /// </summary>
        /// <param name="data">The string to log</param>
        public virtual void StdoutReceived(string data)
        {
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.SimpleMessage, LogMessageSource.Unknown, 60000, data);
        }

        /// <summary>
        /// Called when there is a line on standard error to be logged/displayed.
        /// </summary>
        /// <param name="data">The string to log</param>
        public virtual void StderrReceived(string data)
        {
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.SimpleMessage, LogMessageSource.Unknown, 60000, data);
        }

        /// <summary>
        /// Called when there is some debug info to log/display
        /// </summary>
        /// <param name="message">The message containing the debug info</param>
        public virtual void DisplayDebugOutput(string message)
        {
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.SimpleMessage, LogMessageSource.Unknown, 60000, message);
        }

        /// <summary>
        /// Called when there is some regular info to log/display
        /// </summary>
        /// <param name="message">The message containing the info</param>
        public virtual void DisplayOutput(string message)
        {
            ClusterOperationUtilities.LogMessage(_logger, LogMessageType.Transcript, LogMessageSource.Unknown, 60000, message);
        }

        /// <summary>
        /// This hides the base Dispose instead of overriding it, so a call made through a
        /// base-class reference skips disposing the cluster. The base Dispose runs on every call,
        /// while the cluster is released only once.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            if (!_disposed)
            {
                GC.SuppressFinalize(this);
                if (Cluster != null)
                {
                    Cluster.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
