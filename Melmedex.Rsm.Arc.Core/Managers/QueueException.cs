/*
 * Exception type for queue operations, providing the standard constructors, including the
 * serialization constructor needed to rebuild it when deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.Arc.Core.Managers
{
	public class QueueException : Exception
	{
		public QueueException()
			: base()
		{
		}

		public QueueException( string message )
			: base( message )
		{
		}

		public QueueException( string message, Exception ex )
			: base( message, ex )
		{
		}

		protected QueueException( SerializationInfo info, StreamingContext context )
			: base( info, context )
		{
		}
	}
}
