/*
 * Interrupts a portal job with a single InterruptJob web call and reduces the result to a bool.
 * When the final result is built, an exception carried by the web result is thrown; otherwise the
 * value says whether the call succeeded.
 */
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
    internal class PortalInterruptAsyncResult : AbstractPortalOperationAsyncResult<IWebResult, bool>, IInterruptAsyncResult
    {
        private readonly PortalJobId _jobId;

        internal PortalInterruptAsyncResult(IPortalService portalService, PortalJobId jobId) : base(portalService)
        {
            _jobId = jobId;
        }

        /// <summary>
        /// The exception check comes first, so a faulted call surfaces as an exception rather than
        /// as false.
        /// </summary>
        protected override bool CreateFinalResultFromTaskResult(IWebResult taskResult)
        {
            taskResult.ThrowIfException();

            return taskResult.Successful();

        }

        /// <summary>
        /// Unlike the finalize and inquire operations, this call is given no cancellation handle.
        /// </summary>
        protected override IWebResult DoTaskOperation()
        {
            return PortalService.InterruptJob(UniqueCallId, _jobId.WebJobId);
        }
    }
}
