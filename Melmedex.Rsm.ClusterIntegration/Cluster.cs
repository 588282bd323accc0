using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.Rsm.ClusterIntegration.Interfaces;
using Melmedex.Rsm.ClusterIntegration.Readers;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterIntegration.Transformations;
using Melmedex.Rsm.ClusterIntegration.Variables;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// A cluster representation that permits instantiation of the cluster using HPC Commands File.
    /// </summary>
    public sealed class Cluster : ICluster
    {
        /// <summary>
        /// Shared callback object that swallows debug and output messages; used both when a caller
        /// turns output off and when a squelch id has already been seen.
        /// </summary>
        private readonly ITopLevelCommandCallbacks _noOutputCallbackObject = new NoDebugOrOutputCallbacksProxy();

        /// <summary>
        /// Built once in the constructor from the combined HPC commands stream; every operation
        /// loads its command definition from this reader.
        /// </summary>
        private readonly HpcCommandsReader _hpcCommandsReader;
        /// <summary>
        /// Kept only so Dispose can release the streams it owns; the reader and this object are
        /// disposed together.
        /// </summary>
        private readonly HpcCommandsInfo _hpcCommandsInfo;

        // Variables that should be included with each command execution.
        private readonly IDictionary<string, VariableValue> _conditionalVariables;

        // callbacks to be used when no alternative callbacks have been provided.
        private readonly ITopLevelCommandCallbacks _callbacks;

        // error notification callbacks to be used when no alternative callbacks have been provided.
        private readonly ITopLevelCommandErrorNotificationCallbacks _errorNoticationCallbacks;

        /// <summary>
        /// May be null: only the internal constructors accept it directly, and the public
        /// constructors always pass the default factory.
        /// </summary>
        private readonly IExternalOperationRunnerFactory _externalOperationRunnerFactory;

        // SquelchedOperations is used to keep track of operations with messages we do not want to  display more than once.
        private readonly HashSet<string> _squelchOperationOutput = new HashSet<string>();

        // dispose handling
        private bool _disposed;

        #region Constructors

        /// <summary>
        /// The main cluster constructor.
        /// </summary>
        /// <param name="hpcCommands">The HPC commands to be used by the cluster.</param>
        /// <param name="variables">The variables to be used by the cluster.</param>
        /// <param name="callbacks">The callbacks to be used by the cluster.</param>
        /// <param name="errorNotificationCallbacks">The error notificaton callbacks to be used by the cluster.</param>
        /// <param name="operationRunnerFactory">The external operation runner factory to be used by the cluster.</param>
        internal Cluster(HpcCommandsInfo hpcCommands, IDictionary<string, VariableValue> variables, ITopLevelCommandCallbacks callbacks, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks, IExternalOperationRunnerFactory operationRunnerFactory)
        {
            // Null checks run before any field is set, so a failed construction never leaves a
            // half-built reader behind. The runner factory is not checked here.
            if (hpcCommands == null)
            {
                throw new ArgumentNullException("hpcCommands");
            }

            if (variables == null)
            {
                throw new ArgumentNullException("variables");
            }
            
            if (callbacks == null)
            {
                throw new ArgumentNullException("callbacks");
            }

            if (errorNotificationCallbacks == null)
            {
                throw new ArgumentNullException("errorNotificationCallbacks");
            }

            // Copied into a new dictionary, so later changes to the caller's dictionary do not
            // reach commands run by this cluster.
            _conditionalVariables = new VariableDictionary(variables);
            _callbacks = callbacks;
            _errorNoticationCallbacks = errorNotificationCallbacks;
            _externalOperationRunnerFactory = operationRunnerFactory;
            _hpcCommandsInfo = hpcCommands;

            // create reader
            if (hpcCommands.IsProtocolUsed)
            {
                // The protocol reader is only needed while the transformation data is built, so it
                // is disposed before the constructor returns. The commands reader keeps only the
                // derived transformation data.
                using (var protocolReader = new TransformationReader(hpcCommands.ProtocolStream, variables))
                {
                    // Reading ProtocolStream here is valid only because IsProtocolUsed was checked
                    // first; otherwise the property throws InvalidOperationException.
                    var transformationData = TransformationUtilities.CreateTopLevelCommandTransformationData(protocolReader, variables);
                    _hpcCommandsReader = new HpcCommandsReader(hpcCommands.HpcCommandStream, transformationData, variables);
                }
            }
            else
            {
                // Without protocol files the reader is built with no transformation data; reading
                // HpcCommandStream may trigger loading and combining the configured files at this
                // point.
                _hpcCommandsReader = new HpcCommandsReader(hpcCommands.HpcCommandStream, variables);
            }

            // Runs after the reader is built, so the file lists shown are the ones that have
            // already been resolved and read.
            DisplayConstructionTimeDiagnosticInformation(hpcCommands);
        }

        /// <summary>
        /// Internal so tests can supply their own operation runner factory; configurationDirectory
        /// is passed on as the working directory used to resolve included files.
        /// </summary>
        internal Cluster(string keyword, string configurationDirectory, IDictionary<string, VariableValue> variables, ITopLevelCommandCallbacks callbacks, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks, IExternalOperationRunnerFactory operationRunnerFactory)
            : this(new HpcCommandsInfo(keyword, configurationDirectory), variables, callbacks, errorNotificationCallbacks, operationRunnerFactory)
        {
        }

        /// <summary>
        /// The constructor to be used everywhere except for specific unit testing.
        /// </summary>
        /// <param name="keyword">The keyword identifying the cluster you wish to connect to.</param>
        /// <param name="configurationDirectory">The configuration directory to use (optional - pass null to use default).</param>
        /// <param name="variables">The variables to be used by the cluster.</param>
        /// <param name="callbacks">The callbacks to be used by the cluster.</param>
        /// <param name="errorNotificationCallbacks">The error notificaton callbacks to be used by the cluster.</param>
        public Cluster(string keyword, string configurationDirectory, IDictionary<string, VariableValue> variables, ITopLevelCommandCallbacks callbacks, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks) : this(keyword, configurationDirectory, variables, callbacks, errorNotificationCallbacks, DefaultExternalOperationRunnerFactory.DefaultInstance)
        {
        }

        /// <summary>
        /// A normal constructor that users can call.
        /// </summary>
        /// <param name="hpcCommands">The HPC commands to be used by the cluster.</param>
        /// <param name="variables">The variables to be used by the cluster.</param>
        /// <param name="callbacks">The callbacks to be used by the cluster.</param>
        /// <param name="errorNotificationCallbacks">The error notificaton callbacks to be used by the cluster.</param>        
        public Cluster(HpcCommandsInfo hpcCommands, IDictionary<string, VariableValue> variables, ITopLevelCommandCallbacks callbacks, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks) : this(hpcCommands, variables, callbacks, errorNotificationCallbacks, DefaultExternalOperationRunnerFactory.DefaultInstance)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Constructs a new instance of <see cref="Cluster"/> and returns it as the interface <see cref="ICluster"/>.
        /// </summary>
        /// <param name="keyword">
        /// The keyword identifying the cluster you wish to connect to.
        /// </param>
        /// <param name="configurationDirectory">
        /// The configuration directory to use (optional - pass null to use default).
        /// </param>
        /// <param name="variables">
        /// The variables to be used by the cluster.
        /// </param>
        /// <param name="callbacks">
        /// The debug callbacks to be used by the cluster.
        /// </param>
        /// <param name="errorNotificationCallbacks">The error notificaton callbacks to be used by the cluster.</param>
        /// <returns>
        /// The interface representing the cluster.
        /// </returns>
        /// <seealso cref="Cluster"/>Cluster(string, string, IDictionary{string, VariableValue}, ITopLevelCommandCallbacks, ITopLevelCommandErrorNotificationCallbacks).
        public static ICluster CreateInstance(string keyword, string configurationDirectory, IDictionary<string, VariableValue> variables, ITopLevelCommandCallbacks callbacks, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks)
        {
            // Returns the instance through ICluster so callers depend only on the interface; it
            // goes through the public constructor with the default runner factory.
            return new Cluster(keyword, configurationDirectory, variables, callbacks, errorNotificationCallbacks);
        }

        /// <summary>
        /// Submit the current RSM job.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">Working directory for the new RSM job.</param>
        /// <param name="clusterJobCommand">A definition of the submit command that must be run to submit the current RSM job.</param>
        /// <returns>Results of the submit command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Submit(IJobHandle handle, string workingDirectory, IClusterJobCommandDefinition clusterJobCommand)
        {
            // find command to run
            var command = _hpcCommandsReader.LoadSubmitCommand();

            // always include _conditionalVariables for any submit command
            var newVariables = new VariableDictionary(_conditionalVariables);

            // create executor to run command
            var commandExecutor = CreateExecutor(command, _errorNoticationCallbacks);

            // create lazy variable definition to create variable with command execution
            var lazyCommandDefinition = new CommandLazyVariableDefinition(handle, clusterJobCommand);

            // run command
            var results = commandExecutor.Run(handle, workingDirectory, newVariables, lazyCommandDefinition);

            // Submit always uses the default callbacks and the instance's error callbacks, and it
            // never applies showOutput or squelch handling. RSM_HPC_COMMAND is supplied lazily by
            // CommandLazyVariableDefinition while the command runs.
            return results;
        }

        /// <summary>
        /// Cancel job with clusterJobId.
        /// </summary>
        /// <param name="workingDirectory">A directory containing useful files.</param>
        /// <param name="jobId">An ID of the cluster job to be cancelled (killed).</param>
        /// <returns>Results of the cancel command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Cancel(string workingDirectory, string jobId)
        {
            // Cancel runs through the unstoppable path with no job handle; only RSM_HPC_JOBID is
            // added on top of the conditional variables.
            var command = _hpcCommandsReader.LoadCancelCommand();
            // Uses the cluster's default callbacks; the overload below lets the caller supply its
            // own.
            return RunUnstoppableCommandRequiringJobId(command, workingDirectory, jobId, _callbacks);
        }

        /// <summary>
        /// Cancel job with clusterJobId.
        /// </summary>
        /// <param name="workingDirectory">A directory containing useful files.</param>
        /// <param name="jobId">An ID of the cluster job to be cancelled (killed).</param>
        /// <param name="callback">The callbacks to be used for this command</param>
        /// <returns>Results of the cancel command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Cancel(string workingDirectory, string jobId, ITopLevelCommandCallbacks callback)
        {
            var command = _hpcCommandsReader.LoadCancelCommand();
            return RunUnstoppableCommandRequiringJobId(command, workingDirectory, jobId, callback);
        }

        /// <summary>
        /// Calls the cleanup hook.
        /// </summary>
        /// <param name="workingDirectory">A directory containing useful files.</param>
        /// <returns>Results of the cleanup command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Cleanup(string workingDirectory)
        {
            // Cleanup adds no job id and no extra variables; only the conditional variables are
            // passed.
            var command = _hpcCommandsReader.LoadCleanupCommand();
            return RunUnstoppableCommand(command, workingDirectory, _callbacks);
        }

        /// <summary>
        /// Calls the cleanup hook.
        /// </summary>
        /// <param name="workingDirectory">A directory containing useful files.</param>
        /// <param name="callback">The callbacks to be used for this command</param>
        /// <returns>Results of the cleanup command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Cleanup(string workingDirectory, ITopLevelCommandCallbacks callback)
        {
            var command = _hpcCommandsReader.LoadCleanupCommand();
            return RunUnstoppableCommand(command, workingDirectory, callback);
        }

        /// <summary>
        /// Calls the transfer hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">The path where extra information can be saved.</param>
        /// <param name="transferVariables">Extra variables defined in the tsprequest file to be made available as %1%, %2%....</param>
        /// <returns>Results of the transfer command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Transfer(IJobHandle handle, string workingDirectory, IDictionary<string, string> transferVariables)
        {
            var command = _hpcCommandsReader.LoadTransferCommand();
            // Output is always shown here because showOutput is true and the squelch id is empty,
            // so squelch tracking is skipped.
            return RunCommand(handle, command, workingDirectory, transferVariables, true, string.Empty, _callbacks);
        }

        /// <summary>
        /// Calls the transfer hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">The path where extra information can be saved.</param>
        /// <param name="transferVariables">Extra variables defined in the tsprequest file to be made available as %1%, %2%....</param>
        /// <param name="showOutput">True indicates output should be shown for this specific command.</param>
        /// <param name="squelchId">An id used to squelch the output of duplicated commands.</param>
        /// <returns>Results of the transfer command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Transfer(IJobHandle handle, string workingDirectory, IDictionary<string, string> transferVariables, bool showOutput, string squelchId)
        {
            var command = _hpcCommandsReader.LoadTransferCommand();
            // A non-empty squelchId shows output only on the first call with that id during this
            // cluster's lifetime; later calls run silently. When showOutput is false, the squelch
            // id is neither checked nor recorded.
            return RunCommand(handle, command, workingDirectory, transferVariables, showOutput, squelchId, _callbacks);
        }

        /// <summary>
        /// Calls the transfer hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">The path where extra information can be saved.</param>
        /// <param name="transferVariables">Extra variables defined in the tsprequest file to be made available as %1%, %2%....</param>
        /// <param name="showOutput">True indicates output should be shown for this specific command.</param>
        /// <param name="squelchId">An id used to squelch the output of duplicated commands.</param>
        /// <param name="callback">The callback methods to be used.</param>
        /// <returns>Results of the transfer command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults Transfer(IJobHandle handle, string workingDirectory, IDictionary<string, string> transferVariables, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback)
        {
            var command = _hpcCommandsReader.LoadTransferCommand();
            return RunCommand(handle, command, workingDirectory, transferVariables, showOutput, squelchId, callback);
        }

        /// <summary>
        /// Calls get the status hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">The current working directory.</param>
        /// <param name="jobId">The job identifier whose status to get.</param>
        /// <param name="showOutput">True indicates output should be shown for this specific command.</param>
        /// <returns>Results of the status command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults GetStatus(IJobHandle handle, string workingDirectory, string jobId, bool showOutput)
        {
            return GetStatus(handle, workingDirectory, jobId, showOutput, _errorNoticationCallbacks);
        }

        /// <summary>
        /// Calls get the status hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">The current working directory.</param>
        /// <param name="jobId">The job identifier whose status to get.</param>
        /// <param name="showOutput">True indicates output should be shown for this specific command.</param>
        /// <param name="overrideErrorCallback">Error notification callbacks for this get status command.</param>
        /// <returns>Results of the status command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults GetStatus(IJobHandle handle, string workingDirectory, string jobId, bool showOutput, ITopLevelCommandErrorNotificationCallbacks overrideErrorCallback)
        {
            var command = _hpcCommandsReader.LoadStatusCommand();
            // Status queries share the fixed squelch id "queryStatus". After the first status call
            // with showOutput true, every later status output from this instance is hidden, even
            // for other job ids.
            return RunCommandRequiringJobId(handle, command, workingDirectory, jobId, showOutput, "queryStatus", _callbacks, overrideErrorCallback);
        }

        /// <summary>
        /// Calls get the status hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">The current working directory.</param>
        /// <param name="jobId">The job identifier whose status to get.</param>
        /// <param name="showOutput">True indicates output should be shown for this specific command.</param>
        /// <param name="callback">The callbacks to be used for this command</param>
        /// <param name="overrideErrorCallback">Error notification callbacks for this get status command.</param>
        /// <returns>Results of the status command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults GetStatus(IJobHandle handle, string workingDirectory, string jobId, bool showOutput, ITopLevelCommandCallbacks callback, ITopLevelCommandErrorNotificationCallbacks overrideErrorCallback)
        {
            var command = _hpcCommandsReader.LoadStatusCommand();
            // Shares the same "queryStatus" squelch entry as the overload above, even when a
            // different callback object is supplied.
            return RunCommandRequiringJobId(handle, command, workingDirectory, jobId, showOutput, "queryStatus", callback, overrideErrorCallback);
        }

        /// <summary>
        /// Calls the query queues hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">A directory containing useful files.</param>
        /// <returns>STDOUT, STDERR and Process Exit Code of the queues command.</returns>
        public ITopLevelCommandResults GetQueues(IJobHandle handle, string workingDirectory)
        {
            var command = _hpcCommandsReader.LoadQueuesCommand();
            return RunCommand(handle, command, workingDirectory, _callbacks);
        }

        /// <summary>
        /// Gets the parallel environments.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">The current working directory.</param>
        /// <returns>Results of the parallel environment command (STDOUT, STDERR and Process Exit Code).</returns>
        public ITopLevelCommandResults GetParallelEnvironments(IJobHandle handle, string workingDirectory)
        {
            var command = _hpcCommandsReader.LoadQueryParallelEnvironmentCommand();
            return RunCommand(handle, command, workingDirectory, _callbacks);
        }

        /// <summary>
        /// Calls the final status command.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">A directory containing useful files.</param>
        /// <param name="jobId">The job ID whose final status is desired.</param>
        /// <param name="overrideErrorCallback">The error notification callback.</param>
        /// <returns>STDOUT, STDERR and Process Exit Code of the final status command.</returns>
        public ITopLevelCommandResults GetFinalStatus(IJobHandle handle, string workingDirectory, string jobId, ITopLevelCommandErrorNotificationCallbacks overrideErrorCallback)
        {
            // The final status command is looked up by the generic name "queryQacct"; check
            // UsesFinalStatus first, since that reports whether this name is defined.
            var command = _hpcCommandsReader.LoadTopLevelCommand("queryQacct");
            return RunCommandRequiringJobId(handle, command, workingDirectory, jobId, _callbacks, overrideErrorCallback);
        }

        /// <summary>
        /// Calls the release hook.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">A directory containing useful files.</param>
        /// <param name="jobId">The job ID whose final status is desired.</param>
        /// <param name="callback">Where debug messages should be written.</param>
        /// <returns>STDOUT, STDERR and Process Exit Code of the final status command.</returns>
        public ITopLevelCommandResults Release(IJobHandle handle, string workingDirectory, string jobId, ITopLevelCommandCallbacks callback)
        {
            var command = _hpcCommandsReader.LoadReleaseCommand();
            // Release uses the caller's output callbacks but always the instance's error
            // notification callbacks.
            return RunCommandRequiringJobId(handle, command, workingDirectory, jobId, callback, _errorNoticationCallbacks);
        }

        /// <summary>
        /// Runs a cluster command with a given name without a job.
        /// </summary>
        /// <param name="handle">Provider for getting information on the current job.</param>
        /// <param name="workingDirectory">Working directory for the query status operation.</param>
        /// <param name="operationName">Operation to run.</param>
        /// <param name="callback">The callback method to be used</param>
        /// <returns>The output of the operation.</returns>
        public ITopLevelCommandResults RunNoJobClusterCommand(IJobHandle handle, string workingDirectory, string operationName, ITopLevelCommandCallbacks callback)
        {
            // operationName is passed to the reader unchanged; what happens with an undefined name
            // depends on LoadTopLevelCommand. IsGenericCommandDefined answers that question
            // beforehand.
            var command = _hpcCommandsReader.LoadTopLevelCommand(operationName);
            return RunCommand(handle, command, workingDirectory, callback);
        }

        /// <summary>
        /// Indicates whether the queryQacct command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        public bool UsesFinalStatus()
        {
            return _hpcCommandsReader.IsTopLevelCommandDefined("queryQacct");
        }

        /// <summary>
        /// Indicates whether the cancel command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        public bool UsesCancel()
        {
            return _hpcCommandsReader.IsCancelDefined();
        }

        /// <summary>
        /// Indicates whether the cleanup command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        public bool UsesCleanup()
        {
            return _hpcCommandsReader.IsCleanupCommandDefined();
        }

        /// <summary>
        /// Indicates whether the transfer command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        public bool UsesTransfer()
        {
            return _hpcCommandsReader.IsTransferCommandDefined();
        }

        /// <summary>
        /// Indicates whether the queues command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        public bool UsesQueues()
        {
            return _hpcCommandsReader.IsQueuesDefined();
        }

        /// <summary>
        /// Indicates whether the parallel environment command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        public bool UsesQueryParallelEnvironment()
        {
            return _hpcCommandsReader.IsQueryParallelEnvironmentDefined();
        }

        /// <summary>
        /// Indicates whether the release command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        public bool UsesRelease()
        {
            return _hpcCommandsReader.IsReleaseDefined();
        }

        /// <summary>
        /// Indicates whether the given command is defined in the HPC commands file.
        /// </summary>
        /// <returns>True indicates the file is defined, false otherwise.</returns>
        /// <param name="name">The name of the command to check for.</param>
        public bool IsGenericCommandDefined(string name)
        {
            return _hpcCommandsReader.IsTopLevelCommandDefined(name);
        }

        #endregion

        #region Private Helper Methods


        /// <summary>
        /// Writes through the default callbacks only, not through per-call callback overrides.
        /// Protocol files are listed only when at least one is configured.
        /// </summary>
        private void DisplayConstructionTimeDiagnosticInformation(HpcCommandsInfo hpcCommands)
        {
            _callbacks.DisplayDebugOutput("HPC Commands Files Used:");
            foreach (var file in hpcCommands.HpcCommandsFiles)
            {
                _callbacks.DisplayDebugOutput("    " + file);
            }

            if (hpcCommands.IsProtocolUsed)
            {
                _callbacks.DisplayDebugOutput("Protocol Files Used:");
                foreach (var protocolFile in hpcCommands.ProtocolFiles)
                {
                    _callbacks.DisplayDebugOutput("    " + protocolFile);
                }
            }
        }

        /// <summary>
        /// Unstoppable commands receive no job handle and no error callback override; they always
        /// report errors through the instance's error callbacks.
        /// </summary>
        private ITopLevelCommandResults RunUnstoppableCommandRequiringJobId(ITopLevelCommand command, string workingDirectory, string jobId, ITopLevelCommandCallbacks callbacks)
        {
            var newVariables = new VariableDictionary(_conditionalVariables);

            // requires job id handling
            newVariables.Add("RSM_HPC_JOBID", jobId);

            var commandExecutor = CreateExecutor(command, callbacks, _errorNoticationCallbacks);
            return commandExecutor.RunUnstoppable(workingDirectory, newVariables);
        }

        /// <summary>
        /// Passes null additional variables, so the next overload creates a new dictionary holding
        /// only the job id.
        /// </summary>
        private ITopLevelCommandResults RunCommandRequiringJobId(IJobHandle handle, ITopLevelCommand command, string workingDirectory, string jobId, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback, ITopLevelCommandErrorNotificationCallbacks errorCallback)
        {
            return RunCommandRequiringJobId(handle, command, workingDirectory, jobId, null, showOutput, squelchId, callback, errorCallback);
        }

        /// <summary>
        /// Convenience overload: output is always shown and the empty squelch id disables squelch
        /// handling.
        /// </summary>
        private ITopLevelCommandResults RunCommandRequiringJobId(IJobHandle handle, ITopLevelCommand command, string workingDirectory, string jobId, ITopLevelCommandCallbacks callback, ITopLevelCommandErrorNotificationCallbacks errorCallback)
        {
            return RunCommandRequiringJobId(handle, command, workingDirectory, jobId, true, string.Empty, callback, errorCallback);
        }

        /// <summary>
        /// When a caller's dictionary is supplied, RSM_HPC_JOBID is added to it in place.
        /// Dictionary.Add throws if that key is already present.
        /// </summary>
        private ITopLevelCommandResults RunCommandRequiringJobId(IJobHandle handle, ITopLevelCommand command, string workingDirectory, string jobId, IDictionary<string, string> additionalVariables, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback, ITopLevelCommandErrorNotificationCallbacks errorCallback)
        {
            // requires job id handling
            if (additionalVariables != null)
            {
                additionalVariables.Add("RSM_HPC_JOBID", jobId);
            }
            else
            {
                additionalVariables = new Dictionary<string, string>()
                                          {
                                              {"RSM_HPC_JOBID", jobId}
                                          };
            }

            return RunCommand(handle, command, workingDirectory, additionalVariables, showOutput, squelchId, callback, errorCallback);
        }

        private ITopLevelCommandResults RunUnstoppableCommand(ITopLevelCommand command, string workingDirectory, ITopLevelCommandCallbacks callback)
        {
            // always include _conditionalVariables for any command
            var newVariables = new VariableDictionary(_conditionalVariables);

            var commandExecutor = CreateExecutor(command, callback, _errorNoticationCallbacks);
            return commandExecutor.RunUnstoppable(workingDirectory, newVariables);
        }

        private ITopLevelCommandResults RunCommand(IJobHandle handle, ITopLevelCommand command, string workingDirectory, ITopLevelCommandCallbacks callback)
        {
            return RunCommand(handle, command, workingDirectory, null, true, string.Empty, callback, _errorNoticationCallbacks);
        }

        private ITopLevelCommandResults RunCommand(IJobHandle handle, ITopLevelCommand command, string workingDirectory, IDictionary<string, string> additionalVariables, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback)
        {
            return RunCommand(handle, command, workingDirectory, additionalVariables, showOutput, squelchId, callback, _errorNoticationCallbacks);
        }

        /// <summary>
        /// Order of precedence: showOutput false wins over squelching. An empty squelch id means
        /// output is always shown. Otherwise output appears only the first time that id is seen.
        /// </summary>
        private ITopLevelCommandResults RunCommand(IJobHandle handle, ITopLevelCommand command, string workingDirectory, IDictionary<string, string> additionalVariables, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback, ITopLevelCommandErrorNotificationCallbacks errorCallback)
        {
            // always include _conditionalVariables for any command
            var newVariables = new VariableDictionary(_conditionalVariables);

            // add variables to dictionary
            if (additionalVariables != null)
            {
                // Additional variables are merged into a fresh copy, so the conditional variables
                // stored on the instance are never modified.
                VariableUtilities.AddDictionaryToDictionary(newVariables, additionalVariables);
            }

            TopLevelCommandExecutor commandExecutor;

            if (!showOutput)
            {
                // run callback object to ignore command output
                commandExecutor = CreateExecutorWithoutOutputCallback(command, errorCallback);
            }
            else if (string.IsNullOrEmpty(squelchId))
            {
                commandExecutor = CreateExecutor(command, callback, errorCallback);
            }
            else
            {
                // only output if squelch does not contain squelch id
                commandExecutor = CreateExecutorWithSquelchHandling(command, callback, errorCallback, squelchId);
            }
            return commandExecutor.Run(handle, workingDirectory, newVariables);
        }

        /// <summary>
        /// Uses the instance's default output callbacks; Submit relies on this because it takes no
        /// callback argument.
        /// </summary>
        private TopLevelCommandExecutor CreateExecutor(ITopLevelCommand command, ITopLevelCommandErrorNotificationCallbacks errorCallback)
        {
            return CreateExecutor(command, _callbacks, errorCallback);
        }

        private TopLevelCommandExecutor CreateExecutor(ITopLevelCommand command, ITopLevelCommandCallbacks callbackObjectToUse, ITopLevelCommandErrorNotificationCallbacks errorCallback)
        {
            return new TopLevelCommandExecutor(command, _externalOperationRunnerFactory, callbackObjectToUse, errorCallback);
        }

        /// <summary>
        /// The squelch id is recorded before the command runs. A failing first run still counts as
        /// shown, and later runs with the same id stay silent.
        /// </summary>
        private TopLevelCommandExecutor CreateExecutorWithSquelchHandling(ITopLevelCommand command, ITopLevelCommandCallbacks callback, ITopLevelCommandErrorNotificationCallbacks errorCallback, string squelchId)
        {
            // Only the output callbacks are silenced; errors still go to errorCallback, so
            // failures are reported even when output is squelched.
            if (_squelchOperationOutput.Contains(squelchId))
            {
                return CreateExecutor(command, _noOutputCallbackObject, errorCallback);
            }

            _squelchOperationOutput.Add(squelchId);
            return CreateExecutor(command, callback, errorCallback);
        }

        private TopLevelCommandExecutor CreateExecutorWithoutOutputCallback(ITopLevelCommand command, ITopLevelCommandErrorNotificationCallbacks errorCallback)
        {
            return CreateExecutor(command, _noOutputCallbackObject, errorCallback);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose this object.
        /// </summary>
        public void Dispose()
        {
            // Guarded by _disposed, so a repeated Dispose does nothing and the owned streams are
            // not disposed twice.
            if (!_disposed)
            {
                if (_hpcCommandsReader != null)
                {
                    _hpcCommandsReader.Dispose();
                }

                if (_hpcCommandsInfo != null)
                {
                    // Disposing the HpcCommandsInfo closes the streams it owns, including one
                    // passed in by a caller of the public HpcCommandsInfo constructor; the cluster
                    // takes ownership of it.
                    _hpcCommandsInfo.Dispose();
                }

                _disposed = true;
            }
        }
        #endregion

        // create a variable definition helper
        private class CommandLazyVariableDefinition : ILazyVariableDefinition
        {
            private readonly IClusterJobCommandDefinition _clusterJobCommandDefinition;
            private readonly IJobHandle _jobHandle;

            internal CommandLazyVariableDefinition(IJobHandle jobHandle, IClusterJobCommandDefinition clusterJobCommandDefinition)
            {
                _clusterJobCommandDefinition = clusterJobCommandDefinition;
                _jobHandle = jobHandle;
            }

            /// <summary>
            /// Called lazily during Submit, so RSM_HPC_CLUSTER_TARGET_PLATFORM may come from any
            /// variables defined by then, not only the conditional ones.
            /// </summary>
            public Tuple<string, string> DefineVariable(IDictionary<string, string> currentlyDefinedVariables)
            {
                string architecture;
                if (!currentlyDefinedVariables.TryGetValue("RSM_HPC_CLUSTER_TARGET_PLATFORM", out architecture))
                {
                    // Without a target platform the job command cannot be evaluated, so Submit
                    // fails with this exception.
                    throw new GenericClusterIntegrationException(Message.Format("Variable must be defined : {0}", "RSM_HPC_CLUSTER_TARGET_PLATFORM"));
                }

                // The parse ignores case, so "Linux" and "linux" give the same Platform. A value
                // that is not a Platform member makes Enum.Parse throw ArgumentException.
                var platform = (Platform)Enum.Parse(typeof(Platform), architecture, true);

                var command = _clusterJobCommandDefinition.Evaluate(_jobHandle, platform);

                // The evaluated job command is published to the submit command as RSM_HPC_COMMAND.
                return new Tuple<string, string>("RSM_HPC_COMMAND", command);
            }
        }
    }
}
