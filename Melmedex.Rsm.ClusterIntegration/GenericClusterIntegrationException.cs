using System;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// Generic exception thrown during cluster integration
    /// </summary>
    [Serializable]
    public class GenericClusterIntegrationException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GenericClusterIntegrationException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public GenericClusterIntegrationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public GenericClusterIntegrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected GenericClusterIntegrationException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
