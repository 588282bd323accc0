using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterOperations
{
    /// <summary>
    /// Per-job hooks that can adjust or veto steps of a cluster job.
    /// </summary>
    public interface IBehaviors
    {
        IClusterOperationsLogger Logger
        {
            get;
        } // Logger

        /// <summary>
        /// The working directory of the cluster job
        /// </summary>
        string WorkingDirectory
        {
            get;
        } // WorkingDirectory

        /// <summary>
        /// The type of operating system and cluster being used for this cluster job.
        /// </summary>
        ClusterType Cluster
        {
            get;
        } // ClusterType

        /// <summary>
        /// Names of the input files given in the job definition file.
        /// </summary>
        ReadOnlyCollection<string> InputFiles
        {
            get;
        } // InputFiles;

        CancelResult PreCancel();
        /// <summary>
        /// The flag chooses between an immediate cancel and the default cancel path.
        /// </summary>
        CancelResult PreCancel(bool immediate);
        CancelResult PostCancel();
        void PreInquire();
        void PostInquire();
        /// <summary>
        /// The bool result reports whether the job may proceed.
        /// </summary>
        bool PreRun();
        bool PostRun();
        /// <summary>
        /// Receives the current command and returns the one to use, so returning the input leaves
        /// it unchanged.
        /// </summary>
        string Command(string currentCommand);
        string CommandArguments(string currentArguments);
        /// <summary>
        /// Decides whether a process exit code counts as success.
        /// </summary>
        bool ExitCodeValidation(int exitCode);

        bool AllowClusterLocalScratch
        {
            get;
        } // AllowClusterLocalScratch

        bool IsDistributedAllowed();
        /// <summary>
        /// The logger is passed in explicitly rather than taken from the Logger property.
        /// </summary>
        bool FileExists(IClusterOperationsLogger logger, string workingDirectory, string relativePath);
    }
} // IBehaviors
