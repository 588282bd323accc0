using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Encapsulation of some of the information that the <see cref="PortalService"/> needs in-order
    /// to provide a job id that contains enough information for the portal to find the service and
    /// also necessary context for the service architecture to complete the required job query.
    /// This is an immutable result data class
    /// </summary>
    [Serializable]
    internal class PortalServiceJobId : AbstractSerializableData
    {
        #region properties

        /// <summary>
        /// Gets the service id.
        /// </summary>
        /// <value>The service id.</value>
        public string ServiceId { get; set; }

        /// <summary>
        /// Gets the job space id.
        /// </summary>
        /// <value>The job space id.</value>
        public string JobSpaceId { get; set; }

        /// <summary>
        /// Returns a boolean value indicating whether or not file transfer is required on the client.
        /// </summary>
        /// <value><c>true</c> if [file transfer required]; otherwise, <c>false</c>.</value>
        public bool FileTransferRequired { get; set; }

        /// <summary>
        /// Gets the client job directory.
        /// </summary>
        /// <value>The client job directory.</value>
        public string ClientDirectory { get; set; }

        /// <summary>
        /// Gets the portal overridden client directory.
        /// </summary>
        /// <value>The portal overridden client directory.</value>
        public string PortalOverriddenClientDirectory { get; set; }

        /// <summary>
        /// Gets a collection of files to cancel
        /// </summary>
        /// <value>The cancel files.</value>
        public List<string> CancelFiles { get; set; }
        #endregion

        #region construction

        /// <summary>
        /// Initializes a new instance of the <see cref="PortalServiceJobId"/> class.
        /// </summary>
        /// <param name="serviceId">The service id.</param>
        /// <param name="jobSpaceId">The job space id.</param>
        /// <param name="clientDirectory">The client job directory.</param>
        /// <param name="portalOverriddenClientDirectory">The portal overridden client directory.</param>
        /// <param name="cancelFiles">The cancel files.</param>
        /// <param name="fileTransferRequired">if set to <c>true</c> [file transfer required].</param>
        internal PortalServiceJobId(string serviceId, string jobSpaceId, string clientDirectory, string portalOverriddenClientDirectory, IEnumerable<string> cancelFiles, bool fileTransferRequired)
        {
            // The values are stored as given, and only cancelFiles is copied into a new list.
            ServiceId = serviceId;
            JobSpaceId = jobSpaceId;
            ClientDirectory = clientDirectory;
            FileTransferRequired = fileTransferRequired;
            PortalOverriddenClientDirectory = portalOverriddenClientDirectory;
            // CancelFiles starts as an empty list rather than null, so a caller can enumerate it
            // even when cancelFiles was null.
            CancelFiles = new List<string>();

            if (cancelFiles != null)
            {
                // The entries are copied, so later changes to the caller's sequence do not reach
                // this object.
                CancelFiles.AddRange(cancelFiles);
            }

        }

        #pragma warning disable 0628 // IsProtected

        /// <summary>
        /// This overload is needed for serialization
        /// </summary>
        public PortalServiceJobId()
        {
        }

       
        #endregion
    }
}
