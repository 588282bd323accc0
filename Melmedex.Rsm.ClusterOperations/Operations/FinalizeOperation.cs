/*
 * Runs the last step of a job. It fetches the stdout, stderr and exit code files first, writes the
 * stdout and stderr contents to the log, then downloads the requested output files while skipping
 * the patterns in FileExclusions. After the download it reads the command exit codes into
 * CommandExitCodes and deletes the local RSM internal finalize files. The caller sets
 * FilesToDownload before Execute and reads CommandExitCodes afterwards; the result follows the
 * download status, and a shared directory counts as success.
 */
namespace Melmedex.Rsm.ClusterOperations.Operations
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using Melmedex.Rsm.ClusterIntegration;
    using Melmedex.Rsm.ClusterIntegration.TopLevel;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    /// Operator that handles final download, logging and clean up.
    /// </summary>
    internal sealed class FinalizeOperation : AbstractJobBasedClusterOperation
    {
        /// <summary>
        /// A null command group sends the base class down the post-submit path, so Cluster is built
        /// with the post-submit defaults and no parallel environment, and initialization output is
        /// hidden.
        /// </summary>
        internal FinalizeOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IBehaviors behaviors, bool allowDistributed)
            : base(clusterFactory, jobInfo, logger, behaviors, null, allowDistributed, false)
        {
        }

        /// <summary>
        /// Write-only from outside; the collection is handed straight to the OUTPUTS download, so
        /// it should be set before Execute runs.
        /// </summary>
        public IEnumerable<string> FilesToDownload { private get; set; }

        /// <summary>
        /// Filled in by DoExecute on every path that returns normally, so it stays null until
        /// Execute has run.
        /// </summary>
        public ReadOnlyCollection<int> CommandExitCodes { get; private set; }

        /// <summary>
        /// Execute cleanup after a custom operation has occured. 
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="jobInfo">The information about this job.</param>
        /// <param name="handle">The background job handler this job is being run in.</param>
        /// <returns>The Appropriate result status.</returns>
        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            // The INQUIRE download comes first so the log written next reads fresh stdout and
            // stderr copies from the working directory.
            DownloadFinalStdOutAndErr(Cluster, logger, handle, jobInfo.DirectoryIdentifier, jobInfo.WorkingDirectory, jobInfo.RemoteDirectoryIsShared);
            LogFinalStdOutAndStdErrFiles(logger, jobInfo.WorkingDirectory);

            CommandExitStatus downloadStatus;
            IDictionary<string, string> commandVariables;
            const string DownloadOperationName = "OUTPUTS";

            // FileExclusions holds the RSM internal finalize and release files plus the excluded
            // output and cancel input patterns, so those files are not brought back in this step.
            if (ClusterOperationUtilities.TryDownloadFileNameCollection(
                Cluster,
                handle,
                this.FilesToDownload,
                FileExclusions,
                DownloadOperationName,
                jobInfo.DirectoryIdentifier,
                WorkingDirectory,
                true,
                null,
                this,
                jobInfo.RemoteDirectoryIsShared,
                out downloadStatus,
                out commandVariables))
            {
                // Exit codes are read and internal files cleaned before the status is examined, so
                // both happen even when the download failed or was aborted.
                CommandExitCodes = GetCommandExitCodesFromClusterJobs(logger, jobInfo, handle);

                // If this succeeds the job SHOULD have completed, so we can cleanup some the input files, which are no longer needed, regardless of other warnings or failures.
                CleanUpLocalRsmInternalFiles(logger, WorkingDirectory);

                // NotRequired means the remote directory is shared and nothing was copied; it
                // counts as success, but the message notes that directories are not cleaned.
                if (downloadStatus == CommandExitStatus.NotRequired)
                {
                    logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 30000, "Final Download Was not needed Due to Shared Directory, Directories will not be cleaned.");
                    return ClusterOperationResult.Success;
                }
                else if (downloadStatus == CommandExitStatus.Success)
                {
                    logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 30000, "Final Download Completed Sucessfully");
                    return ClusterOperationResult.Success;
                }
                else if (downloadStatus == CommandExitStatus.Killed || downloadStatus == CommandExitStatus.NotRun)
                {
                    // Killed and NotRun map to Cancelled rather than Failed; any other status,
                    // such as Failure, falls through to Failed.
                    logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 30000, "Final Download was aborted");
                    return ClusterOperationResult.Cancelled;
                }
                else
                {
                    logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 30000, "Final Download Failed, Directories will not be cleaned.");
                    return ClusterOperationResult.Failed;
                }
            }

            // When TryDownloadFileNameCollection returns false, the same exit code read and
            // cleanup run, and the result is Success without inspecting any status.
            CommandExitCodes = GetCommandExitCodesFromClusterJobs(logger, jobInfo, handle);

            // If this succeeds the job SHOULD have completed, so we can cleanup some the input files, which are no longer needed, regardless of other warnings or failures.
            CleanUpLocalRsmInternalFiles(logger, WorkingDirectory);

            return ClusterOperationResult.Success;
        }

        private static ReadOnlyCollection<int> GetCommandExitCodesFromClusterJobs(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            // The wait limit comes from the WaitForExitCodeTimeout setting in the job script
            // configuration, and the codes are parsed from the local working directory.
            var maximumTimeToWaitForExitCode = AppSettingsConfiguration.JobScriptSettings.Get<int>("WaitForExitCodeTimeout");
            return ClusterOperationUtilities.ReadAndParseExitCodeCommandsFromFile(logger, handle, jobInfo.WorkingDirectory, maximumTimeToWaitForExitCode, 7);
        }

        private static void CleanUpLocalRsmInternalFiles(IClusterOperationsLogger logger, string workingDirectory)
        {
            logger.AddMessage(LogMessageType.SimpleMessage, LogMessageSource.Unknown, 30000, "Cleaning up Local RSM Working Directory");

            // Empty names in the finalize list are skipped so Path.Combine never yields the
            // working directory itself as a file to delete.
            var filesToDelete = RsmClusterConstantsAndFiles.RsmInternalFilesFinalize.Where(file => !string.IsNullOrEmpty(file));

            foreach (var file in filesToDelete)
            {
                ClusterOperationUtilities.TryToDeleteFile(logger, Path.Combine(workingDirectory, file), false);
            }
        }

        private void DownloadFinalStdOutAndErr(ICluster clusterApi, IClusterOperationsLogger logger, IJobHandle jobHandler, string directoryId, string workingDirectory, bool dontTransfer)
        {
            // We want to make sure we check StdOut/StdErr first to ensure we do not lose valuable exit code information or be temporarily inaccesable.
            var finalInquiredFiles = new List<string>
            {
                "stdout.rsmout",
                "stderr.rsmout",
                "exitcode.rsmout",
                "exitcodeCommands.rsmout"
            };

            CommandExitStatus downloadStatus;
            const string InquireOpName = "INQUIRE";
            IDictionary<string, string> commandVariables;
            // No exclusions are passed, and only a Failure status is logged; a false return or any
            // other status stays silent, so a missing file here does not stop finalization.
            if (ClusterOperationUtilities.TryDownloadFileNameCollection(
                    clusterApi,
                    jobHandler,
                    finalInquiredFiles,
                    null,
                    InquireOpName,
                    directoryId,
                    workingDirectory,
                    true,
                    null,
                    this,
                    dontTransfer,
                    out downloadStatus,
                    out commandVariables))
            {
                if (downloadStatus == CommandExitStatus.Failure)
                {
                    logger.AddMessage(LogMessageType.Warning, LogMessageSource.Unknown, 30000, Message.Format("Failed to get Final StdOut and StdErr files"));
                }
            }
        }

        /// <summary>
        /// Reads all four files from the local working directory, so when the remote directory is
        /// not shared it shows whatever the INQUIRE download has just copied there.
        /// </summary>
        internal static void LogFinalStdOutAndStdErrFiles(IClusterOperationsLogger logger, string workingDirectory)
        {
            var localTransferedFilePath = Path.Combine(workingDirectory, "stdout.rsmout");

            // Output the permanent std out
            ClusterOperationUtilities.ShowFileToLog(logger, LogMessageType.SimpleMessage, LogMessageSource.Unknown, localTransferedFilePath, "stdout.rsmout", true);

            // Output the permanent std err
            localTransferedFilePath = Path.Combine(workingDirectory, "stderr.rsmout");
            ClusterOperationUtilities.ShowFileToLog(logger, LogMessageType.SimpleMessage, LogMessageSource.Unknown, localTransferedFilePath, "stderr.rsmout", true);

            // Output the cancel std out
            localTransferedFilePath = Path.Combine(workingDirectory, "stdout_kill.rsmout");
            // The cancel outputs are passed false as the last argument, unlike the true used for
            // the permanent stdout and stderr files.
            ClusterOperationUtilities.ShowFileToLog(logger, LogMessageType.SimpleMessage, LogMessageSource.Unknown, localTransferedFilePath, "stdout_kill.rsmout", false);

            // Output the cancel std err
            localTransferedFilePath = Path.Combine(workingDirectory, "stderr_kill.rsmout");
            ClusterOperationUtilities.ShowFileToLog(logger, LogMessageType.SimpleMessage, LogMessageSource.Unknown, localTransferedFilePath, "stderr_kill.rsmout", false);
        }
    }
}
