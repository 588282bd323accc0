/*
 * Adapts a job-management terminate operation to the client's interrupt result. The base wrapper
 * drives the wrapped operation, and when it finishes, the terminate result is reduced to its
 * Success flag, which callers receive as a plain true or false.
 */
namespace Melmedex.Rsm.Client.Native
{
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.JobManagement.Client;

    /// <summary>
    /// Represents an asynchronous interrupt operation of a Job.
    /// </summary>
    internal class NativeInterruptAsyncResult : AbstractJobManagementAsyncResultWrapper<ITerminateResult, bool>, IInterruptAsyncResult
    {
        internal NativeInterruptAsyncResult(ITerminateAsyncResult asyncResult) : base(asyncResult)
        {
        }

        protected override bool CreateClientResultFromJobManagementResult(ITerminateResult jobManagementResult)
        {
            return jobManagementResult.Success;
        }
    }
}
