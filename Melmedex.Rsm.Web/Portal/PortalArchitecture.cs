namespace Melmedex.Rsm.Web.Portal
{
    /// <summary>
    /// Specify the archictectures that Melmedex.Rsm.Web.Core supports.
    /// </summary>
    public enum PortalArchitecture
    {
        /// <summary>
        /// Ekm Architecture.
        /// </summary>
        Ekm,

        /// <summary>
        /// XmlRpc Architecture.
        /// </summary>
        XmlRpc,
    }
}
