/*
 * Carries the job's final JobStatus; the parameterless constructor leaves it at the enum's
 * default.
 */
using Melmedex.Rsm.Web.Data.Results;

namespace Melmedex.Rsm.Web.Data.Inputs
{
    public class FinalizeData : AbstractSerializableData
    {
        public FinalizeData(JobStatus finalJobStatus)
        {
            JobStatus = finalJobStatus;
        }

        public FinalizeData() {}

        public JobStatus JobStatus { get; set; }
    }
}
