using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Melmedex.Rsm.ClusterIntegration.Interfaces;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterIntegration.Variables
{
    /// <summary>
    /// Evaluates variable conditions against a private copy of the job variables, falling back to
    /// the process environment for names the copy does not hold.
    /// </summary>
    internal class ConditionalSupport : IConditionalSupport
    {
        private const string AnyValue = "ANY_VALUE";
        private const string Undefined = "UNDEFINED";
        private const string Empty = "BLANK";

        private readonly IDictionary<string, VariableValue> _variables;

        internal ConditionalSupport(IDictionary<string, VariableValue> variables)
        {
            // The incoming dictionary is copied, so clones and extensions never change the
            // caller's dictionary or the instance they were cloned from.
            _variables = new VariableDictionary(variables);
        }

        private ConditionalSupport(IDictionary<string, VariableValue> variables, IEnumerable<KeyValuePair<string, VariableValue>> extended)
        {
            _variables = new VariableDictionary(variables);
            // Entries are merged under the overwrite rules. A name already present may be replaced
            // only if its existing value is overwritable; otherwise the merge throws.
            VariableUtilities.AddDictionaryToDictionary(_variables, extended);
        }

        private ConditionalSupport(IDictionary<string, VariableValue> variables, IEnumerable<string> variableNames)
        {
            _variables = new VariableDictionary(variables);
            foreach (var name in variableNames)
            {
                // Each yet-to-be-defined name receives the placeholder ANY_VALUE as a
                // non-overwritable value. Dictionary.Add throws if the name is already present,
                // and it also throws if the same name appears twice in the sequence.
                _variables.Add(name, AnyValue.ToVariableValue());
            }
        }

        /// <summary>
        /// With no variables, every lookup goes straight to the process environment.
        /// </summary>
        internal static IConditionalSupport NewEmptyInstance()
        {
            return new ConditionalSupport(new VariableDictionary());
        }

        #region IConditionalSupport

        public bool EnvironmentVariableConditionMatches(string name, string value)
        {
            string currentValue;
            // The order of these checks matters. UNDEFINED can only match when the name is found
            // neither in the variables nor in the environment. Once the name is found, UNDEFINED
            // is compared like any other value.
            if (!TryFindVariableValue(name, out currentValue))
            {
                return value == Undefined;
            }
            // ANY_VALUE matches any defined variable, including one whose value is empty. A
            // variable added by CloneAndExtendWithYetToBeDefinedVariables holds the literal
            // ANY_VALUE, so a condition of ANY_VALUE matches it. Any other condition is compared
            // against that literal text.
            if (value == AnyValue)
            {
                return true;
            }
            // BLANK matches an empty or whitespace-only current value. Any other current value
            // falls through, so a condition of BLANK matches it only if the value is the literal
            // text BLANK.
            if (string.IsNullOrWhiteSpace(currentValue) && value == Empty)
            {
                return true;
            }
            bool valueAsBoolean;
            if (bool.TryParse(value, out valueAsBoolean))
            {
                // A boolean condition matches case-insensitively and ignores surrounding
                // whitespace in the current value, so a current value of " true " matches a
                // condition of "True". Conditions that don't parse as booleans fall through to the
                // exact, case-sensitive comparison below.
                return currentValue.ToUpper(CultureInfo.InvariantCulture).Trim() == valueAsBoolean.ToString().ToUpper(CultureInfo.InvariantCulture);
            }
            return currentValue == value;
        }

        public IConditionalSupport CloneAndExtendWithYetToBeDefinedVariables(IEnumerable<string> variableNames)
        {
            if (variableNames == null)
            {
                throw new ArgumentNullException("variableNames");
            }
            return new ConditionalSupport(_variables, variableNames);
        }

        public IConditionalSupport CloneWithExtendedVariables(IDictionary<string, VariableValue> additionalVariables)
        {
            // This uses the constructor that merges key/value pairs under the overwrite rules, not
            // the one that takes bare names.
            return new ConditionalSupport(_variables, additionalVariables);
        }

        #endregion

        private bool TryFindVariableValue(string name, out string value)
        {
            VariableValue valueObject;
            // Variables held by this instance take precedence over process environment variables
            // of the same name. The environment is consulted only when the name is absent from the
            // dictionary.
            if (_variables.TryGetValue(name, out valueObject))
            {
                value = valueObject.Value;
                return true;
            }
            // A null result means the environment variable is not set. An environment variable set
            // to an empty string still counts as found.
            value = Environment.GetEnvironmentVariable(name);
            return value != null;
        }
    }
}

