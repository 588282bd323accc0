/*
 * Abort or interrupt outcome: three flags on top of the base operation result.
 */
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface ITerminateResult : IOperationResult
    {
        bool Aborted { get; }

        bool InterruptInProgress { get; }

        bool AlreadyFinished { get; }
    }
}
