/*
 * Lists, opens and wraps portal connections through an injected raw factory. The opened connection
 * is wrapped in a ConnectionToken, and CreateService turns that token into a PortalService that
 * also carries the configured architecture. The connection factory is built on first use and
 * reused by later calls. If the connection factory fails while listing, the result is an empty
 * list instead of an exception. When configuration enables it, an in-process XmlRpc connection is
 * added to the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Portal.XmlRpc;

namespace Melmedex.Rsm.Web.Portal {

    internal class StandardPortalFactory : IPortalFactory {

        private readonly IRawFactory _rawFactory;
        private readonly PortalArchitecture _architecture;
        /// <summary>
        /// Stays null until ConnectionFactory is first read, then holds the instance for every
        /// later call.
        /// </summary>
        private IPortalConnectionFactory _cachedConnectionFactory;


        internal StandardPortalFactory(IRawFactory rawFactory, PortalArchitecture architecture) {
            _rawFactory = rawFactory;
            _architecture = architecture;
        }

        protected IPortalConnectionFactory ConnectionFactory {
            get {
                if (_cachedConnectionFactory != null)
                    return _cachedConnectionFactory;
                _cachedConnectionFactory = _rawFactory.CreateConnectionFactory();
                return _cachedConnectionFactory;
            }
        }

        public ReadOnlyCollection<string> GetConnectionNames() {
            var connections = GetConnections();
            // Names keep the order of GetConnections, so the in-process XmlRpc entry comes last
            // when it is enabled.
            return connections.Select(connection => connection.Name).ToList().AsReadOnly();
        }

        public ReadOnlyCollection<IConnection> GetConnections() {
            ReadOnlyCollection<IConnection> connections = null;
            try {
                connections = ConnectionFactory.GetConnections();
            } catch (Exception) {
                connections = new List<IConnection>().AsReadOnly();
            }

            if (!ApplicationConfiguration.EnableXmlRpcInProcConnection)
                return connections;

            // The factory's collection is read-only, so it is copied before the extra entry is
            // appended.
            var list = new List<IConnection>();
            list.AddRange(connections);
            list.Add(XmlRpcConnectionFactory.CreateXmlRpcInProcessConnection());
            return list.AsReadOnly();
        }

        public ConnectionToken OpenExistingConnection(string existingConnectionName, bool closeExisting) {
            return OpenExistingConnection(existingConnectionName, closeExisting, null);
        }

        public ConnectionToken OpenExistingConnection(string existingConnectionName, bool closeExisting, Func<string, bool> aboutToOpenCallback) {
            // The callback runs only when the raw factory allows it and one was passed; its bool
            // result is ignored, so it cannot stop the open.
            if (_rawFactory.AllowAboutToOpenExistingConnectionCallback && aboutToOpenCallback != null)
                aboutToOpenCallback(existingConnectionName);
            var connection = ConnectionFactory.OpenExisting(existingConnectionName, closeExisting);
            return new ConnectionToken(connection);
        }

        public ConnectionToken OpenConnection(string url, string userName, string password, string workspace, string connectionName, bool closeExisting) {
            // new Uri throws on a null or malformed string before any connection is attempted.
            return OpenConnection(new Uri(url), userName, password, workspace, connectionName, closeExisting);
        }

        public ConnectionToken OpenConnection(Uri uri, string userName, string password, string workspace, string connectionName, bool closeExisting) {
            var connection = ConnectionFactory.Open(uri, userName, password, workspace, connectionName, closeExisting);
            return new ConnectionToken(connection);
        }

        public IPortalService CreateService(ConnectionToken connectionToken) {
            // The raw service is bound to the token's connection, and the same token is kept by
            // the PortalService.
            var raw = _rawFactory.CreateService(connectionToken.Connection);
            return new PortalService(raw, connectionToken, _architecture);
        }

    }
}
