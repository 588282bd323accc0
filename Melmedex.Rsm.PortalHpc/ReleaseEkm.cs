/*
 * Release command variant that inherits all argument handling and execution from ReleaseXmlRpc
 * without changes.
 */
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.XmlRpc;
using CookComputing.XmlRpc;

namespace Melmedex.Rsm.PortalHpc
{
    internal class ReleaseEkm : ReleaseXmlRpc
    {
        public ReleaseEkm(string[] args) : base(args)
        {
        }
    }
}
