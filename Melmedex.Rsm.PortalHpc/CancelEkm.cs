/*
 * Cancel command variant that inherits all parsing and execution from CancelXmlRpc unchanged.
 */
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.PortalHpc
{
    internal class CancelEkm : CancelXmlRpc
    {
        public CancelEkm(string[] args) : base(args)
        {
        }
    }
}
