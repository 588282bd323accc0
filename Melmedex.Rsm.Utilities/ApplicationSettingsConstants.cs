/*
 * Names the configuration sections and setting keys by the strings used to look them up; nothing
 * here reads a value. Section names come first, then keys grouped loosely by area, several sharing
 * a dotted prefix inside the string itself. Every member but one is const, so its value is copied
 * into each assembly that uses it at compile time; a changed value reaches only callers that are
 * rebuilt. Many constant names differ from their string values, and lookups match the value, so
 * when tracing a setting, search for the value rather than the constant's name.
 */
using System.Configuration;

namespace Melmedex.Rsm.Utilities
{
    public class ApplicationSettingsConstants
    {
        /// <summary>
        /// Section names are matched by the string value, so a constant can be renamed freely, but
        /// editing a value changes which section is read.
        /// </summary>
        public const string UserProxySectionName = "UserProxy";
        public const string LauncherServiceSectionName = "LauncherService";
        public const string JobManagementSectionName = "JobManagement";
        public const string MelvirenConfigSectionName = "MelvirenConfig";
        public const string MelvirenUnconfigSectionName = "MelvirenUnconfig";

        public const string ClientSectionName = "Client";
        public const string RsmUiSectionName = "RsmUI";
        public const string JobScriptSectionName = "JobScript";
        public const string GlobalSectionName = "Global";
        public const string WebSectionName = "Web";
        /// <summary>
        /// The constant says NativeCluster but the section it selects is MelmedexRSMCluster.
        /// </summary>
        public const string NativeClusterSectionName = "MelmedexRSMCluster";

        /// <summary>
        /// The key read through this constant is AlternateAllowedPrompt; the word Password appears
        /// only in the constant's name.
        /// </summary>
        public const string AlternatePasswordPrompt = "AlternateAllowedPrompt";
        public const string Port = "Port";

        public const string RemotingMachineNameAttribute = "RemotingMachineNameAttribute";
        public const string RemotingSecureAttribute = "RemotingSecureAttribute";

        /// <summary>
        /// The key is plain PortRange; the user-proxy meaning exists only in the constant's name.
        /// ProxyXmlRpcPortRange and SocketTransfererPortRange below are separate keys, so setting
        /// one range never moves the others.
        /// </summary>
        public const string UserProxyPortRange = "PortRange";
        public const string XmlRpcMaxConcurrentRequests = "XmlRpcMaxConcurrentRequests";
        public const string EnableXmlRpcInProcConnection = "EnableXmlRpcInProcConnection";
        public const string EnablePortalAsCluster = "EnablePortalAsCluster";
        public const string ProxyXmlRpcPortRange = "ProxyXmlRpcPortRange";
        public const string ProxyXmlRpcLogMessagePrefix = "ProxyXmlRpcLogMessagePrefix";
        /// <summary>
        /// The constant says PortsPerUser but the key is NumberPortsPerUser.
        /// </summary>
        public const string UserProxyPortsPerUser = "NumberPortsPerUser";

        /// <summary>
        /// Each key in this group states its unit, milliseconds, in its own string; nothing here
        /// converts or checks values, so a reader must interpret the number in the unit the key
        /// names.
        /// </summary>
        public const string SocketTransfererPortRange = "SocketTransfererPortRange";
        public const string SocketTransfererListenerTimeoutMilliseconds = "SocketTransfererListenerTimeoutMilliseconds";
        public const string SocketTransferServerKeepAliveMilliseconds = "SocketTransferServerKeepAliveMilliseconds";
        public const string SocketTransfererReceiveTimeoutMilliseconds = "SocketTransfererReceiveTimeoutMilliseconds";
        public const string SocketTransfererUseIPv6 = "SocketTransfererUseIPv6";
        public const string SocketTransfererListenerIpAddress = "SocketTransfererListenerIpAddress";

        /// <summary>
        /// These two constant names drop the SocketTransferer prefix while their key values keep
        /// it, for example SocketTransfererAbandonedSocketMilliseconds.
        /// </summary>
        public const string AbandonedSocketTimerPeriodMilliseconds = "SocketTransfererAbandonedSocketCleanupPeriodMilliseconds";
        public const string AbandonedSocketMilliseconds = "SocketTransfererAbandonedSocketMilliseconds";

        /// <summary>
        /// The constants carry a UserProxy prefix but the keys are plain DirectoryPermissionMask
        /// and FilePermissionMask.
        /// </summary>
        public const string UserProxyDirectoryPermissionMask = "DirectoryPermissionMask";
        public const string UserProxyFilePermissionMask = "FilePermissionMask";
        /// <summary>
        /// Unlike the RemotingOptimizer keys further down, this key and
        /// CancelJobFileDownloadTimeout name no time unit, and neither do UserProxyConnectTimeout,
        /// PortInUseTimeout and PingServerTimeout.
        /// </summary>
        public const string ExitCodeWaitingTimeout = "WaitForExitCodeTimeout";
        public const string CancelFileDownloadTimeout = "CancelJobFileDownloadTimeout";
        public const string SearchWorkingDirectoryForProjectDirectory = "SearchWorkingDirectoryForProjectDirectory";
        public const string UserProxyNetworkShareName = "UserProxyShareName";
        public const string UseNetworkShareForTransfer = "UseNetworkShareForFileTransfer";
        public const string LogonType = "LogonType";
        public const string FileTransferBufferSize = "FileTransferBufferSize";
        public const string FileTransferMaxRetries = "FileTransferMaxRetries";
        public const string IdleMinutesFileConsideredAbandoned = "IdleMinutesFileConsideredAbandoned";

