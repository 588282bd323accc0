using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterIntegration.Variables;
using Melmedex.Rsm.Utilities.Locale;


namespace Melmedex.Rsm.ClusterIntegration.Readers
{
    /// <summary>
    /// Class that reads hpcCommands files
    /// </summary>
    internal class HpcCommandsReader : IHpcCommandExtensionsReader, IDisposable
    {
        #region Constants

        internal const string ElementNameHpcCommandsRoot = "jobCommands";

        internal const int minimumSupportedVersion = 3;

        #endregion // Constants

        #region Constants to avoid multiple duplications

        internal const string ElementNameCommand = "command";
        internal const string ElementNamePrimaryCommand = "primaryCommand";
        internal const string ElementNamePreCommands = "precommands";
        internal const string ElementNamePostCommands = "postcommands";
        internal const string ElementNameEnvironment = "environment";
        internal const string ElementNameEnv = "env";
        internal const string ElementNameApplication = "application";
        internal const string ElementNameApp = "app";
        internal const string ElementNamePythonApp = "pythonapp";
        internal const string ElementNameVariableName = "variableName";
        internal const string ElementNameOutputs = "outputs";
        internal const string ElementNameArguments = "arguments";
        internal const string ElementNameArg = "arg";
        internal const string ElementNameValue = "value";
        internal const string ElementNameCondition = "condition";
        internal const string ElementNameProperties = "properties";
        internal const string ElementNameProperty = "property";

        private const string AttributeNameOverwritable = "overwritable";

        #endregion // Constants to avoid multiple duplications

        #region Fields

        private readonly Stream _hpcCommandsStream;
        private readonly IConditionalSupport _primaryCommandConditionalSupport;
        private readonly IConditionalSupport _preAndPostCommandConditionalSupport;
        private readonly ITopLevelCommandTransformationData _transformationData;
        private readonly VariableDictionary _globalEnvironment;
        private bool _disposed;
        private readonly object _commandReaderLock = new object();

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Initialize the hpc commands reader with a conditional support object.  
        /// <para>
        /// All new variables will be added to the conditionalSupport.  
        /// This means there will only be one object of available variables throughout.
        /// <para>
        /// 
        /// Since the scope limited pre/post commands are not supported, we then create a clone of the input conditionalSupport
        /// </para>
        /// </para>
        /// </summary>
        /// <param name="hpcCommandsStream"></param>
        /// <param name="transformationData"></param>
        /// <param name="conditionalSupport"></param>
        internal HpcCommandsReader(
            Stream hpcCommandsStream,
            ITopLevelCommandTransformationData transformationData,
            IConditionalSupport conditionalSupport)
        {
            // The stream must be assigned before the next line, because reading the global
            // environment seeks and parses this same stream.
            _hpcCommandsStream = hpcCommandsStream;
            _transformationData = transformationData;
            // The global environment is read once here and reused for every top-level command
            // loaded later, so edits to the stream after construction are not reflected in it.
            _globalEnvironment = GetGlobalEnvironmentVariables();
            // Primary and pre/post commands each get their own clone, extended with the variables
            // of their own transformation chain. Variables visible to one set are therefore not
            // automatically visible to the other.
            _primaryCommandConditionalSupport = conditionalSupport.CloneWithExtendedVariables(transformationData.PrimaryCommandTransformationChain.Variables);
            _preAndPostCommandConditionalSupport = conditionalSupport.CloneWithExtendedVariables(transformationData.PreAndPostTransformationChain.Variables);
            // Global environment variables are layered on after the transformation-chain
            // variables, in both clones. Reordering these calls changes which source a condition
            // sees for a name that both of them define.
            _primaryCommandConditionalSupport = _primaryCommandConditionalSupport.CloneWithExtendedVariables(_globalEnvironment);
            _preAndPostCommandConditionalSupport = _preAndPostCommandConditionalSupport.CloneWithExtendedVariables(_globalEnvironment);
        }

        /// <summary>
        /// Initialize the hpc commands reader with a dictionary of variables.  
        /// 
        /// A local conditionalSupport per element is used for scope limited pre/post operations
        /// </summary>
        /// <param name="hpcCommandsStream"></param>
        /// <param name="transformationData"></param>
        /// <param name="variables"></param>
        internal HpcCommandsReader(
            Stream hpcCommandsStream,
            ITopLevelCommandTransformationData transformationData,
            IDictionary<string, VariableValue> variables)
            : this(hpcCommandsStream, transformationData, new ConditionalSupport(variables))
        {
        }

        /// <summary>
        /// Initialize the hpc commands reader with a conditional support object.  
        /// <para>
        /// All new variables will be added to the conditionalSupport.
        /// This means there will only be one object of available variables throughout
        /// </para>
        /// </summary>
        /// <param name="hpcCommandsStream"></param>
        /// <param name="conditionalSupport"></param>
        internal HpcCommandsReader(
            Stream hpcCommandsStream,
            IConditionalSupport conditionalSupport)
            : this(hpcCommandsStream, new NoTransformationsTopLevelCommandTransformationData(), conditionalSupport)
        {
        }

        /// <summary>
        /// Initialize the hpc commands reader with a dictionary of variables.  All new variables will be added to the dictionary.
        /// </summary>
        /// <param name="hpcCommandsStream"></param>
        /// <param name="variables"></param>
        internal HpcCommandsReader(
            Stream hpcCommandsStream,
            IDictionary<string, VariableValue> variables)
            : this(hpcCommandsStream, new ConditionalSupport(variables))
        {
        }

