/*
 * Lists known portal connections and opens them, either by a stored name or from an address,
 * credentials, workspace and connection name. Both open calls take a closeExisting flag.
 */
using System;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.EkmPortal
{
	public interface IPortalConnectionFactory
	{
		System.Collections.ObjectModel.ReadOnlyCollection<string> GetConnectionNames();


		System.Collections.ObjectModel.ReadOnlyCollection<IConnection> GetConnections();


		IConnection OpenExisting(string existingConnectionName, bool closeExisting);


		IConnection Open(Uri uri, string userName, string password, string workspace, string connectionName,
			bool closeExisting);
	}
}
