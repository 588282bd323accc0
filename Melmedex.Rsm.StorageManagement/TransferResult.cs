/*
 * Transfer outcome that adds log messages to a file-list result; its explicit interface members
 * only forward to the base class members of the same names.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement
{
    internal class TransferResult : OperationResultWithFiles, ITransferResult, IOperationResultWithFiles
    {
        /// <summary>
        /// The third base argument is passed as null, and logMessages are added only after base
        /// construction.
        /// </summary>
        public TransferResult(bool success, IEnumerable<string> files, IEnumerable<ILogMessage> logMessages)
            : base(success, files, null)
        {
            AddMessages(logMessages);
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
