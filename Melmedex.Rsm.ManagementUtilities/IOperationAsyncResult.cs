using System;
using System.Threading;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    ///     Result of an asynchronous operation whose completion can be awaited, canceled, etc
    /// </summary>
    public interface IOperationAsyncResult<TResult> : ICancellableAsyncResult, IDisposable
    {
        /// <summary>
        ///     Wait handle that will be signaled when the operation completes.
        /// </summary>
        WaitHandle CompleteHandle { get; }


        /// <summary>
        ///     Wait until the operation is done.
        /// </summary>
        /// <returns>The result of the operation.</returns>
        TResult WaitUntilDone();

        /// <summary>
        ///     Wait until the operation is done.  The wait can be aborted via a cancellation handle.
        /// </summary>
        /// <param name="cancelHandle">An wait handle that, if signaled, will cause this call to return.</param>
        /// <param name="result">If true is returned, then the result of the original operation.</param>
        /// <returns>true if the original operation is complete; false if the cancellation handle was signaled first.</returns>
        bool WaitUntilDone(WaitHandle cancelHandle, out TResult result);

        /// <summary>
        ///     Wait until the operation is done for the designated amount of time.
        /// </summary>
        /// <param name="timeoutMilliseconds">The maximum time to wait in milliseconds.</param>
        /// <param name="result">If true is returned, then the result of the original operation.</param>
        /// <returns>true if the original operation is complete before the timeout expires; false if the timeout expires first.</returns>
        bool WaitUntilDone(int timeoutMilliseconds, out TResult result);

        /// <summary>
        ///     Wait until the operation is done for the designated amount of time.
        /// </summary>
        /// <param name="timeout">The maximum time to wait.</param>
        /// <param name="result">If true is returned, then the result of the original operation.</param>
        /// <returns>true if the original operation is complete before the timeout expires; false if the timeout expires first.</returns>
        bool WaitUntilDone(TimeSpan timeout, out TResult result);
    }
}