namespace Melmedex.Rsm.ClusterIntegration.Variables
{
    /// <summary>
    /// Serializable dictionary of variables. Dictionary&lt;TKey, TValue&gt; implements
    /// ISerializable, so a derived serializable type needs the protected serialization constructor
    /// below to be deserialized.
    /// </summary>
    [Serializable]
    public class VariableDictionary : Dictionary<string, VariableValue>
    {
        public VariableDictionary()
        { }

        public VariableDictionary(IDictionary<string, VariableValue> otherDictionary)
            : base(otherDictionary)
        { }

        protected VariableDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// This overload stores the value as non-overwritable. Like the base Add, it throws if the
        /// name already exists.
        /// </summary>
        public void Add(string name, string value)
        {
            base.Add(name, value.ToVariableValue());
        }

        /// <summary>
        /// This overload stores the value as overwritable. It still throws if the name already
        /// exists, because replacement happens only through the internal merge.
        /// </summary>
        public void AddOverwritable(string name, string value)
        {
            base.Add(name, value.ToOverwritableVariableValue());
        }
    }

    public static class VariableUtilities
    {
        public const string PrimaryCommandStdoutVariableName = "RSM_HPC_PRIMARY_STDOUT";
        public const string PrimaryCommandStderrVariableName = "RSM_HPC_PRIMARY_STDERR";

        internal const string VariableNameTargetPlatform = "RSM_HPC_CLUSTER_TARGET_PLATFORM";
        internal const string VariableNameClusterStaging = "RSM_HPC_STAGING";
        internal const string VariableNameClusterJobCommand = "RSM_HPC_COMMAND";
        internal const string VariableNameJobId = "RSM_HPC_JOBID";
        internal const string VariableNameScriptsDirectory = "RSM_HPC_SCRIPTS_DIRECTORY";
        internal const string VariableNameScriptsDirectoryLocal = "RSM_HPC_SCRIPTS_DIRECTORY_LOCAL";
        internal const string VariableNameSubmitHost = "RSM_HPC_SUBMITHOST";
        private const string VariableNameClusterJobsFromInstall = "RSM_HPC_CLUSTERJOBS_FROM_INSTALL";

        /// <summary>
        /// Values created through this helper are never overwritable.
        /// </summary>
        internal static VariableValue ToVariableValue(this string value)
        {
            return new VariableValue(value);
        }

        /// <summary>
        /// Values created through this helper may be replaced later by the internal merge.
        /// </summary>
        internal static VariableValue ToOverwritableVariableValue(this string value)
        {
            return new VariableValue(value, overwritable: true);
        }

        /// <summary>
        /// The Overwritable flags are dropped, leaving only the text of each variable.
        /// </summary>
        internal static IDictionary<string, string> ToStringValueDictionary(this IDictionary<string, VariableValue> variableDictionary)
        {
            return variableDictionary.ToDictionary(pair => pair.Key, pair => pair.Value.Value);
        }

