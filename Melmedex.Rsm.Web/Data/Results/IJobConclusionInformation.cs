using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Provides job submission information once a job has concluded.
    /// </summary>
    public interface IJobConclusionInformation
    {
        /// <summary>
        /// FinalStatus of the job.
        /// </summary>
        JobStatus FinalStatus { get; }

        /// <summary>
        /// Is the job released.
        /// </summary>
        bool IsReleased { get; }

        /// <summary>
        /// The command exit codes. Used to understand the reason for the final status.
        /// </summary>
        ReadOnlyCollection<int> CommandExitCodes { get; }
    }
}
