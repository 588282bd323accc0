namespace Melmedex.Rsm.ClusterIntegration.TopLevel
{
    using System.Collections.Generic;

    using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
    using Melmedex.Rsm.ClusterIntegration.Variables;

    /// <summary>
    /// Represents a high-level execution command.  These commands are <c>jobCommand</c>,
    /// <c>cancelCommand</c>, or <c>releaseCommand</c>.
    /// </summary>
    internal class TopLevelCommand : ITopLevelCommand
    {
        /// <summary>
        /// The primary operation that can be queried from the <see cref="PrimaryCommand" /> property .
        /// </summary>
        private readonly IExternalOperationData _primaryCommand;

        /// <summary>
        /// The list of pre operations that can be queried from the <see cref="PreCommands" /> property .
        /// </summary>
        private readonly IEnumerable<IExternalOperationData> _preCommands;

        /// <summary>
        /// The list of post operations that can be queried from the <see cref="PostCommands" /> property .
        /// </summary>
        private readonly IEnumerable<IExternalOperationData> _postCommands;

        /// <summary>
        /// The object that provides information about how this commands's operation has been transformed.
        /// </summary>
        private readonly ITopLevelCommandTransformationData _transformationData;

        /// <summary>
        /// The list of global variables that are accessible to variable substitution for the <see cref="ITopLevelCommand.PrimaryCommand"/>
        /// executable, its arguments, and its output file paths.
        /// This list of variables includes the <see cref="TransformationChainData"/> of
        /// <see cref="ITopLevelCommandTransformationData.PrimaryCommandTransformationChain"/>.
        /// </summary>
        /// <remarks>
        /// Unlike <see cref="ITransformationChain.PostTransformedEnvironmentVariables"/> and <see cref="ITransformationChain.PostTransformedLocalVariables"/>,
        /// the contents of this read-only property will never change after <see cref="TopLevelCommand" /> has been constructed.  A new <see cref="TopLevelCommand"/>
        /// can be created for each different combination of HPC Conditional Support Object states.
        /// </remarks>
        private readonly IDictionary<string, VariableValue> _primaryOperationGlobalInputVariables;

        /// <summary>
        /// The list of global variables that are accessible to variable substitution for any external operation in the
        /// <see cref="PreCommands"/> and <see cref="PostCommands"/> collections,
        /// its executable path, its arguments, and its output file paths.
        /// This list of variables includes the <see cref="TransformationChainData"/> of
        /// <see cref="ITopLevelCommandTransformationData.PreAndPostTransformationChain"/>.
        /// </summary>
        /// <remarks>
        /// Unlike <see cref="ITransformationChain.PostTransformedEnvironmentVariables"/> and <see cref="ITransformationChain.PostTransformedLocalVariables"/>,
        /// the contents of this read-only property will never change after <see cref="TopLevelCommand" /> has been constructed.  A new <see cref="TopLevelCommand"/>
        /// can be created for each different combination of HPC Conditional Support Object states.
        /// </remarks>
        private readonly IDictionary<string, VariableValue> _preAndPostOperationGlobalInputVariables;

        /// <summary>
        /// Initializes a new instance of the <see cref="TopLevelCommand" /> class.
        /// </summary>
        /// <param name="primaryCommand">The primary operation that can be queried from the <see cref="PrimaryCommand" /> property .</param>
        /// <param name="preCommands">The list of pre operations that can be queried from the <see cref="PreCommands" /> property .</param>
        /// <param name="postCommands">The list of post operations that can be queried from the <see cref="PostCommands" /> property .</param>
        /// <param name="transformationData">
        /// The object that provides information about how the command to execute primary operation may have been transformed.
        /// This cannot be null.
        /// </param>
        /// <param name="globalInputVariables">
        /// The constant set of global variables used as input.
        /// This cannot be <c>null</c>, but it may be empty.
        /// </param>
        /// <exception cref="System.ArgumentNullException">Thrown when any of the parameters are null.</exception>
        internal TopLevelCommand(
            IExternalOperationData primaryCommand,
            IEnumerable<IExternalOperationData> preCommands,
            IEnumerable<IExternalOperationData> postCommands,
            ITopLevelCommandTransformationData transformationData,
            IDictionary<string, VariableValue> globalInputVariables)
        {
            // Every argument is checked before any field is set, so a failed construction leaves
            // nothing partially assigned.
            if (primaryCommand == null)
            {
                throw new System.ArgumentNullException("primaryCommand");
            }

            if (preCommands == null)
            {
                throw new System.ArgumentNullException("preCommands");
            }

            if (postCommands == null)
            {
                throw new System.ArgumentNullException("postCommands");
            }

            if (transformationData == null)
            {
                throw new System.ArgumentNullException("transformationData");
            }

            if (globalInputVariables == null)
            {
                throw new System.ArgumentNullException("globalInputVariables");
            }

            _primaryCommand = primaryCommand;
            _preCommands = preCommands;
            _postCommands = postCommands;

            // Each set gets its own VariableDictionary built from the input, so the two can
            // diverge once their chain variables are added and neither shares the caller's
            // dictionary.
            _primaryOperationGlobalInputVariables = new VariableDictionary(globalInputVariables);
            _preAndPostOperationGlobalInputVariables = new VariableDictionary(globalInputVariables);

            _transformationData = transformationData;

            // Chain variables are added after the global inputs; whether a name already present is
            // overwritten or kept depends on AddDictionaryToDictionary.
            VariableUtilities.AddDictionaryToDictionary(_primaryOperationGlobalInputVariables, transformationData.PrimaryCommandTransformationChain.Variables);
            // The pre and post chain variables go only into this second set and never reach the
            // primary operation's variables.
            VariableUtilities.AddDictionaryToDictionary(_preAndPostOperationGlobalInputVariables, transformationData.PreAndPostTransformationChain.Variables);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TopLevelCommand" /> class.
        /// </summary>
        /// <param name="primaryCommand">The primary operation that can be queried from the <see cref="PrimaryCommand" /> property.</param>
        /// <param name="preCommands">The list of pre operations that can be queried from the <see cref="PreCommands" /> property.</param>
        /// <param name="postCommands">The list of post operations that can be queried from the <see cref="PostCommands" /> property.</param>
        /// <param name="globalInputVariables">
        /// The constant set of global variables used as input.
        /// This cannot be <c>null</c>, but it may be empty.
        /// </param>
        /// <exception cref="System.ArgumentNullException">Thrown when any of the parameters are null.</exception>
        internal TopLevelCommand(
            IExternalOperationData primaryCommand,
            IEnumerable<IExternalOperationData> preCommands,
            IEnumerable<IExternalOperationData> postCommands,
            IDictionary<string, VariableValue> globalInputVariables)
            : this(primaryCommand, preCommands, postCommands, new NoTransformationsTopLevelCommandTransformationData(), globalInputVariables)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TopLevelCommand" /> class.
        /// where the top level command only has a primary operation, and not pre or post operations.
        /// </summary>
        /// <param name="primaryCommand">The primary operation that can be queried from the <see cref="PrimaryCommand" /> property.</param>
        /// <param name="globalInputVariables">
        /// The constant set of global variables used as input.
        /// This cannot be <c>null</c>, but it may be empty.
        /// </param>
        /// <exception cref="System.ArgumentNullException">Thrown when any of the parameters are null.</exception>
        internal TopLevelCommand(
            IExternalOperationData primaryCommand,
            IDictionary<string, VariableValue> globalInputVariables)
            : this(
                primaryCommand,
                new List<IExternalOperationData>(),
                new List<IExternalOperationData>(),
                globalInputVariables)
        {
        }

        /// <summary>
        /// Gets the pre operations that are executed before the external operation represented by the <see cref="PrimaryCommand" />
        /// is executed.
        /// In the remote MCM scenario, the <see cref="PreCommands"/> contain the commands to copy the files from the local
        /// working directory to the remote client working directory.
        /// </summary>
        /// <value>The pre commands.</value>
        public IEnumerable<IExternalOperationData> PreCommands
        {
            get
            {
                // The caller's enumerable is returned as given and was not copied, so later
                // changes to the source collection show through here.
                return _preCommands;
            }
        }

        /// <summary>
        /// Gets the primary operation that is executed after the <see cref="PreCommands" /> and
        /// before the <see cref="PostCommands" /> are executed.
        /// </summary>
        /// <value>The primary command.</value>
        public IExternalOperationData PrimaryCommand
        {
            get
            {
                return _primaryCommand;
            }
        }

        /// <summary>
        /// Gets the post operations that are executed after the operation represented by the <see cref="PrimaryCommand" /> has returned 
        /// with a zero exit code. 
        /// </summary>
        /// <value>The post commands.</value>
        public IEnumerable<IExternalOperationData> PostCommands
        {
            get
            {
                return _postCommands;
            }
        }

        /// <summary>
        /// Gets the <see cref="ITopLevelCommandTransformationData"/> that's represents the data for zero or more
        /// transformations that may have been applied to this top level command.
        /// </summary>
        /// <value>
        /// The transformation chain.
        /// </value>
        /// <remarks>
        /// Since transformations may be performed, these transformation chains also provide access to the
        /// underlying resolved transformation commands.
        /// </remarks>
        public ITopLevelCommandTransformationData TransformationData
        {
            get
            {
                return _transformationData;
            }
        }

        /// <summary>
        /// Gets the list of global variables that are accessible to variable substitution for the <see cref="ITopLevelCommand.PrimaryCommand"/>
        /// executable, its arguments, and its output file paths.
        /// This list of variables includes the <see cref="TransformationChainData"/> of
        /// <see cref="ITopLevelCommandTransformationData.PrimaryCommandTransformationChain"/>.
        /// </summary>
        /// <remarks>
        /// Unlike <see cref="ITransformationChain.PostTransformedEnvironmentVariables"/> and <see cref="ITransformationChain.PostTransformedLocalVariables"/>,
        /// the contents of this read-only property will never change after <see cref="TopLevelCommand" /> has been constructed.  A new <see cref="TopLevelCommand"/>
        /// can be created for each different combination of <see cref="IConditionalSupport"/> object states.
        /// </remarks>
        public IDictionary<string, VariableValue> PrimaryOperationGlobalInputVariables
        {
            get
            {
                return _primaryOperationGlobalInputVariables;
            }
        }

        /// <summary>
        /// Gets the list of global variables that are accessible to variable substitution for any external operation in the 
        /// <see cref="PreCommands"/> and <see cref="PostCommands"/> collections,
        /// this operation executable, its arguments, and its output file paths.
        /// This list of variables includes the <see cref="TransformationChainData"/> of
        /// <see cref="ITopLevelCommandTransformationData.PreAndPostTransformationChain"/>.
        /// This is used by the <see cref="TransferHandling.TransferProcessingHelper"/>, which moved the
        /// <see cref="PreCommands"/> and <see cref="PostCommands"/>.  Since those move operations are same for
        /// every external operation, they only need to be transformed once.
        /// </summary>
        /// <remarks>
        /// Unlike <see cref="ITransformationChain.PostTransformedEnvironmentVariables"/> and <see cref="ITransformationChain.PostTransformedLocalVariables"/>,
        /// the contents of this read-only property will never change after <see cref="TopLevelCommand" /> has been constructed.  A new <see cref="TopLevelCommand"/>
        /// can be created for each different combination of <see cref="IConditionalSupport"/> object states.
        /// </remarks>
        public IDictionary<string, VariableValue> PreAndPostOperationGlobalInputVariables
        {
            get
            {
                return _preAndPostOperationGlobalInputVariables;
            }
        }
    }
}
