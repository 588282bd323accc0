using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Storage transfer result
    /// </summary>
    [Serializable]
    public class StorageTransferResult : OperationResultWithFiles, IStorageTransferResult
    {
        #region Constructors

        /// <summary>
        /// Creates a StorageTransferResult with success flag set to false.
        /// </summary>
        public StorageTransferResult()
            : this(false, null, null)
        {
        }

        /// <summary>
        /// Creates a StorageTransferResult with success flag set to the specified value.
        /// </summary>
        /// <param name="success">Success flag to use in result.</param>
        public StorageTransferResult(bool success)
            : this(success, null, null)
        {
        }

        /// <summary>
        /// Creates a StorageTransferResult with given list of transferred files and names.
        /// </summary>
        /// <param name="files">List of transferred files in result.</param>
        public StorageTransferResult(IEnumerable<string> files)
            : this(true, files, null)
        {
            // Checked only after the chained constructor has run, so the base sees null before
            // this throws.
            if (files == null)
                throw (new ArgumentNullException("files"));
        }

        /// <summary>
        /// Creates a StorageTransferResult with given list of transferred files and names.
        /// </summary>
        /// <param name="files">List of transferred files in result.</param>
        /// <param name="tagOrNames">List of transferred names or tags in result.</param>
        public StorageTransferResult(IEnumerable<string> files, IEnumerable<string> tagOrNames)
            : this(true, files, tagOrNames)
        {
            // tagOrNames may be null; only files is required in this form.
            if (files == null)
                throw (new ArgumentNullException("files"));
        }

        /// <summary>
        /// Creates a StorageTransferResult with given list of transferred files and success flag.
        /// </summary>
        /// <param name="success">Success flag to use in the result.</param>
        /// <param name="files">List of transferred files in result.</param>
        /// <param name="tagOrNames">List of transferred names or tags in result.</param>
        public StorageTransferResult(bool success, IEnumerable<string> files, IEnumerable<string> tagOrNames)
            : base(success, files, tagOrNames)
        {
        }

        #endregion

        #region interface

        #region IStorageTransferResult Members

        /// <summary>
        /// Explicit implementations forward to the base members so the interface view shows the
        /// same collections.
        /// </summary>
        ReadOnlyCollection<string> IOperationResultWithFiles.FilesTransferred
        {
            get { return FilesTransferred; }
        }

        ReadOnlyCollection<string> IOperationResultWithFiles.DownloadableFiles
        {
            get { return DownloadableFiles; }
        }

        ReadOnlyCollection<string> IOperationResultWithFiles.TagsOrNames
        {
            get { return TagsOrNames; }
        }

        #endregion

        #endregion

    }
}
