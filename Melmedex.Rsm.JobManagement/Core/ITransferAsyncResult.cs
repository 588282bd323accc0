using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>Asynchronous copy of job files between the client directory and the staging directory.</summary>
    internal interface ITransferAsyncResult : IOperationAsyncResult<ITransferResult>
    {
    }
}
