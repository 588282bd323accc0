/*
 * Wraps a storage-management asynchronous transfer result as the client's
 * ITransferStorageAsyncResult, and StorageClient uses it for both uploads and downloads.
 */
using Melmedex.Rsm.Client.Native;
using Melmedex.Rsm.Client.Native.Utilities;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.Client.Storage
{
    internal class TransferStorageAsyncResult : AbstractJobManagementAsyncResultWrapper<IStorageTransferResult, ITransferStorageResult>, ITransferStorageAsyncResult
    {
        internal TransferStorageAsyncResult(IStorageTransferAsyncResult asyncResult) : base(asyncResult) { }

        /// <summary>
        /// Turns a finished transfer result into the client's ITransferStorageResult through its
        /// ToClientForm extension.
        /// </summary>
        protected override ITransferStorageResult CreateClientResultFromJobManagementResult(IStorageTransferResult jobManagementResult)
        {
            return jobManagementResult.ToClientForm();
        }
    }
}
