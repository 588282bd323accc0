/*
 * Serializable exception for generic cluster failures, offering the standard constructors: none, a
 * message, a message with an inner exception, and the protected deserialization one.
 */
using System;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.ClusterOperations
{
    [Serializable]
    public class GenericClusterException : Exception
    {
        public GenericClusterException()
        {
        }

        public GenericClusterException(string message)
            : base(message)
        {
        }

        public GenericClusterException(string message, Exception ex)
            : base(message, ex)
        { }

        protected GenericClusterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