        /// <summary>
        /// An unset or empty environment variable means true. Only "TRUE", compared without regard
        /// to case, also gives true. Any other text, such as "yes" or "1", gives false.
        /// </summary>
        public static bool UseClusterJobsFromInstall()
        {
            string useClusterJobsFromInstall = Environment.GetEnvironmentVariable(VariableNameClusterJobsFromInstall);
            if (string.IsNullOrEmpty(useClusterJobsFromInstall))
            {
                //
                // Default to using them
                //
                return true;
            }
            return useClusterJobsFromInstall.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds all the entries from the other dictionary into the dictionaryToAddToo.
        /// </summary>
        /// <param name="dictionaryToAddToo">The dictionary to add to.</param>
        /// <param name="other">The other dictionary whose contents will be added to to dicitonaryToAddToo.</param>
        /// <param name="preserveVariableValue">if set to <c>true</c> the value in Variable Pairs will be used, if not a VariableValue wiht attribute Override set as false will be generated.</param>
        public static void AddDictionaryToDictionary(IDictionary<string, VariableValue> dictionaryToAddToo, IEnumerable<KeyValuePair<string, VariableValue>> other, bool preserveVariableValue)
        {
            // Any existing key throws here, even if its value is overwritable. Entries added
            // before the duplicate is reached remain in the target.
            foreach (var pair in other)
            {
                if (dictionaryToAddToo.ContainsKey(pair.Key))
                {
                    throw new InvalidOperationException("Variable is already defined : " + pair.Key);
                }
                // When preserveVariableValue is false, only the text is kept and the entry is
                // rebuilt as non-overwritable.
                dictionaryToAddToo.Add(pair.Key, preserveVariableValue ? pair.Value : pair.Value.Value.ToVariableValue());
            }
        }

        /// <summary>
        /// Adds all the entries from the other dictionary into the dictionaryToAddToo.
        /// </summary>
        /// <param name="dictionaryToAddToo">The dictionary to add to.</param>
        /// <param name="other">The other dictionary whose contents will be added to to dicitonaryToAddToo.</param>
        public static void AddDictionaryToDictionary(IDictionary<string, VariableValue> dictionaryToAddToo, IEnumerable<KeyValuePair<string, string>> other)
        {
            foreach (var pair in other)
            {
                // Any existing key throws. Each incoming string becomes a non-overwritable value.
                if (dictionaryToAddToo.ContainsKey(pair.Key))
                {
                    throw new InvalidOperationException("Variable is already defined : " + pair.Key);
                }
                dictionaryToAddToo.Add(pair.Key, pair.Value.ToVariableValue());
            }
        }

        /// <summary>
        /// Adds all the entries from the other dictionary into the dictionaryToAddToo.
        /// </summary>
        /// <param name="dictionaryToAddToo">The dictionary to add to.</param>
        /// <param name="other">The other dictionary whose contents will be added to to dicitonaryToAddToo.</param>
        public static void AddDictionaryToDictionary(IDictionary<string, string> dictionaryToAddToo, IEnumerable<KeyValuePair<string, string>> other)
        {
            foreach (var pair in other)
            {
                // The plain-string merge throws on a duplicate key in the same way and has no
                // overwrite notion.
                if (dictionaryToAddToo.ContainsKey(pair.Key))
                {
                    throw new InvalidOperationException("Variable is already defined : " + pair.Key);
                }
                dictionaryToAddToo.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Unlike the public overloads, this merge lets an existing overwritable entry be replaced.
        /// The replacement keeps the incoming value's own Overwritable flag, so whether the entry
        /// can be overwritten again depends on the new value. If an entry throws, the entries
        /// processed before it stay in the target dictionary.
        /// </summary>
        internal static void AddDictionaryToDictionary(IDictionary<string, VariableValue> dictionaryToAddToo, IEnumerable<KeyValuePair<string, VariableValue>> other)
        {
            foreach (var pair in other)
            {
                VariableValue existingValue;
                if (dictionaryToAddToo.TryGetValue(pair.Key, out existingValue))
                {
                    // A non-overwritable existing entry stops the merge with an exception rather
                    // than keeping either value.
                    if (!existingValue.Overwritable)
                    {
                        throw new InvalidOperationException("Variable is already defined and is not overwritable: " + pair.Key);
                    }
                    dictionaryToAddToo[pair.Key] = pair.Value;
                }
                else
                {
                    dictionaryToAddToo.Add(pair.Key, pair.Value);
                }
            }
        }
    }

    /// <summary>
    /// A value together with whether it may be overwritten. Two instances are equal only when both
    /// the text, compared ordinally, and the flag are equal. The default struct holds a null value
    /// and is not overwritable.
    /// </summary>
    public struct VariableValue
    {
        private readonly string _value;
        private readonly bool _overwritable;

        public VariableValue(string value, bool overwritable)
        {
            this._value = value;
            this._overwritable = overwritable;
        }

        public VariableValue(string value)
            : this(value, overwritable: false)
        { }

        /// <summary>
        /// The operators delegate to Equals, so the Overwritable flag takes part in ==.
        /// </summary>
        public static bool operator ==(VariableValue leftData, VariableValue rightData)
        {
            return leftData.Equals(rightData);
        }

        public static bool operator !=(VariableValue leftData, VariableValue rightData)
        {
            return !leftData.Equals(rightData);
        }

        public string Value
        {
            get { return _value; }
        }

        public bool Overwritable
        {
            get { return _overwritable; }
        }

        public bool Equals(VariableValue other)
        {
            return string.Equals(_value, other._value) && _overwritable.Equals(other._overwritable);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null value contributes 0. Multiplying by 397 before the XOR keeps the flag
                // from cancelling out the string hash, so equal text with different flags usually
                // hashes differently.
                return ((_value != null ? _value.GetHashCode() : 0) * 397) ^ _overwritable.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            // A boxed VariableValue is compared through the typed Equals. Any other type, or null,
            // is never equal.
            return obj is VariableValue && Equals((VariableValue)obj);
        }
    }
}

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// Names of the standard and extension HPC commands, used to look up command definitions.
    /// </summary>
    public static class HpcCommandConstants
    {
        public const string StandardCommandNameSubmit = "submit";
        public const string StandardCommandNameCancel = "cancel";
        public const string StandardCommandNameQueues = "queryQueues";
        public const string StandardCommandNameStatus = "queryStatus";
        public const string StandardCommandNameRelease = "release";
        public const string StandardCommandNameQacct = "queryQacct";
        public const string StandardCommandNameParallelEnvironment = "queryPe";
        public const string StandardCommandNameGetAllStatus = "getAllStatus";
        public const string StandardCommandNameGetAllQueues = "getAllQueues";
        /// <summary>
        /// Transfer and cleanup are extension commands, loaded separately from the standard set.
        /// </summary>
        public const string StandardExtensionCommandNameTransfer = "transfer";
        public const string StandardExtensionCommandNameCleanup = "cleanup";
    }

    public interface ICluster : IDisposable
    {
        ITopLevelCommandResults Submit(IJobHandle handle, string workingDirectory, IClusterJobCommandDefinition clusterJobCommand);

        ITopLevelCommandResults Cancel(string workingDirectory, string jobId);

        ITopLevelCommandResults Cancel(string workingDirectory, string jobId, ITopLevelCommandCallbacks callback);

        ITopLevelCommandResults Cleanup(string workingDirectory);

        ITopLevelCommandResults Cleanup(string workingDirectory, ITopLevelCommandCallbacks callback);

        ITopLevelCommandResults Transfer(IJobHandle handle, string workingDirectory, IDictionary<string, string> transferVariables);

        ITopLevelCommandResults Transfer(IJobHandle handle, string workingDirectory, IDictionary<string, string> transferVariables, bool showOutput, string squelchId);

        ITopLevelCommandResults Transfer(IJobHandle handle, string workingDirectory, IDictionary<string, string> transferVariables, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback);

        ITopLevelCommandResults GetStatus(IJobHandle handle, string workingDirectory, string jobId, bool showOutput);

        ITopLevelCommandResults GetStatus(IJobHandle handle, string workingDirectory, string jobId, bool showOutput, ITopLevelCommandErrorNotificationCallbacks overrideErrorCallback);

        ITopLevelCommandResults GetStatus(IJobHandle handle, string workingDirectory, string jobId, bool showOutput, ITopLevelCommandCallbacks callback, ITopLevelCommandErrorNotificationCallbacks overrideErrorCallback);

        ITopLevelCommandResults GetQueues(IJobHandle handle, string workingDirectory);

        ITopLevelCommandResults Release(IJobHandle handle, string workingDirectory, string jobId, ITopLevelCommandCallbacks callback);

        ITopLevelCommandResults GetParallelEnvironments(IJobHandle handle, string workingDirectory);

        ITopLevelCommandResults RunNoJobClusterCommand(IJobHandle handle, string workingDirectory, string operationName, ITopLevelCommandCallbacks callback);

        /// <summary>
        /// Each Uses* method reports whether the matching optional command is defined, so callers
        /// can skip operations that are absent.
        /// </summary>
        bool UsesFinalStatus();

        bool UsesCancel();

        bool UsesCleanup();

        bool UsesTransfer();

        bool UsesQueues();

        bool UsesRelease();

        bool UsesQueryParallelEnvironment();

        bool IsGenericCommandDefined(string name);
    }

    public enum Platform
    {
        Windows,
        Linux,
    }
}

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    public enum ExternalOperationType
    {
        Process,
        Python,
    }

