using System;

namespace Melmedex.Rsm.StorageManagement
{
	/// <summary>
	/// <para>
	/// Encapsulates a simplified list of errors so they can be communicated
	/// across different platforms.
	/// </para>
	/// <para>Used by Components:  Rpc</para>
	/// </summary>
	public enum TransferError
	{
		/// <summary>
		/// Values cross platforms, so keep the existing order and add new members only at the end.
		/// </summary>
		NoError,
		Unknown,
		//Transfer manager specific
		BadId,
		NotReached,
		ConnectionLost,
		AccessDenied,
		FileNotFound,
		Exception,
		InvalidOperation,
		Cancelled
	}
}
