/*
 * Wraps a storage-management asynchronous creation result as the client's
 * ICreateStorageAsyncResult by passing it to the wrapper base class.
 */
using Melmedex.Rsm.Client.Native;
using Melmedex.Rsm.Client.Native.Utilities;
using Melmedex.Rsm.Client.Storage.Data;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.Client.Storage
{
    internal class CreateStorageAsyncResult : AbstractJobManagementAsyncResultWrapper<IStorageCreationResult, ICreateStorageResult>, ICreateStorageAsyncResult
    {
        internal CreateStorageAsyncResult(IStorageCreationAsyncResult asyncResult) : base(asyncResult) { }

        /// <summary>
        /// Turns a finished creation result into the client's ICreateStorageResult through its
        /// ToClientForm extension.
        /// </summary>
        protected override ICreateStorageResult CreateClientResultFromJobManagementResult(IStorageCreationResult jobManagementResult)
        {
            return jobManagementResult.ToClientForm();
        }
    }
}
