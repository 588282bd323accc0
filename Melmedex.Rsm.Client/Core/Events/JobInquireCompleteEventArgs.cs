using System;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This class is the event arguments when job status has been checked.
    /// </summary>
    public class JobInquireCompleteEventArgs : InteractionClientEventArgs
    {
        /// <summary>
        /// This is never null after construction. An empty collection is allowed.
        /// </summary>
        private readonly ReadOnlyCollection<string> _specialTags;
        /// <summary>
        /// This gates Successful.
        /// </summary>
        private readonly bool _startedSuccessfully;
        /// <summary>
        /// This only matters when the started flag is true.
        /// </summary>
        private readonly bool _completedSuccessfully;

        /// <summary>
        /// This class is the event arguments when job status has been checked.
        /// </summary>
        /// <param name="jobId">Persistent identifier that allows synchronization across processes or machines.</param>
        /// <param name="interactionClient">An interaction client that can be used to control the job.</param>
        /// <param name="specialTags">
        /// This is a download in progress event, so the tags that were requested are set in this parameter.
        /// </param>
        /// <param name="startedSuccessfully">This is for internal use only to check status between client and server.</param>
        /// <param name="completedSuccessfully">
        /// The system has logic to determine whether or not the download was completed successfully. This
        /// is an indicator of that state and not necessarily that the job started or executed successfully.
        /// </param>
        public JobInquireCompleteEventArgs(IPersistableId jobId, IInteractionClient interactionClient,
            ReadOnlyCollection<string> specialTags, bool startedSuccessfully, bool completedSuccessfully)
            : base(jobId, interactionClient)
        {
            // The interaction client is not checked, only the tags.
            if (specialTags == null) throw new ArgumentNullException("specialTags");
            // The collection is kept by reference and shared with clones.
            _specialTags = specialTags;
            _startedSuccessfully = startedSuccessfully;
            _completedSuccessfully = completedSuccessfully;
        }

        /// <summary>
        /// This returns the tags that were requested.
        /// </summary>
        public ReadOnlyCollection<string> Tags
        {
            // These are the requested tags, not files.
            get { return _specialTags; }
        }

        /// <summary>
        /// This indicates whether or not the file downloading started successfully for this downlad event.
        /// If it is false, nothing was downloaded.
        /// </summary>
        public bool StartedSuccessful
        {
            // When this is false, Successful is always false.
            get { return _startedSuccessfully; }
        }

        /// <summary>
        /// This indicates whether or not the file downloading completed successfully for this downlad event.
        /// </summary>
        public bool Successful
        {
            // Both flags must be true. For example, true and false gives false.
            get { return StartedSuccessful && _completedSuccessfully; }
        }

        internal JobInquireCompleteEventArgs Clone(IPersistableId newJobId, IInteractionClient newInteractionClient)
        {
            // The tags and flags are reused. Only the id and client are swapped.
            return new JobInquireCompleteEventArgs(newJobId, newInteractionClient, _specialTags, _startedSuccessfully, _completedSuccessfully);
        }
    }
}
