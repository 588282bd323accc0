namespace Melmedex.Rsm.Web.Portal
{
    using Ekm;
    using Melmedex.Rsm.EkmPortal;
    using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
    using XmlRpc;

    /// <summary>
    /// Factory method to return connections based on portal name (for use in web apps)
    /// </summary>   
    public static class PortalFactory
    {
		/// <summary>
		/// One shared factory per architecture, built once when the class is first used.
		/// </summary>
		private static readonly IPortalFactory _ekmFactory = new StandardPortalFactory(new EkmRawFactory(), PortalArchitecture.Ekm);
        private static readonly IPortalFactory _xmlRpcFactory = new StandardPortalFactory(new XmlRpcRawFactory(), PortalArchitecture.XmlRpc);

        public static IPortalFactory Ekm { get { return _ekmFactory; } }
        public static IPortalFactory XmlRpc { get { return _xmlRpcFactory; } }
    }
}
