/*
 * One executable cluster step: Execute takes a logger, job info and handle, and returns a
 * ClusterOperationResult.
 */
using Melmedex.Rsm.Utilities;
// ReSharper disable once RedundantUsingDirective

namespace Melmedex.Rsm.ClusterOperations
{
    public interface IClusterOperation
    {
        ClusterOperationResult Execute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo,
            IJobHandle handle);
    }
} // IClusterOperation
