using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.Interfaces;
using Melmedex.Rsm.ClusterIntegration.Transformations;
using Melmedex.Rsm.ClusterIntegration.Variables;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterIntegration.TopLevel {
/// <summary>
/// Runs a TopLevelCommand and it's associated ExternalOperations on the given
/// IExternalRuntime.
/// </summary>
internal class TopLevelCommandExecutor {
private readonly ITopLevelCommand _topLevelCommand;
	private readonly ITopLevelCommandCallbacks _callbacks;
	private readonly ITopLevelCommandErrorNotificationCallbacks _errorNotificationCallbacks;
	private readonly ExternalOperationExecutor _externalOperationExecutor;
	private readonly TransformationProcessor _transformationProcessor;

internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand, IExternalOperationRunnerFactory externalOperationRunnerFactory, IExternalOperationTransformationFactory protocolTransformationFactory, ITopLevelCommandCallbacks callbacks, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks) {
		if (topLevelCommand == null) {
			throw new ArgumentNullException("topLevelCommand");
		}

		if (externalOperationRunnerFactory == null) {
			throw new ArgumentNullException("externalOperationRunnerFactory");
		}

		if (protocolTransformationFactory == null) {
			throw new ArgumentNullException("protocolTransformationFactory");
		}

		if (callbacks == null) {
			throw new ArgumentNullException("callbacks");
		}

		if (errorNotificationCallbacks == null) {
			throw new ArgumentNullException("errorNotificationCallbacks");
		}

		_topLevelCommand = topLevelCommand;
		_callbacks = callbacks;
		// When the primary command squelches errors, failures and output mismatches of every
		// command in this step, including pre and post, are reported to no one.
		_errorNotificationCallbacks = topLevelCommand.PrimaryCommand.SquelchErrors ? NoErrorNotificationCallbacks.Instance : errorNotificationCallbacks;
		_externalOperationExecutor = new ExternalOperationExecutor(externalOperationRunnerFactory, _callbacks);
		_transformationProcessor = new TransformationProcessor(protocolTransformationFactory);
}

/// <summary>
/// Uses default runner and transformation factories, and no error notifications.
/// </summary>
internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand, ITopLevelCommandCallbacks callbacks) : this(topLevelCommand, DefaultExternalOperationRunnerFactory.DefaultInstance, DefaultTransformationFactory.DefaultInstance, callbacks, NoErrorNotificationCallbacks.Instance) {
}

internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand, IExternalOperationRunnerFactory externalOperationRunnerFactory, ITopLevelCommandCallbacks callbacks, ITopLevelCommandErrorNotificationCallbacks errorCallbacks) : this(topLevelCommand, externalOperationRunnerFactory, DefaultTransformationFactory.DefaultInstance, callbacks, errorCallbacks) {
}

internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand, IExternalOperationRunnerFactory externalOperationRunnerFactory, ITopLevelCommandCallbacks callbacks) : this(topLevelCommand, externalOperationRunnerFactory, DefaultTransformationFactory.DefaultInstance, callbacks, NoErrorNotificationCallbacks.Instance) {
}

internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand, IExternalOperationRunnerFactory externalOperationRunnerFactory) : this(topLevelCommand, externalOperationRunnerFactory, DefaultTransformationFactory.DefaultInstance, NoTopLevelCommandCallbacks.Instance, NoErrorNotificationCallbacks.Instance) {
}

internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand, IExternalOperationRunnerFactory externalOperationRunnerFactory, IExternalOperationTransformationFactory protocolTransformationFactory) : this(topLevelCommand, externalOperationRunnerFactory, protocolTransformationFactory, NoTopLevelCommandCallbacks.Instance, NoErrorNotificationCallbacks.Instance) {
}

internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand, IExternalOperationRunnerFactory externalOperationRunnerFactory, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks) : this(topLevelCommand, externalOperationRunnerFactory, DefaultTransformationFactory.DefaultInstance, NoTopLevelCommandCallbacks.Instance, errorNotificationCallbacks) {
}

internal TopLevelCommandExecutor(ITopLevelCommand topLevelCommand) : this(topLevelCommand, NoTopLevelCommandCallbacks.Instance) {
}

