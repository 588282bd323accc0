/*
 * Base class for portal-service operations that run as client async results. Each instance gets a
 * fresh GUID at construction, and subclasses pass it as the call ID of their portal requests. The
 * same ID tells the portal to cancel the call before the cancellation token fires, and marks the
 * call complete once the task operation finishes. In either step, a web result that carries an
 * exception is turned into a thrown exception.
 */
namespace Melmedex.Rsm.Client.Portal
{
    using System;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Portal.Utilities;
    using Melmedex.Rsm.Web.Data.Results;
    using Melmedex.Rsm.Web.Portal;

    /// <summary>
    /// Represents an asynchronous operation against the server.
    /// </summary>
    internal abstract class AbstractPortalOperationAsyncResult<TPortalResult, TClientResult> : TaskBasedClientAsyncResult2<TPortalResult, TClientResult>
    {
        private readonly Guid _uniqueCallId;
        private readonly IPortalService _portalService;

        internal AbstractPortalOperationAsyncResult(IPortalService portalService)
        {
            if (portalService == null)
            {
                throw new ArgumentNullException("portalService");
            }

            _uniqueCallId = Guid.NewGuid();

            _portalService = portalService;
        }

        protected string UniqueCallId
        {
            get
            {
                // The GUID is formatted the same way on every read, so every request and the
                // cancel and complete calls use one identical string.
                return _uniqueCallId.ToString();
            }
        }

        protected IPortalService PortalService
        {
            get
            {
                return _portalService;
            }
        }

        protected override void PreTokenCancel()
        {
            IWebResult cancelResult = _portalService.CancelCall(UniqueCallId);
            PortalUtilities.ThrowIfException(cancelResult);
        }

        protected override void DoTaskOperationComplete()
        {
            IWebResult completeResult = _portalService.CompleteCall(UniqueCallId);
            PortalUtilities.ThrowIfException(completeResult);
        }
    }
}
