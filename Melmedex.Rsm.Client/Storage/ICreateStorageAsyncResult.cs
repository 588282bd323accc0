using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Storage.Data;

namespace Melmedex.Rsm.Client.Storage
{
    /// <summary>
    /// A non blocking storage creation.
    /// </summary>
    public interface ICreateStorageAsyncResult : IClientAsyncResult<ICreateStorageResult>
    {
    }
}
