namespace Melmedex.Rsm.ClusterIntegration.Readers
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Indicates that the <c>jobCommand</c>, <c>cancelCommand</c>, or <c>releaseCommand</c> command was missing from the HPC commands XML file.
    /// </summary>
    [Serializable]
    public class MissingTopLevelCommandException : Exception
    {
        #region constructors

        /// <summary>Initializes a new instance of the <see cref="MissingTopLevelCommandException"/> class.</summary>
        public MissingTopLevelCommandException()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="MissingTopLevelCommandException"/> class.</summary>
        /// <param name="message">The message that describes the error.</param>
        public MissingTopLevelCommandException(string message) : base(message)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="MissingTopLevelCommandException"/> class.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or not provided if there is no inner exception.</param>
        public MissingTopLevelCommandException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="MissingTopLevelCommandException"/> class.</summary>
        /// <param name="info">The serialization information.</param>
        /// <param name="context">The streaming context.</param>
        protected MissingTopLevelCommandException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
