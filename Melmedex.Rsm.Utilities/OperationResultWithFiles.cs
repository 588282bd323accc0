using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Utilities
{
    /// <inheritdoc />
    [Serializable]
    public class OperationResultWithFiles : OperationResult
    {
        private readonly List<string> _filesTransferred;

        private readonly List<string> _downloadableFiles;

        private readonly List<string> _tagsOrNames;

        /// <summary>
        /// Starts as not successful.
        /// </summary>
        public OperationResultWithFiles(IEnumerable<string> files, IEnumerable<string> tagsOrNames) :
            this(false, files, tagsOrNames)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationResult"/> class.
        /// </summary>
        /// <param name="success">A value indicating whether or not the operation execution was successful.</param>
        /// <param name="files">The set of files pertaining to a given operation</param>
        /// <param name="tagsOrNames">The list of tags or names to be mapped with the corresponding files</param>
        public OperationResultWithFiles(bool success, IEnumerable<string> files, IEnumerable<string> tagsOrNames)
            : base(success)
        {
            // The input sequences are copied, so later changes to them do not affect this result.
            _filesTransferred = files != null ? new List<string>(files) : new List<string>();
            // Always starts empty; entries come only from AddDownloadableFiles.
            _downloadableFiles = new List<string>();
            _tagsOrNames = tagsOrNames != null ? new List<string>(tagsOrNames) : new List<string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationResult"/> class.
        /// </summary>
        /// <param name="success">A value indicating whether or not the operation execution was successful.</param>
        /// <param name="files">The set of files pertaining to a given operation</param>
        /// <param name="tagsOrNames">The list of tags or names to be mapped with the corresponding files</param>
        /// <param name="messages">The set of log messages that should be associated to the operation result.</param>
        public OperationResultWithFiles(bool success, IEnumerable<string> files, IEnumerable<string> tagsOrNames, IEnumerable<ILogMessage> messages)
            : base(success, messages)
        {
            // Same copying as the other constructor; the messages are already added by the base
            // constructor.
            _filesTransferred = files != null ? new List<string>(files) : new List<string>();
            _downloadableFiles = new List<string>();
            _tagsOrNames = tagsOrNames != null ? new List<string>(tagsOrNames) : new List<string>();
        }

        /// <summary>
        /// List of Transferred Files
        /// </summary>
        public ReadOnlyCollection<string> FilesTransferred
        {
            get
            {
                return _filesTransferred.AsReadOnly();
            }
        }

        /// <summary>
        /// List of Downloadable Files from the Input List of Transferred Files
        /// </summary>
        public ReadOnlyCollection<string> DownloadableFiles
        {
            get
            {
                return _downloadableFiles.AsReadOnly();
            }
        }

        /// <summary>
        /// List of tags or child file paths which represent the dynamic result files (like per/msup.mode)
        /// for a scratch file location
        /// </summary>
        public ReadOnlyCollection<string> TagsOrNames
        {
            get
            {
                return _tagsOrNames.AsReadOnly();
            }
        }

        /// <summary>
        /// Add to list of Transferred Files
        /// </summary>
        public void AddTransferredFiles(IEnumerable<string> files)
        {
            // Unlike AddMessages in the base class, a null sequence here throws instead of being
            // ignored.
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }
            _filesTransferred.AddRange(files);
        }

        /// <summary>
        /// Add to list of Downloadable Files
        /// </summary>
        /// <param name="files"> Complete file paths</param>
        public void AddDownloadableFiles(IEnumerable<string> files)
        {
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }
            _downloadableFiles.AddRange(files);
        }

        /// <summary>
        /// Add to list of Tags
        /// </summary>
        public void AddTagsOrNames(IEnumerable<string> tagsOrNames)
        {
            if (tagsOrNames == null)
            {
                throw new ArgumentNullException("tagsOrNames");
            }
            _tagsOrNames.AddRange(tagsOrNames);
        }
    }
}
