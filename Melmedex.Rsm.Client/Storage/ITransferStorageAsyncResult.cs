using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Storage.Data;

namespace Melmedex.Rsm.Client.Storage
{
    /// <summary>
    /// A non blocking storage upload or download.
    /// </summary>
    public interface ITransferStorageAsyncResult : IClientAsyncResult<ITransferStorageResult>
    {
    }
}
