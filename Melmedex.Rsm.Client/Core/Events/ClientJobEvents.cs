using System;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This class is for backwards compatibility, and actually manages the internal events.
    /// </summary>
    public class ClientJobEvents
    {
        /// <summary>
        /// The backing delegate is kept so the Fire methods can check for subscribers and invoke
        /// them.
        /// </summary>
        private EventHandler<JobFilesUploadCompleteEventArgs> jobFilesUploadComplete;
        /// <summary>
        /// Event that is fired when job input files finish uploading.
        /// </summary>
        public event EventHandler<JobFilesUploadCompleteEventArgs> JobFilesUploadComplete
        {
            // A handler added twice is invoked twice. Removing it once leaves one copy.
            add { jobFilesUploadComplete += value; }
            remove { jobFilesUploadComplete -= value; }
        }

        /// <summary>
        /// This is the backing delegate for submission-complete handlers.
        /// </summary>
        private EventHandler<JobSubmissionCompleteEventArgs> jobSubmissionComplete;
        /// <summary>
        /// Event that is fired when the job is submitted.
        /// </summary>
        public event EventHandler<JobSubmissionCompleteEventArgs> JobSubmissionComplete
        {
            add { jobSubmissionComplete += value; }
            remove { jobSubmissionComplete -= value; }
        }

        /// <summary>
        /// This is the backing delegate for job-complete handlers.
        /// </summary>
        private EventHandler<JobCompleteEventArgs> jobComplete;
        /// <summary>
        /// Event that is fired when the job has completed. Due to the other events interacting with the server
        /// this also means the job's output files have been downloaded if applicable to the job. This implies
        /// downloads will occur for all jobs except for jobs that do not exist where no file copying would be
        /// possible; or some special circumstance where the job is considered in a complete download state.
        /// </summary>
        public event EventHandler<JobCompleteEventArgs> JobComplete
        {
            add { jobComplete += value; }
            remove { jobComplete -= value; }
        }

        /// <summary>
        /// This is the backing delegate for inquire handlers. It may fire many times for one job.
        /// </summary>
        private EventHandler<JobInquireCompleteEventArgs> jobInquireComplete;
        /// <summary>
        /// Event that is fired when a job has been succssfully monitored. This means event subscribers can use
        /// this feature to perform status updates for supported jobs. This may change depending on further
        /// events or changes in the job or server state.
        /// </summary>
        public event EventHandler<JobInquireCompleteEventArgs> JobInquireComplete
        {
            add { jobInquireComplete += value; }
            remove { jobInquireComplete -= value; }
        }

        /// <summary>
        /// This is the backing delegate for download-complete handlers.
        /// </summary>
        private EventHandler<JobFilesDownloadCompleteEventArgs> jobFilesDownloadComplete;
        /// <summary>
        /// Event that is fired when the job output files are finished downloading. This does not imply the
        /// job has not been released.
        /// </summary>
        public event EventHandler<JobFilesDownloadCompleteEventArgs> JobFilesDownloadComplete
        {
            add { jobFilesDownloadComplete += value; }
            remove { jobFilesDownloadComplete -= value; }
        }

        /// <summary>
        /// This is the backing delegate for released handlers.
        /// </summary>
        private EventHandler<JobReleasedEventArgs> jobReleased;
        /// <summary>
        /// Event that is fired when the job has been released. Note downloads may still be contiguously going on if
        /// this event comes in before the output files completed downloading.
        /// </summary>
        public event EventHandler<JobReleasedEventArgs> JobReleased
        {
            add { jobReleased += value; }
            remove { jobReleased -= value; }
        }

        /// <summary>
        /// With no subscribers this does nothing. Without the null check, invoking an empty
        /// delegate would throw NullReferenceException.
        /// </summary>
        internal void FireJobFilesUploadComplete(object sender, JobFilesUploadCompleteEventArgs eventArgs)
        {
            if (jobFilesUploadComplete != null)
            {
                // Handlers run synchronously on the caller's thread. An exception from one handler
                // skips the rest and propagates to the caller.
                jobFilesUploadComplete(sender, eventArgs);
            }
        }

        /// <summary>
        /// The same null-guarded synchronous invoke as the upload event.
        /// </summary>
        internal void FireJobSubmissionComplete(object sender, JobSubmissionCompleteEventArgs eventArgs)
        {
            if (jobSubmissionComplete != null)
            {
                jobSubmissionComplete(sender, eventArgs);
            }
        }

        /// <summary>
        /// This is the null-guarded synchronous invoke. The args are passed as given, not cloned.
        /// </summary>
        internal void FireJobComplete(object sender, JobCompleteEventArgs eventArgs)
        {
            if (jobComplete != null)
            {
                jobComplete(sender, eventArgs);
            }
        }

        /// <summary>
        /// The null-guarded synchronous invoke.
        /// </summary>
        internal void FireJobInquireComplete(object sender, JobInquireCompleteEventArgs eventArgs)
        {
            if (jobInquireComplete != null)
            {
                jobInquireComplete(sender, eventArgs);
            }
        }

        /// <summary>
        /// The null-guarded synchronous invoke.
        /// </summary>
        internal void FireJobFilesDownloadComplete(object sender, JobFilesDownloadCompleteEventArgs eventArgs)
        {
            if (jobFilesDownloadComplete != null)
            {
                jobFilesDownloadComplete(sender, eventArgs);
            }
        }

        /// <summary>
        /// The null-guarded synchronous invoke.
        /// </summary>
        internal void FireJobReleased(object sender, JobReleasedEventArgs eventArgs)
        {
            if (jobReleased != null)
            {
                jobReleased(sender, eventArgs);
            }
        }
    }
}
