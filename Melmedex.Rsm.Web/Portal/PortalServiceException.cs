/*
 * Defines a serializable exception for portal service failures, with the usual constructors,
 * including the protected one that rebuilds the exception from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.Web.Portal {
    [Serializable]
    public class PortalServiceException : Exception {
        public PortalServiceException() {}
        public PortalServiceException(string message) : base(message) {}
        public PortalServiceException(string message, Exception innerException) : base(message, innerException) {}
        protected PortalServiceException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
}
