/*
 * Contract for a cluster job's lifecycle: submit, poll status, inquire or finalize with file
 * search patterns, interrupt, cancel and release. Every call takes the job info, logger and handle
 * and returns a ClusterOperationResult, and some calls pass extra results back through out
 * parameters.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;

namespace Melmedex.Rsm.ClusterOperations
{
    public interface IClusterOperations
    {
        /// <summary>
        /// Passes back the assigned job identifier, and whether the remote directory is shared,
        /// through out parameters.
        /// </summary>
        ClusterOperationResult Submit(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle, GenericCommands commandGroup, out string jobId, out bool sharedRemoteDirectory);

        ClusterOperationResult Status(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle, bool showOutput, out ClusterStatus clusterStatus);

        ClusterOperationResult Inquire(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle, IEnumerable<string> fileSearchPatterns);

        ClusterOperationResult Interrupt(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle);

        ClusterOperationResult Cancel(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle);

        /// <summary>
        /// Passes back extra command results through additionalCommandResults alongside the overall
        /// outcome.
        /// </summary>
        ClusterOperationResult Finalize(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle, IEnumerable<string> fileSearchPatterns, out JobCommandResults additionalCommandResults);

        ClusterOperationResult Release(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle, bool forceCleanup);

    }
} // IClusterOperations
