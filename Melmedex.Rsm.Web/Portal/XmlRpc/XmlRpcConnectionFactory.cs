/*
 * Creates XmlRpc connections under a name made of the URI and the user joined by "!". It caches
 * the connections it opens and rebuilds uncached ones from such a name. The in-process connection
 * is never cached; a fresh instance is made each time it is listed or opened by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Melmedex.Rsm.EkmPortal;

namespace Melmedex.Rsm.Web.Portal.XmlRpc
{
    internal class XmlRpcConnectionFactory : PortalConnectionFactoryBase, IPortalConnectionFactory
    {
        internal const string ConnectionNameDetailDelimiter = "!";
        /// <summary>
        /// Entries are added only by Open, keyed by the built connection name.
        /// </summary>
        private readonly ConcurrentDictionary<string, XmlRpcConnection> _connections = new ConcurrentDictionary<string, XmlRpcConnection>();

        /// <summary>
        /// Create an XmlRpcConnection that uses in-process mode
        /// </summary>
        internal static IConnection CreateXmlRpcInProcessConnection()
        {
            return new XmlRpcConnection(XmlRpcClientFacingHelpers.InProcessConnectionName);
        }

        #region Implementation of IPortalConnectionFactory

        public override ReadOnlyCollection<string> GetConnectionNames()
        {
            return GetConnections().Select(c => c.Name).ToList().AsReadOnly();
        }

        public override ReadOnlyCollection<IConnection> GetConnections()
        {
            var list = new System.Collections.Generic.List<IConnection>();
            // The in-process connection is always listed first, followed by the cached
            // connections.
            list.Add(CreateXmlRpcInProcessConnection());
            list.AddRange(_connections.Values);
            return list.AsReadOnly();
        }

        public override IConnection OpenExisting(string existingConnectionName, bool closeExisting)
        {
            XmlRpcConnection connection;
            // A cache hit returns the stored instance; closeExisting plays no part.
            if (_connections.TryGetValue(existingConnectionName, out connection)) return connection;

            // Special case.
            if (existingConnectionName == XmlRpcClientFacingHelpers.InProcessConnectionName)
            {
                return new XmlRpcConnection(existingConnectionName);
            }

            var indexOfDelimiter = existingConnectionName.IndexOf(ConnectionNameDetailDelimiter, StringComparison.Ordinal);
            if (indexOfDelimiter == -1)
            {
                throw new InvalidOperationException("Out-of-proc XmlRpc connection name is invalid.");
            }
            var uriString = existingConnectionName.Substring(0, indexOfDelimiter);
            var userName = existingConnectionName.Substring(indexOfDelimiter+1);
            // The rebuilt connection has no workspace and is not cached. An invalid URI prefix
            // makes the Uri constructor throw.
            return new XmlRpcConnection(new Uri(uriString), userName, null, existingConnectionName);
        }

        public override IConnection Open(Uri uri, string userName, string password, string workspace, string connectionName, bool closeExisting)
        {
            // You get a random connection name from EkmConnectionDialog, so this fixes that to a predictable name.
            var newConnectionName = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", uri.OriginalString, ConnectionNameDetailDelimiter, userName);
            var connection = new XmlRpcConnection(uri, userName, workspace, newConnectionName);
            // TryAdd keeps the first connection stored under a name. Opening the same URI and user
            // again returns a new object, but OpenExisting still returns the earlier one.
            _connections.TryAdd(connection.Name, connection);
            return connection;
        }

        #endregion
    }
}
