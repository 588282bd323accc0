using System.Net.Sockets;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
	/// <summary>
	/// The kind of each message on the transfer socket; both ends must share this order.
	/// </summary>
	public enum MessageHeader
	{
		None,
		StartSend,
		Done,
		Data,
		Cancel,
		FileProps
	}

	/// <summary>
	/// Defines the how the messages are to be sent.
	/// </summary>
	public enum SocketTransferMode
	{
		/// <summary>
		/// The messages will be sent.
		/// </summary>
		Send,

		/// <summary>
		/// The messages will be received.
		/// </summary>
		Receive,
	}

}
