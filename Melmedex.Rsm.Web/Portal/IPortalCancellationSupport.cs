using Melmedex.Rsm.Web.Data.Results;

namespace Melmedex.Rsm.Web.Portal
{
    /// <summary>
    /// Provides support to cancel/complete PortalService calls.  The EKM Portal support is handled by the server.  The XML Rpc support is handled inside the XmlRpcPortalService.
    /// </summary>
    public interface IPortalCancellationSupport
    {
        /// <summary>
        /// Cancel a PortalService call that is currently executing.
        /// </summary>
        /// <param name="uniqueCallId">The same Id that was used when invoking call.</param>
        IWebResult CancelCall(string uniqueCallId);

        /// <summary>
        /// Dequeue a PortalService.  A 'complete' result is returned to the call had been cancelled.
        /// </summary>
        /// <param name="uniqueCallId">The same Id that was used when invoking call.</param>
        IWebResult CompleteCall(string uniqueCallId);
    }
}