internal static ITopLevelCommandResults Run(IJobHandle handle, ITopLevelCommand topLevelCommand, ITopLevelCommandCallbacks callbacks, string workingDirectory) {
	return new TopLevelCommandExecutor(topLevelCommand, callbacks).Run(handle, workingDirectory);
}

internal static ITopLevelCommandResults Run(IJobHandle handle, ITopLevelCommand topLevelCommand, ITopLevelCommandCallbacks callbacks, string workingDirectory, IDictionary<string, VariableValue> additionalVariables) {
	return new TopLevelCommandExecutor(topLevelCommand, callbacks).Run(handle, workingDirectory, additionalVariables);
}

internal static ITopLevelCommandResults RunUnstoppable(ITopLevelCommand topLevelCommand, ITopLevelCommandCallbacks callbacks, string workingDirectory) {
	return new TopLevelCommandExecutor(topLevelCommand, callbacks).Run(new UnstoppableJobHandle(), workingDirectory);
}

internal static ITopLevelCommandResults RunUnstoppable(ITopLevelCommand topLevelCommand, ITopLevelCommandCallbacks callbacks, string workingDirectory, IDictionary<string, VariableValue> additionalVariables) {
	return new TopLevelCommandExecutor(topLevelCommand, callbacks).Run(new UnstoppableJobHandle(), workingDirectory, additionalVariables);
}

/// <summary>
/// Merges operation output variables into the global runVariables.
/// </summary>
/// <exception cref="InvalidOperationException">
/// One of the output variables is already defined in the globalRunVariables dictionary.
/// </exception>
internal static IDictionary<string, VariableValue> MergeOperationOutputVariablesIntoGlobalRunVariables(IDictionary<string, VariableValue> globalRunVariables, IDictionary<string, string> operationOutputVariables) {
	// Mutates and returns the same dictionary. Keys added before a duplicate is found stay added
	// when the exception is thrown.
	foreach (KeyValuePair<string, string> keyValuePair in operationOutputVariables) {
		if (globalRunVariables.ContainsKey(keyValuePair.Key)) {
			throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The output variable {0} was already defined by another command and cannot be overwritten", keyValuePair.Key));
		}

		globalRunVariables.Add(keyValuePair.Key, keyValuePair.Value.ToVariableValue());
	}

	return globalRunVariables;
}

internal static bool DoResultsHaveExpectedOutputVariables(IExternalOperationData operationData, IExternalOperationResults results) {
	return DoResultsHaveExpectedOutputVariables(operationData.ExpectedOutputVariables, results.OutputVariables);
}

/// <summary>
/// True only when the output keys are exactly the expected names. Example: expected {a,b} with
/// outputs {a,b} passes; {a} with {a,b} fails on count; {a,a} with {a,b} passes the count but fails
/// on b missing only if b is not listed, so duplicate expected names can let an unexpected key
/// through.
/// </summary>
internal static bool DoResultsHaveExpectedOutputVariables(IEnumerable<string> expectedOutputs, IDictionary<string, string> outputVariables) {
	var expectedOutputsList = new List<string>(expectedOutputs);

	if (expectedOutputsList.Count == 0 && outputVariables.Count == 0) {
		return true;
	}

	if (expectedOutputsList.Count != outputVariables.Count) {
		return false;
	}

	foreach (var expectedOutput in expectedOutputsList) {
		if (!outputVariables.ContainsKey(expectedOutput)) {
			return false;
		}
	}

	return true;
}

internal ITopLevelCommandResults Run(IJobHandle jobHandle, string workingDirectory, ILazyVariableDefinition lazyPrimaryOperationVariableDefinition) {
	return Run(jobHandle, workingDirectory, new VariableDictionary(), lazyPrimaryOperationVariableDefinition);
}

internal ITopLevelCommandResults Run(IJobHandle jobHandle, string workingDirectory) {
	return Run(jobHandle, workingDirectory, new VariableDictionary());
}

