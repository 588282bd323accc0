using Melmedex.Rsm.Client.Core.Events;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This is an abstract (empty with virtual methods) class that is the base class for client listeners
    /// for job events. Only use this class if you need to inherit from an existing type that handles these
    /// otherwise anything that implements the <code>IClientJobEventsListener</code> would suffice.
    /// </summary>
    public class AbstractClientJobEventsListener : IClientJobEventsListener
    {
        /// <summary>
        /// Event when the job's input files are uploaded.
        /// </summary>
        /// <param name="args"><see cref="JobFilesUploadCompleteEventArgs"/></param>
        public virtual void JobFilesUploadComplete(JobFilesUploadCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job is submitted.
        /// </summary>
        /// <param name="args"><see cref="JobSubmissionCompleteEventArgs"/></param>
        public virtual void JobSubmissionComplete(JobSubmissionCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job has completed.
        /// </summary>
        /// <param name="args"><see cref="JobCompleteEventArgs"/></param>
        public virtual void JobComplete(JobCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job is monitored for status.
        /// </summary>
        /// <param name="args"><see cref="JobInquireCompleteEventArgs"/></param>
        public virtual void JobInquireComplete(JobInquireCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when job output files are downloaded to the client.
        /// </summary>
        /// <param name="args"><see cref="JobFilesDownloadCompleteEventArgs"/></param>
        public virtual void JobFilesDownloadComplete(JobFilesDownloadCompleteEventArgs args)
        {
        }

        /// <summary>
        /// Event when the job is released.
        /// </summary>
        /// <param name="args"><see cref="JobReleasedEventArgs"/></param>
        public virtual void JobReleased(JobReleasedEventArgs args)
        {
        }
    }
}
