using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ManagementUtilities.Jobs
{
    /// <summary>
    /// The result of a job status operation is a status plus information about the veracity of the
    /// status.
    /// </summary>
    public interface IStatusResult : IOperationResult
    {
        /// <summary>
        /// Job status.
        /// </summary>
        JobStatus JobStatus { get; }
        /// <summary>
        /// True if the job is terminal (i.e. some kind of "finished" status), false otherwise.
        /// </summary>
        /// <seealso cref="JobStatusExtensions.IsTerminal"/>
        bool IsJobTerminal { get; }
        /// <summary>
        /// True if the job is released, false otherwise.
        /// </summary>
        /// <seealso cref="JobStatusExtensions.IsReleased"/>
        bool IsJobReleased { get; }
        /// <summary>
        /// True if the job is active, false otherwise.
        /// </summary>
        /// <seealso cref="JobStatusExtensions.IsActive"/>
        bool IsJobActive { get; }
    }
}