/// <summary>
/// Method to run all of the operations defined by the given TopLevelCommand.
/// </summary>
/// <exception cref="InvalidOperationException">
/// One of the output variables for the primary operations is already defined as a top level output variable
/// for the pre or post operations.
/// </exception>
internal ITopLevelCommandResults Run(IJobHandle jobHandle, string workingDirectory, IDictionary<string, VariableValue> additionalVariables, IEnumerable<ILazyVariableDefinition> lazyPrimaryOperationVariableDefinitions) {
	// Two independent copies of the caller's variables: primary and pre/post commands keep
	// separate running totals, and each only receives the other's additions, never its base
	// inputs.
	IDictionary<string, VariableValue> initialVariablesForPrimaryOperations = new VariableDictionary(additionalVariables);
	IDictionary<string, VariableValue> initialVariablesForPreAndPostOperations = new VariableDictionary(additionalVariables);

	// Add the global input variables
	VariableUtilities.AddDictionaryToDictionary(initialVariablesForPrimaryOperations, _topLevelCommand.PrimaryOperationGlobalInputVariables);
	VariableUtilities.AddDictionaryToDictionary(initialVariablesForPreAndPostOperations, _topLevelCommand.PreAndPostOperationGlobalInputVariables);

	// Run the pre run commands
	TransformationChainData preAndPostOperationTransformationChain = _topLevelCommand.TransformationData.PreAndPostTransformationChain;
	var preRunVariableOutputDictionary = new VariableDictionary(initialVariablesForPreAndPostOperations);
	var preRunOperationResults = RunExternalOperationCollection(jobHandle, _topLevelCommand.PreCommands, workingDirectory, preAndPostOperationTransformationChain.ChainData, preRunVariableOutputDictionary, false);

	bool shouldHaltExecution = preRunOperationResults.Item1;

	// Add the variables genereated only during pre-command exeuction to the running total for pre/post operation
	UpdateVariableDictionaryWithAdditionsOnly(initialVariablesForPrimaryOperations, initialVariablesForPreAndPostOperations, preRunOperationResults.Item3);
	// From here the pre/post total is the dictionary returned by the pre commands, which already
	// holds their merged outputs; the primary total was updated just above with only the keys the
	// pre commands added.
	initialVariablesForPreAndPostOperations = preRunOperationResults.Item3;

	// Run the primary command
	IExternalOperationResults primaryOperationResults;
	TransformationChainData primaryOperationTransformationChain;
	Tuple<bool, IExternalOperationResults, IDictionary<string, VariableValue>> primaryRunResults;

	// A halt from the pre commands skips the primary command unless it is marked always run; the
	// halt flag is then carried unchanged into the post-command decision.
	if (shouldHaltExecution && !_topLevelCommand.PrimaryCommand.AlwaysRun) {
		primaryOperationResults = CreateNotRanOperationResults();
	} else {
		primaryOperationTransformationChain = _topLevelCommand.TransformationData.PrimaryCommandTransformationChain;
		var primaryRunVariableOutputDictionary = new VariableDictionary(initialVariablesForPrimaryOperations);
		primaryRunResults = RunExternalOperationWithStateHandling(jobHandle, _topLevelCommand.PrimaryCommand, workingDirectory, primaryOperationTransformationChain.ChainData, primaryRunVariableOutputDictionary, lazyPrimaryOperationVariableDefinitions);
		shouldHaltExecution = primaryRunResults.Item1;
		primaryOperationResults = primaryRunResults.Item2;

		// Add the variables generated only during primary command execution to the running total for the pre/post operations
		UpdateVariableDictionaryWithAdditionsOnly(initialVariablesForPreAndPostOperations, initialVariablesForPrimaryOperations, primaryRunResults.Item3);

		// Add the stdout and stderr variables for the primary command to the running total for pre/post operations
		AddPrimaryStdoutAndStderrToDictionary(initialVariablesForPreAndPostOperations, primaryOperationResults);

		// Update the running total for the primary operations with the set of variables returned from execution of the primary command
		initialVariablesForPrimaryOperations = primaryRunResults.Item3;
	}

	IEnumerable<IExternalOperationResults> postRunOperationResults;

	// Post commands run when nothing halted, or when at least one of them is always run; inside
	// the collection the non-always-run ones are still skipped once halted.
	if (!shouldHaltExecution || _topLevelCommand.PostCommands.Any(x => x.AlwaysRun)) {
		// Run the post commands
		var postRunVariableOutputDictionary = new VariableDictionary(initialVariablesForPreAndPostOperations);
		var postResultsExceptForHaltExecution = RunExternalOperationCollection(jobHandle, _topLevelCommand.PostCommands, workingDirectory, preAndPostOperationTransformationChain.ChainData, postRunVariableOutputDictionary, shouldHaltExecution);
		shouldHaltExecution = postResultsExceptForHaltExecution.Item1;
		postRunOperationResults = postResultsExceptForHaltExecution.Item2;
		initialVariablesForPreAndPostOperations = postResultsExceptForHaltExecution.Item3;
	} else {
		// Lazy sequence: one not-ran result per post command, created anew on each enumeration.
		postRunOperationResults = _topLevelCommand.PostCommands.Select(o => CreateNotRanOperationResults());
	}

	// Add the internal variable dictionaries to the results
	return new TopLevelCommandResults(primaryOperationResults, preRunOperationResults.Item2, postRunOperationResults, initialVariablesForPrimaryOperations.ToStringValueDictionary(), initialVariablesForPreAndPostOperations.ToStringValueDictionary(), shouldHaltExecution);
}

