using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// Represents a configuration for an RSM job submission 
    /// to a compute server or cluster
    /// </summary>
    [Serializable]
    public class ClusterConfiguration : ClusterDefinition, IEquatable<ClusterConfiguration>
    {
        internal const string TopLevelTag = "ClusterConfiguration";

        private string _stagingDirectory;
        private string _networkStagingDirectory;
        private string _localScratchDirectory;
        private readonly Dictionary<string, string> _clusterSettings = new Dictionary<string, string>();
        private readonly List<string> _directoryMappings = new List<string>();
        private bool _useSshForLinuxMpi = true;
        private bool _deleteStagingDirectory = false;
        private string _nativeSubmitOptions;

        /// <summary>
        /// Constructor which sets the name of the cluster configuration to 
        /// the given name
        /// </summary>
        /// <param name="name">The name of the cluster configuration</param>
        public ClusterConfiguration(string name)
            : base(name)
        { 
        }

        /// <summary>
        /// Constructor which creates a deep clone of the given object
        /// </summary>
        /// <param name="clusterConfigurationToClone">The object to deep clone</param>
        private ClusterConfiguration(ClusterConfiguration clusterConfigurationToClone)
            : base(clusterConfigurationToClone)
        {
            _stagingDirectory = clusterConfigurationToClone._stagingDirectory;
            _networkStagingDirectory = clusterConfigurationToClone._networkStagingDirectory;
            _localScratchDirectory = clusterConfigurationToClone._localScratchDirectory;
            _useSshForLinuxMpi = clusterConfigurationToClone._useSshForLinuxMpi;
            _deleteStagingDirectory = clusterConfigurationToClone._deleteStagingDirectory;
            _nativeSubmitOptions = clusterConfigurationToClone._nativeSubmitOptions;

            // The entries are copied into this object's own dictionary, so later edits to either
            // object's settings stay separate.
            foreach (KeyValuePair<string, string> entry in clusterConfigurationToClone._clusterSettings)
            {
                _clusterSettings.Add(entry.Key, entry.Value);
            }

            // The mapping strings are copied into a new list, so changes to the clone's list do
            // not affect the source.
            _directoryMappings.AddRange(clusterConfigurationToClone._directoryMappings);
        }

        /// <summary>
        /// The shared staging directory (read/write)
        /// </summary>
        public string StagingDirectory
        {
            get { return _stagingDirectory; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                }
                _stagingDirectory = value;
            }
        }

        /// <summary>
        /// The network staging directory (read/write)
        /// </summary>
        public string NetworkStagingDirectory
        {
            get { return _networkStagingDirectory; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                }
                _networkStagingDirectory = value;
            }
        }

        /// <summary>
        /// The local staging directory according to the transfer option:
        /// staging directory for NativeRsm and External and network staging
        /// directory for other transfer options.
        /// Used by internal RSM classes only.
        /// </summary>
        internal string InternalStagingDirectory
        {
            get
            {
                // NativeRsm and External use StagingDirectory. NativeOS and None fall through to
                // NetworkStagingDirectory.
                return FileTransferOption == FileTransferOption.NativeRsm || FileTransferOption == FileTransferOption.External
                    ? StagingDirectory
                    : NetworkStagingDirectory;
            }
        }


        /// <summary>
        /// The local scratch directory that's used if the client machine is also a
        /// cluster node or if the client and machine are accessing a shared path via
        /// the same local path (read/write)
        /// </summary>
        public string LocalScratchDirectory
        {
            get { return _localScratchDirectory; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                }
                _localScratchDirectory = value;
            }
        }

        /// <summary>
        /// The staging directory to use when using an external protocol for transferring files.
        /// This is the first directory mapping, if there was one specified, or the staging directory otherwise. (read-only)
        /// </summary>
        public string SshStagingDirectory
        {
            get
            {
                // The first mapping takes priority over StagingDirectory, even when
                // StagingDirectory is set.
                if (DirectoryMappings.Count > 0) 
                    return DirectoryMappings[0];
                return StagingDirectory;
            }
        }

        /// <summary>
        /// Indicates whether SSH should be used when calling MPI for Linux jobs (Default = True) (read/write)
        /// It is recommended to use SSH so that the job will behave exactly the same is local jobs.
        /// In some cases however SSH may not work for some users. In that case, RSH can be used instead.
        /// </summary>
        public bool UseSshForLinuxMpi
        {
            get { return _useSshForLinuxMpi; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                }
                _useSshForLinuxMpi = value;
            }
        }
        
        /// <summary>
        /// Indicates whether the staging directory should be deleted after jobs are run
        /// </summary>
        public bool DeleteStagingDirectory
        {
            get { return _deleteStagingDirectory; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                }
                _deleteStagingDirectory = value;
            }
        }

        /// <summary>
        /// The general native submit options for commands going to the cluster.
        /// (read/write)
        /// </summary>
        public string NativeSubmitOptions
        {
            get { return _nativeSubmitOptions; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                }
                _nativeSubmitOptions = value;
            }
        }

        /// <summary>
        /// Adds the given native setting and value to the cluster configuration
        /// </summary>
        /// <param name="settingName">The name of the setting to add</param>
        /// <param name="setting">The setting to add</param>
        public void AddOrUpdateNativeSetting(string settingName, string setting)
        {
            if (String.IsNullOrEmpty(settingName))
            {
                // An empty name is also rejected, even though the exception type says null.
                throw new ArgumentNullException("settingName");
            }
            if (String.IsNullOrEmpty(setting))
            {
                throw new ArgumentNullException("setting");
            }
            if (ReadOnly)
            {
                throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
            }
            // The indexer adds a new name or overwrites an existing one. Names are case-sensitive.
            _clusterSettings[settingName] = setting;
        }

        /// <summary>
        /// Removes a native setting
        /// </summary>
        /// <param name="settingName">The setting to remove</param>
        public void RemoveNativeSetting(string settingName)
        {
            if (String.IsNullOrEmpty(settingName))
            {
                throw new ArgumentNullException("settingName");
            }
            if (ReadOnly)
            {
                throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
            }
            if (!_clusterSettings.ContainsKey(settingName))
                return; // nothing to do
            _clusterSettings.Remove(settingName);
        }

        /// <summary>
        /// Removes all native settings
        /// </summary>
        public void ClearNativeSettings()
        {
            if (ReadOnly)
            {
                throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
            }
            _clusterSettings.Clear();
        }

        /// <summary>
        /// Gets the named (case-sensitive) native setting.
        /// Returns null if the setting does not exist.
        /// </summary>
        /// <param name="settingName">The setting name to retrieve</param>
        public string GetNativeSetting(string settingName)
        {
            if (String.IsNullOrEmpty(settingName))
            {
                throw new ArgumentNullException("settingName");
            }
            // Returns null for a missing name. Stored values are never null or empty, so a null
            // result always means the setting is absent.
            return _clusterSettings.ContainsKey(settingName) ? _clusterSettings[settingName] : null;
        }

        /// <summary>
        /// The name-value pairs of the native settings for this cluster configuration
        /// </summary>
        public Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, string> NativeSettings
        {
            // Each call wraps the live dictionary in a new read-only view.
            get { return new Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, string>(_clusterSettings); }
        }

        /// <summary>
        /// Collection of directory mappings (read-only)
        /// </summary>
        public ReadOnlyCollection<string> DirectoryMappings
        {
            get { return _directoryMappings.AsReadOnly(); }
        }

        /// <summary>
        /// Adds the specified directory mapping.
        /// </summary>
        /// <param name="directory">Mapping to add</param>
        public void AddDirectoryMapping(string directory)
        {
            // Unlike the setters, the mapping methods do not check ReadOnly. Null and duplicate
            // entries are accepted as given.
            _directoryMappings.Add(directory);
        }

        /// <summary>
        /// Removes the specified directory mapping.
        /// If the directory does not exist in the collection,
        /// calling this method has no effect.
        /// </summary>
        /// <param name="directory">Mapping to remove</param>
        public void RemoveDirectoryMapping(string directory)
        {
            // List.Remove deletes only the first matching entry, so later duplicates stay.
            _directoryMappings.Remove(directory);
        }

        /// <summary>
        /// Removes all directory mapping.
        /// </summary>
        public void ClearDirectoryMappings()
        {
            _directoryMappings.Clear();
        }

        /// <summary>
        /// Validate a configuration.
        /// Throws an exception if the configuration is not valid.
        /// </summary>
        /// <param name="config">Object to validate.</param>
        /// <param name="checkWhiteSpace">Should white spaces be checked? (default=false)</param>
        public static void Validate(ClusterConfiguration config, bool checkWhiteSpace = false)
        {
            // Cluster properties are checked first, so a cluster error is reported before any
            // file-transfer error.
            ValidateClusterProperties(config, checkWhiteSpace);
            ValidateFileManagementProperties(config, checkWhiteSpace);
        }

        /// <summary>
        /// Validate cluster properties of a configuration.
        /// Throws an exception if the configuration is not valid.
        /// </summary>
        /// <param name="config">Object to validate.</param>
        /// <param name="checkWhiteSpace">Should white spaces be checked? (default=false)</param>
        public static void ValidateClusterProperties(ClusterDefinition config, bool checkWhiteSpace=false)
        {
            // By default only null or empty counts as missing. When checkWhiteSpace is true,
            // whitespace-only values are rejected too.
            Func<string, bool> isNullOrEmpty = String.IsNullOrEmpty;
            if (checkWhiteSpace)
                 isNullOrEmpty = String.IsNullOrWhiteSpace;

            
            if (isNullOrEmpty(config.Name))
            {
                throw new InvalidOperationException(Message.Format("Name cannot be empty"));
            }

            if (isNullOrEmpty(config.SubmitHost))
            {
                throw new InvalidOperationException(Message.Format("SubmitHost cannot be empty"));
            }

            if (config.ClusterType == Melmedex.Rsm.Utilities.ClusterType.Custom &&
                isNullOrEmpty(config.CustomKeyword))
            {
                throw new InvalidOperationException(Message.Format("CustomKeyword must be set for ClusterType=Custom"));
            }

            if (config.UseExternalProtocol && isNullOrEmpty(config.RemoteAccount))
            {
                throw new InvalidOperationException(Message.Format("RemoteAccount must be set when UseExternalProtocol=true"));
            }
        }

        /// <summary>
        /// Validate file transfer properties of a configuration.
        /// Throws an exception if the configuration is not valid.
        /// </summary>
        /// <param name="config">Object to validate.</param>
        /// <param name="checkWhiteSpace">Should white spaces be checked? (default=false)</param>
        public static void ValidateFileManagementProperties(ClusterConfiguration config, bool checkWhiteSpace = false)
        {
            Func<string, bool> isNullOrEmpty = String.IsNullOrEmpty;
            if (checkWhiteSpace)
                isNullOrEmpty = String.IsNullOrWhiteSpace;

            // With the external protocol, either a directory mapping or StagingDirectory can serve
            // as the remote directory. This matches the rule used by SshStagingDirectory.
            if (config.UseExternalProtocol && (config.DirectoryMappings.Count == 0) && isNullOrEmpty(config.StagingDirectory))
            {
                throw new InvalidOperationException(Message.Format("No remote directory defined for UseExternalProtocol=true"));
            }

            if (config.FileTransferOption == FileTransferOption.External && !config.UseExternalProtocol)
            {
                throw new InvalidOperationException(Message.Format("UseExternalProtocol must be true to use FileTransferOption.ExternalMethod"));
            }

            if (config.FileTransferOption == FileTransferOption.NativeRsm && isNullOrEmpty(config.StagingDirectory))
            {
                throw new InvalidOperationException(
                    Message.Format("StagingDirectory must be set for FileTransferOption.NativeRsm"));
            }

            if (config.FileTransferOption == FileTransferOption.NativeOS && isNullOrEmpty(config.NetworkStagingDirectory))
            {
                throw new InvalidOperationException(
                    Message.Format("NetworkStagingDirectory must be set for FileTransferOption.NativeOs"));
            }

            // With no transfer, both staging paths must be empty. A whitespace-only value is
            // accepted unless checkWhiteSpace is true.
            if (config.FileTransferOption == FileTransferOption.None)
            {
                if (!isNullOrEmpty(config.StagingDirectory) || !isNullOrEmpty(config.NetworkStagingDirectory))
                {
                    throw new InvalidOperationException(
                        Message.Format("StagingDirectory and NetworkStagingDirectory should NOT be set for FileTransferOption = None"));
                }
            }
        }

        /// <summary>
        /// Checks whether file transfers are required for the given configuration
        /// based on the FileTransferOption setting.
        /// </summary>
        /// <param name="config">Configuration to check</param>
        /// <returns>True if file transfer is required, false otherwise</returns>
        public static bool IsFileTransferRequired(ClusterConfiguration config)
        {
            // no transfer required if transfer option = None
            if (config.FileTransferOption == FileTransferOption.None)
                return false;

            // file transfer is required for native methods 
            // as long as a staging directory has been defined
            if (config.FileTransferOption == FileTransferOption.NativeRsm || 
                config.FileTransferOption == FileTransferOption.NativeOS)
            {
                // Either directory is enough for both native options here. This is looser than
                // Validate, which requires the directory that matches the option.
                if (!String.IsNullOrWhiteSpace(config.StagingDirectory) ||
                    !String.IsNullOrWhiteSpace(config.NetworkStagingDirectory))
                    return true;
            }

            // throw an exception if the file transfer option has been
            // set to be external but there is no staging directory
            // (otherwise the job will silently fail)
            if (config.FileTransferOption == FileTransferOption.External && 
                String.IsNullOrWhiteSpace(config.StagingDirectory))
            {
                throw new InvalidOperationException(
                    SystemMessage.Format("Transfer option external but no staging directory defined"));
            }

            // This is also reached when a native option has neither directory set.
            return false;
        }

        #region Overrides of RsmXmlSerializableWithVersion

        /// <summary>
        /// The name of the top level XML tag used when serializing to/from XML.
        /// </summary>
        protected override string TopLevelXmlTag
        {
            get { return TopLevelTag; }
        }


        /// <summary>
        /// Deserialize using the given XML node representing the top level tag.
        /// Any existing values will be overwritten.
        /// </summary>
        /// <param name="xmlNode">The top level XML node.</param>
        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelTag)
            {
                throw new XmlException(Message.Format("Invalid top level tag. Expected  {0}", TopLevelTag));
            }

            int schemaVersion = SchemaVersion(xmlNode);
            // Only versions 1 and 2 are accepted. ToXmlWriter always writes version 2.
            if (schemaVersion < 1 || schemaVersion > 2)
                throw new XmlException("Invalid schema version");

            var nameNode = xmlNode.SelectSingleNode("name");
            if (nameNode == null)
            {
                throw new XmlException(Message.Format("name tag not found"));
            }
            // Name is set through the base class. Any other property setter throws if this object
            // is already read-only, because the readonly tag is only applied at the end.
            Name = nameNode.InnerText;

            var typeNode = xmlNode.SelectSingleNode("type");
            if (typeNode == null)
            {
                throw new XmlException(Message.Format("type tag not found"));
            }
            ClusterType = (ClusterType)Enum.Parse(typeof(ClusterType), typeNode.InnerText);

            // The keyword tag is optional. When it is absent, the current CustomKeyword is kept.
            var keywordNode = xmlNode.SelectSingleNode("keyword");
            if (keywordNode != null)
            {
                CustomKeyword = keywordNode.InnerText.Trim();
            }

            var machineNode = xmlNode.SelectSingleNode("machine");
            if (machineNode == null)
            {
                throw new XmlException(Message.Format("machine tag not found"));
            }
            SubmitHost = machineNode.InnerText.Trim();

            // Newer files store submitHostPlatform. Older ones store the "isLinuxPlaform" tag,
            // spelled that way, which must match the files.
            var platformNode = xmlNode.SelectSingleNode("submitHostPlatform");
            bool isLinux;
            if (platformNode != null)
            {
                SubmitHostPlatform = (CommandPlatform)Enum.Parse(typeof(CommandPlatform), platformNode.InnerText);
            }
            else
            {
                // using the older schema
                platformNode = xmlNode.SelectSingleNode("isLinuxPlaform");
                if (platformNode == null )
                {
                    throw new XmlException(Message.Format("platform tag not found"));
                }
                // An unparsable value is ignored, and IsLinux keeps its current value.
                if (Boolean.TryParse(platformNode.InnerText, out isLinux))
                {
                    IsLinux = isLinux;
                }
            }

            var stagingNode = xmlNode.SelectSingleNode("stagingDirectory");
            if (stagingNode == null)
            {
                throw new XmlException(Message.Format("stagingDirectory tag not found"));
            }
            StagingDirectory = stagingNode.InnerText.Trim();

            // This tag is optional. When it is absent, the current value is kept, except for the
            // version 1 NativeOS move below.
            var networkStagingNode = xmlNode.SelectSingleNode("networkStagingDirectory");
            if (networkStagingNode != null)
            {
                NetworkStagingDirectory = networkStagingNode.InnerText.Trim();
            }

            var scratchNode = xmlNode.SelectSingleNode("localScratchDirectory");
            if (scratchNode == null)
            {
                throw new XmlException(Message.Format("localScratchDirectory tag not found"));
            }
            LocalScratchDirectory = scratchNode.InnerText.Trim();

            var fileTransferOption = xmlNode.SelectSingleNode("fileCopyOption");
            if (fileTransferOption == null)
            {
                throw new XmlException(Message.Format("fileCopyOption tag not found"));
            }
            // for backward compatibility before Rsm18.2
            FileTransferOption = fileTransferOption.InnerText == "Native"
                ? FileTransferOption.NativeRsm
                : (FileTransferOption)Enum.Parse(typeof(FileTransferOption), fileTransferOption.InnerText);

            // the NativeOS file transfer option was added with RSM18.2
            // Enabling backward compatibility in this way leaves the schema version unchanged.    
            if (schemaVersion == 1 && FileTransferOption == FileTransferOption.NativeOS)
            {
                NetworkStagingDirectory = StagingDirectory;
                StagingDirectory = null;
            }

            var nativeSubmitOptionsNode = xmlNode.SelectSingleNode("nativeSubmitOptions");
            if (nativeSubmitOptionsNode == null)
            {
                throw new XmlException(Message.Format("nativeSubmitOptions tag not found"));
            }
            // The submit options are not trimmed, unlike the path values, so surrounding
            // whitespace is kept.
            NativeSubmitOptions = nativeSubmitOptionsNode.InnerText;

            var sshNode = xmlNode.SelectSingleNode("useSsh");
            if (sshNode == null)
            {
                throw new XmlException(Message.Format("useSsh tag not found"));
            }
            // The "useSsh" and "sshAccount" tags store UseExternalProtocol and RemoteAccount. The
            // tag names must stay as they are to keep file compatibility.
            UseExternalProtocol = Boolean.Parse(sshNode.InnerText);

            var sshAccountNode = xmlNode.SelectSingleNode("sshAccount");
            if (sshAccountNode == null)
            {
                throw new XmlException(Message.Format("sshAccount tag not found"));
            }
            RemoteAccount = sshAccountNode.InnerText.Trim();

            var useSshForLinuxMpiNode = xmlNode.SelectSingleNode("useSshForLinuxMpi");
            if (useSshForLinuxMpiNode == null)
            {
                throw new XmlException(Message.Format("useSshForLinuxMpi tag not found"));
            }
            UseSshForLinuxMpi = Boolean.Parse(useSshForLinuxMpiNode.InnerText);

            var deleteDirectoryNode = xmlNode.SelectSingleNode("deleteStagingDirectory");
            // The tag is optional and defaults to false when absent.
            DeleteStagingDirectory = deleteDirectoryNode != null && Boolean.Parse(deleteDirectoryNode.InnerText);

            _clusterSettings.Clear();
            var nodes = xmlNode.SelectNodes("nativeSetting");
            if (nodes != null)
                foreach (XmlNode node in nodes)
                {
                    // Setting nodes without a name attribute are skipped silently.
                    if (node.Attributes != null && node.Attributes["name"] != null)
                    {
                        var settingName = node.Attributes["name"].InnerText.Trim();
                        var settingValue = node.InnerText.Trim();
                        // Existing settings are cleared before loading. A name repeated in the
                        // file keeps its last value.
                        _clusterSettings[settingName] = settingValue;
                    }
                }

            _directoryMappings.Clear();
            nodes = xmlNode.SelectNodes("directoryMapping");
            if (nodes != null)
                foreach (XmlNode node in nodes)
                {
                    // Existing mappings are cleared before loading. Duplicates within the file
                    // are kept.
                    _directoryMappings.Add(node.InnerText.Trim());
                }

            // The read-only flag is applied last. Every setter called above throws
            // ReadOnlyException once ReadOnly is true, so setting it any earlier would stop the
            // rest of the load.
            var readOnlyNode = xmlNode.SelectSingleNode("readonly");
            if (readOnlyNode != null)
            {
                ReadOnly = Boolean.Parse(readOnlyNode.InnerText);
            }
        }

        /// <summary>
        /// Serialize to the given XMLTextWriter. No values can be NULL.
        /// </summary>
        /// <param name="xml">The XmlTextWriter to serialize to.</param>
        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelTag);
            xml.WriteAttributeString("version", "2");
            xml.WriteElementString("name", Name);
            xml.WriteElementString("type", ClusterType.ToString());
            // The keyword is written only for Custom clusters. Loading leaves CustomKeyword
            // unchanged when the tag is missing.
            if (ClusterType == Melmedex.Rsm.Utilities.ClusterType.Custom && !String.IsNullOrEmpty(CustomKeyword))
            {
                xml.WriteElementString("keyword", CustomKeyword);
            }
            xml.WriteElementString("machine", SubmitHost);
            xml.WriteElementString("submitHostPlatform", SubmitHostPlatform.ToString());
            // A null value is written by WriteElementString as an empty element, and it loads back
            // as an empty string, not null.
            xml.WriteElementString("stagingDirectory", StagingDirectory);
            xml.WriteElementString("networkStagingDirectory", NetworkStagingDirectory);
            xml.WriteElementString("localScratchDirectory", LocalScratchDirectory);
            xml.WriteElementString("fileCopyOption", FileTransferOption.ToString());
            xml.WriteElementString("nativeSubmitOptions", NativeSubmitOptions);
            xml.WriteElementString("useSsh", UseExternalProtocol.ToString());
            xml.WriteElementString("sshAccount", RemoteAccount);
            xml.WriteElementString("useSshForLinuxMpi", UseSshForLinuxMpi.ToString());
            xml.WriteElementString("deleteStagingDirectory", DeleteStagingDirectory.ToString());
            // ReadOnly is written before the settings and mappings. The reader applies it last
            // whatever the element order, because it looks the tag up by name.
            xml.WriteElementString("readonly", ReadOnly.ToString());

            // write native settings and directory mappings if they have been defined
            foreach (var entry in _clusterSettings)
            {
                xml.WriteStartElement("nativeSetting");
                xml.WriteAttributeString("name", entry.Key);
                xml.WriteString(entry.Value);
                xml.WriteEndElement();
            }
            foreach (var directory in _directoryMappings)
            {
                xml.WriteElementString("directoryMapping", directory);
            }
            xml.WriteEndElement(); // TopLevelTag
        }

        public void SaveToFile(string path)
        {
            ToXmlFile(path);
        }

        public void LoadFromFile(string path)
        {
            FromXmlFile(path);
        }

        #endregion

        #region Overrides of ClusterDefinition

        /// <summary>
        /// CompareTo orders by Name using ordinal comparison. It throws InvalidCastException if
        /// other is not a ClusterConfiguration.
        /// </summary>
        public int CompareTo(object other)
        {
            var otherDef = (ClusterConfiguration)other;
            return String.Compare(Name, otherDef.Name, StringComparison.Ordinal);
        }

        #endregion

        #region From IEquatable

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ClusterConfiguration)obj);
        }

        /// <summary>
        /// The hash uses only Name, which matches Equals. It throws if Name is null.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        /// <summary>
        /// Equality is by Name alone, so two configurations that differ in every other setting
        /// count as equal. Use EqualsDeep for a full comparison. This throws if other is null.
        /// </summary>
        public bool Equals(ClusterConfiguration other)
        {
           return Name == other.Name;
        }

        #endregion

        /// <summary>
        /// Makes a deep clone of this object and returns it.
        /// </summary>
        public ClusterConfiguration Clone()
        {
            // The copy constructor copies ReadOnly through the base class. MakeEditable then lets
            // a clone of a read-only configuration be changed without changing the source.
            var clone = new ClusterConfiguration(this);
            clone.MakeEditable();
            return clone;
        }

        /// <summary>
        /// Deep comparison to check that all of the internal
        /// values are the same (cluster definitions and properties)
        /// </summary>
        /// <param name="other">Other object to compare to</param>
        /// <returns>True if everything is the same, false otherwise</returns>
        public bool EqualsDeep(ClusterConfiguration other)
        {
            if (other == null)
                return false;
            // Directory mappings are not checked here, so they only count in the final comparison
            // below. ReadOnly is never compared.
            if (Name != other.Name ||
                SubmitHost != other.SubmitHost ||
                ClusterType != other.ClusterType ||
                CustomKeyword != other.CustomKeyword ||
                _stagingDirectory != other._stagingDirectory ||
                _networkStagingDirectory != other._networkStagingDirectory ||
                _localScratchDirectory != other._localScratchDirectory ||
                FileTransferOption != other.FileTransferOption ||
                RemoteAccount != other.RemoteAccount ||
                UseExternalProtocol != other.UseExternalProtocol ||
                _useSshForLinuxMpi != other._useSshForLinuxMpi ||
                _deleteStagingDirectory != other._deleteStagingDirectory ||
                _nativeSubmitOptions != other._nativeSubmitOptions ||
                SubmitHostPlatform != other.SubmitHostPlatform ||
                _clusterSettings.Count != other._clusterSettings.Count)
            {
                return false;
            }

            // This repeats the count check made above, so it never changes the result.
            if (_clusterSettings.Count != other._clusterSettings.Count)
                return false;
            // The counts are already equal at this point. So if every key in the other object is
            // found here with the same value, the two dictionaries hold the same entries. Keys are
            // compared case-sensitively.
            foreach (var entry in other._clusterSettings)
            {
                string thisValue;
                if (!_clusterSettings.TryGetValue(entry.Key, out thisValue))
                    return false;
                if (thisValue != entry.Value)
                    return false;
            }

            // Mappings are compared ignoring order. Equal counts plus containment can still treat
            // duplicate entries as equal: for example, ["a","a","b"] and ["a","b","b"].
            return (_directoryMappings.Count == other._directoryMappings.Count && 
                    other._directoryMappings.All(_directoryMappings.Contains));
        }
    }
}
