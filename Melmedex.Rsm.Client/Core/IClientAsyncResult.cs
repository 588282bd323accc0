using System;
using System.Threading;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// This a base interface which an async result presents to a caller of a
    /// non blocking client method. All async operations return an object which
    /// can be used to track completion of the async operation.
    /// </summary>
    public interface IClientAsyncResult<TCompletionResult> : IDisposable
    {
        /// <summary>
        /// Returns a wait handle which can be used to block for this async operation
        /// to complete.
        /// </summary>
        WaitHandle CompleteHandle { get; }

        /// <summary>
        /// Cancel this async request. If the async result was installed to do something
        /// on complete, that operation will not be performed. The programmer knows that
        /// something cancelled the operation.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Cancel this async request and block until complete
        /// </summary>
        void CancelAndWait();

        /// <summary>
        /// This blocks until the async operation complete and returns an indication of
        /// the object which is being returned.
        /// </summary>
        /// <returns>The completion result</returns>
        TCompletionResult WaitForCompletion();

        /// <summary>
        /// This operation blocks until the operation completes or until the wait handle
        /// is signaled.
        /// </summary>
        /// <param name="breakHandle">A manual or auto reset event</param>
        /// <param name="result">If the operation completes normally then the second parameter returns the value</param>
        /// <returns>True if the operation completed normally and the result is valid</returns>
        Boolean WaitForCompletion(WaitHandle breakHandle, out TCompletionResult result);

        /// <summary>
        /// This operation blocks until the operation completes or until the specified
        /// number of milliseconds elapses. This is effectively a "timed break" because
        /// a managed system thread is not blocking.
        /// </summary>
        /// <param name="millisecondsTimeout">The amount of time to wait</param>
        /// <param name="result">If the operation completes normally then the second parameter returns the value</param>
        /// <returns>True if the operation completed normally and the result is valid</returns>
        Boolean WaitForCompletion(int millisecondsTimeout, out TCompletionResult result);

        /// <summary>
        /// This operation blocks until the operation completes or until the specified
        /// TimeSpan elapses. This is effectively a "timed break" because
        /// a managed system thread is not blocking.
        /// </summary>
        /// <param name="timeout">The amount of time to wait</param>
        /// <param name="result">If the operation completes normally then the second parameter returns the value</param>
        /// <returns>True if the operation completed normally and the result is valid</returns>
        Boolean WaitForCompletion(TimeSpan timeout, out TCompletionResult result);
    }
}