    public interface IExternalCommandData : IExternalOperationData
    {
        string Application { get; }

        string Arguments { get; }

        bool ExpansionNeeded { get; }
    }

    public interface IExternalCommandResults : IExternalOperationResults
    {
        int ExitCode { get; }

        ReadOnlyCollection<string> Stdout { get; }

        ReadOnlyCollection<string> Stderr { get; }
    }

    public interface IExternalOperationData
    {
        string DisplayName { get; }

        ExternalOperationType ExternalOperationType { get; }

        ReadOnlyCollection<string> ExpectedOutputVariables { get; }

        bool MustRemainLocal { get; }

        bool AlwaysRun { get; }

        bool SquelchErrors { get; }
    }

    public interface IExternalOperationResults
    {
        bool WasKilled { get; }

        bool WasStarted { get; }

        bool Failed { get; }

        IDictionary<string, string> OutputVariables { get; }
    }

    public interface IExternalOperationRunner
    {
        IExternalOperationWaitHandle Run(Utilities.IJobHandle jobHandle, IExternalOperationData command, string workingDirectory, IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks);

        IExternalOperationWaitHandle Run(string domainName, string userName, SecureStringWrapper password, Utilities.IJobHandle jobHandle, IExternalOperationData command, string workingDirectory, IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks);
    }

