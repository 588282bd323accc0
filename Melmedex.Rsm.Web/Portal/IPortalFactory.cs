using System;
using System.Collections.ObjectModel;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Web.Data;

namespace Melmedex.Rsm.Web.Portal
{
    /// <summary>
    /// This portal factory supports only the "Add Connection" architecture.
    /// </summary>
    public interface IPortalFactory
    {
        /// <summary>
        /// GetConnectionNames
        /// </summary>
        /// <returns>Returns any existing connection names.</returns>
        ReadOnlyCollection<string> GetConnectionNames();

        /// <summary>
        /// Connections that already exist, as objects rather than names.
        /// </summary>
        ReadOnlyCollection<IConnection> GetConnections();

        /// <summary>
        /// OpenExistingConnection
        /// </summary>
        /// <param name="existingConnectionName">Connection name.</param>
        /// <param name="closeExisting">If true, close any existing connection with same name.  Reuse existing ConnectionToken if false.</param>
        /// <returns>Returns ConnectionToken or throws an exception.</returns>
        ConnectionToken OpenExistingConnection(string existingConnectionName, bool closeExisting);
        /// <summary>
        /// The callback receives the connection name before it is opened. Its return value does not
        /// stop the open; the factory may disallow the callback.
        /// </summary>
        ConnectionToken OpenExistingConnection(string existingConnectionName, bool closeExisting, Func<string, bool> aboutToOpenCallback);

        /// <summary>
        /// OpenConnection
        /// </summary>
        /// <param name="url">Connection URL.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="workspace">Workspace.</param>
        /// <param name="connectionName">Connection name.</param>
        /// <param name="closeExisting">If true, close any existing connection with same name.  Reuse existing ConnectionToken if false.</param>
        /// <returns>Returns ConnectionToken or throws an exception.</returns>
        ConnectionToken OpenConnection(string url, string userName, string password, string workspace, string connectionName, bool closeExisting);
        /// <summary>
        /// Same as the string overload, for a URL that has already been parsed.
        /// </summary>
        ConnectionToken OpenConnection(Uri uri, string userName, string password, string workspace, string connectionName, bool closeExisting);


        /// <summary>
        /// Create an IPortalService using an open connection reference.
        /// </summary>
        IPortalService CreateService(ConnectionToken connectionToken);
    }
}
