/*
 * Builds raw portal services and connection factories; a flag says whether open callbacks are
 * allowed.
 */
using Melmedex.Rsm.EkmPortal;

namespace Melmedex.Rsm.Web.Portal
{
    internal interface IRawFactory
    {
        bool AllowAboutToOpenExistingConnectionCallback { get; }

        IPortalServiceRaw CreateService(IConnection connection);

        IPortalConnectionFactory CreateConnectionFactory();
    }
}
