using System.IO;
using System.Linq;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations.Operations
{
    /// <summary>
    /// This operation will execute a Release and Cleanup (based on ExecTemplate for the cluster) to stop a cluster  job.
    /// </summary>
    internal sealed class ReleaseOperation : AbstractJobBasedClusterOperation
    {
        #region Constructors

        /// <summary>
        /// Helper constructor for class ReleaseOperation.
        /// </summary>
        /// <param name="clusterFactory">The cluster instance creator.</param>
        /// <param name="jobInfo">The cluster job info.</param>
        /// <param name="logger">The logging agent from the calling job.</param>
        /// <param name="behaviors">The behaviors.</param>
        /// <param name="allowDistributed">if set to <c>true</c> allow use of distributed tools.</param>
        internal ReleaseOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo,
            IClusterOperationsLogger logger, IBehaviors behaviors, bool allowDistributed)
            : base(clusterFactory, jobInfo, logger, behaviors, null, allowDistributed, false)
        { }

        #endregion

        #region Properties

        /// <summary>
        /// Should the cleanup happen even if the max limit hasn't been reached?
        /// </summary>
        public bool ForceCleanup { private get; set; }

        #endregion

        #region Methods Overrides

        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            ClusterOperationResult finalResult = ClusterOperationResult.Success;
            // Local internal files are removed first, regardless of whether release or cleanup
            // later succeeds.
            CleanUpLocalRsmInternalFiles(logger, WorkingDirectory);
            if (Cluster.UsesRelease())
            { 
                ITopLevelCommandResults topLevelCommandResults;
                try
                {
                    topLevelCommandResults = Cluster.Release(handle, WorkingDirectory, jobInfo.JobId, this);
                }
                catch (DirectoryNotFoundException dnfe)
                {
                    logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, SystemMessage.Format("Job is missing a required working directory: {0}", dnfe.Message));
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, Diagnostics.FullExceptionTrace(dnfe));
                    return ClusterOperationResult.Failed;
                }

                // Checked before RanToSuccessfulCompletion, so a kill is reported as Cancelled
                // rather than Failed.
                if (handle.HasBeenKilled)
                {
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, "Job handle called for a cancel.");
                    return ClusterOperationResult.Cancelled;
                }
                if (!topLevelCommandResults.RanToSuccessfulCompletion)
                {
                    return ClusterOperationResult.Failed;
                }
            }

            if (!jobInfo.IsRemoteJob)
            {
                // No cleanup is needed for local jobs.  Don't log statements about not cleaning.
                return finalResult;
            }

            // Shared directories return Ignored rather than Success, and remote cleanup is never
            // run on them.
            if (jobInfo.RemoteDirectoryIsShared)
            {
                // No cleanup is needed if shared.  Assumption is a way to queue/execute things shared already exists.
                // Don't log statements about not cleaning
                return ClusterOperationResult.Ignored;
            }

            if (Cluster.UsesCleanup())
            {
                // ForceCleanup overrides the job's own ShouldCleanupDirectories setting.
                if (jobInfo.ShouldCleanupDirectories || ForceCleanup)
                {
                    // Don't do checks in cleanup stage.  The earlier stages should be capable of indicating failure after use.
                    if (ForceCleanup) { logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 30000, "Forcing Remote Cleanup"); }
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 30000, "Cleaning Remote Directory");
                    ITopLevelCommandResults cleanupTopLevelCommandResults = Cluster.Cleanup(WorkingDirectory, this);
                    if (cleanupTopLevelCommandResults.WasStopped)
                    {
                        finalResult = ClusterOperationResult.Cancelled;
                    }
                    // This check comes second, so Failed takes precedence when cleanup was both
                    // stopped and failed.
                    if (cleanupTopLevelCommandResults.FailureOccurred)
                    {
                        finalResult = ClusterOperationResult.Failed;
                    }
                }
            }
            return finalResult;
        }

        private static void CleanUpLocalRsmInternalFiles(IClusterOperationsLogger logger, string workingDirectory)
        {
            logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 30000, "Cleaning up Local RSM Working Directory");
            // Empty entries are skipped. Without that, Path.Combine would yield the directory
            // itself.
            foreach (string file in RsmClusterConstantsAndFiles.RsmInternalFilesRelease.Where(file => !string.IsNullOrEmpty(file)).Select(file => Path.Combine(workingDirectory, file)))
            {
                ClusterOperationUtilities.TryToDeleteFile(logger, file, false);
            }
        }

        #endregion
    }
}
