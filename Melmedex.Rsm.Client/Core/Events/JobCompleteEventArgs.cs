using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This class is for job complete event data.
    /// </summary>
    public class JobCompleteEventArgs : InteractionClientEventArgs
    {
        /// <summary>
        /// The status is not null-checked and is shared, not copied, by Clone.
        /// </summary>
        private readonly IJobStatus _status;

        /// <summary>
        /// This class is for job complete event data.
        /// </summary>
        /// <param name="jobId">Persistent identifier that allows synchronization across processes or machines.</param>
        /// <param name="interactionClient">
        /// Information for future job manipulation that can be used for the job.
        /// </param>
        /// <param name="status">Job status after the event took place.</param>
        public JobCompleteEventArgs(IPersistableId jobId, IInteractionClient interactionClient, IJobStatus status)
            : base(jobId, interactionClient)
        {
            // A null status is accepted.
            _status = status;
        }

        /// <summary>
        /// Job status after the event took place.
        /// </summary>
        public IJobStatus Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Only the id and client change. The same status instance is reused.
        /// </summary>
        internal JobCompleteEventArgs Clone(IPersistableId newJobId, IInteractionClient newInteractionClient)
        {
            // This goes through the public constructor, so no extra checks apply beyond the base
            // classes.
            return new JobCompleteEventArgs(newJobId, newInteractionClient, _status);
        }
    }
}
