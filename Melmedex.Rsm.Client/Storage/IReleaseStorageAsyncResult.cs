using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Storage.Data;

namespace Melmedex.Rsm.Client.Storage
{
    /// <summary>
    /// A non blocking storage release.
    /// </summary>
    public interface IReleaseStorageAsyncResult : IClientAsyncResult<IReleaseStorageResult>
    {
    }
}
