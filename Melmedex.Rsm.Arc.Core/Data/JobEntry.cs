/*
 * Represents one submitted job: its command, arguments, environment, requested and assigned
 * machine resources, process ids, status and times. It serializes all of this to and from XML for
 * packet transfer. The numbered constructor expands job-id tokens in the output and error file
 * names, or builds default names from the job number, with -1 meaning no number yet. Status drives
 * IsTerminal, which decides whether EndTime is written and read back. Sub-job ids are handed out
 * under a lock shared by every instance, and CopyTo moves state onto another instance by
 * assignment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Arc.Core.Data
{
    public class JobEntry : AbstractPacketDataHandler<JobEntry>, IJobEntry, ISubmittableJobEntry, ILaunchProcess, IProcessInfo, IPostRequestEntry
    {
        /// <summary>
        /// Static, so this one lock serializes GetSubJobIdAndIncrement across every JobEntry, not
        /// just calls on the same job.
        /// </summary>
        private static readonly Object SubJobIdLock = new Object();

        /// <summary>
        /// Gives every property a non-null starting value so that WriteToXml and ReadFromXml can
        /// run on a fresh instance. Arguments and Environment must exist here because ReadFromXml
        /// fills them in place rather than replacing them.
        /// </summary>
        public JobEntry()
        {
            JobProcessIds = new List<DataEntityPair<ConvertibleList>>();
            // -1 marks a job with no number yet; the full constructor and
            // ExpandSpecialCharactersInFileName both test for it.
            JobNumber = -1;
            SubJobEntryCount = 0;

            Status = JobStatus.NotFound;
            Queue = string.Empty;
            AliasName = string.Empty;
            UserName = string.Empty;
            CommandLine = string.Empty;
            Arguments = new ConvertibleList();
            WorkingDirectory = string.Empty;
            OutputFile = string.Empty;
            ErrorFile = string.Empty;
            ErrorMessage = string.Empty;
            // Starts as an empty read-only list, so IsDistributedToMultipleMachines is false and
            // MasterNode throws until resources are assigned.
            AssignedResources = new List<DataEntityPair<MachineResources>>().AsReadOnly();
            RequestedResources = new MachineResources();
            Distribution = DistributionMode.None;

            JobStopEvent = null;
            // Local time. EndTime stays DateTime.MinValue until it is set, and it is only
            // serialized once the job is terminal.
            SubmissionTime = DateTime.Now;
            EndTime = DateTime.MinValue;
            AreResourcesReclaimed = false;

            Environment = new ConvertibleDictionary();
        }

        /// <summary>
        /// Only sets the number; the output and error names stay empty because the name-building
        /// logic lives in the full constructor.
        /// </summary>
        public JobEntry(int jobNumber)
            : this()
        {
            JobNumber = jobNumber;
            
        }

        /// <summary>
        /// Builds an unnumbered entry with job number -1, an empty user name and the current time.
        /// Output and error names therefore keep any #JobId, #J or %J tokens unexpanded, and stay
        /// empty when not given.
        /// </summary>
        public JobEntry(string queue, string alias, string command, ConvertibleList arguments, string workingDirectory,
                        string outputFile, string errorFile, MachineResources requestedResources, DistributionMode distributedMode, ConvertibleDictionary environment)
            : this(-1, queue, alias, command, arguments, workingDirectory, outputFile, errorFile, string.Empty, requestedResources, distributedMode, DateTime.Now, environment)
        {
            
        }

        public JobEntry(int jobNumber, string queue, string alias, string commandLine, ConvertibleList arguments, string workingDirectory,
                        string outputFile, string errorFile, string userName, MachineResources requestedResources, 
            DistributionMode distributedMode, DateTime submissionTime, ConvertibleDictionary environment)
            : this()
        {
            // Must be assigned before the file names below, because
            // ExpandSpecialCharactersInFileName reads JobNumber.
            JobNumber = jobNumber;
            Queue = queue;
            AliasName = alias;
            CommandLine = commandLine;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
            Distribution = distributedMode;
            UserName = userName;
            RequestedResources = requestedResources;
            SubmissionTime = submissionTime;
            Environment = environment;
            // Example: job 42 with outputFile "run_%J.log" gives "run_42.log", and with a blank
            // outputFile gives "42.Output". With job -1 and a blank name, OutputFile keeps the
            // empty string set by this().
            if (!String.IsNullOrWhiteSpace(outputFile))
            {
                OutputFile = ExpandSpecialCharactersInFileName(outputFile);
            }
            else if (jobNumber != -1)
            {
                // building output name.
                OutputFile = String.Format("{0}.Output", jobNumber);
            }
            if (!String.IsNullOrWhiteSpace(errorFile))
            {
                ErrorFile = ExpandSpecialCharactersInFileName(errorFile);
            }
            else if (jobNumber != -1)
            {
                // building error name.
                ErrorFile = String.Format("{0}.Error", jobNumber);
            }
        }

        public List<DataEntityPair<ConvertibleList>> JobProcessIds
        {
            get;
            set;
        }

        public int JobNumber
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies how many subjobs exist. This number represents the total amount of
        /// subjobs submitted as one job, eventually only one subjob is running at a time.
        /// (computed addition internally only).
        /// </summary>
        public int SubJobEntryCount
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies the Status of this job.
        /// </summary>
        public JobStatus Status
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies the Queue for the job.
        /// </summary>
        public string Queue
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies the alias of the job
        /// </summary>
        public string AliasName
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies the user who submitted the job
        /// </summary>
        public string UserName
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifics the command to be run
        /// </summary>
        public string CommandLine
        {
            get;
            protected set;
        }

        /// <summary>
        /// Specifics the arguments for launched command
        /// </summary>
        public ConvertibleList Arguments
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifics the working directory to be used when launching commands
        /// </summary>
        public string WorkingDirectory
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies the output file location
        /// </summary>
        public string OutputFile
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies the error file to write errors to
        /// </summary>
        public string ErrorFile
        {
            get;
            protected set;
        }
        public string ErrorMessage
        {
            get;
            set;
        }
        /// <summary>
        /// Specifies the time the job was submitted.
        /// </summary>
        public DateTime SubmissionTime
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies the master or list of masters designated to run this job
        /// </summary>
        public ReadOnlyCollection<DataEntityPair<MachineResources>> AssignedResources
        {
            get;
            set;
        }
        /// <summary>
        /// Specifics the distribution mode for a job
        /// </summary>
        public DistributionMode Distribution
        {
            get;
            protected set;
        }
        /// <summary>
        /// Specifies the requested resources.
        /// </summary>
        public MachineResources RequestedResources
        {
            get;
            protected set;
        }

        /// <summary>
        /// Returns the Key of the first assigned pair. Enumerable.First throws
        /// InvalidOperationException when AssignedResources is empty, as it is after the default
        /// constructor.
        /// </summary>
        public string MasterNode
        {
            get 
            { 
                return AssignedResources.First().Key; 
            }
        }

        /// <summary>
        /// The machine a job stands for is its master node.
        /// </summary>
        string IProcessInfo.MachineName
        {
            get { return MasterNode; }
        }

        /// <summary>
        /// Determines if the job should be in a terminal state
        /// </summary>
        public bool IsTerminal
        {
            get
            {
                // WriteToXml and ReadFromXml use this to decide whether EndTime is written and
                // parsed, so Status must be set before EndTime is read.
                return Status == JobStatus.Failed || Status == JobStatus.CouldntStart || 
                       Status == JobStatus.Cancelled || Status == JobStatus.Finished || 
                       Status == JobStatus.History;
            }
        }

        /// <summary>
        /// Determines if the job is distributed to more than 1 machine
        /// </summary>
        public bool IsDistributedToMultipleMachines
        {
            get
            {
                return AssignedResources.Count > 1;
            }
        }

        /// <summary>
        /// When this event is set, then the job is to be stopped.
        /// </summary>
        public ManualResetEvent JobStopEvent { get; set; }

        /// <summary>
        /// Determines if the job's resources have been reclaimed
        /// </summary>
        public bool AreResourcesReclaimed { get; set; }

        public DateTime EndTime { get; set; }

        public ConvertibleDictionary Environment { get; set; }

        /// <summary>
        /// Copies by assignment, so reference-typed members such as JobProcessIds, Arguments,
        /// Environment and JobStopEvent are shared with the copy. An in-place change through either
        /// instance shows in both. JobNumber is not transferred; the copy keeps its own.
        /// </summary>
        public void CopyTo(JobEntry copy)
        {
            copy.JobProcessIds = JobProcessIds;
            copy.Status = Status;
            copy.ErrorMessage = ErrorMessage;
            copy.AssignedResources = AssignedResources;
            copy.JobStopEvent = JobStopEvent;
            copy.AreResourcesReclaimed = AreResourcesReclaimed;
            copy.EndTime = EndTime;
            copy.Environment = Environment;
            copy.SubJobEntryCount = SubJobEntryCount;
            copy.Queue = Queue;
            copy.AliasName = AliasName;
            copy.UserName = UserName;
            copy.CommandLine = CommandLine;
            copy.Arguments = Arguments;
            copy.WorkingDirectory = WorkingDirectory; 
            copy.OutputFile = OutputFile;
            copy.ErrorFile = ErrorFile;
            copy.SubmissionTime = SubmissionTime;
            copy.Distribution = Distribution;
            copy.RequestedResources = RequestedResources;
        }


        /// <summary>
        /// Pre-increment: with a count of 0 the first call returns 1 and leaves the count at 1, so
        /// the returned id always equals the stored count.
        /// </summary>
        public int GetSubJobIdAndIncrement()
        {
            lock (SubJobIdLock)
            {
                return ++SubJobEntryCount;
            }
        }

        /// <summary>
        /// Writes the job number as an attribute on the current element and everything else as
        /// child elements, in the layout ReadFromXml expects. Times use the invariant "G" format,
        /// which carries no fractional seconds.
        /// </summary>
        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            writer.WriteAttributeString("jobNumber", JobNumber.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("subJobCount", SubJobEntryCount.ToString(CultureInfo.InvariantCulture));
            // string.ToString(IFormatProvider) returns the same string, so a null property throws
            // NullReferenceException here; the default constructor's empty strings prevent that.
            writer.WriteElementString("userName", UserName.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("status", Status.ToString());
            writer.WriteElementString("submissionTime", SubmissionTime.ToString("G", CultureInfo.InvariantCulture));
            // A non-terminal job gets an empty element, which ReadFromXml turns back into
            // DateTime.MinValue.
            writer.WriteElementString("endTime", IsTerminal ? EndTime.ToString("G", CultureInfo.InvariantCulture) : String.Empty);
            writer.WriteElementString("errorMessage", ErrorMessage.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("queue", Queue.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("alias", AliasName.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("command", CommandLine.ToString(CultureInfo.InvariantCulture));
            writer.WriteStartElement("arguments");
            Arguments.WriteToXml(writer);
            writer.WriteEndElement();

            writer.WriteElementString("workingDirectory", WorkingDirectory.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("outputFile", OutputFile.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("errorFile", ErrorFile.ToString(CultureInfo.InvariantCulture));

            writer.WriteElementString("distribution", Distribution.ToString());

            writer.WriteElementString("reclaimedResources", AreResourcesReclaimed.ToString(CultureInfo.InvariantCulture));

            // Uses the one-argument overload, which never writes the available flag for requested
            // resources.
            writer.WriteStartElement("requestedResources");
            RequestedResources.WriteToXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("processIds");
            // Each pair goes in its own processId element, which ReadFromXml reads back one by
            // one.
            foreach(DataEntityPair<ConvertibleList> pair in JobProcessIds)
            {
                writer.WriteStartElement("processId");
                pair.WriteToXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("assignedResources");
            foreach(DataEntityPair<MachineResources> pair in AssignedResources)
            {
                writer.WriteStartElement("resource");
                pair.WriteToXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("environment");
            // Of the nested writes in this method, only the Environment call receives
            // writeDisklessData.
            Environment.WriteToXml(writer, writeDisklessData);
            writer.WriteEndElement();

        }

        /// <summary>
        /// Fills this instance from a node written by WriteToXml and returns it for chaining. Most
        /// child elements are dereferenced straight away, so a missing one throws
        /// NullReferenceException. submissionTime, endTime and reclaimedResources have defaults
        /// instead.
        /// </summary>
        public override JobEntry ReadFromXml(XmlNode node)
        {
            if (node.Attributes == null)
            {
                throw new XmlSyntaxException("Xml Data from JobEntry is incorrect: entry expected to have jobNumber attribute but has no attributes");
            }
            // Takes the first attribute, which is where WriteToXml places jobNumber.
            JobNumber = int.Parse(node.Attributes[0].InnerText);
            XmlNode entry = node.SelectSingleNode("userName");
            UserName = entry.InnerText;
            entry = node.SelectSingleNode("subJobCount");
            // Restoring the count lets later GetSubJobIdAndIncrement calls continue from the saved
            // value instead of restarting at 1.
            SubJobEntryCount = int.Parse(entry.InnerText);
            entry = node.SelectSingleNode("status");
            // Case-insensitive parse of the name written by Status.ToString(); an unknown name
            // makes Enum.Parse throw ArgumentException.
            Status = (JobStatus)Enum.Parse(typeof(JobStatus), entry.InnerText, true);
            entry = node.SelectSingleNode("submissionTime");
            // A missing element falls back to the current time.
            SubmissionTime = entry != null ? DateTime.ParseExact(entry.InnerText, "G", CultureInfo.InvariantCulture) : DateTime.Now;
            entry = node.SelectSingleNode("endTime");
            // Depends on Status having been read above. For a non-terminal job, or an empty or
            // missing element, EndTime is DateTime.MinValue.
            EndTime = (entry != null && !string.IsNullOrWhiteSpace(entry.InnerText) && IsTerminal) ? DateTime.ParseExact(entry.InnerText, "G", CultureInfo.InvariantCulture) : DateTime.MinValue;       
            entry = node.SelectSingleNode("errorMessage");
            ErrorMessage = entry.InnerText;

            entry = node.SelectSingleNode("queue");
            Queue = entry.InnerText;
            entry = node.SelectSingleNode("alias");
            AliasName = entry.InnerText;
            entry = node.SelectSingleNode("command");
            CommandLine = entry.InnerText;
            // Fills the existing ConvertibleList in place rather than creating a new one.
            Arguments.ReadFromXml(node.SelectSingleNode("arguments"));
            entry = node.SelectSingleNode("workingDirectory");
            WorkingDirectory = entry.InnerText;
            entry = node.SelectSingleNode("outputFile");
            OutputFile = entry.InnerText;
            entry = node.SelectSingleNode("errorFile");
            ErrorFile = entry.InnerText;

            entry = node.SelectSingleNode("distribution");
            Distribution = (DistributionMode)Enum.Parse(typeof(DistributionMode), entry.InnerText, true);

            entry = node.SelectSingleNode("reclaimedResources");
            // A missing element counts as reclaimed (true).
            AreResourcesReclaimed = entry == null || Boolean.Parse(entry.InnerText);

            entry = node.SelectSingleNode("requestedResources");
            // A new MachineResources replaces the old one, so its available flag starts true
            // unless the XML carries it.
            RequestedResources = new MachineResources().ReadFromXml(entry);

            entry = node.SelectSingleNode("processIds");
            XmlNodeList nodeList = entry.SelectNodes("processId");
            // Built in a local list and assigned at the end, replacing the current process ids
            // rather than appending to them.
            List<DataEntityPair<ConvertibleList>> tempPids = new List<DataEntityPair<ConvertibleList>>();
            if (nodeList != null)
                foreach (XmlNode innerNode in nodeList)
                {
                    tempPids.Add(new DataEntityPair<ConvertibleList>().ReadFromXml(innerNode));
                }
            JobProcessIds = tempPids;

            entry = node.SelectSingleNode("assignedResources");
            nodeList = entry.SelectNodes("resource");
            List<DataEntityPair<MachineResources>> assignedResources = new List<DataEntityPair<MachineResources>>();
            if (nodeList != null)
                foreach (XmlNode innerNode in nodeList)
                {
                    assignedResources.Add(new DataEntityPair<MachineResources>().ReadFromXml(innerNode));
                }
            // Wrapped read-only to match the property type; order and duplicates are kept as they
            // appear in the XML.
            AssignedResources = assignedResources.AsReadOnly();

            entry = node.SelectSingleNode("environment");
            // Filled in place, like Arguments.
            Environment.ReadFromXml(entry);

            return this;
        }

        #region Private Helper Methods

        /// <summary>
        /// Replaces job-id tokens only when the entry has a number; with -1 the name comes back
        /// unchanged.
        /// </summary>
        private string ExpandSpecialCharactersInFileName(string fileName)
        {
            string returnFileName = fileName;
            if (JobNumber != -1)
            {
                // #JobId must be replaced before #J, otherwise "#JobId" for job 42 would become
                // "42obId".
                returnFileName = returnFileName.Replace("#JobId", JobNumber.ToString(CultureInfo.InvariantCulture));
                returnFileName = returnFileName.Replace("#J", JobNumber.ToString(CultureInfo.InvariantCulture));
                returnFileName = returnFileName.Replace("%J", JobNumber.ToString(CultureInfo.InvariantCulture));
            }
            return returnFileName;
        }

        #endregion

        public override byte[] PacketDataFinisher
        {
            get
            {
                // A new byte array is created on every read of this property.
                return Encoding.UTF8.GetBytes("<<EndOfJobEntryData>>");
            }
        }
    }
}
