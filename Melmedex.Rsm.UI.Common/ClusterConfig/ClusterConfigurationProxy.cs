using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// Used by the cluster configuration UI to setup/edit/store a cluster configuration
    /// </summary>
    internal class ClusterConfigurationProxy
    {
        public static bool IsClusterQueueEditEnabled
        {
            get;
            private set;
        }

        static ClusterConfigurationProxy()
        {
            // temporary backdoor to enable queue editing
            IsClusterQueueEditEnabled = AppSettingsConfiguration.RsmUiSettings.TryGet("Configuration.EnableClusterQueueEdit", false);
        }

        /// <summary>
        /// GUI element clusterIndex refers to specific cluster
        /// Returns the default platform of the submit host for that cluster
        /// </summary>
        public static CommandPlatform SuggestSubmitHostPlatform(int clusterIndex)
        {
            return SuggestSubmitHostPlatform(ClusterTypes.ConvertToClusterType(clusterIndex));
        }

        /// <summary>
        /// Suggest the default submit host platform to use for each cluster type
        /// </summary>
        public static CommandPlatform SuggestSubmitHostPlatform(ClusterType clusterType)
        {
            switch (clusterType)
            {
                case ClusterType.MSCC:
                    return CommandPlatform.Windows;
                case ClusterType.None:
                case ClusterType.Custom:
                case ClusterType.Plugin:
                case ClusterType.Slurm:
                case ClusterType.Ssh:
                    return CommandPlatform.Unknown;
                default:
                    return CommandPlatform.Linux;
            }
        }

        /// <summary>
        /// List of cluster queue names that are currently doing a test run
        /// (we can't delete or change these until they are finished)
        /// </summary>
        private readonly List<String> _testRunningQueues = new List<String>();

        /// <summary>
        /// Constructed to setup/edit/store a cluster configuration
        /// </summary>
        public ClusterConfigurationProxy(ClusterConfigurationInformation clusterConfigurationInformation, String activeConfiguredQueue = null)
        {
            ClusterConfigurationInfo = clusterConfigurationInformation;
            // GetQueue is given a null name when no active queue was passed in.
            ActiveConfiguredQueue = ClusterConfigurationInfo.GetQueue(activeConfiguredQueue);
            Dirty = false;
            EnableCustomCluster = SingleInstance.ConfigSettings.EnableCustomCluster;

            RefreshFromRealClusterConfig();

            IsTestable = true;

            // Tests still running from an earlier proxy for the same configuration are carried
            // over, so their queues stay locked against rename and delete.
            _testRunningQueues.AddRange(ConfigurationTestManager.Instance.GetTestRunningQueues(this));
        }

        /// <summary>
        /// Returns all queues if the argument is set to its default value of true
        /// Returns a list of associated queues for the cluster if false
        /// </summary>
        public ReadOnlyCollection<ConfiguredQueueInformation> GetQueues(bool allQueues = true)
        {
            if (allQueues)
            {
                return ClusterConfigurationInfo.ConfiguredQueues;
            }
            // The filtered result is a new snapshot, so it does not reflect queues associated
            // later.
            return ClusterConfigurationInfo.ConfiguredQueues.Where(queue => queue.IsAssociated).ToList().AsReadOnly();
        }

        /// <summary>
        /// Adds a queue to list of cluster queues that are currently running a test
        /// </summary>
        public void AddTestRunningQueue(string queueName)
        {
            if (!_testRunningQueues.Contains(queueName))
            {
                _testRunningQueues.Add(queueName);
            }
        }

        /// <summary>
        /// Removes a queue from the list of cluster queues that are currently running a test
        /// </summary>
        public void RemoveTestRunningQueue(string queueName)
        {
            int removeIndex = _testRunningQueues.IndexOf(queueName);
            if (removeIndex >= 0)
            {
                _testRunningQueues.RemoveAt(removeIndex);
            }
        }

        /// <summary>
        /// Determines whether a queue is currently performing a test.
        /// If so: cannot be renamed
        /// </summary>
        public bool HasTestRunningQueue(string queueName)
        {
            return _testRunningQueues.Contains(queueName);
        }

        /// <summary>
        /// Determines whether testing is underway
        /// </summary>
        public bool HasRunningTests
        {
            get
            {
                return _testRunningQueues.Count > 0;
            }
        }

        /// <summary>
        /// Determines whether the configuration info has been updated
        /// </summary>
        public bool Dirty {
            get
            {
                return DirtyCluster || DirtyQueue;
            }
            set
            {
                // Setting Dirty sets or clears both flags at once, while reading it is true when
                // either flag is set.
                DirtyCluster = DirtyQueue = value;
            }
        }

        /// <summary>
        /// Determines whether cluster configuration has been updated
        /// </summary>
        public bool DirtyCluster { get; set; }

        /// <summary>
        /// Determines whether queue configuration has been updated
        /// </summary>
        public bool DirtyQueue { get; set; }

        /// <summary>
        /// Determines whether the config can be tested.
        /// This will be false for addins or if the RSM config file doesn't exists.
        /// </summary>
        public bool IsTestable { get; set; }

        /// <summary>
        /// Determines the current configuration cluster
        /// </summary>
        public ClusterConfigurationInformation ClusterConfigurationInfo { get; private set; }

        /// <summary>
        /// Determines the current queue
        /// </summary>
        public ConfiguredQueueInformation ActiveConfiguredQueue { get; private set; }

        /// <summary>
        /// Cluster name
        /// </summary>
        public String DisplayName
        {
            get
            {
                return ClusterConfigurationInfo.ClusterConfiguration.Name;
            }
            set
            {
                ClusterConfigurationInfo.ClusterConfiguration.Name = value;
            }
        }

        /// <summary>
        /// Cluster submit host
        /// </summary>
        public String SubmitHost { get; set; }

        /// <summary>
        /// Determines whether the submit host is also the local machine that is running this code
        /// </summary>
        public bool IsSubmitHostLocalMachine { get; set; }

        /// <summary>
        /// Determines the platform of the submit host
        /// </summary>
        public CommandPlatform SubmitHostPlatform { get; set; }

        /// <summary>
        /// true if the external protocol is requested, the submit host is not localhost
        /// and the suggested submit host platform is not Windows
        /// </summary>
        public bool UseExternalProtocol
        {
            // The stored request is still kept when these conditions fail, so the value returns
            // once the host or platform allows it.
            get { return _useExternalProtocol && !NetworkUtilities.IsLocalhost(SubmitHost) && GetSuggestedSubmitHostPlatform() != CommandPlatform.Windows; }
            set { _useExternalProtocol = value; }
        }
        private bool _useExternalProtocol;

        /// <summary>
        /// Keyword for custom clusters
        /// </summary>
        public String CustomKeyword { get; set; }

        /// <summary>
        /// Whether to show as an option in the UI when the cluster type is set to "Custom".
        /// </summary>
        public bool EnableCustomCluster { get; set; }

        /// <summary>
        /// Determines the cluster index
        /// </summary>
        public int ClusterIndex { get; set; }

        /// <summary>
        /// Checks whether cluster is custom or plugin
        /// </summary>
        public bool IsAnyPlatformClusterIndex => ClusterIndex == 6 || ClusterIndex == 7;

        /// <summary>
        /// Defines cluster type
        /// </summary>
        public ClusterType ClusterType
        {
            get
            {
                return ClusterConfigurationInfo.ClusterConfiguration.ClusterType;
            }
            set
            {
                ClusterConfigurationInfo.ClusterConfiguration.ClusterType = value;
            }
        }

        /// <summary>
        /// Check whether cluster type is custom or plugin
        /// </summary>
        public bool IsAnyPlatformClusterType => ClusterType == ClusterType.Custom || ClusterType == ClusterType.Plugin;

        /// <summary>
        /// Native submit options
        /// </summary>
        public String NativeSubmitOptions
        {
            get
            {
                return ClusterConfigurationInfo.ClusterConfiguration.NativeSubmitOptions;
            }
            set
            {
                ClusterConfigurationInfo.ClusterConfiguration.NativeSubmitOptions = value;
            }
        }

        public FileTransferOption FileTransferOption
        {
            get
            {
                FileTransferOption option = ClusterConfigurationInfo.ClusterConfiguration.FileTransferOption;
                // External only makes sense with the external protocol. Without
                // it the option is shown as NativeRsm, while the stored value stays
                // unchanged until CommitToClusterConfig.
                if (option == FileTransferOption.External && !UseExternalProtocol)
                {
                    return FileTransferOption.NativeRsm;
                }
                return option;
            }
            set
            {
                ClusterConfigurationInfo.ClusterConfiguration.FileTransferOption = value;
            }
        }

        public bool DeleteStagingDirectory
        {
            get
            {
                return ClusterConfigurationInfo.ClusterConfiguration.DeleteStagingDirectory;
            }
            set
            {
                ClusterConfigurationInfo.ClusterConfiguration.DeleteStagingDirectory = value;
            }
        }

        public String StagingDirectory { get; set; }

        public String NetworkStagingDirectory { get; set; }

        public String RemoteSharePath { get; set; }

        public List<String> RemoteSharePaths { get; set; }

        public bool UseLocalScratch { get; set; }

        public String LocalScratchDirectory { get; set; }

        public String LocalScratchPartialUncPath { get; set; }

        public String SgeSharedMemoryPe { get; set; }

        public String SgeDistributedPe { get; set; }

        public bool UseSshForLinuxMpi { get; set; }

        public String RemoteAccount { get; set; }

        private const string SgePeDistributed = "SGE_PE_DISTRIBUTED";
        private const string SgePeShared = "SGE_PE_SHARED";
        private const string HpcScratchUnc = "HPC_SCRATCH_UNC";

        public String ApplyAndValidateClusterConfigurationSettings()
        {
            if (ClusterConfigurationInfo == null)
            {
                return null;
            }

            try
            {
                CommitToClusterConfig();
                ClusterConfiguration.Validate(ClusterConfigurationInfo.ClusterConfiguration, false);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Transfers all cluster properties this proxy is bound to, to the cluster config
        /// </summary>
        public void CommitToClusterConfig()
        {
            if (ClusterConfigurationInfo == null)
            {
                return;
            }

            ClusterConfiguration config = ClusterConfigurationInfo.ClusterConfiguration;

            // This must run first, since the steps below read ClusterType, which this writes back
            // to the configuration from ClusterIndex.
            DetermineClusterTypeFromIndex();

            CommandPlatform oldSubmitHostPlatform = config.SubmitHostPlatform;
            bool setPlatform = true;

            // Only a changed host is written, so an unchanged host never disturbs the stored
            // platform. Assigning the host may make the configuration pick its own platform; a
            // changed platform is taken as the signal for that.
            if (config.SubmitHost != SubmitHost)
            {
                if (String.IsNullOrEmpty(SubmitHost))
                {
                    // A single space is stored in place of an empty value so the configuration
                    // keeps a present but blank field for validation to report.
                    // ProcessPartiallySavedFields turns the proxy's copy back into null
                    // afterwards.
                    SubmitHost = " ";
                }
                config.SubmitHost = SubmitHost;
                if (config.SubmitHostPlatform != oldSubmitHostPlatform)
                {
                    // using SubmitHostPlatform returned by the cluster configuration object
                    setPlatform = false;
                    // Reached only when assigning the host changed the platform, and that platform
                    // is kept as it is, so DetermineSubmitHostPlatform is skipped.
                    IsSubmitHostLocalMachine = true;
                }
            }

            // This reads the derived getter, so a requested external protocol is dropped for
            // localhost or a Windows suggested platform, and the remote account is cleared with
            // it.
            if (UseExternalProtocol)
            {
                if (String.IsNullOrEmpty(RemoteAccount))
                {
                    RemoteAccount = " ";
                }

                config.UseExternalProtocol = true;
                config.RemoteAccount = RemoteAccount;
            }
            else
            {
                config.UseExternalProtocol = false;
                config.RemoteAccount = null;
            }

            // The platform is set after the external protocol flag because
            // GetSuggestedSubmitHostPlatform forces Linux when config.UseExternalProtocol is true.
            if (setPlatform)
            {
                DetermineSubmitHostPlatform(config);
            }

            // File transfer postprocessing runs last because it reads config.SubmitHostPlatform
            // and config.UseExternalProtocol as set by the steps above.
            PostprocessNativeOptions(config);

            PostprocessFileTransferOption(config);

            // clear non-saved fields (e.g. whitespace) so that "apply" & "discard" changes works properly
            ProcessPartiallySavedFields();
        }

        /// <summary>
        /// Transfers all properties from the cluster definition to the cluster proxy
        /// </summary>
        public void RefreshFromRealClusterConfig()
        {
            if (ClusterConfigurationInfo == null)
            {
                return;
            }

            ClusterConfiguration clusterConfig = ClusterConfigurationInfo.ClusterConfiguration;

            // The host is loaded before the other fields because UseExternalProtocol and
            // PreprocessFileTransferOption both call IsLocalhost on it.
            SetSubmitHostWithLocalMachineCheck(clusterConfig.SubmitHost);
            SubmitHostPlatform = clusterConfig.SubmitHostPlatform;
            UseSshForLinuxMpi = clusterConfig.UseSshForLinuxMpi;
            UseExternalProtocol = clusterConfig.UseExternalProtocol;
            CustomKeyword = clusterConfig.CustomKeyword;
            RemoteAccount = clusterConfig.RemoteAccount;

            // EnableCustomCluster may be set to true here for a Custom cluster, even when the
            // application setting is off.
            DetermineClusterIndexFromType();

            // Scratch is on exactly when a scratch directory is stored. PreprocessNativeOptions
            // depends on this flag, so it must be set first.
            UseLocalScratch = !String.IsNullOrEmpty(clusterConfig.LocalScratchDirectory);

            PreprocessNativeOptions(clusterConfig);
            // This reads the FileTransferOption getter, which depends on UseExternalProtocol and
            // SubmitHost, so those have to be loaded before this call.
            PreprocessFileTransferOption(clusterConfig);

            // clear non-saved fields (e.g. whitespace) so that "apply" & "discard" changes works properly
            ProcessPartiallySavedFields();
        }

        /// <summary>
        /// Sets both the submit host and IsSubmitHostLocalMachine properties
        /// </summary>
        public void SetSubmitHostWithLocalMachineCheck(String submitHost)
        {
            bool isLocalHost = NetworkUtilities.IsLocalhost(submitHost);
            // A literal localhost name is not counted as the local machine, so only a real host
            // name or address that resolves to this machine sets the flag.
            SetSubmitHostWithLocalMachine(submitHost, !isLocalHost && NetworkUtilities.IsLocalMachine(submitHost));
        }

        /// <summary>
        /// Sets both the submit host and IsSubmitHostLocalMachine properties
        /// </summary>
        public void SetSubmitHostWithLocalMachine(String submitHost, bool isSubmitHostLocalMachine)
        {
            SubmitHost = submitHost;
            IsSubmitHostLocalMachine = isSubmitHostLocalMachine;
        }

        private void PreprocessNativeOptions(ClusterConfiguration config)
        {
            if (!UseLocalScratch)
            {
                LocalScratchDirectory = LocalScratchPartialUncPath = null;
            }
            else
            {
                LocalScratchDirectory = config.LocalScratchDirectory;
                LocalScratchPartialUncPath = config.GetNativeSetting(HpcScratchUnc);
            }

            if (ClusterType == ClusterType.SGE)
            {
                SgeDistributedPe = config.GetNativeSetting(SgePeDistributed);
                SgeSharedMemoryPe = config.GetNativeSetting(SgePeShared);
            }
            else
            {
                SgeDistributedPe = SgeSharedMemoryPe = null;
            }
        }

        private void PostprocessNativeOptions(ClusterConfiguration config)
        {
            if (UseLocalScratch)
            {
                if (String.IsNullOrEmpty(LocalScratchDirectory))
                {
                    LocalScratchDirectory = " ";
                }
                config.LocalScratchDirectory = LocalScratchDirectory;

                // The HPC scratch UNC setting is written for Windows clusters, and for Custom or
                // Plugin clusters whose submit host is Windows. Otherwise any old value is
                // removed.
                bool useHpcSetting = (ClusterType == ClusterType.MSCC);

                if (!useHpcSetting && IsAnyPlatformClusterType)
                {
                    useHpcSetting = CommandPlatform.Windows == config.SubmitHostPlatform;
                }

                if (useHpcSetting)
                {
                    if (String.IsNullOrEmpty(LocalScratchPartialUncPath))
                    {
                        LocalScratchPartialUncPath = " ";
                    }
                    config.AddOrUpdateNativeSetting(HpcScratchUnc, LocalScratchPartialUncPath);
                }
                else
                {
                    config.RemoveNativeSetting(HpcScratchUnc);
                }
            }
            else
            {
                config.LocalScratchDirectory = null;
                config.RemoveNativeSetting(HpcScratchUnc);
            }

            // The SGE parallel environment settings exist only for SGE clusters. They are removed
            // for every other type so a type change leaves no stale entries.
            if (ClusterType == ClusterType.SGE)
            {
                if (String.IsNullOrEmpty(SgeDistributedPe))
                {
                    SgeDistributedPe = " ";
                }
                config.AddOrUpdateNativeSetting(SgePeDistributed, SgeDistributedPe);

                if (String.IsNullOrEmpty(SgeSharedMemoryPe))
                {
                    SgeSharedMemoryPe = " ";
                }
                config.AddOrUpdateNativeSetting(SgePeShared, SgeSharedMemoryPe);
            }
            else
            {
                config.RemoveNativeSetting(SgePeDistributed);
                config.RemoveNativeSetting(SgePeShared);
            }
        }

        private void PreprocessFileTransferOption(ClusterConfiguration config)
        {
            RemoteSharePath = null;
            RemoteSharePaths = new List<String>();
            NetworkStagingDirectory = StagingDirectory = null;

            // A localhost submit host keeps only the network staging directory. A remote host
            // loads either a single share path with a staging directory, or the whole list of
            // share mappings when no transfer is used.
            if (NetworkUtilities.IsLocalhost(SubmitHost))
            {
                NetworkStagingDirectory = config.NetworkStagingDirectory;
            }
            else
            {
                if (UseExternalProtocol || FileTransferOption != FileTransferOption.None)
                {
                    if (config.DirectoryMappings.Count > 0)
                    {
                        // Only the first directory mapping is shown in the single share path
                        // field, and any others are not loaded into it.
                        RemoteSharePath = config.DirectoryMappings[0];
                    }
                    if (config.FileTransferOption == FileTransferOption.NativeOS)
                    {
                        NetworkStagingDirectory = config.NetworkStagingDirectory;
                    }
                    else
                    {
                        StagingDirectory = config.StagingDirectory;
                    }
                }
                else
                {
                    RemoteSharePaths.AddRange(config.DirectoryMappings);
                }
            }
        }

        private void ProcessPartiallySavedFields()
        {
            if (string.IsNullOrWhiteSpace(StagingDirectory))
            {
                StagingDirectory = null;
            }
            if (string.IsNullOrWhiteSpace(NetworkStagingDirectory))
            {
                NetworkStagingDirectory = null;
            }
            if (string.IsNullOrWhiteSpace(RemoteSharePath))
            {
                RemoteSharePath = null;
            }
            if (string.IsNullOrWhiteSpace(SubmitHost))
            {
                SubmitHost = null;
            }
            if (string.IsNullOrWhiteSpace(CustomKeyword))
            {
                CustomKeyword = null;
            }
            if (string.IsNullOrWhiteSpace(RemoteAccount))
            {
                RemoteAccount = null;
            }
            if (string.IsNullOrWhiteSpace(LocalScratchDirectory))
            {
                LocalScratchDirectory = null;
            }
            if (string.IsNullOrWhiteSpace(LocalScratchPartialUncPath))
            {
                LocalScratchPartialUncPath = null;
            }
            if (string.IsNullOrWhiteSpace(SgeDistributedPe))
            {
                SgeDistributedPe = null;
            }
            if (string.IsNullOrWhiteSpace(SgeSharedMemoryPe))
            {
                SgeSharedMemoryPe = null;
            }
        }

        private void PostprocessFileTransferOption(ClusterConfiguration config)
        {
            // The option is stored as shown: External without the external protocol is NativeRsm.
            config.FileTransferOption = FileTransferOption;
            bool hasStagingDir = config.FileTransferOption == FileTransferOption.NativeRsm ||
                                 config.FileTransferOption == FileTransferOption.NativeOS;

            config.UseSshForLinuxMpi = UseSshForLinuxMpi;

            // Mappings and staging directories are rebuilt from scratch on every commit, so a
            // staging directory or mapping not needed by the current option is dropped.
            config.ClearDirectoryMappings();
            config.NetworkStagingDirectory = config.StagingDirectory = null;

            if (!config.UseExternalProtocol)
            {
                if (hasStagingDir)
                {
                    if (String.IsNullOrEmpty(StagingDirectory))
                    {
                        StagingDirectory = " ";
                    }
                    if (String.IsNullOrEmpty(NetworkStagingDirectory))
                    {
                        NetworkStagingDirectory = " ";
                    }

                    if (NetworkUtilities.IsLocalhost(SubmitHost))
                    {
                        // With a localhost submit host, any staging option is stored as
                        // NativeOS using the network staging directory.
                        config.FileTransferOption = FileTransferOption.NativeOS;
                        config.NetworkStagingDirectory = NetworkStagingDirectory;
                    }
                    else
                    {
                        if (config.FileTransferOption == FileTransferOption.NativeOS)
                        {
                            config.NetworkStagingDirectory = NetworkStagingDirectory;
                        }
                        else
                        {
                            config.StagingDirectory = StagingDirectory;
                        }
                        // Share mappings are written only for non-Windows submit hosts, and only
                        // when the option is not NativeRsm.
                        if (config.SubmitHostPlatform != CommandPlatform.Windows && config.FileTransferOption != FileTransferOption.NativeRsm)
                        {
                            if (String.IsNullOrEmpty(RemoteSharePath))
                            {
                                RemoteSharePath = " ";
                            }
                            config.AddDirectoryMapping(RemoteSharePath);
                        }
                    }
                }
                else
                {
                    config.FileTransferOption = FileTransferOption.None;

                    if (!NetworkUtilities.IsLocalhost(SubmitHost) && config.SubmitHostPlatform != CommandPlatform.Windows)
                    {
                        foreach (String remoteSharePath in RemoteSharePaths)
                        {
                            config.AddDirectoryMapping(String.IsNullOrEmpty(remoteSharePath) ? " " : remoteSharePath);
                        }
                    }
                }
            }
            else
            {
                //-------------------------------
                // standard external transfer
                //-------------------------------

                if (config.FileTransferOption == FileTransferOption.External)
                {
                    if (String.IsNullOrEmpty(StagingDirectory))
                    {
                        StagingDirectory = " ";
                    }
                    config.StagingDirectory = StagingDirectory;
                }
                else
                {
                    if (String.IsNullOrEmpty(RemoteSharePath))
                    {
                        RemoteSharePath = " ";
                    }
                    config.AddDirectoryMapping(RemoteSharePath);

                    if (config.FileTransferOption != FileTransferOption.None)
                    {
                        if (String.IsNullOrEmpty(NetworkStagingDirectory))
                        {
                            NetworkStagingDirectory = " ";
                        }
                        config.NetworkStagingDirectory = NetworkStagingDirectory;
                        // With the external protocol, any transfer other than None or Keep is
                        // normalised to NativeOS.
                        config.FileTransferOption = FileTransferOption.NativeOS;
                    }
                }
            }
        }

        private void DetermineClusterIndexFromType()
        {
            // A new configuration (Undefined) starts at 6, ARC; other cluster types take the index
            // that ConvertToClusterType turns back into them, or 0 (None) when there is none.
            ClusterIndex = 0;
            switch (ClusterType)
            {
                case ClusterType.LSF:
                    ClusterIndex = 2;
                    break;
                case ClusterType.PBS:
                    ClusterIndex = 3;
                    break;
                case ClusterType.PbsCommercial:
                    ClusterIndex = 4;
                    break;
                case ClusterType.SGE:
                    ClusterIndex = 5;
                    break;
                case ClusterType.MSCC:
                    ClusterIndex = 1;
                    break;
                case ClusterType.Plugin:
                    ClusterIndex = 6;
                    break;
                case ClusterType.Slurm:
                    ClusterIndex = 9;
                    break;
                case ClusterType.Ssh:
                    ClusterIndex = 8;
                    break;
                case ClusterType.Custom:
                    ClusterIndex = 7;
                    EnableCustomCluster = true;
                    break;
                case ClusterType.Undefined:
                    ClusterIndex = 6;
                    break;
                default:
                    ClusterIndex = Enumerable.Range(ClusterTypes.NONE, ClusterTypes.LastType + 1).FirstOrDefault(index => ClusterTypes.ConvertToClusterType(index) == ClusterType);
                    break;
            }
        }

        /// <summary>
        /// Determines the cluster type depending on the index
        /// </summary>
        private void DetermineClusterTypeFromIndex()
        {
            ClusterType = ClusterTypes.ConvertToClusterType(ClusterIndex);
            if (ClusterType != ClusterType.Custom)
            {
                ClusterConfigurationInfo.ClusterConfiguration.CustomKeyword = null;
            }
            else
            {
                if (String.IsNullOrEmpty(CustomKeyword))
                {
                    CustomKeyword = " ";
                }
                ClusterConfigurationInfo.ClusterConfiguration.CustomKeyword = CustomKeyword;
            }
        }

        /// <summary>
        /// Set the suggested submit host platform on the config. Only set it if
        /// the suggested platform is different from the current one.
        /// </summary>
        private void DetermineSubmitHostPlatform(ClusterConfiguration config)
        {
            CommandPlatform submitHostPlatform = GetSuggestedSubmitHostPlatform(config);

            // In most cases, we don't want to change platform, since that may override a user's custom selection
            if (config.SubmitHostPlatform == submitHostPlatform)
            {
                return;
            }

            try
            {
                config.SubmitHostPlatform = submitHostPlatform;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception setting SubmitHostPlatform:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Suggest the submit host platform: the local platform when the submit host is the local machine,
        /// Linux when an external protocol is used, otherwise the platform suggested for the cluster type.
        /// Falls back to the current submit host platform when no specific platform is suggested.
        /// </summary>
        private CommandPlatform GetSuggestedSubmitHostPlatform(ClusterDefinition config = null)
        {
            CommandPlatform submitHostPlatform;

            if (IsSubmitHostLocalMachine)
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    submitHostPlatform = CommandPlatform.Linux;
                }
                else
                {
                    submitHostPlatform = CommandPlatform.Windows;
                }
            }
            else if (config != null && config.UseExternalProtocol)
            {
                // external transfers can only be done upon linux execution node
                submitHostPlatform = CommandPlatform.Linux;
            }
            else
            {
                // With no config given, as in the UseExternalProtocol getter, the suggestion comes
                // from ClusterIndex rather than the stored type.
                submitHostPlatform = config == null ? SuggestSubmitHostPlatform(ClusterIndex) : SuggestSubmitHostPlatform(config.ClusterType);
            }

            // Unknown means there is no specific suggestion, so the proxy's current
            // SubmitHostPlatform is kept. This applies to Custom, Plugin, Slurm, Ssh and None.
            return ((submitHostPlatform == CommandPlatform.Unknown) ? SubmitHostPlatform : submitHostPlatform);
        }
    }
}
