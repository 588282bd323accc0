using System;
using System.Threading;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A download async result describes a non blocking request to download job
    /// results from a HPCS.
    /// </summary>
    public interface IDownloadAsyncResult : IClientAsyncResult<IDownloadResult>, IDisposable
    {
        /// <summary>
        /// Returns a synchronization object which indicates when for a non blocking download
        /// job results request when the download actually started. This indicates the transfer has begun.
        /// </summary>
        WaitHandle DownloadStarted { get; }

        /// <summary>
        /// True for a non blocking download job results request indicates if the
        /// operation was successful.
        /// </summary>
        Boolean StartedSuccessfully { get; }
    }
}
