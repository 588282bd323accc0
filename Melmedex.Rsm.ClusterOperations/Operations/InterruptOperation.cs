using System.Collections.Generic;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations.Operations
{
    /// <summary>
    /// This operation will execute an Interrupt command in the cluster integration.
    /// </summary>
    internal sealed class InterruptOperation : AbstractJobBasedClusterOperation
    {
        #region Constructors

        /// <summary>
        /// Helper constructor for class InterruptOperation.
        /// </summary>
        /// <param name="clusterFactory">The cluster instance creator.</param>
        /// <param name="jobInfo">The cluster job info.</param>
        /// <param name="logger">The logging agent from the calling job.</param>
        /// <param name="behaviors">The behaviors.</param>
        /// <param name="allowDistributed">if set to <c>true</c> allow use of distributed tools.</param>
        internal InterruptOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo,
            IClusterOperationsLogger logger, IBehaviors behaviors, bool allowDistributed)
            : base(clusterFactory, jobInfo, logger, behaviors, null, allowDistributed, false)
        { }

        #endregion

        #region Methods Overrides

        /// <summary>
        /// Uploads the cancel input files under the CANCEL mechanism. NotRun or Killed map to
        /// Cancelled, and Failure maps to Failed.
        /// </summary>
        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            IEnumerable<string> cancelInputFilenames = jobInfo.FileDefinition.SearchPatternsForCancelInputFiles;
            if (ClusterOperationUtilities.TryUploadFileNameCollection(Cluster, handle, cancelInputFilenames, string.Empty, "CANCEL", jobInfo.DirectoryIdentifier, jobInfo.WorkingDirectory,
                                                                        true, null, this, jobInfo.RemoteDirectoryIsShared,
                                                                        out CommandExitStatus uploadMechanismExitStatus, out IDictionary<string, string> _))
            {
                if ((uploadMechanismExitStatus == CommandExitStatus.NotRun) || (uploadMechanismExitStatus == CommandExitStatus.Killed))
                {
                    return ClusterOperationResult.Cancelled;
                }
                if (uploadMechanismExitStatus == CommandExitStatus.Failure)
                {
                    logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, RemoteCommandLogging.EventId,
                        Message.Format("Failed to {0} {1} to Remote Machine.", "Upload", "Interrupt Files"));
                    return ClusterOperationResult.Failed;
                }
            }
            return ClusterOperationResult.Success;
        }

        #endregion
    }
}
