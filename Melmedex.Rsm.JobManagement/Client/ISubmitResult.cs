/*
 * Files-carrying operation result that also gives the submitted job's Id and definition.
 */
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface ISubmitResult: IOperationResultWithFiles
    {
        Id JobId { get; }

        JobDefinition JobDefinition { get; }
    }
}