/// <summary>
/// Method to run all of the operations defined by the given TopLevelCommand.
/// </summary>
/// <exception cref="InvalidOperationException">
/// One of the output variables for the primary operations is already defined as a top level output variable
/// for the pre or post operations.
/// </exception>
internal ITopLevelCommandResults Run(IJobHandle jobHandle, string workingDirectory, IDictionary<string, VariableValue> additionalVariables, ILazyVariableDefinition lazyPrimaryOperationVariableDefinition) {
	return Run(jobHandle, workingDirectory, additionalVariables, new List<ILazyVariableDefinition> {lazyPrimaryOperationVariableDefinition});
}

/// <summary>
/// Method to run all of the operations defined by the given TopLevelCommand.
/// </summary>
/// <exception cref="InvalidOperationException">
/// One of the output variables for the primary operations is already defined as a top level output variable
/// for the pre or post operations.
/// </exception>
internal ITopLevelCommandResults Run(IJobHandle jobHandle, string workingDirectory, IDictionary<string, VariableValue> additionalVariables) {
	return Run(jobHandle, workingDirectory, additionalVariables, new List<ILazyVariableDefinition>());
}

internal ITopLevelCommandResults RunUnstoppable(string workingDirectory) {
	return Run(new UnstoppableJobHandle(), workingDirectory);
}

internal ITopLevelCommandResults RunUnstoppable(string workingDirectory, IDictionary<string, VariableValue> additionalVariables) {
	return Run(new UnstoppableJobHandle(), workingDirectory, additionalVariables);
}

private static IExternalOperationResults CreateNotRanOperationResults() {
	return new NotRanExternalOperationResults();
}

/// <summary>
/// Killed or never-started operations halt without any error notification; only Failed and wrong
/// outputs reach the callbacks, in that order, so a failed operation is never also reported for its
/// outputs.
/// </summary>
private static bool DetermineIfHaltExecution(IExternalOperationData operationData, IExternalOperationResults operationResults, ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks) {
	// Check if the run has failed
	if (operationResults.WasKilled || !operationResults.WasStarted) {
		return true;
	}

	// Check to see if the operation results in a failure
	if (operationResults.Failed) {
		errorNotificationCallbacks.ExternalOperationFailed(operationData, operationResults);
		return true;
	}

	// Check to see if the variables produced by the operation match what is expected
	if (!DoResultsHaveExpectedOutputVariables(operationData, operationResults)) {
		errorNotificationCallbacks.ExternalOperationHasIncorrectOutputs(operationData, operationResults);
		return true;
	}

	// Default behavior is to return false
	return false;
}

/// <summary>
/// Each definition sees the variables plus every name defined by earlier definitions, so order
/// matters. A definition returning an existing name makes Add throw.
/// </summary>
private static IDictionary<string, string> EvaluateLazyVariableDefinitions(IDictionary<string, string> variables, IEnumerable<ILazyVariableDefinition> lazyVariableDefinitions) {
	// Lazy evaluation to update the output variable name if the output variable name depends on some
	// of the variables produced by the pre-run commands.
	var copyOfVariables = new Dictionary<string, string>(variables);

	foreach (ILazyVariableDefinition variable in lazyVariableDefinitions) {
		// A fresh copy is passed so a definition cannot change the running set directly.
		Tuple<string, string> newNameValuePair = variable.DefineVariable(new Dictionary<string, string>(copyOfVariables));
		copyOfVariables.Add(newNameValuePair.Item1, newNameValuePair.Item2);
	}

	return copyOfVariables;
}

