namespace Melmedex.Rsm.ClusterIntegration.Readers
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Xml;

    using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
    using Melmedex.Rsm.ClusterIntegration.Transformations;
    using Melmedex.Rsm.ClusterIntegration.Variables;

    using RsmLoc = Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// Defines a class that loads a remote CLI protocol file.
    /// </summary>
    internal class TransformationReader : ITransformationReader, IDisposable
    {
        /// <summary>
        /// The root element name of the protocol definition XML file.
        /// </summary>
        internal const string ElementNameProtocolDefinitionRoot = "protocolDefinition";

        /// <summary>
        /// The minimum supported version
        /// </summary>
        internal const int minimumSupportedVersion = 1;

        /// <summary>
        /// The element name of the protocol element within the HPC commands XML.
        /// </summary>
        internal const string ElementNameProtocol = "protocol";

        /// <summary>
        /// The remap element name.
        /// </summary>
        internal const string ElementNameRemap = "remap";

        /// <summary>
        /// The remapping element name
        /// </summary>
        internal const string ElementNameRemapping = "remapping";

        /// <summary>
        /// The <see cref="ElementNameRemap"/> '<c>scope</c>' property name.
        /// </summary>
        internal const string RemapPropertyNameScope = "Scope";

        /// <summary>
        /// The <see cref="ElementNameRemap"/> '<c>ispath</c>' property name.
        /// </summary>
        internal const string RemapPropertyNameIsPath = "IsPath";

        /// <summary>
        /// The attribute name for the ispath attribute in the &lt;remap&gt; element
        /// </summary>
        private const string AttributeNameIsPath = "isPath";

        /// <summary>
        /// The transformation xml stream.
        /// </summary>
        private readonly Stream _transformationStream;

        /// <summary>
        /// The conditional support object.
        /// </summary>
        private readonly IConditionalSupport _conditionalSupport;

        /// <summary>
        /// The disposed flag.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationReader"/> class.
        /// </summary>
        /// <param name="transformationStream">
        /// The stream of the HPC transformations XML file.
        /// </param>
        /// <param name="conditionalSupport">
        /// The HPC Conditional Support.
        /// This class is used to indicate what variables are defined and set, as well as the substituted value
        /// of any substitution parameters.  It is also used if the transformation defines any local variable or
        /// command defines any global variables.
        /// </param>
        public TransformationReader(Stream transformationStream, IConditionalSupport conditionalSupport)
        {
            // The stream is kept open for the life of this reader and is disposed by Dispose, so a
            // caller passing its own stream hands over ownership.
            _transformationStream = transformationStream;
            _conditionalSupport = conditionalSupport;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationReader"/> class.
        /// </summary>
        /// <param name="transformationStream">
        /// The stream of the HPC transformations XML file.
        /// </param>
        /// <param name="variables">
        /// The variables that may be referenced in any variable substitution or any
        /// conditional support.
        /// </param>
        /// <remarks>
        /// The <paramref name="variables"/> will be used to initialize the Variables property in the HpcTransformationData
        /// object returned by <see cref="LoadTransformation()"/>.
        /// </remarks>
        public TransformationReader(Stream transformationStream, IDictionary<string, VariableValue> variables) : this(transformationStream, new ConditionalSupport(variables))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationReader"/> class.
        /// </summary>
        /// <param name="transformationFilePath">The HPC commands XML file path.</param>
        /// <param name="conditionalSupport">
        /// The HPC Conditional Support.
        /// This class is used to indicate what variables are defined and set, as well as the substituted value
        /// of any substitution parameters.  It is also used if the transformation defines any local variable or
        /// command defines any global variables.
        /// </param>
        public TransformationReader(string transformationFilePath, IConditionalSupport conditionalSupport)
            : this(new MemoryStream(File.ReadAllBytes(transformationFilePath)), conditionalSupport)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationReader"/> class.
        /// </summary>
        /// <param name="transformationFilePath">The protocol XML file path.</param>
        /// <param name="variables">
        /// The variables that may be referenced in any variable substitution or any
        /// conditional support.
        /// </param>
        /// <remarks>
        /// The <paramref name="variables"/> will be used to initialize the Variables property in the HpcTransformationData
        /// object returned by <see cref="LoadTransformation()"/>.
        /// </remarks>
        public TransformationReader(string transformationFilePath, IDictionary<string, VariableValue> variables)
            : this(transformationFilePath, new ConditionalSupport(variables))
        {
        }

        /// <summary>
        /// Loads the transformation.
        /// </summary>
        /// <returns>The loaded transformation.</returns>
        /// <exception cref="MissingTopLevelTransformationException">The top level command is missing
        /// from the transformation XML file.
        /// </exception>
        /// <exception cref="InvalidTransformationFormatException">
        /// The transformation XML file was in an unknown or invalid format.
        /// </exception>
        public TransformationIntermediateData LoadTransformation()
        {
            // It is possible this method is called more than once.  If so, set the position to the beginning of the file.
            _transformationStream.Seek(0, SeekOrigin.Begin);

            // The reader is disposed at the end of this block, but the underlying stream stays
            // owned by this object, which lets LoadTransformation be called again after the seek
            // above.
            using (XmlReader reader = XmlReader.Create(_transformationStream, HpcCommandsReader.GetXmlReaderSettings()))
            {
                // After these two calls the reader sits on the protocolDefinition root, and an
                // unsupported version stops the load before any child is read.
                HpcCommandsUtilities.SkipFromStartOfFileToFirstValidElement(reader);
                HpcCommandsUtilities.AssertCompatibleVersion(
                    reader,
                    TransformationReader.ElementNameProtocolDefinitionRoot,
                    TransformationReader.minimumSupportedVersion);

                IDictionary<string, VariableValue> environment;

                // Moves to the first child of the root; only an element literally named
                // environment there is taken as the environment, anywhere else it is not looked
                // for.
                reader.Read();
                if (reader.Name == "environment")
                {
                    environment = HpcCommandsReader.ReadEnvironmentElement(reader);
                }
                else
                {
                    // With no environment element the result still carries an empty dictionary
                    // rather than null.
                    environment = new VariableDictionary();
                }

                // The no-throw variant is used so that a file without a protocol element reaches
                // the specific exception below instead of a generic end-of-file error.
                HpcCommandsReader.ReadUntilStartElementNoThrowOnEof(reader, TransformationReader.ElementNameProtocol);
                // Either the search stopped on a closing protocol tag or ran off the end of the
                // document; in both cases there is no protocol start element to load.
                if ((reader.NodeType == XmlNodeType.EndElement && reader.Name == ElementNameProtocol) ||
                    reader.EOF)
                {
                    throw
                        new MissingTopLevelTransformationException(
                            RsmLoc.Message.Format(
                                "{0} Command '{1}' is not defined.",
                                TransformationReader.ElementNameProtocol,
                                TransformationReader.ElementNameProtocol));
                }

                // On return the reader has already passed the protocol end tag, because
                // ReadProcessProtocolData consumes it.
                IExternalOperationTransformationData transformationData = TransformationReader.LoadTransformationData(
                    reader,
                    _conditionalSupport);
                
                // This second end-element read runs after ReadProcessProtocolData has already read
                // to the protocol end tag.
                HpcCommandsReader.ReadUntilEndElement(reader, ElementNameProtocol);

                return new TransformationIntermediateData(transformationData, environment);
            }
        }

        /// <summary>
        /// Loads the data for a protocol transformation from an XmlReader.
        /// The reader must be on the &lt;protocol&gt; element.
        /// </summary>
        /// <param name="reader">The reader from which to load the data.</param>
        /// <param name="conditionalSupport">
        /// The HPC Conditional Support.
        /// This class is used to indicate what variables are defined and set, as well as the substituted value
        /// of any substitution parameters.  It is also used if the transformation defines any local variable or
        /// command defines any global variables.
        /// </param>
        /// <returns>The loaded HPC transformation data.</returns>
        /// <exception cref="InvalidTransformationFormatException">
        /// The transformation XML file was in an unknown or invalid format.
        /// </exception>
        internal static IExternalOperationTransformationData LoadTransformationData(XmlReader reader, IConditionalSupport conditionalSupport)
        {
            // Callers must position the reader on the protocol start element; a name check alone
            // also accepts the closing protocol tag.
            if (reader.Name != TransformationReader.ElementNameProtocol)
            {
                throw
                    new InvalidTransformationFormatException(
                        RsmLoc.Message.Format(
                            "Expected an '{0}' element, but was on : '{1}'",
                            TransformationReader.ElementNameProtocol,
                            reader.Name));
            }

            string name = reader.GetAttribute("name");
            // Both a missing and an empty name attribute are rejected.
            if (string.IsNullOrEmpty(name))
            {
                throw
                    new InvalidTransformationFormatException(
                        RsmLoc.Message.Format(
                            "Expected name attribute on the '{0}' element",
                            TransformationReader.ElementNameProtocol));
            }

            string type = reader.GetAttribute("type");
            // The comparison is case-sensitive and Process is the only accepted type, so a missing
            // type attribute also ends in the exception below with an empty type in its message.
            if (type == "Process")
            {
                return ReadProcessProtocolData(reader, conditionalSupport, name);
            }
            
            throw
                new InvalidTransformationFormatException(
                    RsmLoc.Message.Format("Invalid {0} type: {1}", TransformationReader.ElementNameProtocol, type));
        }

        /// <summary>
        /// Reads a remap value from the transformation XML reader.
        /// </summary>
        /// <param name="reader">The transformation XML reader.</param>
        /// <returns>The remap value read from the transformation XML file.</returns>
        /// <exception cref="TransformationReader.InvalidTransformationFormatException">
        /// The remap element was in an invalid format.
        /// </exception>
        internal static RemapValue ReadRemapElement(XmlReader reader)
        {

            // Determine whether we are using the shorthand or the longhand method for defining the remap element
            string shorthandValue = reader.GetAttribute("value");
            // An empty value attribute counts as absent, so the shorthand form cannot remap an
            // empty string; such an element is parsed as the verbose form.
            if (string.IsNullOrEmpty(shorthandValue))
            {
                // this is a verbose, or longhand remap.  Parse the subelements
                return ReadVerboseRemapElement(reader);
            }
            string isPath = reader.GetAttribute(TransformationReader.AttributeNameIsPath);
            bool isPathBoolean = false;
            if (!string.IsNullOrEmpty(isPath))
            {
                // Boolean.Parse accepts True or False in any case, with surrounding whitespace,
                // and throws FormatException for anything else such as 1 or yes, which is not
                // wrapped in the format exception.
                isPathBoolean = Boolean.Parse(isPath);
            }

            // The shorthand element is expected to hold only text; for an empty element such as a
            // self-closing remap, Value is empty and the next node is read.
            reader.Read();  // Move from start element to value.
            string shorthandNewValue = reader.Value;
            // The shorthand form never carries a scope, so it uses the RemapValue constructor
            // without one.
            HpcCommandsReader.ReadUntilEndElement(reader, TransformationReader.ElementNameRemap);
            return new RemapValue(shorthandValue, shorthandNewValue, isPathBoolean);
        }

        /// <summary>
        /// Reads a remapping element from the given XML reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The read remapping value.</returns>
        /// <remarks>
        /// The reader must be on the remapping element.  This method will position the reader on the node after
        /// the ending tag of the remapping element.
        /// </remarks>
        internal static ReadOnlyCollection<RemapValue> ReadRemappingElement(XmlReader reader)
        {
            List<RemapValue> remapValues = new List<RemapValue>();

            reader.Read();
            // The loop stops at the first node that is not a remap start element; whitespace is
            // assumed to be skipped by the reader settings, otherwise a text node here would end
            // the list early.
            while (reader.NodeType == XmlNodeType.Element && reader.Name == ElementNameRemap && !reader.EOF)
            {
                RemapValue remapValue = ReadRemapElement(reader);

                remapValues.Add(remapValue);

                // Steps past the remap end tag left by ReadRemapElement to the next sibling.
                reader.Read();
            }

            // When reader.EOF is set, we have reached the end of the file without finding the ending tag for the root XML element.
            if (reader.EOF)
            {
                // The EOF test follows the loop because the loop condition alone cannot tell a
                // clean end of the list from a truncated file.
                throw
                    new InvalidTransformationFormatException(
                        RsmLoc.Message.Format(
                            "Unexpectedly reached the end of the document while reading '{0}'",
                            TransformationReader.ElementNameRemap));
            }

            // An element other than remap inside remapping is passed over here to the end tag
            // rather than reported.
            HpcCommandsReader.ReadUntilEndElement(reader, ElementNameRemapping);

            return remapValues.AsReadOnly();
        }

        /// <summary>
        /// Reads the process protocol data.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="conditionalSupport">The conditional support.</param>
        /// <param name="name">The name.</param>
        /// <returns>The transformation data of the process protocol.</returns>
        private static IExternalOperationTransformationData ReadProcessProtocolData(XmlReader reader, IConditionalSupport conditionalSupport, string name)
        {
            // we should be positioned on process element, move to properties
            reader.Read();

            // The '<properties>' element must be the first element inside the protocol element.
            if (reader.Name != "properties")
            {
                // Only the name is checked, so a closing tag named properties would also pass this
                // test.
                throw
                    new InvalidTransformationFormatException(
                        RsmLoc.Message.Format(
                            "The element, '{0}', must be defined as the first element under the '{1}' element",
                            "properties",
                            TransformationReader.ElementNameProtocol));
            }

            // Note that this will position the reader at the
            // next element -- which will now be the 'application' element
            IDictionary<string, string> properties = HpcCommandsReader.ReadPropertiesElement(reader);

            // Application is required and must directly follow properties; arguments, outputs and
            // remapping are optional but must appear in this order, and one out of order is not
            // read.
            reader.Read();
            Tuple<string, ExternalOperationType> application = HpcCommandsReader.ReadApplicationElement(reader, conditionalSupport);

            reader.Read();

            // Now read any arguments that may be included.
            string arguments = string.Empty;
            // Arguments default to an empty string and outputs to an empty list, so the factory
            // never receives null for either.
            if (reader.Name == "arguments" && reader.NodeType == XmlNodeType.Element)
            {
                arguments = HpcCommandsReader.ReadArgumentsElement(reader, conditionalSupport);
                // Each optional reader leaves the reader on its element's end tag, so one Read
                // moves to the next sibling.
                reader.Read();
            }
            
            // Now read any outputs that may be included.
            IEnumerable<string> outputs = new List<string>();
            if (reader.Name == "outputs" && reader.NodeType == XmlNodeType.Element)
            {
                outputs = HpcCommandsReader.ReadOutputsElement(reader);
                reader.Read();
            }

            // Now read any remapping that may be included.
            ReadOnlyCollection<RemapValue> remappingValues = null;
            // No Read follows ReadRemappingElement, because it already places the reader past the
            // remapping end tag.
            if (reader.Name == ElementNameRemapping && reader.NodeType == XmlNodeType.Element)
            {
                remappingValues = ReadRemappingElement(reader);
            }
            else
            {
                // No remapping
                remappingValues = new List<RemapValue>().AsReadOnly();
            }

            // We should now be positioned on the ending element for the transformation.
            // Verify this is the case and read past the end of the element
            HpcCommandsReader.ReadUntilEndElement(reader, TransformationReader.ElementNameProtocol);

            return TransformationDataFactory.CreateTransformationData(
                name, 
                application, 
                arguments, 
                outputs, 
                properties, 
                remappingValues);
        }

        /// <summary>
        /// Reads a remap inside the 'remapping' element of an HpcCommandTransformation
        /// Remap values are defined either using the shorthand
        /// &lt;remap value='$(MyVariableValue)' isPath='False'&gt;C:\newMyVariable&lt;/remap&gt;
        /// or the fancier verbose remapping definition
        /// &lt;remap&gt;
        ///     &lt;value&gt;See:C:\Melmedex_Inc_Stuff&lt;/value&gt;
        ///     &lt;newValue&gt;/opt/insert/here/later/on/when/Windows/variables/are/substituted&lt;/newValue&gt;
        ///     &lt;properties&gt;
        ///         &lt;Scope&gt;ApplicationArguments&lt;/Scope&gt;    &lt; -- optional. default is EntirePostTransformedArguments
        ///         &lt;ispath&gt;true&lt;/ispath&gt;                 &lt; -- optional. default is false.
        ///     &lt;/properties&gt;
        /// &lt;/remap&gt;
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The <see cref="RemapValue"/> being read.</returns>
        /// <remarks>
        /// The reader must be on the remap element.  This method will position the reader on the ending tag
        /// of the remap element.
        /// </remarks>
        private static RemapValue ReadVerboseRemapElement(XmlReader reader)
        {
            // move reader to value element.
            reader.Read();

            // In the verbose form the value, newValue and optional properties children must appear
            // in exactly this order.
            if (reader.NodeType != XmlNodeType.Element || reader.Name != "value")
            {
                throw
                    new InvalidTransformationFormatException(
                        RsmLoc.Message.Format(
                            "Expected an '{0}' element, but was on : '{1}'",
                            "value",
                            reader.Name));
            }

            // A self-closing value element yields an empty string and leaves the reader one node
            // further than the two Reads below expect.
            reader.Read(); // Move from start element to value.
            string remapValue = reader.Value;

            // Reader is now positioned on the end of the 'value' element.  Move past it.
            reader.Read();

            // The first Read moves past the value end tag and this one onto the next sibling,
            // which must be newValue.
            reader.Read();
            if (reader.NodeType != XmlNodeType.Element || reader.Name != "newValue")
            {
                throw
                    new InvalidTransformationFormatException(
                        RsmLoc.Message.Format(
                            "Expected an '{0}' element, but was on : '{1}'",
                            "newvalue",
                            reader.Name));
            }

            reader.Read(); // Move from start element to value.
            string newValue = reader.Value;

            // Reader is now positioned on the end of the 'newValue' element.  Move past it.
            reader.Read();

            reader.Read();
            // Properties stays null when the element is absent, and then both defaults are used.
            IDictionary<string, string> properties = null;
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "properties")
            {
                properties = HpcCommandsReader.ReadPropertiesElement(reader);
            }

            bool isPath = false;

            // Default to remap in entire argument list
            RemapScope scope = RemapScope.None;
            if (properties != null)
            {
                string remapProperty;
                if (properties.TryGetValue(TransformationReader.RemapPropertyNameScope, out remapProperty))
                {
                    if (string.IsNullOrEmpty(remapProperty))
                    {
                        // A present but empty Scope is an error rather than falling back to the
                        // default.
                        throw
                            new InvalidTransformationFormatException(
                                RsmLoc.Message.Format(
                                    "The {0} property must have a non-empty value.  If the default value is desired, don't define the {0} property",
                                    TransformationReader.RemapPropertyNameScope));
                    }

                    // We allow cumulative scopes to be defined in the file.
                    // For example, <Scope>ApplicationArguments|MelmedexProductArguments</Scope>
                    // will remap in both the application arguments and the MELMEDEX product arguments.
                    var splitScopes = remapProperty.Split('|');
                    foreach (var splitScope in splitScopes)
                    {
                        // Parsing ignores case and trims each part, so "applicationarguments |
                        // MelmedexProductArguments" is accepted; an unknown name throws
                        // ArgumentException from Enum.Parse, which is not wrapped in the format
                        // exception.
                        scope |= (RemapScope)Enum.Parse(typeof(RemapScope), splitScope.Trim(), true);
                    }
                }

                // Set the default
                if (scope == RemapScope.None)
                {
                    // Only reached when properties exist; a verbose remap without a properties
                    // element gets the same default below.
                    scope = RemapScope.EntirePostTransformedArguments;
                }

                if (properties.TryGetValue(TransformationReader.RemapPropertyNameIsPath, out remapProperty))
                {
                    // The property key is matched as IsPath; whether other casing matches depends
                    // on the dictionary returned by ReadPropertiesElement.
                    isPath = Boolean.Parse(remapProperty);
                }
            }
            else
            {
                scope = RemapScope.EntirePostTransformedArguments;
            }

            // The properties child is optional, so the reader may still be on newValue's sibling
            // or on the remap end tag here.
            HpcCommandsReader.ReadUntilEndElement(reader, TransformationReader.ElementNameRemap);
            return new RemapValue(remapValue, newValue, isPath, scope);
        }

        /// <summary>
        /// Disposes this object and the releases the resources it is using.
        /// </summary>
        /// <remarks>
        /// Disposing this object will dispose the underlying transformation stream.
        /// If you dispose this object prior to using LoadTransformation(),
        /// the transformation handling process will not be able to load the transformation.
        /// </remarks>
        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless, and the stream is disposed only
            // once.
            if (!_disposed)
            {
                if (_transformationStream != null)
                {
                    _transformationStream.Dispose();
                }

                // Suppressing finalization is for derived types; this class declares no finalizer.
                GC.SuppressFinalize(this);
                _disposed = true;
            }
        }

        #region Nested Types

        /// <summary>
        /// Indicates that the top level protocol element is missing from the transformation XML file.
        /// </summary>
        [Serializable]
        public class MissingTopLevelTransformationException : Exception
        {
            #region constructors

            /// <summary>Initializes a new instance of the <see cref="TransformationReader.MissingTopLevelTransformationException"/> class.</summary>
            /// <param name="message">The message that describes the error.</param>
            public MissingTopLevelTransformationException(string message) : base(message)
            {
            }

            /// <summary>Initializes a new instance of the <see cref="TransformationReader.MissingTopLevelTransformationException"/> class.</summary>
            /// <param name="message">The message that describes the error.</param>
            /// <param name="innerException">Represents the inner exception that is the cause of the error, or not provided if there is no inner exception.</param>
            public MissingTopLevelTransformationException(string message, Exception innerException) : base(message, innerException)
            {
            }

            /// <summary>Initializes a new instance of the <see cref="TransformationReader.MissingTopLevelTransformationException"/> class.</summary>
            /// <param name="info">The serialization information.</param>
            /// <param name="context">The streaming context.</param>
            protected MissingTopLevelTransformationException(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }

            #endregion
        }

        /// <summary>
        /// Indicates that the transformation XML file was in an unknown or invalid format.
        /// </summary>
        [Serializable]
        public class InvalidTransformationFormatException : Exception
        {
            #region constructors

            /// <summary>Initializes a new instance of the <see cref="TransformationReader.InvalidTransformationFormatException"/> class.</summary>
            /// <param name="message">The message that describes the error.</param>
            public InvalidTransformationFormatException(string message) : base(message)
            {
            }

            /// <summary>Initializes a new instance of the <see cref="TransformationReader.InvalidTransformationFormatException"/> class.</summary>
            /// <param name="message">The message that describes the error.</param>
            /// <param name="innerException">Represents the inner exception that is the cause of the error, or not provided if there is no inner exception.</param>
            public InvalidTransformationFormatException(string message, Exception innerException)
                : base(message, innerException)
            {
            }

            /// <summary>Initializes a new instance of the <see cref="TransformationReader.InvalidTransformationFormatException"/> class.</summary>
            /// <param name="info">The serialization information.</param>
            /// <param name="context">The streaming context.</param>
            protected InvalidTransformationFormatException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }

            #endregion
        }

        #endregion
    }
}
