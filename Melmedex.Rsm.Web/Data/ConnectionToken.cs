using Melmedex.Rsm.EkmPortal;

namespace Melmedex.Rsm.Web.Data
{
    /// <summary>
    /// A <see cref="ConnectionToken"/> is an opaque handle to a <see cref="IConnection"/>.
    /// The purpose of it is to keep the xmlrpc serialization from being confused by the IConnection implementation.
    /// <see cref="PortalService.OpenWebConnection"/> returns a ConnectionToken instead of an IConnection.
    /// </summary>
    /// <remarks>This work-around can be eliminated when the Portal Proxy solution is implemented.</remarks>
    public sealed class ConnectionToken
    {
        // For client applications: keep this internal
        private readonly IConnection _connection;

        /// <summary>
        /// The connection is held as given, and the token itself never changes after construction.
        /// </summary>
        internal ConnectionToken(IConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The underlying connection associated with the ConnectionToken
        /// </summary>
        public IConnection Connection { get { return _connection;} }
    }
}
