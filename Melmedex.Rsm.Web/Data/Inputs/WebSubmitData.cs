/*
 * Holds the submission details kept for a web job, with a factory that copies its inputs and a
 * compact pipe-separated persistable form.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Melmedex.Rsm.Web.Data.Inputs
{
    internal class WebSubmitData : AbstractSerializableData
    {
        public string PortalIdData { get; set; }

        public string JobSpaceId { get; set; }

        public string ClientDirectory { get; set; }

        public string PortalOverriddenClientDirectory { get; set; }

        public bool ClientDirectoryVisible { get; set; }

        public List<string> CancelFiles { get; set; }

        #region Serializer Methods

        //Note that this method serializes a subset of the properties

        internal string ToPersistableForm()
        {
            // Joins the fields in a fixed order with '|', rendering null strings as empty and the
            // bool as True or False. For example, "js1", C:\work and true give "js1|C:\work|True".
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}",
                JobSpaceId, ClientDirectory, ClientDirectoryVisible);
        }
        #endregion

        /// <summary>
        /// Copies cancelFiles into a new list, so later changes to the caller's sequence do not
        /// reach this object; a null cancelFiles throws ArgumentNullException.
        /// </summary>
        internal static WebSubmitData CreateFrom(string jobSpaceId, bool clientDirectoryVisible, string clientDirectory,
            string portalOverriddenClientDirectory, IEnumerable<string> cancelFiles, string portalIdData)
        {
            return new WebSubmitData
                       {
                           JobSpaceId = jobSpaceId,
                           ClientDirectory = clientDirectory,
                           ClientDirectoryVisible = clientDirectoryVisible,
                           PortalOverriddenClientDirectory = portalOverriddenClientDirectory,
                           PortalIdData = portalIdData,
                           CancelFiles = new List<string>(cancelFiles)
                       };
        }
    }
}