    public interface IExternalOperationRunnerFactory
    {
        IExternalOperationRunner CreateExternalOperationRunner(ExternalOperationType operationType);
    }

    /// <summary>
    /// Disposable because it wraps a running external operation.
    /// </summary>
    public interface IExternalOperationWaitHandle : IDisposable
    {
        /// <summary>
        /// The bool overload reports whether the operation finished within the timeout. The
        /// parameterless overload waits and returns the results.
        /// </summary>
        bool WaitForFinish(int timeout);

        IExternalOperationResults WaitForFinish();
    }
}

namespace Melmedex.Rsm.ClusterIntegration.Interfaces
{
    public interface IClusterJobCommandDefinition
    {
        string Evaluate(Utilities.IJobHandle jobHandle, Platform targetPlatform);
    }

    public interface IDisplayDebugOutput
    {
        void DisplayDebugOutput(string message);
    }

    public interface IDisplayOutput : IDisplayDebugOutput
    {
        void DisplayOutput(string message);
    }

    public interface ILazyVariableDefinition
    {
        /// <summary>
        /// Receives the variables defined so far and returns the name and value of one new
        /// variable, which lets a definition depend on earlier ones.
        /// </summary>
        Tuple<string, string> DefineVariable(IDictionary<string, string> currentlyDefinedVariables);
    }
}

namespace Melmedex.Rsm.ClusterIntegration.ProcessSupport
{
    public interface IProcessCallbacks
    {
        void StdoutReceived(string data);

