/*
 * Abstracts the socket operations the transfer code needs, mirroring System.Net.Sockets.Socket:
 * connection state, buffer and timeout settings, blocking send and receive, and asynchronous
 * connect, send and receive.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
	public interface ISocket
	{
		bool Connected { get; }
		/// <summary>
		/// As on Socket, setting this to true turns off Nagle's algorithm.
		/// </summary>
		bool NoDelay { get; set; }
		int ReceiveTimeout { get; set; }
		int ReceiveBufferSize { get; set; }
		int SendTimeout { get; set; }
		int SendBufferSize { get; set; }

		void Close();
		void Shutdown(SocketShutdown how);
		int Send(byte[] buffer, int offset, int size, SocketFlags socketInformation);
		int Receive(byte[] buffer, int offset, int size, SocketFlags socketInformation);
		/// <summary>
		/// Each Begin call here is completed by passing its IAsyncResult to the matching End
		/// method, which returns the result or throws the failure.
		/// </summary>
		IAsyncResult BeginConnect(IPEndPoint remoteEndpoint, AsyncCallback callback, object state);
		void EndConnect(IAsyncResult asyncResult);
		IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketInformation,
			AsyncCallback callback, object state);
		int EndReceive(IAsyncResult asyncResult);
		IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketInformation, AsyncCallback callback,
			object state);
		int EndSend(IAsyncResult asyncResult);
	}
}
