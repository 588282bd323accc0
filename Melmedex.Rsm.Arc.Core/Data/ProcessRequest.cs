using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Core.Data
{
    /// <summary>
    /// this class represents a request to launch a new process directly on the machine (this is different from
    /// submitting the process to the queue, for example)
    /// </summary>
    [DataContract]
    public class ProcessRequest : AbstractPacketDataHandler<ProcessRequest>, ILaunchSubProcess, ILaunchProcess, IProcessInfo, IPostRequestEntry
    {
        /// <summary>
        /// constructor
        /// </summary>
        public ProcessRequest()
        {
            // -1 marks a request not yet tied to a queued job; the jobId constructors overwrite
            // it.
            JobNumber                 = -1;
            // 0 means "not a subjob", so subjob numbering has to start above zero for sub
            // processes to be told apart from the parent.
            SubJobId                  = 0;         // default value if no SubJobId passed in
            MachineName               = string.Empty;
            CommandLine               = string.Empty;
            // Every string and collection starts non-null so WriteToXml can write each element
            // without null checks, even for a request built with the bare constructor.
            Arguments                 = new ConvertibleList();
            WorkingDirectory          = string.Empty;
            OutputFile                = string.Empty;
            ErrorFile                 = string.Empty;
            ErrorMessage              = string.Empty;
            Environment               = new ConvertibleDictionary();
        }


        /// <summary>
        /// constructor with a job id
        /// </summary>
        /// <param name="jobId">The identifier of the job</param>
        /// <remarks>this is used for jobs that are already in the queue system and that we are mirroring
        /// on this machine</remarks>
        public ProcessRequest(Int32 jobId) : this()
        {
            // Chains to the default constructor first, so all other fields keep their empty
            // defaults and only the job number differs.
            this.JobNumber = jobId;
        }

        /// <summary>   
        /// constructor
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="requestedMachineName"></param>
        /// <param name="commandLineCommand"></param>
        /// <param name="arguments"></param>
        /// <remarks>this is used for system commands; the job id is here mostly to fit into the pattern for 
        /// writing the process to disk and kicking off remote processes</remarks>
        public ProcessRequest( Int32 jobId, String requestedMachineName, String commandLineCommand, ConvertibleList arguments) : this(jobId)
        {
            // Null is rejected but empty strings are accepted; these three values have no non-null
            // default to fall back on once set here.
            if (null == requestedMachineName)
            {
                throw new ArgumentNullException("requestedMachineName"); //$NON-NLS-1$
            }

            if (null == commandLineCommand)
            {
                throw new ArgumentNullException("commandLineCommand"); //$NON-NLS-1$
            }

            if (null == arguments)
            {
                throw new ArgumentNullException("arguments"); //$NON-NLS-1$
            }

            MachineName  = requestedMachineName;
            CommandLine  = commandLineCommand;
            // The caller's list is stored as is, not copied, so later changes to it show up in
            // this request.
            Arguments    = arguments;
        }

        /// <summary>
        /// constructor that provides an argument for setting additional environment variables that should be used
        /// when launching the process
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="requestedMachineName"></param>
        /// <param name="commandLineCommand"></param>
        /// <param name="arguments"></param>
        /// <param name="environment"></param>
        public ProcessRequest( Int32 jobId, String requestedMachineName, String commandLineCommand, ConvertibleList arguments, IDictionary<String, String> environment) :
            this( jobId, requestedMachineName, commandLineCommand, arguments)
        {
            // The base constructor has already validated the other arguments, so a null
            // environment is reported only after those pass.
            if (null == environment)
            {
                throw new ArgumentNullException("environment"); //$NON-NLS-1$
            }

            // Wrapped in a new ConvertibleDictionary so the request keeps its own entries and can
            // serialise them.
            Environment = new ConvertibleDictionary( environment);
        }


        /// <summary>The process queue id of this ProcessRequest.</summary>
        [DataMember]
        public Int32 JobNumber { get; private set; }
        /// <summary>The process queue subjob id of this ProcessRequest. Used to uniquely identify sub processes started for 
        /// the same job. Initialized as 0 (not an actual subjob, but used to indicate that
        /// this process is not a subjob)</summary>
        [DataMember]
        public Int32 SubJobId { get; set; }

        /// <summary>The name of the machine on which to launch the process</summary>
        [DataMember]
        public String MachineName { get; private set; }

        /// <summary>The executable to run</summary>
        [DataMember]
        public String CommandLine { get; private set; }

        /// <summary>Collection of command-line arguments to be passed to the executable</summary>
        [DataMember]
        public ConvertibleList Arguments { get; private set; }

        /// <summary>The file system path that should be the working directory when the process is started</summary>
        [DataMember]
        public String WorkingDirectory { get; set; }

        /// <summary>The file system path to which to redirect the standard output</summary>
        [DataMember]
        public String OutputFile { get; set; }

        /// <summary>
        /// The file system path to which to redirect the standard error.
        /// </summary>
        [DataMember]
        public String ErrorFile { get; set; }

        /// <summary>An optional message that can be set by RSM when the process is rejected, to explain why processes 
        /// were cancelled</summary>
        [DataMember]
        public String ErrorMessage { get; set; }

        /// <summary>The environment for the process - will be added to the default stuff</summary>
        [DataMember]
        public ConvertibleDictionary Environment { get; set; }

        /// <summary>
        /// constructs packet data to writes to an XML string 
        /// </summary>
        public override void WriteToXml( XmlTextWriter writer, Boolean writeDisklessData)
        {
            // Invariant culture keeps the numbers parseable on a machine with a different locale;
            // ReadFromXml parses them with the current culture.
            writer.WriteElementString( "jobNumber", JobNumber.ToString( System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString( "subJobNumber", SubJobId.ToString( System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString( "machineName", MachineName);
            writer.WriteElementString( "command", CommandLine);
            // Arguments and environment are written as nested elements so their own handlers can
            // read them back from the same node.
            writer.WriteStartElement( "arguments");
            Arguments.WriteToXml(writer);
            writer.WriteEndElement();
            writer.WriteElementString( "workingDirectory", WorkingDirectory);
            writer.WriteElementString( "errorMessage", ErrorMessage);
            writer.WriteElementString( "outputFile", OutputFile);
            writer.WriteElementString( "errorFile", ErrorFile);
            writer.WriteStartElement( "environment");
            Environment.WriteToXml(writer, writeDisklessData);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Parses an XmlNode expected to have been generated by WriteToXml method above
        /// </summary>
        public override ProcessRequest ReadFromXml(XmlNode node)
        {
            //read the three mandatory data
            XmlNode n = node.SelectSingleNode("machineName");
            // Every element is read unconditionally; a missing element gives a null node and a
            // NullReferenceException, so writer and reader must stay in step despite the
            // "optional" wording.
            MachineName = n.InnerText;
            n = node.SelectSingleNode("command");
            CommandLine = n.InnerText;
            n = node.SelectSingleNode("arguments");
            Arguments.ReadFromXml(n);

            //read optional data of which there is a default value
            n = node.SelectSingleNode("jobNumber");
            // JobNumber is restored from the packet even though it is otherwise set only through
            // constructors.
            JobNumber = Int32.Parse(n.InnerText);
            n = node.SelectSingleNode("subJobNumber");
            SubJobId = Int32.Parse(n.InnerText);
            n = node.SelectSingleNode("workingDirectory");
            WorkingDirectory = n.InnerText;
            n = node.SelectSingleNode("errorMessage");
            ErrorMessage = n.InnerText;
            n = node.SelectSingleNode("outputFile");
            OutputFile = n.InnerText;
            n = node.SelectSingleNode("errorFile");
            ErrorFile = n.InnerText;
            n = node.SelectSingleNode("environment");
            // The dictionary reads into the existing instance, so the default constructor must
            // have created it before ReadFromXml is called.
            Environment.ReadFromXml(n);

            return this;
        }

        /// <summary>
        /// The terminator for instances of this class (optional data at the end of a serialized instance of this class)
        /// </summary>
        public override Byte[] PacketDataFinisher
        {
            get
            {
                // Marks the end of a serialised ProcessRequest in the byte stream; the text must
                // match between sender and receiver.
                return Encoding.UTF8.GetBytes("<<EndOfLaunchProcessData>>");
            }
        }
    }
}
