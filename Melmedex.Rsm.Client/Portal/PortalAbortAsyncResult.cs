/*
 * Aborts a portal job as an async operation. The task sends an abort request for the job's web ID
 * under this operation's call ID. The final result throws if the web result carries an exception;
 * otherwise it returns whether the call succeeded.
 */
namespace Melmedex.Rsm.Client.Portal
{
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Portal.Data.Runtime;
    using Melmedex.Rsm.Client.Portal.Utilities;
    using Melmedex.Rsm.Web.Core;
    using Melmedex.Rsm.Web.Data.Results;
    using Melmedex.Rsm.Web.Portal;

    /// <summary>
    /// Represents an asynchronous job abortion operation.
    /// </summary>
    internal class PortalAbortAsyncResult : AbstractPortalOperationAsyncResult<IWebResult, bool>, IAbortAsyncResult
    {
        private readonly PortalJobId _jobId;

        internal PortalAbortAsyncResult(IPortalService portalService, PortalJobId jobId)
            : base(portalService)
        {
            _jobId = jobId;
        }

        protected override bool CreateFinalResultFromTaskResult(IWebResult taskResult)
        {
            PortalUtilities.ThrowIfException(taskResult);
            // Reached only when ThrowIfException did not throw.
            return taskResult.Successful();
        }

        protected override IWebResult DoTaskOperation()
        {
            return PortalService.AbortJob(UniqueCallId, _jobId.WebJobId);
        }
    }
}