        /// <summary>
        /// Initialize the hpc commands reader with a file path and a conditional support object.  
        /// <para>
        /// All new variables will be added to the conditionalSupport.  
        /// This means there will only be one object of available variables throughout.
        /// <para>
        /// 
        /// Since the scope limited pre/post commands are not supported, we then create a clone of the input conditionalSupport
        /// </para>
        /// </para>
        /// </summary>
        /// <param name="hpcCommandsFilePath"></param>
        /// <param name="transformationData"></param>
        /// <param name="conditionalSupport"></param>
        internal HpcCommandsReader(
            string hpcCommandsFilePath,
            ITopLevelCommandTransformationData transformationData,
            IConditionalSupport conditionalSupport)
            : this(new MemoryStream(File.ReadAllBytes(hpcCommandsFilePath)), transformationData, conditionalSupport)
        {
        }

        /// <summary>
        /// Initialize the hpc commands reader with a file path and a dictionary of variables.  
        /// 
        /// A local conditionalSupport per element is used for scope limited pre/post operations
        /// </summary>
        /// <param name="hpcCommandsFilePath"></param>
        /// <param name="variables"></param>
        /// <param name="transformationData"></param>
        internal HpcCommandsReader(
            string hpcCommandsFilePath,
            ITopLevelCommandTransformationData transformationData,
            IDictionary<string, VariableValue> variables)
            : this(hpcCommandsFilePath, transformationData, new ConditionalSupport(variables))
        {
        }

        /// <summary>
        /// Initialize the hpc commands reader with a file path and a conditional support object.  
        /// <para>
        /// All new variables will be added to the conditionalSupport.  
        /// This means there will only be one object of available variables throughout.
        /// </para>
        /// <para>
        /// No transformations are applied to the loaded commands.
        /// </para>
        /// </summary>
        /// <param name="hpcCommandsFilePath"></param>
        /// <param name="conditionalSupport"></param>
        internal HpcCommandsReader(
            string hpcCommandsFilePath,
            IConditionalSupport conditionalSupport)
            : this(hpcCommandsFilePath, new NoTransformationsTopLevelCommandTransformationData(), conditionalSupport)
        {
        }

        /// <summary>
        /// Initialize the hpc commands reader with a file path and a dictionary of variables.
        /// </summary>
        /// <param name="hpcCommandsFilePath"></param>
        /// <param name="variables"></param>
        internal HpcCommandsReader(
            string hpcCommandsFilePath,
            IDictionary<string, VariableValue> variables)
            : this(hpcCommandsFilePath, new ConditionalSupport(variables))
        {
        }

        #endregion // Constructors

        #region Load Methods

        /// <summary>
        /// Load submit command
        /// </summary>
        /// <returns></returns>
        internal ITopLevelCommand LoadSubmitCommand()
        {
            return LoadTopLevelCommand("submit");
        }

        /// <summary>
        /// Load Status command
        /// </summary>
        /// <returns></returns>
        internal ITopLevelCommand LoadStatusCommand()
        {
            return LoadTopLevelCommand("queryStatus");
        }

        /// <summary>
        /// Load Cancel command
        /// </summary>
        /// <returns></returns>
        internal ITopLevelCommand LoadCancelCommand()
        {
            return LoadTopLevelCommand("cancel");
        }
        /// <summary>
        /// Load Queues command
        /// </summary>
        /// <returns></returns>
        internal ITopLevelCommand LoadQueuesCommand()
        {
            return LoadTopLevelCommand("queryQueues");
        }
        /// <summary>
        /// Load transfer command
        /// </summary>
        /// <returns></returns>
        public ITopLevelCommand LoadTransferCommand()
        {
            return LoadTopLevelCommand("transfer");
        }
        /// <summary>
        /// Load Cleanup command
        /// </summary>
        /// <returns></returns>
        public ITopLevelCommand LoadCleanupCommand()
        {
            return LoadTopLevelCommand("cleanup");
        }
        /// <summary>
        /// Load release command
        /// </summary>
        /// <returns></returns>
        public ITopLevelCommand LoadReleaseCommand()
        {
            return LoadTopLevelCommand("release");
        }
        /// <summary>
        /// Load query parallel environment command
        /// </summary>
        /// <returns></returns>
        internal ITopLevelCommand LoadQueryParallelEnvironmentCommand()
        {
            return LoadTopLevelCommand("queryPe");
        }
        #endregion // Load Methods

        #region Private Get Global Environment Variables Method

        /// <summary>
        /// Read the global environment variables
        /// </summary>
        /// <returns></returns>
        private VariableDictionary GetGlobalEnvironmentVariables()
        {
            lock (_commandReaderLock)
            {
                // Every read starts from offset zero, so the stream must be seekable. Each call
                // parses the document from the top and does not depend on where an earlier call
                // left the stream.
                _hpcCommandsStream.Seek(0, SeekOrigin.Begin);

                // XmlReader.Create on a Stream leaves the stream open by default when the reader
                // is disposed, so the same stream can be parsed again by later calls.
                using (XmlReader reader = XmlReader.Create(_hpcCommandsStream, GetXmlReaderSettings()))
                {
                    HpcCommandsUtilities.SkipFromStartOfFileToFirstValidElement(reader);

                    // throw on incompatible version
                    HpcCommandsUtilities.AssertCompatibleVersion(reader, ElementNameHpcCommandsRoot, minimumSupportedVersion);

                    // Only an environment element placed directly after the root's start tag
                    // counts as global. One placed anywhere else is not read here.
                    reader.Read();
                    // With no global environment element, an empty dictionary is used rather than
                    // null, so later cloning and lookups need no null checks.
                    return reader.Name == ElementNameEnvironment
                        ? new VariableDictionary(ReadEnvironmentElement(reader))
                        : new VariableDictionary();
                }
            }
        }

        #endregion // Private Get Global Environment Variables Method

        #region Private Load Method

