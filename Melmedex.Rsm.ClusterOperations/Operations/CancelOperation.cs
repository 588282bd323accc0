/*
 * Cancels a submitted job. The base class first builds a post-submit cluster instance; DoExecute
 * then uploads the cancel input files, writes a local cancel.rsmout marker and asks the cluster to
 * cancel the job by its ID. A working directory that already reports a cancel file is skipped with
 * Ignored, and the marker is removed again when the cluster cancel fails.
 */
namespace Melmedex.Rsm.ClusterOperations.Operations
{
    using System.Collections.Generic;
    using System.IO;
    using Melmedex.Rsm.ClusterIntegration;
    using Melmedex.Rsm.ClusterIntegration.TopLevel;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.CommandsXml;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    ///  Operator that can run the cancel operation.
    /// </summary>
    internal sealed class CancelOperation : AbstractJobBasedClusterOperation
    {
        /// <summary>
        /// Passing a null command group makes the base class build the cluster instance through the
        /// post-submit path with no parallel environment, and false hides initialization output.
        /// </summary>
        internal CancelOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IBehaviors behaviors, bool allowDistributed)
            : base(clusterFactory, jobInfo, logger, behaviors, null, allowDistributed, false)
        {
        }

        /// <summary>
        /// Execute a cancel command on the remote machine.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="jobInfo">The information about this job</param>
        /// <param name="handle">The background job handler this job is being run in.</param>
        /// <returns>The Appropriate result status.</returns>
        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            // Validation happens before any transfer, so a missing job ID throws without touching
            // the remote directory.
            if (string.IsNullOrEmpty(jobInfo.JobId))
            {
                throw new GenericClusterException(Message.Format("{0} Command '{1}' is not defined.", "Cancel", "Job ID"));
            }

            // A cancel already recorded for this working directory makes this call a no-op rather
            // than a second cancel.
            if (ClusterOperationUtilities.CancelFileExists(jobInfo.WorkingDirectory))
            {
                return ClusterOperationResult.Ignored;
            }

            // Upload Cancel files
            var filePatternsToUpload = jobInfo.FileDefinition.SearchPatternsForCancelInputFiles;
            CommandExitStatus uploadStatus;
            IDictionary<string, string> commandVariables;
            const string UploadOpName = "CANCEL";
            // Neither a false return nor a failed status stops the cancel; only a status other
            // than Success or NotRequired is logged, and only as a warning.
            if (ClusterOperationUtilities.TryUploadFileNameCollection(
                Cluster,
                handle,
                filePatternsToUpload,
                string.Empty,
                UploadOpName,
                jobInfo.DirectoryIdentifier,
                jobInfo.WorkingDirectory,
                true,
                null,
                this,
                jobInfo.RemoteDirectoryIsShared,
                out uploadStatus,
                out commandVariables))
            {
                if (uploadStatus != CommandExitStatus.Success && uploadStatus != CommandExitStatus.NotRequired)
                {
                    logger.AddMessage(LogMessageType.Warning, LogMessageSource.Unknown, 60000, Message.Format("Failed to {0} {1} to Remote Machine.", "Upload", "Cancel Files"));
                }
            }

            var cancelFile = Path.Combine(jobInfo.WorkingDirectory, "cancel.rsmout");

            // Check that the cluster defines a cancel command
            if (!Cluster.UsesCancel())
            {
                // This check runs before the marker is created, so a cluster without a cancel
                // command leaves no cancel.rsmout behind.
                throw new GenericClusterException(Message.Format("HpcCommand doesn't define command: {0}", "cancel"));
            }

            // Create the cancel file locally
            try
            {
                // FileMode.CreateNew throws an IOException if cancel.rsmout already exists; the
                // empty using block only creates the file and closes it at once.
                using (new FileStream(cancelFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            catch (IOException e)
            {
                // On an IOException the marker is deleted if present, and the operation fails
                // without calling the cluster.
                logger.AddMessage(LogMessageType.Warning, LogMessageSource.Unknown, 60000, e.Message);
                ClusterOperationUtilities.TryToDeleteFile(logger, cancelFile, false);
                return ClusterOperationResult.Failed;
            }

            // Call Cancel on the cluster.
            ITopLevelCommandResults results = Cluster.Cancel(jobInfo.WorkingDirectory, jobInfo.JobId, this);
            if (results.RanToSuccessfulCompletion)
            {
                // A successful cancel with local scratch still logs a warning, because nothing
                // here cleans the scratch directories on the compute nodes.
                if (UsingLocalScratch)
                {
                    logger.AddMessage(LogMessageType.Warning, LogMessageSource.Unknown, 30000, Message.Format("Job was running with Local Scratch, Scratch directories on remote machines may not have been cleaned up."));
                }

                return ClusterOperationResult.Success;
            }
            else
            {
                // A failed cancel removes the marker, so the directory is not left looking as
                // though a cancel went through.
                ClusterOperationUtilities.TryToDeleteFile(logger, cancelFile, false);
                return ClusterOperationResult.Failed;
            }
        }
    }
}
