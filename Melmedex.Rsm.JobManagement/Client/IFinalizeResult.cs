/*
 * Extends the files-carrying operation result with a job's final status and a read-only list of
 * integer exit codes.
 */
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface IFinalizeResult : IOperationResultWithFiles
    {
        JobStatus FinalStatus { get; }

        ReadOnlyCollection<int> ExitCodes { get; }
    }
}
