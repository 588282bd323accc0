/*
 * Read-only view of a job's end state: whether it was released, its final status and its integer
 * exit codes.
 */
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface IFinalJobResult
    {
        bool IsReleased { get; }

        JobStatus FinalStatus { get; }

        ReadOnlyCollection<int> ExitCodes { get; }
    }
}