        void StderrReceived(string data);
    }
}

namespace Melmedex.Rsm.ClusterIntegration.TopLevel
{
    public interface ITopLevelCommandResults
    {
        ExternalOperations.IExternalOperationResults PrimaryCommandResults { get; }

        IEnumerable<ExternalOperations.IExternalOperationResults> PreOperationResults { get; }

        IEnumerable<ExternalOperations.IExternalOperationResults> PostOperationResults { get; }

        IDictionary<string, string> FinalPrimaryVariables { get; }

        IDictionary<string, string> FinalPreAndPostVariables { get; }

        bool WasStopped { get; }

        bool FailureOccurred { get; }

        bool RanToSuccessfulCompletion { get; }
    }

    /// <summary>
    /// Receives the output of the commands a top level command runs, and its messages.
    /// </summary>
    public interface ITopLevelCommandCallbacks : ProcessSupport.IProcessCallbacks, Interfaces.IDisplayOutput
    {
    }

    public interface ITopLevelCommandErrorNotificationCallbacks
    {
        void ExternalOperationFailed(ExternalOperations.IExternalOperationData operationData, ExternalOperations.IExternalOperationResults operationResults);

        void ExternalOperationHasIncorrectOutputs(ExternalOperations.IExternalOperationData operationData, ExternalOperations.IExternalOperationResults operationResults);
    }
}

namespace Melmedex.Rsm.ClusterIntegration.Readers
{
    /// <summary>
    /// Class to load HPC_Commands information
    /// </summary>
    internal interface IHpcCommandExtensionsReader
    {
        /// <summary>
        /// Creates the transfer object (if defined).
        /// </summary>
        /// <returns>The defined transfer, otherwise null.</returns>
        TopLevel.ITopLevelCommand LoadTransferCommand();

        /// <summary>
        /// Creates the cleanup object (if defined).
        /// </summary>
        /// <returns>The defined cleanup, otherwise null.</returns>
        TopLevel.ITopLevelCommand LoadCleanupCommand();

        /// <summary>
        /// Determines whether the transfer command is defined.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the transfer command is defined; otherwise, <c>false</c>.
        /// </returns>
        bool IsTransferCommandDefined();

        /// <summary>
        /// Determines whether the cleanup command is defined.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the cleanup command is defined; otherwise, <c>false</c>.
        /// </returns>
        bool IsCleanupCommandDefined();
    }

    internal interface ITransformationReader
    {
        Transformations.TransformationIntermediateData LoadTransformation();
    }
}

namespace Melmedex.Rsm.ClusterIntegration.TopLevel
{
    internal interface ITopLevelCommand
    {
        ExternalOperations.IExternalOperationData PrimaryCommand { get; }

        IEnumerable<ExternalOperations.IExternalOperationData> PreCommands { get; }

        IEnumerable<ExternalOperations.IExternalOperationData> PostCommands { get; }

        ITopLevelCommandTransformationData TransformationData { get; }

        IDictionary<string, Variables.VariableValue> PrimaryOperationGlobalInputVariables { get; }

        IDictionary<string, Variables.VariableValue> PreAndPostOperationGlobalInputVariables { get; }
    }

    internal interface ITopLevelCommandTransformationData
    {
        Transformations.TransformationChainData PreAndPostTransformationChain { get; }

        Transformations.TransformationChainData PrimaryCommandTransformationChain { get; }
    }
}

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
    /// <summary>
    /// Interface for the information required for performing transformations on external commands.
    /// </summary>
    internal interface IExternalCommandTransformationData : IExternalOperationTransformationData
    {
        /// <summary>
        /// Gets the application name.
        /// </summary>
        string Application
        {
            get;
        }

        /// <summary>
        /// Gets the arguments for the application.
        /// </summary>
        string Arguments
        {
            get;
        }

        /// <summary>
        /// Gets the remaps necessary for a particular step in the transformation.
        /// </summary>
        ReadOnlyCollection<RemapValue> RemapInformation
        {
            get;
        }
    }

