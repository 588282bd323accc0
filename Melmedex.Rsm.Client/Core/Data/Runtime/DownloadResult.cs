/*
 * Immutable download outcome that can only be created through the four static factories below,
 * each setting one combination of the started, complete, successful and real-transfer flags plus a
 * read-only list of file names.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    internal class DownloadResult : IDownloadResultAdvanced
    {
        private readonly bool _startedSuccessfully;
        private readonly bool _complete;
        private readonly bool _successful;
        private readonly bool _realDownloadOccurred;
        private readonly ReadOnlyCollection<string> _filesDownloaded;

        /// <summary>
        /// Private, so only the factories set the flags; the parameter order is started, complete,
        /// successful, realDownload.
        /// </summary>
        private DownloadResult(bool startedSuccessfully, bool complete, bool successful, bool realDownload,
            ReadOnlyCollection<string> filesDownloaded)
        {
            _startedSuccessfully = startedSuccessfully;
            _successful = successful;
            _complete = complete;
            _realDownloadOccurred = realDownload;
            _filesDownloaded = filesDownloaded;
        }

        /// <summary>
        /// Failed to start: not started, complete, not successful, no real transfer and an empty
        /// file list. CreateIgnored produces exactly the same flags, so the two cannot be told
        /// apart afterwards.
        /// </summary>
        internal static IDownloadResult CreateFailedToStartResults()
        {
            return new DownloadResult(false, true, false, false, new List<string>().AsReadOnly());
        }

        /// <summary>
        /// Started but not complete; because Failed is computed as !Successful, it reads true for
        /// this in-progress result.
        /// </summary>
        internal static IDownloadResult CreateInProgressResults()
        {
            return new DownloadResult(true, false, false, false, new List<string>().AsReadOnly());
        }

        internal static IDownloadResult CreateFinishedResult(bool successful, bool realDownloadOccurred, IEnumerable<string> filesDownloaded)
        {
            // Copies the file sequence into a new list, so later changes to the source do not show
            // through; a null sequence throws ArgumentNullException.
            return new DownloadResult(true, true, successful, realDownloadOccurred, filesDownloaded.ToList().AsReadOnly());
        }

        internal static IDownloadResult CreateIgnored()
        {
            return new DownloadResult(false, true, false, false, new List<string>().AsReadOnly());
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public bool StartedSuccessfully
        {
            get { return _startedSuccessfully; }
        }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public bool Complete
        {
            get { return _complete; }
        }

        public bool Successful
        {
            get { return _successful; }
        }

        public bool Failed
        {
            get { return !Successful; }
        }

        public bool RealTransferOccurred
        {
            get { return _realDownloadOccurred; }
        }

        public ReadOnlyCollection<string> FilesTransferred
        {
            get { return _filesDownloaded; }
        }
    }
}