private static void AddPrimaryStdoutAndStderrToDictionary(IDictionary<string, VariableValue> dictionaryToUpdate, IExternalOperationResults operationResults) {
	if (dictionaryToUpdate == null) {
		throw new ArgumentNullException("dictionaryToUpdate");
	}

	var externalCommandResults = operationResults as IExternalCommandResults;

	if (externalCommandResults == null) {
		return;
	}

	// Lines are joined with a bare newline, so three stdout lines become one value with two
	// newline characters.
	var additionalVariables = new Dictionary<string, VariableValue> {
														{"RSM_HPC_PRIMARY_STDOUT", new VariableValue(string.Join("\n", externalCommandResults.Stdout))},
														{"RSM_HPC_PRIMARY_STDERR", new VariableValue(string.Join("\n", externalCommandResults.Stderr))}
														};

	// An empty base means both variables are always added.
	UpdateVariableDictionaryWithAdditionsOnly(dictionaryToUpdate, new Dictionary<string, VariableValue>(), additionalVariables);
}

/// <summary>
/// It is assumed that modifiedOtherDictionary is dictionaryToUpdate with additions.
/// </summary>
private static void UpdateVariableDictionaryWithAdditionsOnly(IDictionary<string, VariableValue> dictionaryToUpdate, IDictionary<string, VariableValue> otherDictionary, IDictionary<string, VariableValue> modifiedOtherDictionary) {
	if (dictionaryToUpdate == otherDictionary) {
		throw new ArgumentException("The dictionary you are updating with, that does not yet have the additions, is the same dictionary you are using to do the updating.");
	}

	if (dictionaryToUpdate == modifiedOtherDictionary) {
		throw new ArgumentException("The dictionary you are updating with, that does have the additions, is the same dictionary you are updating.");
	}

	// Equal counts are taken as no additions; this relies on modifiedOtherDictionary only ever
	// growing from otherDictionary.
	if (otherDictionary.Count == modifiedOtherDictionary.Count) {
		return;
	}

	foreach (KeyValuePair<string, VariableValue> pair in modifiedOtherDictionary) {
		if (!otherDictionary.ContainsKey(pair.Key)) {
			dictionaryToUpdate.Add(pair.Key, pair.Value);
		}
	}
}

/// <summary>
/// Runs each operation of the collection in turn; once execution is halted only operations that always run are still run.
/// </summary>
/// <param name="jobHandle">For running an operation.</param>
/// <param name="operationDataCollection">The operations to run.</param>
/// <param name="workingDirectory">For running an operation.</param>
/// <param name="transformationDatas">
/// For running an operation.
/// Used for process this ExternalCommandData.
/// </param>
/// <param name="variables">For the output variables.</param>
/// <param name="shouldHaltExecution">Whether execution is already halted when the collection starts.</param>
/// <returns>Item1 = ShouldHaltExecution, Item2 = Results of running the operation, Item3 = output variables</returns>
private Tuple<bool, IEnumerable<IExternalOperationResults>, IDictionary<string, VariableValue>> RunExternalOperationCollection(IJobHandle jobHandle, IEnumerable<IExternalOperationData> operationDataCollection, string workingDirectory, IEnumerable<IExternalOperationTransformationData> transformationDatas, IDictionary<string, VariableValue> variables, bool shouldHaltExecution) {
	var results = new List<IExternalOperationResults>();
	List<IExternalOperationTransformationData> transformationDataList = transformationDatas.ToList();

	// Each operation receives the variables as left by the previous one; a halted operation
	// contributes no outputs, so later always-run operations see only earlier successes.
	foreach (IExternalOperationData operationData in operationDataCollection) {
		if (!shouldHaltExecution || operationData.AlwaysRun) {
			Tuple<bool, IExternalOperationResults, IDictionary<string, VariableValue>> operationResults = RunExternalOperationWithStateHandling(jobHandle, operationData, workingDirectory, transformationDataList, variables);
			// The flag is overwritten, not accumulated: a successful always-run operation clears a
			// halt, letting later ordinary operations run again.
			shouldHaltExecution = operationResults.Item1;
			variables = operationResults.Item3;
			results.Add(operationResults.Item2);
		} else {
			results.Add(CreateNotRanOperationResults());
		}
	}

	return new Tuple<bool, IEnumerable<IExternalOperationResults>, IDictionary<string, VariableValue>>(shouldHaltExecution, results, variables);
}

