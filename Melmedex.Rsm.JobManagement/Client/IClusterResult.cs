/*
 * Result contract that adds cluster output lines, read-only, to an operation result.
 */
namespace Melmedex.Rsm.JobManagement.Client
{
    using Melmedex.Rsm.Utilities;

    public interface IClusterResult : IOperationResult
    {
        System.Collections.ObjectModel.ReadOnlyCollection<string> OutputData { get; }
    }
}
