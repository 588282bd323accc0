using Melmedex.Rsm.Client.Core.Data.Runtime;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This class is for event data when job output files are downloaded from the RSM server. It is possible
    /// that no download will occur, 
    /// </summary>
    public class JobFilesDownloadCompleteEventArgs : FinalizationClientEventArgs
    {
        /// <summary>
        /// This is never null, because the constructor throws on null. An empty collection is
        /// allowed.
        /// </summary>
        private readonly ReadOnlyCollection<string> _specialTags;
        /// <summary>
        /// Successful depends on this flag as well as the completion flag.
        /// </summary>
        private readonly bool _startedSuccessfully;
        /// <summary>
        /// This is read only through Successful, and only when StartedSuccessful is also true.
        /// </summary>
        private readonly bool _completedSuccessfully;

        /// <summary>
        /// This class is for event data when job output files are downloaded from the RSM server.
        /// </summary>
        /// <param name="jobId">Persistent identifier that allows synchronization across processes or machines.</param>
        /// <param name="finalizationClient">
        /// This is the actual job that actually performed the downloads.
        /// </param>
        /// <param name="specialTags">
        /// This is the tags that the client requested to be downloaded. It may not be what was actually
        /// downloaded depending on other factors. Running the <code>GetFilesTransferred</code> <strong>after</strong>
        /// the event is raised in an event handler or after the download process is complete, depending on the user
        /// need, will provide the files downloaded.
        /// </param>
        /// <param name="startedSuccessfully">This is for internal use only to check status between client and server.</param>
        /// <param name="completedSuccessfully">
        /// The system has logic to determine whether or not the download was completed successfully. This
        /// is an indicator of that state and not necessarily that the job started or executed successfully.
        /// </param>
        public JobFilesDownloadCompleteEventArgs(IPersistableId jobId, IFinalizationClient finalizationClient,
            ReadOnlyCollection<string> specialTags, bool startedSuccessfully, bool completedSuccessfully)
            : base(jobId, finalizationClient)
        {
            // The tags are checked after the base constructor. A null finalization client
            // therefore throws first.
            if (specialTags == null) throw new System.ArgumentNullException("specialTags");
            // The collection is stored by reference. Changes to the list behind it would show
            // here.
            _specialTags = specialTags;
            _startedSuccessfully = startedSuccessfully;
            _completedSuccessfully = completedSuccessfully;
        }

        /// <summary>
        /// This returns the files downloaded. This is result that may or may not contain tags. The files can be from
        /// all tags, a tag, or the tags that are requested.
        /// </summary>
        public ReadOnlyCollection<string> Tags
        {
            // This holds the tags given at construction, not a list of files.
            get { return _specialTags; }
        }

        /// <summary>
        /// This indicates whether or not the file downloading started successfully for this downlad event.
        /// If it is false, nothing was downloaded.
        /// </summary>
        public bool StartedSuccessful
        {
            // When this is false, Successful is false whatever the completion flag holds.
            get { return _startedSuccessfully; }
        }

        /// <summary>
        /// This indicates whether or not the file downloading completed successfully for this downlad event.
        /// </summary>
        public bool Successful
        {
            // Both flags must be true. For example, started false with completed true reports
            // false.
            get { return StartedSuccessful && _completedSuccessfully; }
        }

        /// <summary>
        /// The tag collection and both flags are shared with the copy. Only the id and client are
        /// replaced.
        /// </summary>
        internal JobFilesDownloadCompleteEventArgs Clone(IPersistableId newJobId, IFinalizationClient newFinalizationClient)
        {
            // The new finalization client passes through the base null check again.
            return new JobFilesDownloadCompleteEventArgs(newJobId, newFinalizationClient, _specialTags,
                _startedSuccessfully, _completedSuccessfully);
        }
    }
}
