/*
 * Default IConnection whose properties are filled in by subclasses through protected setters.
 * IsOpen and Workspaces read through virtual hooks, which report a closed connection with no
 * workspaces unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.EkmPortal
{
	public class ConnectionBase : IConnection
	{
		public Uri Uri { get; protected set; }

		public string Name { get; protected set; }


		public string ActiveWorkspace { get; protected set; }


		public string UserName { get; protected set; }


		public bool HasCredentials { get; protected set; }


		public bool IsOpen => GetIsOpen();


		protected virtual bool GetIsOpen()
		{
			return false;
		}

		public ReadOnlyCollection<string> Workspaces => GetWorkspaces();


		protected virtual ReadOnlyCollection<string> GetWorkspaces()
		{
			// A new empty list is built on each call, so callers never share one instance.
			return new List<string>().AsReadOnly();
		}
	}
}