        public const string ServiceLogEnabled = "ServiceLogEnabled";
        public const string ServiceLogDirectory = "ServiceLogDirectory";
        public const string ServiceLogCleanupAgeDays = "ServiceLogCleanupAgeDays";
        /// <summary>
        /// The constant names ScriptHostCleanupPeriod, but the key itself is just CleanupPeriod.
        /// </summary>
        public const string ScriptHostCleanupPeriod = "CleanupPeriod";

        public const string JobManagerName = "JobManagerName";
        public const string UserProxyConnectTimeout = "UserProxyConnectTimeout";
        public const string UserProxyConnectTimeoutInterval = "UserProxyConnectTimeoutInterval";
        public const string OptimizeUserProxyMmfAccess = "OptimizeUserProxyMmfAccess";
        public const string IdleTimeoutMinutes = "IdleTimeoutMinutes";
        public const string RemotingConnectionRetries = "RemotingConnectionRetries";
        public const string PortInUseTimeout = "PortInUseTimeout";
        /// <summary>
        /// As a static field rather than a const, this value is read at run time instead of being
        /// copied into callers, and it cannot appear where C# needs a constant, such as a switch
        /// case label or an attribute argument.
        /// </summary>
        public static string SocketUseNagleAlgorithm = "SocketUseNagleAlgorithm";
        public const string PingServerTimeout = "PingServerTimeout";
        public const string PingServerMaxRetries = "PingServerMaxRetries";
        public const string LauncherXmlRpcEnabled = "LauncherXmlRpcEnabled";
        public const string LauncherXmlRpcPort = "LauncherXmlRpcPort";
        public const string LauncherXmlRpcSecure = "LauncherXmlRpcSecure";
        public const string AddListenerPrefix = "AddListenerPrefix";
        public const string UP_FileTransfer = "UP_FileTransfer";
        public const string UP_TaskLaunching = "UP_TaskLaunching";
        public const string EnablePerformanceLogging = "EnablePerformanceLogging";
        public const string UseLegacyGetRemoteObject = "UseLegacyGetRemoteObject";
        public const string UseLegacyActivateRemoteObject = "UseLegacyActivateRemoteObject";
        /// <summary>
        /// The dot belongs to the key string and does not mark a nested section; twelve keys share
        /// the RemotingOptimizer. prefix, and most state their unit in seconds, milliseconds or
        /// minutes.
        /// </summary>
        public const string RemotingOptimizerObjectValidationTimeoutInSeconds = "RemotingOptimizer.ObjectValidationTimeoutInSeconds";
        public const string RemotingOptimizerPingServerTimeoutInMilliseconds = "RemotingOptimizer.PingServerTimeoutInMilliseconds";
        public const string RemotingOptimizerPingServerMaxRetries = "RemotingOptimizer.PingServerMaxRetries";
        public const string RemotingOptimizerPortInUseTimeoutInMilliseconds = "RemotingOptimizer.PortInUseTimeoutInMilliseconds";
        public const string RemotingOptimizerRetryDelayInMilliseconds = "RemotingOptimizer.RetryDelayInMilliseconds";
        public const string RemotingOptimizerEnableIsLocalMachineFlagCaching = "RemotingOptimizer.EnableIsLocalMachineFlagCaching";
        public const string RemotingOptimizerFailureStaleTimeSpanInSeconds = "RemotingOptimizer.FailureStaleTimeSpanInSeconds";
        public const string RemotingOptimizerValidateStaleTimeSpanInSeconds = "RemotingOptimizer.ValidateStaleTimeSpanInSeconds";
        public const string RemotingOptimizerCacheCleanupFrequencyInMinutes = "RemotingOptimizer.CacheCleanupFrequencyInMinutes";
        public const string RemotingOptimizerDiscardCacheDataLastUsedMoreInMinutes = "RemotingOptimizer.DiscardCacheDataLastUsedMoreInMinutes";
        public const string RemotingOptimizerEnableCacheCleanup = "RemotingOptimizer.EnableCacheCleanup";
        public const string RemotingOptimizerMatchLegacyValidationBehavior = "RemotingOptimizer.MatchLegacyValidationBehavior";
        public const string ReportFileNotFoundAsError = "ReportFileNotFoundAsError";
        public const string DiskSpaceLowWarningLimitGb = "DiskSpaceLowWarningLimitGb";
        /// <summary>
        /// The constant says IronPythonRunner but the key is EnableIronPython; the next key,
        /// PythonSpawnForLinuxLogin, likewise drops the Pty and Use parts of its constant's name.
        /// </summary>
        public const string EnableIronPythonRunner = "EnableIronPython";
        public const string UsePythonPtySpawnForLinuxLogin = "PythonSpawnForLinuxLogin";
        public const string ClientSidePasswordCachingDirectory = "ClientPasswordCachingDirectory";
        public const string PasswordCachingImplementation = "PasswordCachingImplementation";
        public const string PasswordValidationImplementation = "PasswordValidationImplementation";
        public const string EnableGetAllJobStatus = "EnableGetAllJobStatus";
        public const string LinuxShell = "LinuxShellToUse";
        public const string PortalCloseExistingConnectionOnOpen = "PortalCloseExistingConnectionOnOpen";
        public const string EnableMockSolverTestingClientAsServerTest = "EnableMockSolverTestingClientAsServerTest";
        public const string MockSolverTestingClientRunningDelaySeconds = "MockSolverTestingClientRunningDelaySeconds";
        /// <summary>
        /// The key is AutoStartServicesAsUser; the NativeCluster part exists only in the constant's
        /// name.
        /// </summary>
        public const string NativeClusterAutoStartServices = "AutoStartServicesAsUser";

