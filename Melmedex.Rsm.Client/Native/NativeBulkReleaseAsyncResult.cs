namespace Melmedex.Rsm.Client.Native
{
  using Melmedex.Rsm.Client.Core;
  using Melmedex.Rsm.JobManagement.Client;
  using Melmedex.Rsm.Utilities;

  /// <summary>
  /// Async result for bulk release operation.
  /// </summary>
  internal class NativeBulkReleaseAsyncResult : AbstractJobManagementAsyncResultWrapper<IOperationResult, bool>, IBulkReleaseAsyncResult
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NativeBulkReleaseAsyncResult"/> class.
    /// </summary>
    /// <param name="asyncResult">The async result which releases jobs.</param>
    internal NativeBulkReleaseAsyncResult(IReleaseJobsAsyncResult asyncResult)
      : base(asyncResult)
    {
    }

    protected override bool CreateClientResultFromJobManagementResult(IOperationResult jobManagementResult)
    {
      // Success is a single flag for the whole bulk release; results for individual jobs are not
      // exposed.
      return jobManagementResult.Success;
    }
  }
}
