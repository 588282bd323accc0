/*
 * Factory base in which every method throws NotSupportedException. Subclasses override only the
 * operations they provide, and any operation left alone fails when it is called.
 */
using System;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.EkmPortal
{
	public class PortalConnectionFactoryBase : IPortalConnectionFactory
	{
		/// <summary>
		/// There is no empty-list fallback: even listing names throws unless overridden.
		/// </summary>
		public virtual ReadOnlyCollection<string> GetConnectionNames()
		{
			throw new NotSupportedException();
		}

		public virtual ReadOnlyCollection<IConnection> GetConnections()
		{
			throw new NotSupportedException();
		}

		public virtual IConnection OpenExisting(string existingConnectionName, bool closeExisting)
		{
			throw new NotSupportedException();
		}

		public virtual IConnection Open(Uri uri, string userName, string password, string workspace, string connectionName,
			bool closeExisting)
		{
			throw new NotSupportedException();
		}
	}
}
