/*
 * Adds end-of-life steps to the base job client: finalizing from a status result, releasing with
 * or without a prior finalize result, releasing several jobs at once, and reading a job's final
 * result.
 */
using System.Collections.Generic;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface IJobFinalizeClient : IJobClient
    {
        IFinalizeAsyncResult FinalizeAsync(Id jobId, IStatusResult status);

        /// <summary>
        /// Takes the IFinalizeResult from an earlier finalize, unlike ReleaseWithoutFinalizeAsync
        /// below, which needs only the Id.
        /// </summary>
        IReleaseAsyncResult ReleaseAsync(Id jobId, IFinalizeResult finalizeResult, bool clearHistory);

        IReleaseAsyncResult ReleaseWithoutFinalizeAsync(Id jobId, bool clearHistory);

        IReleaseJobsAsyncResult ReleaseJobsAsync(IEnumerable<Id> jobIds, bool clearHistory);

        IFinalJobResult FinalStatus(Id jobId);
    }
}
