/*
 * The five outcomes that IClusterOperations and IClusterOperation calls return.
 */
namespace Melmedex.Rsm.ClusterOperations
{
    public enum ClusterOperationResult
    {
        Success,
        Failed,
        Cancelled,
        Aborted,
        Ignored
    }
}
