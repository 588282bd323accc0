/*
 * Builds the portal-facing submit description from an RsmSubmitData. It copies the queue and job
 * type and collects the search patterns of outputs tagged as transcripts.
 */
using System.Linq;
using System.Collections.ObjectModel;

using Melmedex.Rsm.EkmPortal;

using Melmedex.Rsm.Web.Core;

namespace Melmedex.Rsm.Web.Data.Inputs
{
    internal class PortalSubmitData : IPortalSubmitData
    {
        public string Queue { get; private set; }

        public string JobSpaceId { get; private set; }

        public string JobType { get; private set; }

        public ReadOnlyCollection<string> SolverTranscriptFileSearchPatterns { get; private set; }

        public int Cores { get; private set; }

        #region Factory

        /// <summary>
        /// The setters are private to this class, and this factory is where they get set. Outputs
        /// must be non-null. For example, outputs ("*.out","transcript"), ("*.log","") and
        /// ("*.trn","Transcript") yield just "*.out", because tag matching is case-sensitive.
        /// </summary>
        internal static IPortalSubmitData CreateFrom(string jobSpaceId, RsmSubmitData rsmSubmitData, int cores)
        {
            PortalSubmitData portalSubmitData = new PortalSubmitData
                {
                    Queue = rsmSubmitData.ConfiguredQueue,
                    JobSpaceId = jobSpaceId,
                    JobType = rsmSubmitData.JobType,
                    Cores = cores,
                };

            var transcriptPatterns = rsmSubmitData.Outputs
                .Where(fDef => fDef.IsTranscriptFile())
                .Select(fDef => fDef.SearchPattern);
            // ToList takes a snapshot of the deferred query, so later edits to Outputs do not
            // change the stored patterns.
            portalSubmitData.SolverTranscriptFileSearchPatterns = transcriptPatterns.ToList().AsReadOnly();

            return portalSubmitData;
        }

        #endregion
    }
}
