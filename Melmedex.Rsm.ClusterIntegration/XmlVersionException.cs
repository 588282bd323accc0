using System;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    ///  Exception thrown if xml file version not compatible
    /// </summary>
    [Serializable]
    public class XmlVersionException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public XmlVersionException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public XmlVersionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public XmlVersionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected XmlVersionException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
