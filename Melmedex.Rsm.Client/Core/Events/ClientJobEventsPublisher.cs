/*
 * Adapts the listener interface onto a ClientJobEvents instance. Each listener call is forwarded
 * to the matching internal Fire method, which raises the public event only when it has
 * subscribers.
 */
namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This is for backwards compatibility with .NET 2.0 events, so this class basically acutally manages,
    /// and <code>ClientJobEvents</code> is the "dummy" class.
    /// </summary>
    internal class ClientJobEventsPublisher : IClientJobEventsListener
    {
        private readonly ClientJobEvents _jobEvents;

        /// <summary>
        /// The events object is not checked for null here; a null one fails on the first forwarded
        /// call.
        /// </summary>
        internal ClientJobEventsPublisher(ClientJobEvents jobEvents)
        {
            _jobEvents = jobEvents;
        }

        public void JobFilesUploadComplete(JobFilesUploadCompleteEventArgs args)
        {
            // Passes this publisher as the event sender, so subscribers see the publisher rather
            // than the original caller as the source.
            _jobEvents.FireJobFilesUploadComplete(this, args);
        }

        public void JobSubmissionComplete(JobSubmissionCompleteEventArgs args)
        {
            _jobEvents.FireJobSubmissionComplete(this, args);
        }

        public void JobComplete(JobCompleteEventArgs args)
        {
            _jobEvents.FireJobComplete(this, args);
        }

        public void JobInquireComplete(JobInquireCompleteEventArgs args)
        {
            _jobEvents.FireJobInquireComplete(this, args);
        }

        public void JobFilesDownloadComplete(JobFilesDownloadCompleteEventArgs args)
        {
            _jobEvents.FireJobFilesDownloadComplete(this, args);
        }

        public void JobReleased(JobReleasedEventArgs args)
        {
            _jobEvents.FireJobReleased(this, args);
        }
    }
}
