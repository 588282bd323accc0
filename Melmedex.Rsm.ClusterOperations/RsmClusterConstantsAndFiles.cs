/*
 * Shared names for the cluster layer: variable names, marker strings and the file names used in a
 * job's working directory, plus fixed read-only lists that group some of those files. Other
 * classes in this document use them. GenericBehaviors uses the default interrupt file, and
 * JobBasedClusterOperations uses the live logs and their position file.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.ClusterOperations
{
    public static class RsmClusterConstantsAndFiles
    {
        /// <summary>
        /// Names in the RSM_HPC_OUTPUT_ family. They are internal to this assembly, unlike the
        /// public ArcRootVariableName and TransferSshDirectorySharedVariableName below.
        /// </summary>
        internal const string RsmHpcOutStatusVariableName = "RSM_HPC_OUTPUT_STATUS";
        internal const string RsmHpcOutJobIdVariableName = "RSM_HPC_OUTPUT_JOBID";
        internal const string RsmHpcOutQueueDefinedVariableName = "RSM_HPC_OUTPUT_QUEUE_DEFINED";
        internal const string RsmHpcOutParallelEnvironmentDefinedVariableName = "RSM_HPC_OUTPUT_PE_DEFINED";
        internal const string RsmHpcOutGenericCommandVariableName = "RSM_HPC_OUTPUT_GENERIC";

        internal const string TransferSshDirectorySkipSharedCheckVariableName = "RSM_HPC_DIRECTORY_SHARED";
        internal const string RsmHpcScriptsOverrideDirectoryPathVariableName = "RSM_HPC_CLUSTERSCRIPTS_LOCATION";
        internal const string RsmTaskWorkingDirectoryVariableName = "RSM_TASK_WORKING_DIRECTORY";
        internal const string RsmUseSshForMpiVariableName = "RSM_USE_SSH_LINUX";

        internal const string RsmQueueVariableName = "RSM_QUEUE_NAME";
        internal const string RsmConfiguredQueueVariableName = "RSM_CONFIGUREDQUEUE_NAME";
        internal const string RsmComputeServerMachineVariableName = "RSM_COMPUTE_SERVER_MACHINE_NAME";
        internal const string RsmJobNameVariableName = "RSM_HPC_JOBNAME";
        public const string ArcRootVariableName = "ARC_ROOT";

        public const string TransferSshDirectorySharedVariableName = "RSM_HPC_OUTPUT_DIRECTORY_SHARED";

        internal const string ClusterJobsCommandNotRun = "notRun";
        internal const string ClusterJobsCommandException = "None";

        /// <summary>
        /// These lists refer to constants declared further down. That works because const values
        /// are fixed at compile time, which would not hold for a static readonly field read before
        /// its own initializer runs.
        /// </summary>
        internal static readonly ReadOnlyCollection<string> FilesToUpload = new List<string>
        {
            ControlFileName,
        }.AsReadOnly();

        /// <summary>
        /// Twenty working-directory file names grouped as internal files. They include the live
        /// logs, the live-log position file and the interrupt file that other classes here write.
        /// </summary>
        public static readonly ReadOnlyCollection<string> RsmInternalFilesFinalize = new List<string>
        {
            StandardOutputFileName, StandardErrorFileName, ControlFileName, HostsFileName,
            ExitCodeFileName, ExitCodeCommandsFileName, ClusterOutputLiveLogFileName, ClusterErrorLiveLogFileName, ClusterJobCustomizationFileName, ClusterJobScriptFileName,
            ClusterWrapperScriptNameWindows, ClusterWrapperScriptNameLinux, ClusterInquireRequestFileName, ClusterInquireConfirmFileName,
            RestartFileName, CancelFileName, LiveLogPositionFileName,
            StandardOutputKillFileName, StandardErrorKillFileName, SecInterruptFileName
        }.AsReadOnly();
        /// <summary>
        /// A one-entry list kept apart from the finalize list.
        /// </summary>
        public static readonly ReadOnlyCollection<string> RsmInternalFilesRelease = new List<string>
        {
            RemoteInputCacheFileName,            
        }.AsReadOnly();

        public const string ExitCodeFileName = "exitcode.rsmout";
        public const string ExitCodeCommandsFileName = "exitcodeCommands.rsmout";
        public const string StandardOutputFileName = "stdout.rsmout";
        public const string StandardErrorFileName = "stderr.rsmout";
        public const string StandardOutputKillFileName = "stdout_kill.rsmout";
        public const string StandardErrorKillFileName = "stderr_kill.rsmout";
        /// <summary>
        /// Read incrementally during Status. The byte offsets reached are stored in
        /// LiveLogPositionFileName.
        /// </summary>
        public const string ClusterOutputLiveLogFileName = "stdout.live";
        public const string ClusterErrorLiveLogFileName = "stderr.live";
        
        public const string XmlRpcHelperFile = "xmlrpcHelper.rsm";
        public const string BackEndJobReportFile = "cloudJobReport.html"; 
        public const string CancelFileName = "cancel.rsmout";
        /// <summary>
        /// Holds two lines, the stdout.live byte offset then the stderr.live offset. If it cannot
        /// be parsed, it is deleted and rebuilt starting from offset 0.
        /// </summary>
        public const string LiveLogPositionFileName = "liveLogLastPositions.rsm";

        /// <summary>
        /// Default interrupt file that GenericBehaviors.PreCancel creates, empty, for a graceful
        /// stop.
        /// </summary>
        public const string SecInterruptFileName = "sec.interrupt";
        public const string ControlFileName = "control.txt";
        public const string RemoteInputCacheFileName = "pssh_remote_input_snapshot_cache.rsm";
        public const string RestartFileName = "restart.xml";
        public const string ClusterWrapperScriptNameLinux = "clusterjob.sh";
        public const string ClusterWrapperScriptNameWindows = "clusterjob.bat";
        internal const string ClusterJobScriptFileName = "ClusterJobs.py";
        /// <summary>
        /// Contains '*', so GenericBehaviors.FileExists always reports it missing without touching
        /// the disk.
        /// </summary>
        internal const string ClusterWrapperScriptNameWildcard = "clusterjob.*";
        internal const string ClusterInquireRequestFileName = "inquire.request";
        internal const string ClusterInquireConfirmFileName = "inquire.confirm";
        internal const string ClusterInquireStoppedFileName = "inquire.stopped";
        internal const string ClusterJobCustomizationFileName = "ClusterJobCustomization.xml";
        internal const string HostsFileName = "hosts.dat";
        internal const string SecInputFileDefaultName = "SecInput.txt";
    }
}
