/*
 * Wraps a single-job status query from job management so that callers get the client's IJobStatus.
 * The base wrapper runs the underlying operation and waits on it, then calls the conversion hook
 * once the status result is available, and the converted status becomes the value callers receive.
 */
namespace Melmedex.Rsm.Client.Native
{
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Native.Utilities;
    using Melmedex.Rsm.JobManagement.Client;
    using Melmedex.Rsm.ManagementUtilities.Jobs;

    /// <summary>
    /// Represents an asynchronous status query of a single Job.
    /// </summary>
    internal class NativeQueryStatusAsyncResult : AbstractJobManagementAsyncResultWrapper<IStatusResult, IJobStatus>, IQueryStatusAsyncResult
    {
        internal NativeQueryStatusAsyncResult(IStatusAsyncResult asyncResult)
            : base(asyncResult)
        {
        }

        protected override IJobStatus CreateClientResultFromJobManagementResult(IStatusResult jobManagementResult)
        {
            return jobManagementResult.ToClientForm();
        }
    }
}
