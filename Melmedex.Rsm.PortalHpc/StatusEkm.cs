/*
 * Status command variant that inherits everything from StatusXmlRpc.
 */
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.PortalHpc
{
    internal class StatusEkm : StatusXmlRpc
    {
        public StatusEkm(string[] args) : base(args)
        {
        }
    }
}