/// <summary>
/// Used to run an external operation while hanlding all of the state changes associated.
/// This method will call a callback to indicate failure or if the expected outputs do not match up.
/// </summary>
private Tuple<bool, IExternalOperationResults, IDictionary<string, VariableValue>> RunExternalOperationWithStateHandling(IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory, IEnumerable<IExternalOperationTransformationData> transformationDatas, IDictionary<string, VariableValue> variables, IEnumerable<ILazyVariableDefinition> lazyVariableDefinitions) {
	var shouldHaltExecution = false;
	// Lazy definitions and the transformation both work on string copies; only the operation's own
	// outputs are merged back into the typed variables.
	IDictionary<string, string> variablesStringValues = variables.ToStringValueDictionary();
	variablesStringValues = EvaluateLazyVariableDefinitions(variablesStringValues, lazyVariableDefinitions);
	IExternalOperationData operationDataToRun = _transformationProcessor.ProcessTransformation(operationData, transformationDatas, variablesStringValues);
	IExternalOperationResults operationResults = _externalOperationExecutor.RunExternalOperation(jobHandle, operationDataToRun, workingDirectory, variablesStringValues);

	// Halt checks use the untransformed operation data, so expected outputs and error callbacks
	// refer to the operation as defined.
	if (DetermineIfHaltExecution(operationData, operationResults, _errorNotificationCallbacks)) {
		shouldHaltExecution = true;
	} else {
		// Outputs are merged only on success; a duplicate output name throws rather than
		// overwriting.
		variables = MergeOperationOutputVariablesIntoGlobalRunVariables(variables, operationResults.OutputVariables);
	}

	return new Tuple<bool, IExternalOperationResults, IDictionary<string, VariableValue>>(shouldHaltExecution, operationResults, variables);
}

private Tuple<bool, IExternalOperationResults, IDictionary<string, VariableValue>> RunExternalOperationWithStateHandling(IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory, IEnumerable<IExternalOperationTransformationData> transformationDatas, IDictionary<string, VariableValue> variables) {
	return RunExternalOperationWithStateHandling(jobHandle, operationData, workingDirectory, transformationDatas, variables, new List<ILazyVariableDefinition>());
}
/// <summary>
/// Reports not started, which DetermineIfHaltExecution treats as a halt. OutputVariables throws, so
/// callers must check WasStarted before reading it.
/// </summary>
private class NotRanExternalOperationResults : IExternalOperationResults {
	public bool WasKilled {
		get {
			return false;
		}
	}
	public bool WasStarted {
		get {
			return false;
		}
	}
	public bool Failed {
		get {
			return false;
		}
	}

	public IDictionary<string, string> OutputVariables {
		get {
			throw new NotSupportedException("Output Variables For Not Ran Operation Results");
		}
	}
}

private class NoErrorNotificationCallbacks : ITopLevelCommandErrorNotificationCallbacks {
	public static readonly ITopLevelCommandErrorNotificationCallbacks Instance = new NoErrorNotificationCallbacks();

	public void ExternalOperationFailed(IExternalOperationData operationData, IExternalOperationResults operationResults) {}
	public void ExternalOperationHasIncorrectOutputs(IExternalOperationData operationData, IExternalOperationResults operationResults) {}
}

/// <summary>
/// Never reports being killed or asked to stop, for runs that have no real job behind them.
/// </summary>
private class UnstoppableJobHandle : IJobHandle {
internal UnstoppableJobHandle() {}

public bool HasBeenKilled {
	get {
		return false;
	}
}
public bool ShouldStop {
	get {
		return false;
	}
}
}

private class NoTopLevelCommandCallbacks : ITopLevelCommandCallbacks {
public static readonly ITopLevelCommandCallbacks Instance = new NoTopLevelCommandCallbacks();

public void StdoutReceived(string data) {}
public void StderrReceived(string data) {}
public void DisplayDebugOutput(string message) {}
public void DisplayOutput(string message) {}
}
}
}