    /// <summary>
    /// Interface for transforming an external operation.
    /// </summary>
    internal interface IExternalOperationTransformation
    {
        /// <summary>
        /// Performs a transformation on the given command.
        /// </summary>
        /// <param name="operationData">The operation data to transform.</param>
        /// <param name="transformationData">The transformation to apply.</param>
        /// <param name="variables">The variables to use in the transformation.</param>
        /// <returns>An interface to the transformed command information.</returns>
        ExternalOperations.IExternalOperationData Transform(ExternalOperations.IExternalOperationData operationData, IExternalOperationTransformationData transformationData, IDictionary<string, string> variables);
    }

    /// <summary>
    /// Information describing how to transform an external operation.
    /// </summary>
    internal interface IExternalOperationTransformationData
    {
        /// <summary>
        /// Gets the name used to identify the operation.
        /// </summary>
        string Name
        {
            get;
        }

        /// <summary>
        /// Gets the platform whose file system path conventions will be used.
        /// </summary>
        Platform TargetPlatform
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether the operation(after transformation) must remain always local to the submit host.
        /// </summary>
        bool RemainsLocal
        {
            get;
        }

        /// <summary>
        /// OPTIONAL: Variables expected to be defined as a side effect of running the command (using KEY = VALUE convention).
        /// </summary>
        ReadOnlyCollection<string> ExpectedOutputVariables
        {
            get;
        }
    }

    /// <summary>
    /// Factory that creates an external operation transformation based on the type of operation.
    /// </summary>
    internal interface IExternalOperationTransformationFactory
    {
        /// <summary>
        /// Creates an external operation transformation based on the specifed type.
        /// </summary>
        /// <param name="operationType">Type of the operation.</param>
        /// <returns>Created transformation.</returns>
        IExternalOperationTransformation CreateTransformation(ExternalOperations.ExternalOperationType operationType);
    }
}

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
    /// <summary>
    /// Identifies the variables needed by a transformation step.
    /// </summary>
    [Flags]
    internal enum RemapScope
    {
       /// <summary>
       /// No remapping of variables.
       /// </summary>
        None = 0,
        /// <summary>
        /// Remap in relation to the original application.
        /// </summary>
        OriginalApplication = 1,
        /// <summary>
        /// Remap in relation to the original arguments.
        /// </summary>
        OriginalArguments = 2,
        /// <summary>
        /// Remap in relation to the arguments of the last transformed operation.
        /// </summary>
        EntirePostTransformedArguments = 4
    }
}

namespace Melmedex.Rsm.ClusterIntegration.Variables
{
    /// <summary>
    /// Utilities to support project variable evaluation in scripted trees of jobs
    /// </summary>
    internal interface IConditionalSupport
    {
        /// <summary>
        /// Determines if the given name and value constitute a condition that is met in the Definition.targetEnvironment variables
        /// </summary>
        /// <param name="name">Project variable name</param>
        /// <param name="value">Project variable value, could also be ANY_VALUE (variable is defined, but has no value yet) or UNDEFINED (variable not yet defined)</param>
        /// <returns>True if the condition is met.</returns>
        bool EnvironmentVariableConditionMatches(string name, string value);

        /// <summary>
        /// Constructs a new IConditionalSupport with the given additional variables.
        /// </summary>
        /// <param name="variableNames">Variables that are not currently known, but will be defined during execution.</param>
        /// <returns>Extended IConditionalSupport</returns>
        IConditionalSupport CloneAndExtendWithYetToBeDefinedVariables(IEnumerable<String> variableNames);

        /// <summary>
        /// Constructs a new IConditionalSupport with the given additional variables.
        /// </summary>
        /// <param name="additionalVariables">Additional variables.</param>
        /// <returns>Extended IConditionalSupport</returns>
        IConditionalSupport CloneWithExtendedVariables(IDictionary<string, VariableValue> additionalVariables);
    }
}
