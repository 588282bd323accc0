/*
 * Queries the cluster for a job's status and stores it in DeterminedStatus, falling back to the
 * job's exit-code file when the status output cannot be used. DoExecute requires a job id, runs
 * the status command and parses RSM_HPC_OUTPUT_STATUS with Unknown as the default. Running and
 * Queued return at once; a running job first gets its live stdout, stderr and exit-code files
 * refreshed. Any other status refreshes those files and then lets the exit-code file decide the
 * final status, waiting longer for Finished. When the status stays Unknown, the static helpers log
 * the command's primary stdout and stderr as warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations.Operations
{
    /// <summary>
    /// This operation will execute a Status command in the cluster integration.
    /// </summary>
    internal sealed class StatusOperation : AbstractJobBasedClusterOperation
    {
        #region Constructors

        /// <summary>
        /// Helper constructor for class StatusOperation.
        /// </summary>
        /// <param name="clusterFactory">The cluster instance creator.</param>
        /// <param name="jobInfo">The cluster job info.</param>
        /// <param name="logger">The logging agent from the calling job.</param>
        /// <param name="behaviors">The behaviors.</param>
        /// <param name="allowDistributed">if set to <c>true</c> allow use of distributed tools.</param>
        internal StatusOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo,
            IClusterOperationsLogger logger, IBehaviors behaviors, bool allowDistributed)
            : base(clusterFactory, jobInfo, logger, behaviors, null, allowDistributed, false)
        { }

        #endregion

        #region Properties

        /// <summary>
        /// Passed both to the status command and to the live-file download as that helper's
        /// show-output flag.
        /// </summary>
        internal bool ShowOutput { private get; set; }
        /// <summary>
        /// Handed unchanged to every exit-code parse, whether on the fallback path or the final
        /// read.
        /// </summary>
        internal ExitCodeValidator ValidateExitCode { private get; set; }

        /// <summary>
        /// Holds the outcome for callers. It is Unknown after a kill and Failed when the working
        /// directory is missing; otherwise it is the parsed status or the one derived from the
        /// exit-code file.
        /// </summary>
        internal ClusterStatus DeterminedStatus { get; private set; }

        #endregion


        #region Methods Overrides

        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            // A null or empty job id throws before any cluster command runs.
            if (string.IsNullOrEmpty(jobInfo.JobId))
            {
                throw new GenericClusterException(Message.Format("{0} Command '{1}' is not defined.", "Status", "Job ID"));
            }

            ITopLevelCommandResults topLevelCommandResults;
            try
            {
                topLevelCommandResults = Cluster.GetStatus(handle, jobInfo.WorkingDirectory, jobInfo.JobId, ShowOutput, this, new GenericClusterErrorNotifications(logger));
            }
            catch (DirectoryNotFoundException dnfe)
            {
                logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, SystemMessage.Format("Job is missing a required working directory: {0}", dnfe.Message));
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, Diagnostics.FullExceptionTrace(dnfe));
                // A missing working directory is reported as a Failed job status while the
                // operation itself returns Success, so the failure is attributed to the job rather
                // than to the query.
                DeterminedStatus = ClusterStatus.Failed;
                return ClusterOperationResult.Success;
            }

            if (handle.HasBeenKilled)
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, "Job handle stopped status call.");
                DeterminedStatus = ClusterStatus.Unknown;
                return ClusterOperationResult.Cancelled;
            }
            try
            {
                // Unknown is both the fallback default and a value the output may parse to; the
                // catch below and the check after it handle both cases.
                DeterminedStatus = ClusterOperationUtilities.ParseExternalOperation<ClusterStatus>(logger, topLevelCommandResults.FinalPreAndPostVariables, "Status", "RSM_HPC_OUTPUT_STATUS",
                     ClusterStatus.Unknown);
            }
            catch (Exception)
            {
                // DeterminedStatus has not been assigned in this call yet, so the fallback
                // receives its earlier value. A known status from the exit-code file turns the
                // parse error into Success; otherwise the original exception is rethrown.
                DeterminedStatus = TryDetermineStatusFromExitCodeFileIfExists(logger, jobInfo, handle, false);
                if (DeterminedStatus != ClusterStatus.Unknown) { return ClusterOperationResult.Success; }
                throw;
            }
            // An Unknown status that the exit-code file cannot settle still returns Success. The
            // exception is when the command itself reported a failure: then the raw output is
            // logged first and Failed is returned.
            if (DeterminedStatus == ClusterStatus.Unknown)
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, "Status parser completed, but parsed an unknown status.");
                DeterminedStatus = TryDetermineStatusFromExitCodeFileIfExists(logger, jobInfo, handle, false);
                if (DeterminedStatus == ClusterStatus.Unknown)
                {
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, "Unknown parsed from cluster output:");
                    PrintPrimaryCommandStdOutAndErrAsWarnings(logger, topLevelCommandResults);
                    if(topLevelCommandResults.FailureOccurred) { return ClusterOperationResult.Failed; }
                }
                return ClusterOperationResult.Success;
            }
            if (DeterminedStatus == ClusterStatus.Running)
            {
                // A running job gets its live stdout, stderr and exit-code files refreshed on
                // every status poll.
                DownloadLiveStdioAndExitcodeForRemoteJob(Cluster, logger, handle, jobInfo.DirectoryIdentifier, jobInfo.WorkingDirectory, ShowOutput, jobInfo.RemoteDirectoryIsShared);
            }
            if ((DeterminedStatus == ClusterStatus.Running) || (DeterminedStatus == ClusterStatus.Queued))
            {
                return ClusterOperationResult.Success;
            }


            // Every status other than Running or Queued refreshes the live files once more, so the
            // exit-code read below sees the latest copy.
            DownloadLiveStdioAndExitcodeForRemoteJob(Cluster, logger, handle, jobInfo.DirectoryIdentifier, jobInfo.WorkingDirectory, ShowOutput, jobInfo.RemoteDirectoryIsShared);
            int resultExitcodeTimeout = 1;
            int resultExitcodeRetries = 1;
            // Only Finished waits for the configured exit-code timeout, with 7 retries.
            // Other terminal states use 1 and 1, so they do not stall.
            if (DeterminedStatus == ClusterStatus.Finished)
            {
                // For example, with WaitForExitCodeTimeout set to 30, a Finished job calls the
                // parser with 30 and 7, while Failed or any other status passes 1 and 1.
                resultExitcodeTimeout = AppSettingsConfiguration.JobScriptSettings.Get<int>("WaitForExitCodeTimeout");
                resultExitcodeRetries = 7;
            }
            // The parser receives the current status and may replace it; the operation returns
            // Success whatever status comes back.
            DeterminedStatus = ClusterOperationUtilities.ReadAndParseExitCodeFromFile(logger, handle, DeterminedStatus, jobInfo.WorkingDirectory, ValidateExitCode, resultExitcodeTimeout, resultExitcodeRetries, true);
            return ClusterOperationResult.Success;
        }

        /// <summary>
        /// This is a fallback when status output is unusable. It passes the current
        /// DeterminedStatus in and uses a short timeout of 1 with no retries.
        /// </summary>
        private ClusterStatus TryDetermineStatusFromExitCodeFileIfExists(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle, bool failOnNotFound)
        {
            logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, "Parser could not parse the job status.  Checking for completed job exitcode...");
            // The files are refreshed before reading so the exit code reflects the remote job's
            // latest state. Both callers pass failOnNotFound as false.
            DownloadLiveStdioAndExitcodeForRemoteJob(Cluster, logger, handle, jobInfo.DirectoryIdentifier, jobInfo.WorkingDirectory, ShowOutput, jobInfo.RemoteDirectoryIsShared);
            return ClusterOperationUtilities.ReadAndParseExitCodeFromFile(logger, handle, DeterminedStatus, jobInfo.WorkingDirectory, ValidateExitCode, 1, 0, failOnNotFound);
        }

        /// <summary>
        /// Tries to get the latest versions of the stdout, stderr, and exit code if they exist, live, from the cluster node the job was executed on.
        /// </summary>
        /// <param name="cluster">The cluster instance being used for the job.</param>
        /// <param name="logger">The job instance's logger.</param>
        /// <param name="handle">The executing job's handle.</param>
        /// <param name="directoryId">The key to the table of managed directories.</param>
        /// <param name="workingDirectory">The directory that was created for the job.</param>
        /// <param name="showOutput">Whether to print the files in the console output or not</param>
        /// <param name="dontTransfer">If the directory is shared, then do not copy anything and just use the directory.</param>
        private void DownloadLiveStdioAndExitcodeForRemoteJob(
            ICluster cluster, IClusterOperationsLogger logger, IJobHandle handle,
            string directoryId, string workingDirectory, bool showOutput, bool dontTransfer)
        {
            // The names are resolved in the working directory; exitcode.rsmout is also the file
            // whose appearance ends InquireOperation's wait loop.
            List<string> fileList = new List<string> { "stdout.live",
                "stderr.live", "exitcode.rsmout" };
            // Only a Failure exit status is logged. A false return, NotRun or Killed pass
            // silently, so a failed refresh never changes the status outcome on its own.
            if (ClusterOperationUtilities.TryDownloadFileNameCollection(cluster, handle, fileList, null,
                                                                        "INQUIRE", directoryId, workingDirectory,
                                                                        showOutput, null, this, dontTransfer,
                                                                        out CommandExitStatus exitStatus, out IDictionary<string, string> _)
                && (exitStatus == CommandExitStatus.Failure))
            {
                logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, RemoteCommandLogging.EventId, Message.Format("Live Log Inquire Failed"));
            }
        }

        /// <summary>
        /// Logs the primary stdout and then stderr variables from the status command's final
        /// variables, each line as a warning.
        /// </summary>
        internal static void PrintPrimaryCommandStdOutAndErrAsWarnings(
            IClusterOperationsLogger logger, ITopLevelCommandResults topLevelCommandResults)
        {
            PrintValidatedVariableValueByLine(logger, topLevelCommandResults.FinalPreAndPostVariables,
                                              "RSM_HPC_PRIMARY_STDOUT", "StdOutput");
            PrintValidatedVariableValueByLine(logger, topLevelCommandResults.FinalPreAndPostVariables,
                                              "RSM_HPC_PRIMARY_STDERR", "StdError");
        }

        /// <summary>
        /// A missing key, a blank value and a multi-line value are handled as in GenericOperation's
        /// copy; for example, "Q\n\nR" logs Q and R as two warnings.
        /// </summary>
        internal static void PrintValidatedVariableValueByLine(
                IClusterOperationsLogger logger, IDictionary<string, string> variableDictionary, string variableName, string displayNameForVariable)
        {
            if (variableDictionary.TryGetValue(variableName, out string valueToPrint))
            {
                if (string.IsNullOrWhiteSpace(valueToPrint))
                {
                    logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, RemoteCommandLogging.EventId,
                        Message.Format("{0} is Empty", displayNameForVariable));
                }
                else
                {
                    DisplayOutput(LogMessageType.Warning, LogMessageSource.RsmFramework, RemoteCommandLogging.EventId, logger, valueToPrint.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries).ToList().AsReadOnly());
                }
            }
            else
            {
                logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, RemoteCommandLogging.EventId,
                    Message.Format("No {0} Variable found for Display", displayNameForVariable));
            }
        }

        /// <summary>
        /// Each line becomes its own message in order, and an empty collection logs nothing.
        /// </summary>
        internal static void DisplayOutput(LogMessageType type, LogMessageSource source, int id,
            IClusterOperationsLogger logger, System.Collections.ObjectModel.ReadOnlyCollection<string> stdOutputs)
        {
            foreach (string standardOutput in stdOutputs)
            {
                logger.AddMessage(type, source, id, standardOutput);
            }
        }
        #endregion
    }
}
