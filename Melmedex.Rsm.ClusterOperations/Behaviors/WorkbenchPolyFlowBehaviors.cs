using System.Collections.Generic;

using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    /// <summary>
    /// Class that includes behaviors for WorkbenchPolyflow
    /// </summary>
    class WorkbenchPolyFlowBehaviors : GenericBehaviors
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="workingDirectory">The job's working directory</param>
        /// <param name="cluster">The cluster type for the job</param>
        /// <param name="inputFiles">The input files of the job</param>
        public WorkbenchPolyFlowBehaviors(IClusterOperationsLogger logger, string workingDirectory, Rsm.Utilities.ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }

        /// <summary>
        /// Called to preform cancellation prior to killing the process
        /// </summary>
        /// <param name="immediate">Is the cancellation request immediate</param>
        /// <returns>How the cancellation was handled</returns>
        public override CancelResult PreCancel(bool immediate)
        {
            // Only logs the request; nothing is written or signalled to the solver here.
            Logger.AddMessage(LogMessageType.Diagnostic, LogMessageSource.ClusterOperation, 0, "Addin_POLYFLOW: PreCancel called with immediate = " + immediate);
            // Reports Handled for both immediate and graceful requests, so callers do not fall
            // back to other cancel handling.
            return CancelResult.Handled;
        }

        /// <summary>
        /// Called to determine if the solver is allowed to run in a distributed manner
        /// </summary>
        /// <returns>True if allowed else, false</returns>
        public override bool IsDistributedAllowed()
        {
            // Always false, so this solver is never run distributed, whatever was requested.
            return false;
        }
    }
}