        public const string JobDatabaseDirectory = "JobDatabaseDirectory";
        public const string JobDatabaseName = "JobDatabaseName";
        public const string LoadDatabaseName = "LoadDatabaseName";
        public const string ConfigDatabaseName = "ConfigDatabaseName";
        public const string NodeConfigDatabaseName = "NodeConfigDatabaseName";
        public const string NodeLoadDatabaseName = "NodeLoadDatabaseName";
        public const string NodeJobDatabaseName = "NodeJobDatabaseName";
        /// <summary>
        /// The constant says Password but the key it selects is UserDatabaseName.
        /// </summary>
        public const string PasswordDatabaseName = "UserDatabaseName";
        public const string DatabaseUpdateIntervalSeconds = "DatabaseUpdateIntervalSeconds";
        public const string DatabaseCleanupIntervalMinutes = "DatabaseCleanupIntervalMinutes";
        /// <summary>
        /// The keys here reorder their constant names: CleanupFinishedTimeMinutes,
        /// CleanupFailedTimeMinutes and DatabaseMinNumberOfJobsToKeepOnCleanup.
        /// </summary>
        public const string TimeBeforeFinishedEligibleForCleanupMinutes = "CleanupFinishedTimeMinutes";
        public const string TimeBeforeFailedEligibleForCleanupMinutes = "CleanupFailedTimeMinutes";
        public const string DatabaseCleanupMinNumberOfJobsToKeep = "DatabaseMinNumberOfJobsToKeepOnCleanup";

        public const string NodeCommunicationIntervalSeconds = "NodeCommunicationIntervalSeconds";
        public const string CommandCommunicationPort = "CommandCommunicationPort";
        /// <summary>
        /// Only the constant names state direction: MasterToNode selects MasterCommunicationPort
        /// and NodeToMaster selects NodeCommunicationPort.
        /// </summary>
        public const string MasterToNodeCommunicationPort = "MasterCommunicationPort";
        public const string NodeToMasterCommunicationPort = "NodeCommunicationPort";
        public const string CommunicationTimeoutMs = "CommunicationTimeoutMs";
        /// <summary>
        /// UseIPv6 is a separate key from SocketTransfererUseIPv6 above, so the two can be set
        /// independently.
        /// </summary>
        public const string UseIpV6 = "UseIPv6";
        public const string UseSslCommunication = "UseSSL";
        /// <summary>
        /// The key for this constant is PfxCertificateFileForSsl, and UseSslCommunication above
        /// selects plain UseSSL.
        /// </summary>
        public const string SslCertificateFile = "PfxCertificateFileForSsl";
        public const string MaxQueueDepth = "MaxQueueDepth";

        /// <summary>
        /// Each of these twelve keys carries a dotted area prefix such as Configuration., JobView.
        /// or TreeView. as part of the string.
        /// </summary>
        public const string ConfigurationEnableClusterQueueEdit = "Configuration.EnableClusterQueueEdit";
        public const string ConfigurationExposeJobMonitor = "Configuration.ExposeJobMonitor";
        public const string SelectedQueuesDedicatedHighlight = "SelectedQueues.DedicatedHighlight";
        public const string CredentialsValidateUserEntry = "Credentials.ValidateUserEntry";
        public const string TestReportExposeAbort = "TestReport.ExposeAbort";
        public const string JobViewReleasedStatusCheckIntervalSeconds = "JobView.ReleasedStatusCheckIntervalSeconds";
        public const string JobViewNoPortalJobStatusInitially = "JobView.NoPortalJobStatusInitially";
        public const string JobViewEnableViewingJobsByCategory = "JobView.EnableViewingJobsByCategory";
        public const string LogViewMessageHighlighting = "LogView.MessageHighlighting";
        public const string TreeViewShowDisabledQueues = "TreeView.ShowDisabledQueues";
        public const string TreeViewEnableRepeatedSubmits = "TreeView.EnableRepeatedSubmits";
        public const string SettingsShowCompressionThreshold = "Settings.ShowCompressionThreshold";
    }
}
