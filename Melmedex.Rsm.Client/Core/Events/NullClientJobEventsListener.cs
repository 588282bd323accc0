using Melmedex.Rsm.Client.Core.Events;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This is an empty <code>Listener</code> for job events. It is used as a safeguard to prevent null
    /// exceptions.
    /// </summary>
    public class NullClientJobEventsListener : IClientJobEventsListener
    {
        /// <summary>
        /// Event when the job's input files are uploaded.
        /// </summary>
        /// <param name="args"><see cref="JobFilesUploadCompleteEventArgs"/></param>
        public void JobFilesUploadComplete(JobFilesUploadCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job is submitted.
        /// </summary>
        /// <param name="args"><see cref="JobSubmissionCompleteEventArgs"/></param>
        public void JobSubmissionComplete(JobSubmissionCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job has completed.
        /// </summary>
        /// <param name="args"><see cref="JobCompleteEventArgs"/></param>
        public void JobComplete(JobCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job is monitored for status.
        /// </summary>
        /// <param name="args"><see cref="JobInquireCompleteEventArgs"/></param>
        public void JobInquireComplete(JobInquireCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when job output files are downloaded to the client.
        /// </summary>
        /// <param name="args"><see cref="JobFilesDownloadCompleteEventArgs"/></param>
        public void JobFilesDownloadComplete(JobFilesDownloadCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job is released.
        /// </summary>
        /// <param name="args"><see cref="JobReleasedEventArgs"/></param>
        public void JobReleased(JobReleasedEventArgs args)
        {
        }
    }
}
