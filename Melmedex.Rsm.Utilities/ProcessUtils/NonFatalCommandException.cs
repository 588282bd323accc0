/*
 * Declares a serializable exception type that adds no state or behaviour of its own; each of its
 * three constructors hands its arguments unchanged to the base Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// Command exception that never kills the process.
    [Serializable]
    public class NonFatalCommandException : Exception
    {
        public NonFatalCommandException(string message)
            : base(message)
        {
        }

        public NonFatalCommandException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, pairing with the Serializable attribute.
        /// </summary>
        protected NonFatalCommandException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
