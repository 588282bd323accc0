namespace Melmedex.Rsm.Client.Native
{
  using Melmedex.Rsm.Client.Core;
  using Melmedex.Rsm.JobManagement.Client;

  /// <summary>
  /// Async result for abort operation.
  /// </summary>
  internal class NativeAbortAsyncResult : AbstractJobManagementAsyncResultWrapper<ITerminateResult, bool>, IAbortAsyncResult
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NativeAbortAsyncResult"/> class.
    /// </summary>
    /// <param name="asyncResult">The async result which terminates job.</param>
    internal NativeAbortAsyncResult(ITerminateAsyncResult asyncResult)
      : base(asyncResult)
    {
    }

    protected override bool CreateClientResultFromJobManagementResult(ITerminateResult jobManagementResult)
    {
      // Only the Success flag is kept; any other details of the terminate result are dropped.
      return jobManagementResult.Success;
    }
  }
}
