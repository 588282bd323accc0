/*
 * Carries the outcome of a storage contents query: a success flag, the file list and the log
 * messages, all handed to OperationResultWithFiles with its third argument left null. The explicit
 * IOperationResultWithFiles properties only forward to the base members of the same name.
 */
namespace Melmedex.Rsm.StorageManagement
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Logging;

    internal class ContentsResult : OperationResultWithFiles, IContentsResult
    {
        /// <summary>
        /// Files and log messages may both be null, as NoCopyStorageManagement.Contents passes null
        /// for each.
        /// </summary>
        public ContentsResult(
            bool success,
            IEnumerable<string> files,
            IEnumerable<ILogMessage> logMessages)
            : base(success, files, null, logMessages)
        {
        }

        System.Collections.ObjectModel.ReadOnlyCollection<string> IOperationResultWithFiles.FilesTransferred
        {
            get { return base.FilesTransferred; }
        }

        System.Collections.ObjectModel.ReadOnlyCollection<string> IOperationResultWithFiles.DownloadableFiles
        {
            get { return base.DownloadableFiles; }
        }

        System.Collections.ObjectModel.ReadOnlyCollection<string> IOperationResultWithFiles.TagsOrNames
        {
            get { return base.TagsOrNames; }
        }
    }
}
