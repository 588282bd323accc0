namespace Melmedex.Rsm.ClusterIntegration.Readers
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Indicates that the HPC commands XML file had an invalid format.
    /// </summary>
    [Serializable]
    public class InvalidHpcCommandsFormatException : Exception
    {
        #region constructors

        /// <summary>Initializes a new instance of the <see cref="InvalidHpcCommandsFormatException"/> class.</summary>
        public InvalidHpcCommandsFormatException()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="InvalidHpcCommandsFormatException"/> class.</summary>
        /// <param name="message">The message that describes the error.</param>
        public InvalidHpcCommandsFormatException(string message) : base(message)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="InvalidHpcCommandsFormatException"/> class.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or not provided if there is no inner exception.</param>
        public InvalidHpcCommandsFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="InvalidHpcCommandsFormatException"/> class.</summary>
        /// <param name="info">The serialization information.</param>
        /// <param name="context">The streaming context.</param>
        protected InvalidHpcCommandsFormatException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
