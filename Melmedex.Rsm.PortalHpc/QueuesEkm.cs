/*
 * Queues command variant that adds nothing to QueuesXmlRpc.
 */
namespace Melmedex.Rsm.PortalHpc
{
    internal class QueuesEkm : QueuesXmlRpc
    {
        public QueuesEkm(string[] args) : base(args)
        {
        }
    }
}
