using Melmedex.Rsm.Client.Core.Events;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A callback interface which receives job specific events.
    /// </summary>
    public interface IClientJobEventsListener
    {
        /// <summary>
        /// Called when the upload of the job files has completed.
        /// </summary>
        void JobFilesUploadComplete(JobFilesUploadCompleteEventArgs args);

        /// <summary>
        /// Called when the job submission has completed.
        /// </summary>
        void JobSubmissionComplete(JobSubmissionCompleteEventArgs args);

        /// <summary>
        /// Called when the job has completed.
        /// </summary>
        void JobComplete(JobCompleteEventArgs args);

        /// <summary>
        /// Called when a job inquiry has completed.
        /// </summary>
        void JobInquireComplete(JobInquireCompleteEventArgs args);

        /// <summary>
        /// Called when the download of the job files has completed.
        /// </summary>
        void JobFilesDownloadComplete(JobFilesDownloadCompleteEventArgs args);

        /// <summary>
        /// Called when the job has been released.
        /// </summary>
        void JobReleased(JobReleasedEventArgs args);
    }
}
