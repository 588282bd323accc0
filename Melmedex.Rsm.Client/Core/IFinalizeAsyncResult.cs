using System;
using System.Threading;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// This asynchronous data structure holds information about a job which
    /// is currently completing and is being finalized.
    /// </summary>
    public interface IFinalizeAsyncResult : IClientAsyncResult<IFinalizationClient>, IDisposable
    {
        /// <summary>
        /// Returns a synchronization object that indicates when the job for a finalize operation
        /// has begun to be downloaded.
        /// </summary>
        WaitHandle DownloadStarted { get; }

        /// <summary>
        /// True if a finalize operation, which is asynchronous and returns a IFinalizeAsyncResult,
        /// was started successfully.
        /// </summary>
        Boolean DownloadStartedSuccessfully { get; }
    }
}
