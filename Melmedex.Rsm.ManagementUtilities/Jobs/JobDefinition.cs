using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities.Jobs
{
    /// <summary>
    /// Equality and hashing go through ToString, so two definitions are equal only when their
    /// string forms match.
    /// </summary>
    [Serializable]
    public class JobDefinition : AbstractXmlSerializer, IEquatable<JobDefinition>
    {
        private const string TopLevelTag = "JobDefinition";
        private readonly Dictionary<string, string> _environment = new Dictionary<string, string>();
        private Queue _queue;
        private ClusterConfiguration _configuration;
        private JobRuntimeInformation _runtimeInfo;

        public JobDefinition()
        {
            // Defaults to the local host name; reading XML overwrites it with the submitting
            // machine.
            ClientMachine = Dns.GetHostName();
            // XML reading replaces this default with a definition built from the stored node.
            FileHandlingDefinition = new FileHandlingDefinition(true, true);

            CommandsXmlFileName = "commands.xml";
        }

        // This is used internally to cache the job definition in the local machine.  This is set only from the "Snapshot" and is not inteded to be set from the outside.  While they can be set they will be overwritten.
        public string StorageId { get; internal set; }

        public string ClientMachine { get; internal set; }

        // Required Settable fields
        /// Used to display the name on the list of jobs 
        public string DisplayName { get; set; }

        /// <summary>
        /// Product specific string to handle the job
        /// </summary>
        public string JobType { get; set; }

        // This is the 'JobName' to give to the job - Based on our Job Name restrictions.  This can be null in which case the DisplayName will be used.
        public string JobName { get; set; }

        /// <summary>
        /// Product specific template, used by the JobManager to know 
        /// what job template to use when executing the job.  When null the product and version based
        /// on the client directory will be used.  See JobSubmission.cs
        /// </summary>
        public string Template { get; set; }

        // Required Fields
        public string ClientDirectory { get; set; }

        public string ClientDataStore { get; set; }
        public string CommandsXmlFileName { get; set; }

        // Configuration to determine how files are transferred and/or if native cluster staging support is used
        public FileHandlingDefinition FileHandlingDefinition { get; set; }

        #region Runtime Information (Readonly)

        public string RuntimeOwner
        {
            // Before runtime information exists the owner reads as "N/A" rather than null, unlike
            // the other runtime properties.
            get { return _runtimeInfo == null ? "N/A" : _runtimeInfo.Owner; }
        }

        /// <summary> Only valid after job has been queued.  Should not be serialized.  Representation of the client directory in the job staging directory </summary>
        public string RuntimeStagingDirectory
        {
            get { return (_runtimeInfo == null) ? null : _runtimeInfo.StagingDirectory; }
        }

        /// <summary> Only valid after job has been queued.  Should not be serialized.  Representation of the client directory in the job staging directory visible from the master node </summary>
        public string RuntimeAlternateStagingDirectory
        {
            get { return (_runtimeInfo == null) ? null : _runtimeInfo.AlternateStagingDirectory; }
        }

        /// <summary> Only valid after job has been queued.  Should not be serialized.  Based on the FileHandlingDefinition set at creation and any overrides assigned by the runtime </summary>
        public FileTransferOption RuntimeFileTransferOption
        {
            get { return (_runtimeInfo == null) ? FileTransferOption.None : _runtimeInfo.FileTransferOption; }
        }

        /// <summary> Only valid after job has been queued.  Should not be serialized </summary>
        public string RuntimeFileTransferDestinationMachine
        {
            get { return (_runtimeInfo == null) ? null : _runtimeInfo.FileTransferDestinationMachine; }
        }

        /// <summary> Only valid after job has been queued.  Should not be serialized.  Directory sharing determined by the cluster scheduler. </summary>
        public bool RuntimeDirectorySharing
        {
            get { return ((_runtimeInfo != null) && _runtimeInfo.DirectorySharing); }
        }

        public bool RuntimeUsingLocalScratch
        {
            get { return ((_runtimeInfo != null) && _runtimeInfo.IsUsingLocalScratch); }
        }

        internal JobRuntimeInformation RuntimeSettings
        {
            get { return _runtimeInfo; }
            set { _runtimeInfo = value; }
        }

        #endregion

        #region Setting Job Queue and Snapshot

        /// <summary>
        /// The configuration snapshot wins over the queue's configuration name; with neither set
        /// this throws, so Validate also throws here rather than raising its ArgumentException.
        /// </summary>
        public string ClusterConfigurationName
        {
            get
            {
                if (_configuration != null)
                {
                    return _configuration.Name;
                }
                if (_queue != null)
                {
                    return _queue.ClusterConfigurationName;
                }
                throw new InvalidOperationException(Message.Format("Configuration Name is not defined."));
            }
        }

        /// <summary>
        /// Throws when no queue is set, so callers that only probe for a queue must catch it.
        /// </summary>
        public string QueueName
        {
            get
            {
                if (_queue != null)
                {
                    return _queue.Name;
                }
                throw new InvalidOperationException(Message.Format("Queue is not defined."));
            }
        }

        /// <summary> Required.  This defines where the job is to be placed in the job queue and what configuration to use </summary>
        public Queue Queue
        {
            get
            {
                if (_queue == null)
                {
                    throw new InvalidOperationException(Message.Format("Queue is not defined."));
                }
                return _queue;
            }
            // The queue can be assigned once; the setter also marks the given Queue read-only,
            // which affects any other holder of that same instance.
            set
            {
                if (_queue != null)
                {
                    throw new InvalidOperationException(Message.Format("Queue has already been defined."));
                }
                if (value == null)
                {
                    throw new ArgumentNullException(SystemMessage.Format("new queue value is null"));
                }
                _queue = value;
                _queue.ReadOnly = true;
            }
        }

        /// <summary>
        /// Readonly.
        /// Snapshot of the configuration used by the queue.  If the user has overrides on the default configuration the overrides will be used
        /// when the job is executed.  This insures the job is always executed with the configuration at the time the job was submitted.
        /// </summary>
        public ClusterConfiguration ClusterConfiguration
        {
            get
            {
                if (_configuration == null)
                    throw new InvalidOperationException(Message.Format("ClusterConfiguration snapshot is not defined."));
                return _configuration;
            }
            // Replacement is refused only when the current snapshot is read-only. A null value
            // fails with NullReferenceException on the ReadOnly assignment after _configuration
            // was already cleared.
            set
            {
                if (_configuration != null && _configuration.ReadOnly)
                {
                    throw new InvalidOperationException(Message.Format("ClusterConfiguration snapshot has already been defined."));
                }
                _configuration = value;
                _configuration.ReadOnly = true;
            }
        }
        #endregion

        /// <summary>
        /// Add environment variables to this job
        /// </summary>
        /// <param name="environmentVariables">variables to add/update</param>
        public void AddOrUpdateEnvironmentVariables(IDictionary<string, string> environmentVariables)
        {
            foreach (var kvp in environmentVariables)
            {
                AddOrUpdateEnvironmentVariable(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Add an environment variable to this job
        /// </summary>
        public void AddOrUpdateEnvironmentVariable(string name, string value)
        {
            // Null or empty names throw ArgumentNullException even for an empty string, matching
            // the other environment methods.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Null or empty values are ignored rather than stored, so this cannot be used to blank
            // an existing variable; use RemoveEnvironmentVariable.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            if (_environment.ContainsKey(name))
            {
                _environment[name] = value;
                return;
            }

            _environment.Add(name, value);
        }

        /// <summary>
        /// Remove environment variable from the job
        /// </summary>
        /// <param name="name">name of vairable to remove</param>
        public void RemoveEnvironmentVariable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (!_environment.ContainsKey(name))
            {
                return;
            }

            _environment.Remove(name);
        }

        /// <summary>
        /// Removes all environment variables from the job
        /// </summary>
        public void ClearEnvironment()
        {
            _environment.Clear();
        }

        /// <summary>
        /// Get environment variable
        /// </summary>
        /// <param name="name">name of variable to get</param>
        public string GetEnvironmentVariable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (_environment.ContainsKey(name))
            {
                return _environment[name];
            }

            return null;
        }

        /// <summary>
        /// Readonly collection of environment variables
        /// </summary>
        public ReadOnlyDictionary<string, string> Environment
        {
            // Wraps the live dictionary, so later changes to the job's environment show through an
            // instance already handed out.
            get { return new ReadOnlyDictionary<string, string>(_environment); }
        }

        protected override string TopLevelXmlTag
        {
            get
            {
                return TopLevelTag;
            }
        }

        /// <summary>
        /// Reads schema versions 1 to 3: storageId is required only from version 3 and
        /// clientDataStore only from version 2. Queue, configuration and runtime are assigned
        /// straight to the fields, so the read-only rules of their setters are not applied here.
        /// </summary>
        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelTag) throw new XmlException(Message.Format("Invalid top level tag.  Expected JobDefinition"));
            int version = SchemaVersion(xmlNode);

            // supported versions are 1 to 3
            if ((version < 1) || (version > 3)) throw new XmlException("Invalid schema version");

            // clientMachine
            var node = xmlNode.SelectSingleNode("clientMachine");
            if (node == null) throw new XmlException(Message.Format("clientMachine tag not found"));
            ClientMachine = node.InnerText;

            // storageId
            node = xmlNode.SelectSingleNode("storageId");
            if (node == null && version > 2) throw new XmlException(Message.Format("storageId tag not found"));
            if (node != null)
            {
                StorageId = node.InnerText;
            }

            // clientDirectory
            node = xmlNode.SelectSingleNode("clientDirectory");
            if (node == null) throw new XmlException(Message.Format("clientDirectory tag not found"));
            ClientDirectory = node.InnerText;

            if (version > 1)
            {
                // clientDataStore
                node = xmlNode.SelectSingleNode("clientDataStore");
                if (node == null) throw new XmlException(Message.Format("clientDataStore tag not found"));
                ClientDataStore = node.InnerText;
            }

            // displayName
            node = xmlNode.SelectSingleNode("displayName");
            if (node == null) throw new XmlException(Message.Format("displayName tag not found"));
            DisplayName = node.InnerText;

            // jobType
            node = xmlNode.SelectSingleNode("jobType");
            if (node == null) throw new XmlException(Message.Format("jobType tag not found"));
            JobType = node.InnerText;

            // optional template
            node = xmlNode.SelectSingleNode("template");
            if (node != null)
            {
                Template = node.InnerText;
            }

            // optional jobName
            node = xmlNode.SelectSingleNode("jobName");
            if (node != null)
            {
                JobName = node.InnerText;
            }

            // commandsXmlFileName
            node = xmlNode.SelectSingleNode("commandsXmlFileName");
            if (node == null) throw new XmlException(Message.Format("commandsXmlFileName tag not found"));
            CommandsXmlFileName = node.InnerText;

            // FileHandlingDefinition
            node = xmlNode.SelectSingleNode("FileHandlingDefinition");
            if (node == null) throw new XmlException(Message.Format("{0} tag not found", "FileHandlingDefinition"));
            // Both flags false here; the values come from the node read next, unlike the true/true
            // defaults of the constructor.
            FileHandlingDefinition = new FileHandlingDefinition(false, false);
            FileHandlingDefinition.FromTopLevelXmlNode(node);

            // Queue
            node = xmlNode.SelectSingleNode("Queue");
            if (node != null)
            {
                var queue = new Queue();
                queue.FromTopLevelXmlNode(node);
                _queue = queue;
            }

            // ClusterConfiguration
            node = xmlNode.SelectSingleNode("ClusterConfiguration");
            if (node != null)
            {
                // The "temp" name is expected to be replaced by the name read from the node.
                var configuration = new ClusterConfiguration("temp");
                configuration.FromTopLevelXmlNode(node);
                _configuration = configuration;
            }

            // RuntimeInformation
            node = xmlNode.SelectSingleNode("RuntimeInformation");
            if (node != null)
            {
                var runtime = new JobRuntimeInformation();
                runtime.FromTopLevelXmlNode(node);
                _runtimeInfo = runtime;
            }

            // Environment
            _environment.Clear();
            var environmentNodes = xmlNode.SelectNodes("environment");
            if (environmentNodes != null)
            {
                foreach (XmlNode envNode in environmentNodes)
                {
                    if (envNode.Attributes != null && (envNode.Attributes["name"] != null))
                    {
                        string name = envNode.Attributes["name"].InnerText;
                        string value = envNode.InnerText;
                        // Existing variables are cleared before loading, and a name repeated in
                        // the file keeps its last value. Empty values are kept here although
                        // AddOrUpdateEnvironmentVariable would drop them.
                        _environment[name] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Always writes version 3, which FromTopLevelXmlNode requires to carry storageId; it is
        /// written even when StorageId is null.
        /// </summary>
        public override void ToXmlWriter(XmlTextWriter xml)
        {
            // version is set with the release, currently version 3
            xml.WriteStartElement(TopLevelTag);
            xml.WriteAttributeString("version", "3");

            xml.WriteElementString("displayName", DisplayName);
            xml.WriteElementString("clientMachine", ClientMachine);
            xml.WriteElementString("clientDirectory", ClientDirectory);
            xml.WriteElementString("clientDataStore", ClientDataStore);
            xml.WriteElementString("jobType", JobType);
            xml.WriteElementString("storageId", StorageId);

            if (!string.IsNullOrWhiteSpace(JobName))
            {
                xml.WriteElementString("jobName", JobName);     // optional
            }

            if (!string.IsNullOrEmpty(Template))
            {
                xml.WriteElementString("template", Template);   // optional
            }

            xml.WriteElementString("commandsXmlFileName", CommandsXmlFileName);

            // Queue information if it exists, it will be null when setting the queue locally
            if (_queue != null)
            {
                _queue.ToXmlWriter(xml);
            }

            // ClusterConfiguration information if it exists, it will be null when setting the queue locally
            if (_configuration != null)
            {
                _configuration.ToXmlWriter(xml);
            }

            // Runtime information set by the jobmanager once the job is checked for suitable host.  Exists after the job has been queued
            if (_runtimeInfo != null)
            {
                _runtimeInfo.ToXmlWriter(xml);
            }

            // Throws NullReferenceException if FileHandlingDefinition was set to null.
            FileHandlingDefinition.ToXmlWriter(xml);

            // Environment Variable
            foreach (var env in _environment)
            {
                xml.WriteStartElement("environment");
                xml.WriteAttributeString("name", env.Key);
                xml.WriteString(env.Value);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        /// <summary>
        /// Fallback definition with a placeholder queue. JobType and CommandsXmlFileName stay at
        /// their defaults, so it does not pass Validate.
        /// </summary>
        internal static JobDefinition SafeJobDefinition()
        {
            return new JobDefinition
            {
                DisplayName = "SafeJobDefinition",
                JobName = "SafeJobDefinition",
                ClientDirectory = System.Environment.CurrentDirectory,
                FileHandlingDefinition = new FileHandlingDefinition(),
                Queue = new Queue("UndefinedQueue", "undefined", "undefined", ClusterType.Null, false)
            };
        }

        internal static JobDefinition CreateFromFile(string filePath)
        {
            var definition = new JobDefinition();
            definition.FromXmlFile(filePath);
            return definition;
        }

        /// <summary>
        /// Verify the job definition is valid
        /// </summary>
        /// <param name="jobDefinition"></param>
        public static void Validate(JobDefinition jobDefinition)
        {
            // Checks run in order and stop at the first failure. The queue and configuration names
            // throw InvalidOperationException when undefined, not ArgumentException.
            if (string.IsNullOrEmpty(jobDefinition.DisplayName)) throw new ArgumentException("empty DisplayName");
            if (string.IsNullOrEmpty(jobDefinition.JobType)) throw new ArgumentException("empty JobType");
            if (string.IsNullOrEmpty(jobDefinition.ClientDirectory)) throw new ArgumentException("empty ClientDirectory");
            if (string.IsNullOrEmpty(jobDefinition.ClientMachine)) throw new ArgumentException("empty ClientMachine");
            if (string.IsNullOrEmpty(jobDefinition.QueueName)) throw new ArgumentException("empty QueueName");
            if (string.IsNullOrEmpty(jobDefinition.ClusterConfigurationName)) throw new ArgumentException("empty ClusterConfigurationName");
            if (string.IsNullOrEmpty(jobDefinition.CommandsXmlFileName)) throw new ArgumentException("empty CommandsXmlFileName");

            Utilities.ValidateJobName(jobDefinition.JobName);

            if (jobDefinition.FileHandlingDefinition == null)
            {
                throw new ArgumentException("FileHandlingDefinition is null");
            }
        }

        /// <summary>
        ///  Checks whether 2 job definitions are the same
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>Returns true is the specified object is equal to the current object; otherwise false.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((JobDefinition)obj);
        }

        /// <summary>
        /// Compares 2 JobDefinitions
        /// </summary>
        /// <param name="other">The JobDefinition to compare with the current JobDefinition</param>
        /// <returns>True if the other JobDefinition is equal using the comparison below</returns>
        public bool Equals(JobDefinition other)
        {
            // Throws NullReferenceException when other is null, unlike Equals(object).
            return string.Equals(ToString(), other.ToString());
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
