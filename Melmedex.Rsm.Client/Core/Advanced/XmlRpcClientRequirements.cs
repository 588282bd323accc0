using System;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// Portal client requirements that point directly to an RSM XmlRpc server.
    /// </summary>
    internal class XmlRpcClientRequirements : PortalClientRequirements
    {
        /// <summary>
        /// The empty form used by CreateXmlRpcLimited. Base fields stay at their defaults until the
        /// caller sets them.
        /// </summary>
        internal XmlRpcClientRequirements()
        {
        }

        /// <summary>
        /// uri must not be null, because OriginalString is read in the base-call argument list.
        /// </summary>
        internal XmlRpcClientRequirements(Uri uri, string userName, string password)
            : base(uri, userName, password, null, uri.OriginalString)
        {
        }

        /// <summary>
        /// This is also used with the in-process marker string from CreateXmlRpcInProcess.
        /// </summary>
        internal XmlRpcClientRequirements(string existingConnectionName)
            : base(existingConnectionName)
        {
        }
    }
}
