/*
 * Public, serializable result listing the files in a storage, returned by
 * StorageContentsAsyncResult. Unlike ContentsResult it takes no log messages, and its explicit
 * IOperationResultWithFiles properties forward to the base members.
 */
namespace Melmedex.Rsm.StorageManagement
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    /// Result type for storage contents.
    /// </summary>
    [Serializable]
    public class StorageContentsResult : OperationResultWithFiles, IStorageContentsResult
    {
        /// <summary>
        /// Files-only overload that always reports success.
        /// </summary>
        public StorageContentsResult(IEnumerable<string> files)
            : this(true, files)
        {
        }

        public StorageContentsResult(
            bool success,
            IEnumerable<string> files)
            : base(success, files, null)
        {
        }

        ReadOnlyCollection<string> IOperationResultWithFiles.FilesTransferred
        {
            get { return base.FilesTransferred; }
        }

        ReadOnlyCollection<string> IOperationResultWithFiles.DownloadableFiles
        {
            get { return base.DownloadableFiles; }
        }

        ReadOnlyCollection<string> IOperationResultWithFiles.TagsOrNames
        {
            get { return base.TagsOrNames; }
        }
    }
}
