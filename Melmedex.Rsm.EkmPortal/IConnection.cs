/*
 * Read-only view of a portal connection: its address, name, user, workspaces, open state and
 * credentials.
 */
using System;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.EkmPortal
{
	public interface IConnection
	{
		Uri Uri { get; }

		string Name { get; }

		string ActiveWorkspace { get; }

		ReadOnlyCollection<string> Workspaces { get; }

		string UserName { get; }

		bool IsOpen { get; }

		bool HasCredentials { get; }
	}
}