        /// <summary>
        /// Load the appropriate top level command
        /// </summary>
        /// <param name="topLevelCommandName"></param>
        /// <returns></returns>
        internal ITopLevelCommand LoadTopLevelCommand(string topLevelCommandName)
        {
            // One lock guards every parse because all of them share a single stream position. Two
            // concurrent parses without it would move each other's offset.
            lock (_commandReaderLock)
            {
                _hpcCommandsStream.Seek(0, SeekOrigin.Begin);

                using (XmlReader reader = XmlReader.Create(_hpcCommandsStream, GetXmlReaderSettings()))
                {
                    HpcCommandsUtilities.SkipFromStartOfFileToFirstValidElement(reader);

                    // throw on incompatible version
                    HpcCommandsUtilities.AssertCompatibleVersion(reader, ElementNameHpcCommandsRoot, minimumSupportedVersion);

                    // read until an element
                    reader.Read();

                    // read environment elements for the HpcCommands reader's environment variables
                    // SKIP over it as it is read again later for the actual top level command
                    if (reader.Name == ElementNameEnvironment)
                    {
                        SkipEnvironmentElement(reader);
                    }

                    // The search compares element names only, at any depth. A nested element named
                    // like a top-level command would be found first.
                    ReadUntilStartElementNoThrowOnEof(reader, topLevelCommandName);
                    // Reaching the root's end tag or end of file both mean the requested command
                    // is absent. A caller can use IsTopLevelCommandDefined to avoid this
                    // exception.
                    if ((reader.NodeType == XmlNodeType.EndElement && reader.Name == ElementNameHpcCommandsRoot) ||
                        reader.EOF)
                    {
                        throw new MissingTopLevelCommandException(Message.Format("{0} Command '{1}' is not defined.", "Hpc", topLevelCommandName));
                    }
                    // The field, not a freshly read copy, is passed as the global environment.
                    // Every command from this reader shares the values read at construction.
                    var result = LoadTopLevelCommandFromTopLevelElement(reader, _globalEnvironment);
                    // This consumes the rest of the command element before the reader is disposed.
                    // Unmatched content inside the command is skipped rather than rejected.
                    ReadUntilEndElement(reader, topLevelCommandName);
                    return result;
                }
            }
        }


        #endregion // Private Load Method

        #region Is Defined Methods
        /// <summary>
        /// Check if cancel command is available
        /// </summary>
        /// <returns></returns>
        internal bool IsCancelDefined()
        {
            return IsTopLevelCommandDefined("cancel");
        }

        /// <summary>
        /// Check if transfer command is available
        /// </summary>
        /// <returns></returns>
        public bool IsTransferCommandDefined()
        {
            return IsTopLevelCommandDefined("transfer");
        }

        /// <summary>
        /// Check if cleanup command is available
        /// </summary>
        /// <returns></returns>
        public bool IsCleanupCommandDefined()
        {
            return IsTopLevelCommandDefined("cleanup");
        }
        /// <summary>
        /// Check if Queues is available
        /// </summary>
        /// <returns></returns>
        internal bool IsQueuesDefined()
        {
            return IsTopLevelCommandDefined("queryQueues");
        }

        /// <summary>
        /// Check if release command is available
        /// </summary>
        /// <returns></returns>
        internal bool IsReleaseDefined()
        {
            return IsTopLevelCommandDefined("release");
        }

        /// <summary>
        /// Check if query parallel environment command is available
        /// </summary>
        /// <returns></returns>
        internal bool IsQueryParallelEnvironmentDefined()
        {
            return IsTopLevelCommandDefined("queryPe");
        }

        /// <summary>
        /// Checks to see if the top level command exists
        /// </summary>
        /// <param name="topLevelCommandName">Name of the command to check for</param>
        /// <returns></returns>
        internal bool IsTopLevelCommandDefined(string topLevelCommandName)
        {
            lock (_commandReaderLock)
            {
                _hpcCommandsStream.Seek(0, SeekOrigin.Begin);

                using (XmlReader reader = XmlReader.Create(_hpcCommandsStream, GetXmlReaderSettings()))
                {
                    // This path neither asserts the version nor skips the environment element. An
                    // environment child named like the command would also report it as defined.
                    HpcCommandsUtilities.SkipFromStartOfFileToFirstValidElement(reader);

                    ReadUntilStartElementNoThrowOnEof(reader, topLevelCommandName);
                    // Only end of file means not found. Stopping anywhere else means a start tag
                    // with that name was reached.
                    return !reader.EOF;
                }
            }
        }
        #endregion // Is Defined Methods

        #region File Reading Methods

        /// <summary>
        /// Return Default xml reader settings to be used for reading hpc file
        /// </summary>
        /// <returns></returns>
        internal static XmlReaderSettings GetXmlReaderSettings()
        {
            return new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = true
            };
        }

        /// <summary>
        /// Loads a generic external "command" element
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupportToUse"></param>
        /// <param name="conditionalSupportToKeepInSync"></param>
        /// <param name="needsTransformation"></param>
        /// <returns></returns>
        internal static Tuple<IExternalOperationData, IConditionalSupport, IConditionalSupport> LoadExternalCommand(
            XmlReader reader,
            IConditionalSupport conditionalSupportToUse,
            IConditionalSupport conditionalSupportToKeepInSync,
            bool needsTransformation)
        {
            return LoadExternalCommand(
                reader,
                ElementNameCommand,
                conditionalSupportToUse,
                conditionalSupportToKeepInSync,
                needsTransformation);
        }

        /// <summary>
        /// Loads the primaryCommand external "command" element
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupportToUse"></param>
        /// <param name="conditionalSupportToKeepInSync"></param>
        /// <param name="needsTransformation"></param>
        /// <returns></returns>
        internal static Tuple<IExternalOperationData, IConditionalSupport, IConditionalSupport> LoadExternalPrimaryCommand(
            XmlReader reader,
            IConditionalSupport conditionalSupportToUse,
            IConditionalSupport conditionalSupportToKeepInSync,
            bool needsTransformation)
        {
            return LoadExternalCommand(
                reader,
                ElementNamePrimaryCommand,
                conditionalSupportToUse,
                conditionalSupportToKeepInSync,
                needsTransformation);
        }

        #endregion // File Reading Methods

        #region Element Reading Methods

