/*
 * Abstracts a local listener whose asynchronous accept pair returns each incoming connection as an
 * ISocket.
 */
using System;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
	internal interface IListener
	{
		int LocalPort { get; }
		string LocalAddress { get; }
		void Start();
		void Stop();
		IAsyncResult BeginAcceptSocket(AsyncCallback callback, object state);
		ISocket EndAcceptSocket(IAsyncResult asyncResult);
	}
}
