namespace Melmedex.Rsm.Client.Native
{
  using System;
  using System.Threading;

  using Melmedex.Rsm.Client.Core;
  using Melmedex.Rsm.ManagementUtilities;

  /// <summary>
  /// Implements basic functionality of IClientAsyncResult, wrapping a JobManagement implementation of IAsyncResult.
  /// </summary>
  /// <typeparam name="TJobManagementResult">The type of IOperationResult that is represented by the JobManagement implementation of IAsyncResult.</typeparam>
  /// <typeparam name="TClientResult">The client implementation of the result type wrapped by the JobManagement result.</typeparam>
  internal abstract class AbstractJobManagementAsyncResultWrapper<TJobManagementResult, TClientResult> : IClientAsyncResult<TClientResult>, IDisposable
  {
    /// <summary>
    /// This wrapper owns the wrapped result and disposes it in Dispose. Cancel and the waits use it
    /// directly and do not check whether it was disposed.
    /// </summary>
    private readonly IOperationAsyncResult<TJobManagementResult> _asyncResult;

    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="AbstractJobManagementAsyncResultWrapper{TJobManagementResult,TClientResult}"/> class.
    /// </summary>
    /// <param name="asyncResult">The async result to wrap.</param>
    protected AbstractJobManagementAsyncResultWrapper(IOperationAsyncResult<TJobManagementResult> asyncResult)
    {
      // The argument is not null-checked, so a null result only fails on first use.
      _asyncResult = asyncResult;
    }

    #region internal properties

    /// <summary>
    /// Gets the wrapped job management async result.
    /// </summary>
    protected IOperationAsyncResult<TJobManagementResult> OperationAsyncResult
    {
      get
      {
        return _asyncResult;
      }
    }
    #endregion

    #region public methods

    /// <summary>
    /// The wait handle of the wrapped job management result, set when it completes.
    /// </summary>
    public WaitHandle CompleteHandle
    {
      get
      {
        return _asyncResult.CompleteHandle;
      }
    }

    /// <summary>
    /// Request that the in progress operation be canceled.  This method will return quickly but the canceled event
    /// may take awhile before occurring.
    /// </summary>
    public void Cancel()
    {
      // Cancel only requests cancellation and returns without waiting for it to complete.
      _asyncResult.Cancel();
    }

    /// <summary>
    /// Request that the in progress operation be canceled, during this method call all callback handlers will be
    /// invoked, and all WaitHandles will be notified of the event prior to any other managed thread executing.
    /// </summary>
    public void CancelAndWait()
    {
      _asyncResult.CancelAndWait();
    }
    
    #endregion

    #region public methods

    /// <summary>
    /// Blocks the calling thread until the operation has completed for any reason, then returns the result for use.
    /// This is a blocking call, and makes this process essentially single threaded during the wait.
    /// </summary>
    /// <returns>The operation result.</returns>
    public TClientResult WaitForCompletion()
    {
      // Conversion happens only after the wait finishes, so subclasses receive a completed job
      // management result.
      TJobManagementResult jobManagementResult = _asyncResult.WaitUntilDone();
      return CreateClientResultFromJobManagementResult(jobManagementResult);
    }

    /// <summary>
    /// Blocks the calling thread until the operation has completed for any reason.  Returns false if the operation
    /// completed because the supplied wait handle was triggered.  In this case, the operation is still in progress,
    /// either cancel the operation or call WaitForCompletion again.
    /// </summary>
    /// <param name="breakHandle">The break handle.</param>
    /// <param name="result">The result, if the wait succeeds, set to the appropriate value.</param>
    /// <returns>True if the wait succeeds, false if the breakHandle was triggered first.</returns>
    public bool WaitForCompletion(WaitHandle breakHandle, out TClientResult result)
    {
      TJobManagementResult jobManagementResult;
      // On false the break handle fired first; the operation keeps running and can be waited on
      // again.
      bool waitSuccessful = _asyncResult.WaitUntilDone(breakHandle, out jobManagementResult);

      if (waitSuccessful)
      {
        // Conversion runs only on success, so a subclass never sees an unfinished result.
        result = CreateClientResultFromJobManagementResult(jobManagementResult);
        return true;
      }

      // On failure the out value is the default, for example false when TClientResult is bool, so
      // callers must check the return value rather than the result.
      result = default(TClientResult);
      return false;
    }

    /// <summary>
    /// Blocks the calling thread until the operation has completed for any reason, while at most the requested amount
    /// of time has passed.  Returns false if the operation does not complete prior to the supplied time elapsing.
    /// If WaitForCompletion is called again after this method returns false, the original operation will still still
    /// however, and neither the timeout nor the break handle can be reset now.
    /// </summary>
    /// <param name="millisecondsTimeout">The maximum time to wait until returning.</param>
    /// <param name="result">The result, if the wait succeeds, set to the appropriate value.</param>
    /// <returns>True if the wait succeeds, false if the waitHandle was triggered first.</returns>
    public bool WaitForCompletion(int millisecondsTimeout, out TClientResult result)
    {
      TJobManagementResult jobManagementResult;
      // The timeout keeps the meaning it has in WaitUntilDone. A timed-out wait leaves the
      // operation running.
      bool waitSuccessful = _asyncResult.WaitUntilDone(millisecondsTimeout, out jobManagementResult);

      if (waitSuccessful)
      {
        result = CreateClientResultFromJobManagementResult(jobManagementResult);
        return true;
      }

      result = default(TClientResult);
      return false;
    }

    /// <summary>
    /// Blocks the calling thread until the operation has completed for any reason, while at most the requested amount
    /// of time has passed.  Returns false if the operation does not complete prior to the supplied time elapsing.
    /// If WaitForCompletion is called again after this method returns false, the original operation will still still
    /// however, and neither the timeout nor the break handle can be reset now.
    /// </summary>
    /// <param name="timeout">The maximum time to wait until returning.</param>
    /// <param name="result">The result, if the wait succeeds, set to the appropriate value.</param>
    /// <returns>True if the wait succeeds, false if the waitHandle was triggered first.</returns>
    public bool WaitForCompletion(TimeSpan timeout, out TClientResult result)
    {
      TJobManagementResult jobManagementResult;
      // This is the same contract as the millisecond overload, only with the timeout given as a
      // TimeSpan.
      bool waitSuccessful = _asyncResult.WaitUntilDone(timeout, out jobManagementResult);

      if (waitSuccessful)
      {
        result = CreateClientResultFromJobManagementResult(jobManagementResult);
        return true;
      }

      result = default(TClientResult);
      return false;
    }
    #endregion


    /// <summary>
    /// Converts the supplied job management result to the appropriate client result.
    /// </summary>
    /// <param name="jobManagementResult">The Job Management result to convert.</param>
    /// <returns>The equivalent client result.</returns>
    protected abstract TClientResult CreateClientResultFromJobManagementResult(TJobManagementResult jobManagementResult);

    #region memory management
    /// <summary>
    /// Releases all resources used by this async result.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases all resources used by this async result.
    /// </summary>
    /// <param name="disposing">If true all managed resources will be disposed and its finalizer is suppressed.</param>
    protected virtual void Dispose(bool disposing)
    {
      // The guard means a second Dispose, or a call from a finalizer with disposing false, never
      // disposes the wrapped result again.
      if (disposing && _disposed == false)
      {
        _asyncResult.Dispose();
      }

      // The flag is set on every path, so after a disposing false call a later Dispose(true) will
      // not release the wrapped result.
      _disposed = true;
    }
    #endregion
  }
}
