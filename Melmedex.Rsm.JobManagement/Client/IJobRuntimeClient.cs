/*
 * Works on existing jobs through the base client: it maps a persisted string back to an Id, gets
 * status for one or many jobs, aborts, interrupts and inquires by tag or name.
 */
using System.Collections.Generic;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface IJobRuntimeClient : IJobClient
    {
        Id ResumeJobId(string persistedJobId);

        IStatusAsyncResult GetStatusAsync(Id jobId);

        IGetStatusesAsyncResult GetStatusesAsync(IEnumerable<Id> jobIds, bool shallow);

        ITerminateAsyncResult AbortAsync(Id jobId);

        ITerminateAsyncResult InterruptAsync(Id jobId);

        /// <summary>
        /// The InquireType argument decides whether tagsOrNames holds tags or names.
        /// </summary>
        IInquireAsyncResult InquireAsync(Id jobId, InquireType type, IEnumerable<string> tagsOrNames);
    }
}
