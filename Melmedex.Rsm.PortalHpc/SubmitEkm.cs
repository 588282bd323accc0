using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Web.Data;

namespace Melmedex.Rsm.PortalHpc
{
    /// <summary>
    /// Command to submit job on EKM portal
    /// launcher submit -url http://machine:8080 -dir directory -queue hpcqueue -rq rsmqueue1 
    /// -jobname jobname [-jobtype jobtype]
    /// </summary>
    internal class SubmitEkm : SubmitXmlRpc
    {
        /// <summary>
        /// Adds nothing to the XML-RPC submit; parsing and submission are inherited unchanged.
        /// </summary>
        public SubmitEkm(string[] args)
            : base(args)
        {
        }
    }
}
