using Melmedex.Rsm.Client.Native;
using Melmedex.Rsm.Client.Native.Utilities;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.Client.Storage
{
    internal class ReleaseStorageAsyncResult : AbstractJobManagementAsyncResultWrapper<IStorageReleaseResult, IReleaseStorageResult>, IReleaseStorageAsyncResult
    {
        internal ReleaseStorageAsyncResult(IStorageReleaseAsyncResult asyncResult) : base(asyncResult) { }

        /// <summary>
        /// Converts the storage-management release result into the client form.
        /// </summary>
        protected override IReleaseStorageResult CreateClientResultFromJobManagementResult(IStorageReleaseResult jobManagementResult)
        {
            return jobManagementResult.ToClientForm();
        }
    }
}
