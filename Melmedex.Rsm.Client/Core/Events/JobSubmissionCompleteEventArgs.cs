using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This class is the event data when a job has been completely submitted.
    /// </summary>
    public class JobSubmissionCompleteEventArgs : InteractionClientEventArgs
    {
        /// <summary>
        /// This class is the event data when a job has been completely submitted.
        /// </summary>
        /// <param name="jobId">Persistent identifier that allows synchronization across processes or machines.</param>
        /// <param name="interactionClient">An interaction client that can be used to control the job.</param>
        /// <param name="successful">Whether or not the submission of job was successful.</param>
        /// <param name="cancelled">Whether or not the job was cancelled.</param>
        public JobSubmissionCompleteEventArgs(IPersistableId jobId, IInteractionClient interactionClient,
            bool successful, bool cancelled)
            : base(jobId, interactionClient)
        {
            // The two flags are independent and both may be true. The setters are private, so they
            // are fixed after construction.
            Successful = successful;
            Cancelled = cancelled;
        }

        /// <summary>
        /// Whether or not the submission of job was successful.
        /// </summary>
        public bool Successful { get; private set; }

        /// <summary>
        /// Whether or not the job was cancelled.
        /// </summary>
        public bool Cancelled { get; private set; }
    }
}
