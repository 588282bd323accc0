namespace Melmedex.Rsm.Client.Native
{
  using Melmedex.Rsm.Client.Common;
  using Melmedex.Rsm.ManagementUtilities;

  /// <summary>
  /// Specification of a task based client async result composed of a JobManagement async result.
  /// </summary>
  /// <typeparam name="TJobManagementResult">The result type being wrapped to create JobManagement.</typeparam>
  /// <typeparam name="TTaskResult">The result type of the task.</typeparam>
  /// <typeparam name="TClientResult">The result for the client.</typeparam>
  internal abstract class AbstractTaskBasedJobManagementAsyncResult<TJobManagementResult, TTaskResult, TClientResult> : TaskBasedClientAsyncResult<TTaskResult, TClientResult>
  {
    private readonly IOperationAsyncResult<TJobManagementResult> _asyncResult;

    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="AbstractTaskBasedJobManagementAsyncResult{TJobManagementResult,TTaskResult,TClientResult}"/> class.
    /// </summary>
    /// <param name="asyncResult">The async result being wrapped.</param>
    protected AbstractTaskBasedJobManagementAsyncResult(IOperationAsyncResult<TJobManagementResult> asyncResult)
    {
      _asyncResult = asyncResult;
    }

    #region internal properties

    /// <summary>
    /// Gets the job management async result being wrapped.
    /// </summary>
    protected IOperationAsyncResult<TJobManagementResult> JobManagementAsyncResult
    {
      get
      {
        return _asyncResult;
      }
    }
    #endregion

    /// <summary>
    /// Releases all native resources for this object.
    /// </summary>
    /// <param name="disposing">Dispose flag.</param>
    protected override void Dispose(bool disposing)
    {
      // The null check allows construction with no wrapped result. The flag stops the wrapped
      // result from being disposed twice.
      if (disposing && !_disposed && _asyncResult != null)
      {
          _asyncResult.Dispose();
      }

      _disposed = true;
      // The base class is always called, even on repeated calls, so it must tolerate more than one
      // Dispose.
      base.Dispose(disposing);
    }
  }
}
