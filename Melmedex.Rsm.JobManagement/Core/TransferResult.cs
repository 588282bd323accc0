/*
 * Result of a file transfer that holds a success flag and the files involved; it passes null tags
 * to the base, unlike SubmitResult.
 */
namespace Melmedex.Rsm.JobManagement.Core
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Melmedex.Rsm.StorageManagement;
    using Melmedex.Rsm.Utilities;

    internal class TransferResult : OperationResultWithFiles, ITransferResult
    {
        #region Constructors

        /// <summary>
        /// The files-only form starts as unsuccessful.
        /// </summary>
        public TransferResult(IEnumerable<string> files) : this(false, files) { }

        public TransferResult(bool success, IEnumerable<string> files) : base(success, files, null) { }

        #endregion

        #region IOperationResultWithFiles explicit interface implementation

        /// <summary>
        /// These explicit members return the inherited collections through the
        /// IOperationResultWithFiles interface, as in SubmitResult.
        /// </summary>
        ReadOnlyCollection<string> IOperationResultWithFiles.FilesTransferred => FilesTransferred;
        ReadOnlyCollection<string> IOperationResultWithFiles.DownloadableFiles => DownloadableFiles;
        ReadOnlyCollection<string> IOperationResultWithFiles.TagsOrNames => TagsOrNames;

        #endregion
    }
}