        /// <summary>
        /// Skips over the environment element and all its env elements
        /// Expects the current element to be the environment element
        /// </summary>
        /// <param name="reader"></param>
        internal static void SkipEnvironmentElement(XmlReader reader)
        {
            // environment element start tag
            reader.Read();

            // read environment element
            while (reader.NodeType == XmlNodeType.Element && reader.Name == ElementNameEnv &&
                !reader.EOF)
            {
                SkipEnvElement(reader);
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        ElementNameEnvironment));
            }

            // read until end environment element
            ReadUntilEndElement(reader, ElementNameEnvironment);
        }

        /// <summary>
        /// Read and return environment variable names and values from the environment element
        /// The xml reader is expected to be on the environment element
        /// </summary>
        /// <param name="reader"></param>
        /// <returns>returns the environment variables that were read</returns>
        internal static IDictionary<string, VariableValue> ReadEnvironmentElement(XmlReader reader)
        {
            var environmentVariables = new VariableDictionary();

            // environment element start tag
            reader.Read();

            // read environment element
            while (reader.NodeType == XmlNodeType.Element && reader.Name == ElementNameEnv &&
                !reader.EOF)
            {
                Tuple<string, VariableValue> envNameAndValue = ReadEnvElement(reader);
                // Each env becomes a variable in declaration order, together with its overwritable
                // flag.
                environmentVariables.Add(envNameAndValue.Item1, envNameAndValue.Item2);
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        ElementNameEnvironment));
            }

            // read until end environment element
            ReadUntilEndElement(reader, ElementNameEnvironment);

            return environmentVariables;
        }

        /// <summary>
        /// Read simple env element and return name and value
        /// SKIP irrelevant information (such as overwriteable)
        /// The xml reader is expected to be on the env element
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        internal static Tuple<string, string> ReadEnvElementForCondition(XmlReader reader)
        {
            // Condition env elements ignore the overwritable attribute. Only the name and the text
            // value take part in matching.
            string envName = reader.GetAttribute("name");

            if (string.IsNullOrEmpty(envName))
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected name attribute on the '{0}' element",
                        ElementNameEnv));
            }
            reader.Read();
            var envValue = reader.Value;

            ReadUntilEndElement(reader, ElementNameEnv);

            return new Tuple<string, string>(envName, envValue);
        }

        /// <summary>
        /// Skip over a simple env element
        /// The xml reader is expected to be on the env element
        /// </summary>
        /// <param name="reader"></param>
        internal static void SkipEnvElement(XmlReader reader)
        {
            string envName = reader.GetAttribute("name");

            if (string.IsNullOrEmpty(envName))
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected name attribute on the '{0}' element",
                        ElementNameEnv));
            }
            reader.Read();

            ReadUntilEndElement(reader, ElementNameEnv);
        }

        /// <summary>
        /// Read env element and return name and value
        /// The xml reader is expected to be on the env element
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        internal static Tuple<string, VariableValue> ReadEnvElement(XmlReader reader)
        {
            string envName = reader.GetAttribute("name");

            if (string.IsNullOrEmpty(envName))
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected name attribute on the '{0}' element",
                        ElementNameEnv));
            }
            string isOverwritableString = reader.GetAttribute(AttributeNameOverwritable);
            bool isOverwritable = false;
            if (!string.IsNullOrEmpty(isOverwritableString))
            {
                // bool.Parse accepts only "true" or "false" in any letter case. Anything else,
                // such as "1" or "yes", throws a FormatException rather than an
                // InvalidHpcCommandsFormatException.
                isOverwritable = bool.Parse(isOverwritableString);
            }
            reader.Read();
            var envValue = reader.Value;

            ReadUntilEndElement(reader, ElementNameEnv);

            return new Tuple<string, VariableValue>(envName,
                new VariableValue(envValue, isOverwritable));
        }

        /// <summary>
        /// Read application element and return the value and the element name
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupport"></param>
        /// <returns></returns>
        internal static Tuple<string, ExternalOperationType> ReadApplicationElement(XmlReader reader,
            IConditionalSupport conditionalSupport)
        {
            if (reader.Name != ElementNameApplication)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", ElementNameApplication,
                        reader.Name));
            }

            // read application start tag
            reader.Read();

            Tuple<string, ExternalOperationType> matchedSubCommand = null;

            // read app/pythonapp elements
            while (reader.NodeType == XmlNodeType.Element &&
                IsSupportedAppElement(reader.Name) && !reader.EOF)
            {
                Tuple<string, ExternalOperationType> subCommand = ReadAppElement(reader, conditionalSupport);

                // An app whose value comes back empty counts as not matched. This covers both a
                // failed value condition and literal empty text. A second non-empty app is a
                // format error, so exactly one app may match.
                if (!string.IsNullOrEmpty(subCommand.Item1) && matchedSubCommand != null)
                {
                    throw new InvalidHpcCommandsFormatException(
                        Message.Format("More than one app element has matching conditions inside an application block.  Only one app can have matching conditions"));
                }
                if (!string.IsNullOrEmpty(subCommand.Item1))
                {
                    matchedSubCommand = subCommand;
                }
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        ElementNameApplication));
            }

            // Having no matching app is an error. An application block never silently yields an
            // empty executable.
            if (matchedSubCommand == null)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("No matching app elements found.  One app element must be defined and having matching conditions"));
            }

            return matchedSubCommand;
        }

        /// <summary>
        /// Read app xml element and return the value and the element name
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupport"></param>
        /// <returns></returns>
        internal static Tuple<string, ExternalOperationType> ReadAppElement(XmlReader reader,
            IConditionalSupport conditionalSupport)
        {
            // The operation type comes from the element name: app gives Process and pythonapp
            // gives Python. The loop in ReadApplicationElement admits only these two names.
            ExternalOperationType operationType = SupportedAppElementToExternalOperationType(reader.Name);
            string startElementName = reader.Name;

            // read start tag of app element
            reader.Read();

            // read value of app element
            string value;

            // A child element means the verbose form, a value element with optional conditions.
            // Otherwise the text directly inside the app element is the value.
            if (reader.NodeType == XmlNodeType.Element)
            {
                value = ReadVerboseAppOrArgElement(reader, conditionalSupport);
            }
            else
            {
                value = reader.Value;
            }

            ReadUntilEndElement(reader, startElementName);

            return new Tuple<string, ExternalOperationType>(value, operationType);
        }


        /// <summary>
        /// Read arguments element, return a string of the concatenated arguments
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupport"></param>
        /// <returns></returns>
        internal static string ReadArgumentsElement(XmlReader reader, IConditionalSupport conditionalSupport)
        {
            if (reader.Name != ElementNameArguments)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", ElementNameArguments,
                        reader.Name));
            }

            // read arguments element
            reader.Read();

            var arguments = new StringBuilder();

            // read arguments elements
            while (reader.NodeType == XmlNodeType.Element && reader.Name == ElementNameArg &&
                !reader.EOF)
            {
                Tuple<string, bool> subArgument = ReadArgElement(reader, conditionalSupport);
                // Arguments whose value is empty, whether from a failed condition or empty text,
                // are dropped entirely, and their noSpaceOnAppend flag has no effect.
                if (!string.IsNullOrEmpty(subArgument.Item1))
                {
                    if (!subArgument.Item2)
                    {
                        // Each kept argument is prefixed with a space unless it asked for
                        // noSpaceOnAppend. For example, args "-n", "4" and "x" (noSpaceOnAppend)
                        // build " -n 4x".
                        arguments.Append(" ");
                    }
                    arguments.Append(subArgument.Item1);
                }
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        ElementNameArguments));
            }

            // TrimStart removes the leading space of the first argument, so the example above
            // returns "-n 4x". Leading spaces that belong to the first argument's own value are
            // also removed.
            return arguments.ToString().TrimStart();
        }

        /// <summary>
        /// Read arg xml element, return a string of the value and if there should be a space when concatenated
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupport"></param>
        /// <returns></returns>
        internal static Tuple<string, bool> ReadArgElement(XmlReader reader, IConditionalSupport conditionalSupport)
        {
            string noSpaceOnAppendString = reader.GetAttribute("noSpaceOnAppend");
            bool noSpaceOnAppend = false;
            if (!string.IsNullOrEmpty(noSpaceOnAppendString))
            {
                // bool.Parse accepts only "true" or "false" in any letter case, and any other text
                // throws.
                noSpaceOnAppend = bool.Parse(noSpaceOnAppendString);
            }

            // read start tag of arg element
            reader.Read();

            // read value of arg element
            string value;

            if (reader.NodeType == XmlNodeType.Element)
            {
                value = ReadVerboseAppOrArgElement(reader, conditionalSupport);
            }
            else
            {
                value = reader.Value;
            }

            ReadUntilEndElement(reader, ElementNameArg);

            return new Tuple<string, bool>(value, noSpaceOnAppend);
        }

        /// <summary>
        /// Read the variableName element and return it
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        internal static string ReadVariableNameElement(XmlReader reader)
        {
            // read start tag of variableName element
            reader.Read();

            string variableName = reader.Value;

            ReadUntilEndElement(reader, ElementNameVariableName);

            return variableName;
        }

        /// <summary>
        /// Read the outputs element, return a collection of variables names that will be defined
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        internal static IEnumerable<string> ReadOutputsElement(XmlReader reader)
        {
            if (reader.Name != ElementNameOutputs)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", ElementNameOutputs,
                        reader.Name));
            }

            // read start tag of outputs element
            reader.Read();

            var variableNames = new HashSet<string>();

            // read variableName elements
            while (reader.NodeType == XmlNodeType.Element && reader.Name == ElementNameVariableName &&
                !reader.EOF)
            {
                string variableName = ReadVariableNameElement(reader);
                // Output names must be unique within one outputs element. A repeat is a format
                // error and is not merged.
                if (variableNames.Contains(variableName))
                {
                    throw new InvalidHpcCommandsFormatException(
                        Message.Format("Duplicate output variables defined with the same name : {0}",
                            variableName));
                }

                variableNames.Add(variableName);
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        ElementNameOutputs));
            }

            // The loop only exits on a node that is not a variableName start tag. An element here
            // means an unexpected child inside outputs.
            if (reader.NodeType == XmlNodeType.Element && reader.Name != ElementNameVariableName)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", ElementNameVariableName,
                        reader.Name));
            }

            return variableNames;
        }

        /// <summary>
        /// Reads a single condition element, returns true if all its sub conditions match
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupport"></param>
        /// <returns></returns>
        internal static bool ReadConditionElement(XmlReader reader, IConditionalSupport conditionalSupport)
        {
            if (reader.Name != ElementNameCondition)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", ElementNameCondition,
                        reader.Name));
            }

            // read inside condition element
            reader.Read();

            // Only environment variable supported at this time
            if (reader.Name == ElementNameCondition && reader.NodeType == XmlNodeType.EndElement)
            {
                return true;
            }
            if (reader.NodeType != XmlNodeType.Element)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", "valid sub condition",
                        reader.Name));
            }

            bool match = true;

            // The sub-conditions are combined with AND. The first env that does not match ends
            // evaluation, and the rest are skipped.
            while (reader.NodeType == XmlNodeType.Element && !reader.EOF)
            {
                if (reader.Name == ElementNameEnv)
                {
                    Tuple<string, string> envNameAndValue = ReadEnvElementForCondition(reader);
                    if (!conditionalSupport.EnvironmentVariableConditionMatches(envNameAndValue.Item1,
                        envNameAndValue.Item2))
                    {
                        match = false;
                        // Breaking leaves the reader inside the condition. The ReadUntilEndElement
                        // below then steps over the remaining sub-conditions without validating
                        // them.
                        break;
                    }
                }
                else
                {
                    throw new InvalidHpcCommandsFormatException(
                        Message.Format("Unsupported sub element in section {0} : {1}",
                            ElementNameCondition, reader.Name));
                }
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        "condition arguments"));
            }

            // The reader is left on the condition end tag, whatever the outcome.
            ReadUntilEndElement(reader, ElementNameCondition);

            return match;
        }

        /// <summary>
        /// Reads over all xml elements between the current xml position and the beginning of the
        /// matched element name.  WARNING: it is up to the caller to break at the right time, 
        /// otherwise, mismatched elements will also be matched.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="elementName"></param>
        internal static void ReadUntilStartElement(XmlReader reader, string elementName)
        {
            ReadUntilElement(reader, XmlNodeType.Element, elementName, true);
        }

        /// <summary>
        /// Reads over all xml elements between the current xml position and the beginning of the
        /// matched element name.  WARNING: it is up to the caller to break at the right time, 
        /// otherwise, mismatched elements will also be matched.
        /// <para>
        /// Sets eof if end of file is found before matching the element name
        /// </para>
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="elementName"></param>
        internal static void ReadUntilStartElementNoThrowOnEof(XmlReader reader, string elementName)
        {
            ReadUntilElement(reader, XmlNodeType.Element, elementName, false);
        }

        /// <summary>
        /// Reads over all xml elements between the current xml position and the end of the
        /// matched element name.  WARNING: it is up to the caller to break at the right time, 
        /// otherwise, mismatched elements will also be matched.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="elementName"></param>
        internal static void ReadUntilEndElement(XmlReader reader, string elementName)
        {
            ReadUntilElement(reader, XmlNodeType.EndElement, elementName, true);
        }

        /// <summary>
        /// Reads over all xml elements between the current xml position and the end of the
        /// matched element name with matching node type.  WARNING: it is up to the caller to break at the right time, 
        /// otherwise, mismatched elements will also be matched.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="nodeType"></param>
        /// <param name="elementName"></param>
        /// <param name="throwOnEof"></param>
        internal static void ReadUntilElement(
            XmlReader reader,
            XmlNodeType nodeType,
            string elementName,
            bool throwOnEof)
        {
            // do an infinite keep reading until the desired element is found (method can throw if reached eof of file)
            while (true)
            {
                if (reader.EOF)
                {
                    if (throwOnEof)
                    {
                        throw new InvalidHpcCommandsFormatException(
                            Message.Format("Missing '{0}' element", elementName));
                    }
                    // Without a throw, the caller must check reader.EOF to tell "not found" from
                    // "found".
                    break;
                }
                if (reader.NodeType == nodeType && reader.Name == elementName)
                {
                    break;
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Reads over all condition elements and returns whether any condition was matched
        /// throws if not on a condition element or if the end of the document is reached
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="conditionalSupport"></param>
        internal static bool ReadAllConditions(XmlReader reader, IConditionalSupport conditionalSupport)
        {
            if (reader.Name != ElementNameCondition)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", ElementNameCondition,
                        reader.Name));
            }

            // Sibling condition elements are combined with OR. One matching condition makes the
            // whole set match.
            bool match = false;

            // read condition elements
            while (reader.NodeType == XmlNodeType.Element
                && reader.Name == ElementNameCondition && !reader.EOF)
            {
                // call condition and set into variable
                match = ReadConditionElement(reader, conditionalSupport);
                if (match)
                {
                    // After a match, the reader stays on the end tag of the matching condition.
                    // Later sibling conditions are neither evaluated nor validated here, and the
                    // caller's ReadUntilEndElement steps over them.
                    break;
                }

                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        "condition arguments"));
            }

            return match;
        }

        /// <summary>
        /// Read the properties element, return a dictionary
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        internal static IDictionary<string, string> ReadPropertiesElement(XmlReader reader)
        {
            var properties = new Dictionary<string, string>();

            // read start tag of properties element
            reader.Read();

            // read property elements
            while (reader.NodeType == XmlNodeType.Element && reader.Name == ElementNameProperty
                && !reader.EOF)
            {
                Tuple<string, string> property = ReadPropertyElement(reader);
                // Dictionary.Add throws an ArgumentException on a repeated property name, so names
                // must be unique within one properties element.
                properties.Add(property.Item1, property.Item2);
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        "property arguments"));
            }

            ReadUntilEndElement(reader, ElementNameProperties);

            return properties;
        }

        /// <summary>
        /// Read a property element and return its name and value
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        internal static Tuple<string, string> ReadPropertyElement(XmlReader reader)
        {
            string propertyName = reader.GetAttribute("name");

            if (string.IsNullOrEmpty(propertyName))
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected name attribute on the '{0}' element",
                        ElementNameProperty));
            }

            reader.Read();
            var propertyValue = reader.Value;

            ReadUntilEndElement(reader, ElementNameProperty);

            return new Tuple<string, string>(propertyName, propertyValue);
        }

        #endregion // Element Reading Methods

        #region Load And Read Helpers


        private static Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport> CheckForAndLoadPreCommands(
            XmlReader readerPossiblyOnPreCommandsElement,
            IConditionalSupport preAndPostConditionalSupport,
            IConditionalSupport primaryCommandConditionalSupport,
            bool needsTransformation)
        {
            // A primaryCommand in first position means there are no pre-commands. The supports are
            // returned unchanged and the reader is not moved.
            if (readerPossiblyOnPreCommandsElement.Name == ElementNamePrimaryCommand)
            {
                return new Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport>(
                    new List<IExternalCommandData>(),
                    preAndPostConditionalSupport,
                    primaryCommandConditionalSupport);
            }
            else
            {
                return CheckForAndLoadPreOrPostCommands(
                    readerPossiblyOnPreCommandsElement,
                    ElementNamePreCommands,
                    preAndPostConditionalSupport,
                    primaryCommandConditionalSupport,
                    needsTransformation);
            }
        }

        private static Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport> CheckForAndLoadPostCommands(
            XmlReader readerPossiblyOnPostCommandsElement,
            IConditionalSupport preAndPostConditionalSupport,
            IConditionalSupport primaryCommandConditionalSupport,
            bool needsTransformation)
        {
            // deal with end element before checking for post
            if (readerPossiblyOnPostCommandsElement.NodeType == XmlNodeType.EndElement)
            {
                return new Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport>(
                    new List<IExternalCommandData>(),
                    preAndPostConditionalSupport,
                    primaryCommandConditionalSupport);
            }
            else
            {
                return CheckForAndLoadPreOrPostCommands(
                    readerPossiblyOnPostCommandsElement,
                    ElementNamePostCommands,
                    preAndPostConditionalSupport,
                    primaryCommandConditionalSupport,
                    needsTransformation);
            }
        }

        private static Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport> CheckForAndLoadPreOrPostCommands(
            XmlReader readerPossiblyOnPreOrPostCommandsElement,
            string elementName,
            IConditionalSupport preAndPostConditionalSupport,
            IConditionalSupport primaryCommandConditionalSupport,
            bool needsTransformation)
        {
            if (readerPossiblyOnPreOrPostCommandsElement.Name != elementName)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", elementName,
                        readerPossiblyOnPreOrPostCommandsElement.Name));
            }

            // A self-closing element has no children to read, so nothing is consumed past it.
            if (readerPossiblyOnPreOrPostCommandsElement.IsEmptyElement)
            {
                return new Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport>(
                    new List<IExternalCommandData>(),
                    preAndPostConditionalSupport,
                    primaryCommandConditionalSupport);
            }
            else
            {
                return LoadPreOrPostCommands(
                    readerPossiblyOnPreOrPostCommandsElement,
                    elementName,
                    preAndPostConditionalSupport,
                    primaryCommandConditionalSupport,
                    needsTransformation);
            }
        }

        private static Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport> LoadPreOrPostCommands(
            XmlReader reader,
            string elementName,
            IConditionalSupport preAndPostConditionalSupport,
            IConditionalSupport primaryCommandConditionalSupport,
            bool needsTransformation)
        {
            reader.Read();

            var commands = new List<IExternalOperationData>();
            IConditionalSupport myPreAndPostConditionalSupport = preAndPostConditionalSupport;
            IConditionalSupport myPrimaryCommandConditionalSupport = primaryCommandConditionalSupport;

            // quickly handle end element condition, in this case, reader is already read by caller of element name (e.g. below)
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == elementName)
            {
                reader.ReadEndElement();
                return new Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport>(
                    commands,
                    preAndPostConditionalSupport,
                    primaryCommandConditionalSupport);
            }

            // read command elements
            while (reader.NodeType == XmlNodeType.Element && reader.Name == ElementNameCommand
                && !reader.EOF)
            {
                // create a command element and return it, check for eof and out of bounds
                Tuple<IExternalOperationData, IConditionalSupport,IConditionalSupport> loadExternalResult = LoadExternalCommand(reader, myPreAndPostConditionalSupport, 
                    myPrimaryCommandConditionalSupport,needsTransformation);
                // A command whose condition does not match yields null. Its output variables are
                // not added, so later commands cannot reference them.
                if (loadExternalResult.Item1 != null) // only add if we can process it
                {
                    commands.Add(loadExternalResult.Item1);
                    // Supports are passed along from command to command, so each later command's
                    // conditions can refer to the outputs declared by the earlier matching ones.
                    myPreAndPostConditionalSupport = loadExternalResult.Item2;
                    myPrimaryCommandConditionalSupport = loadExternalResult.Item3;
                } 
                // read until the next command element start
                reader.Read();
            }

            if (reader.EOF)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Unexpectedly reached the end of the document while reading '{0}'",
                        elementName + ":" + ElementNameCommand));
            }

            return new Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport>(
                    commands,
                    myPreAndPostConditionalSupport,
                    myPrimaryCommandConditionalSupport);
        }

        private static Tuple<IExternalOperationData, IConditionalSupport, IConditionalSupport> LoadExternalCommand(
            XmlReader reader,
            string commandElementName,
            IConditionalSupport conditionalSupportToUse,
            IConditionalSupport conditionalSupportToKeepInSync, 
            bool needsTransformation)
        {
            if (reader.Name != commandElementName)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", commandElementName,
                        reader.Name));
            }

            string name = reader.GetAttribute("name");

            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected name attribute on the '{0}' element",
                        commandElementName));
            }

            reader.Read();

            // check for and read properties
            IDictionary<string, string> properties;
            if (reader.Name == ElementNameProperties)
            {
                properties = ReadPropertiesElement(reader);
                reader.Read();
            }
            else
            {
                properties = new Dictionary<string, string>();
            }

            // The application block is evaluated, and must have exactly one matching app, even
            // when the command's own condition later fails to match.
            Tuple<string, ExternalOperationType> appPathAndType =
                ReadApplicationElement(reader, conditionalSupportToUse);

            reader.Read();
            var args = string.Empty;
            if (reader.Name == ElementNameArguments && reader.NodeType == XmlNodeType.Element)
            {
                args = ReadArgumentsElement(reader, conditionalSupportToUse);
                reader.Read();
            }
            IEnumerable<string> outputs = new List<string>();
            if (reader.Name == ElementNameOutputs && reader.NodeType == XmlNodeType.Element)
            {
                outputs = ReadOutputsElement(reader);
                reader.Read();
            }

            bool match = true;
            if (reader.Name == ElementNameCondition && reader.NodeType == XmlNodeType.Element)
            {
                match = ReadAllConditions(reader, conditionalSupportToUse);
            }
            // This skips any remaining condition elements and anything else left before the
            // command's end tag.
            ReadUntilEndElement(reader, commandElementName);

            if (!match)
            {
                return new Tuple<IExternalOperationData, IConditionalSupport,IConditionalSupport>(null,
                    conditionalSupportToUse,conditionalSupportToKeepInSync);
            }
            IExternalOperationData command = ExternalOperationDataFactory.CreateExternalOperation(
                name, appPathAndType, args, needsTransformation, outputs, properties);

            IConditionalSupport cloneToUse = conditionalSupportToUse;
            IConditionalSupport cloneToKeepInSync = conditionalSupportToKeepInSync;
            // Declared outputs are added to both supports as yet-to-be-defined variables. This
            // keeps pre/post and primary conditions consistent about which names exist.
            if (command.ExpectedOutputVariables.Count > 0)
            {
                // New clones are made instead of changing the inputs, so the supports held by the
                // caller and by earlier commands stay as they were.
                cloneToUse = conditionalSupportToUse.CloneAndExtendWithYetToBeDefinedVariables(command.ExpectedOutputVariables);
                cloneToKeepInSync=conditionalSupportToKeepInSync.CloneAndExtendWithYetToBeDefinedVariables(command.ExpectedOutputVariables);
            }
            return new Tuple<IExternalOperationData, IConditionalSupport, IConditionalSupport>(command, cloneToUse, cloneToKeepInSync);
        }

        private static string ReadVerboseAppOrArgElement(XmlReader reader, IConditionalSupport conditionalSupport)
        {
            if (reader.Name != ElementNameValue)
            {
                throw new InvalidHpcCommandsFormatException(
                    Message.Format("Expected an '{0}' element, but was on : '{1}'", ElementNameValue,
                        reader.Name));
            }

            // read value element
            reader.Read();
            string value = reader.Value;

            // next element must be an end tag, no sub elements
            ReadUntilEndElement(reader, ElementNameValue);

            // read start tag of potential condition element
            reader.Read();

            // check for condition
            if (reader.Name != ElementNameCondition)
            {
                return value;
            }

            // read conditions
            if (!ReadAllConditions(reader, conditionalSupport))
            {
                // An empty string marks "not selected". Callers treat empty as not matched, so a
                // literal empty value behaves the same way.
                return string.Empty;
            }

            return value;
        }

        #endregion // Load And Read Helpers

        #region Check Element Names

        private static ExternalOperationType SupportedAppElementToExternalOperationType(string elementName)
        {
            if (elementName == ElementNameApp)
            {
                return ExternalOperationType.Process;
            }

            if (elementName == ElementNamePythonApp)
            {
                return ExternalOperationType.Python;
            }

            throw new InvalidHpcCommandsFormatException(Message.Format("Unknown {0} element : {1}",
                ElementNameApp, elementName));
        }

        private static bool IsSupportedAppElement(string elementName)
        {
            if (elementName == ElementNameApp || elementName == ElementNamePythonApp)
            {
                return true;
            }
            return false;
        }

        #endregion // Check Element Names

        #region Top level commands

        /// <summary>
        /// Return the top level command at the current element
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="globalEnvironmentVariables"></param>
        /// <returns></returns>
        private ITopLevelCommand LoadTopLevelCommandFromTopLevelElement(XmlReader reader, IDictionary<string, VariableValue> globalEnvironmentVariables)
        {
            // Transformations are switched off only for the exact no-op transformation type. Any
            // other implementation marks every command as needing transformation.
            bool needsTransformation = !(_transformationData is NoTransformationsTopLevelCommandTransformationData);

            // Read the start element (submit, cancel, status)
            reader.Read();

            // Build preCommands
            Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport> preCommandsResult = CheckForAndLoadPreCommands(reader,
                _preAndPostCommandConditionalSupport, _primaryCommandConditionalSupport, needsTransformation);
            IEnumerable<IExternalOperationData> preCommands = preCommandsResult.Item1;
            IConditionalSupport preAndPostConditionalSupport = preCommandsResult.Item2;
            IConditionalSupport primaryCommandConditionalSupport = preCommandsResult.Item3;

            // Build mainCommand & post commands
            ReadUntilStartElement(reader, ElementNamePrimaryCommand);

            // The roles are swapped for the primary command: it uses the primary support and keeps
            // the pre/post support in sync. The tuple is unpacked in swapped order below to match.
            Tuple<IExternalOperationData, IConditionalSupport, IConditionalSupport> loadPrimaryResult = LoadExternalPrimaryCommand(reader, primaryCommandConditionalSupport, 
                preAndPostConditionalSupport, needsTransformation);
            // If the primary command's condition does not match, this is null and is passed on to
            // TopLevelCommand as is.
            IExternalOperationData primaryCommand = loadPrimaryResult.Item1;
            primaryCommandConditionalSupport = loadPrimaryResult.Item2;
            preAndPostConditionalSupport = loadPrimaryResult.Item3;
            // This moves past the primaryCommand end tag, onto either postcommands or the
            // top-level end tag.
            reader.Read();

            Tuple<IEnumerable<IExternalOperationData>, IConditionalSupport, IConditionalSupport> postCommandResult = CheckForAndLoadPostCommands(reader, 
                preAndPostConditionalSupport, primaryCommandConditionalSupport, needsTransformation);
            // The supports returned after post-commands are not used, because nothing is evaluated
            // after them.
            IEnumerable<IExternalOperationData> postCommands = postCommandResult.Item1;

            return new TopLevelCommand(primaryCommand, preCommands, postCommands, _transformationData, globalEnvironmentVariables);
        }

        #endregion // Top level commands

        #region IDisposable

        /// <summary>
        /// Releases all resources used by this object.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_hpcCommandsStream != null)
                {
                    // The reader disposes the stream even when the caller supplied it, so it owns
                    // the stream, and the stream cannot be used again after Dispose.
                    _hpcCommandsStream.Dispose();
                }

                GC.SuppressFinalize(this);

                // The flag makes repeated Dispose calls harmless. Load methods called after
                // Dispose are not blocked by it.
                _disposed = true;
            }
        }

        #endregion // IDisposable
    }
}
