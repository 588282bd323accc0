/*
 * Holds two flags sent with a release: whether the job was finalized, and the Immediate flag.
 */
namespace Melmedex.Rsm.Web.Data.Inputs
{
    public class ReleaseData : AbstractSerializableData
    {
        public ReleaseData(bool finalized, bool immediate)
        {
            JobFinalized = finalized;
            Immediate = immediate;
        }

        public ReleaseData()
        {

        }
        public bool JobFinalized { get; set; }

        public bool Immediate { get; set; }
    }
}
