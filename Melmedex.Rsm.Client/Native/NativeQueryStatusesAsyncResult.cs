/*
 * Wraps a status query over several jobs. The job-management result is a read-only list that pairs
 * each job-management Id with its status result. Callers receive it as a read-only list that pairs
 * each client persistable ID with a client job status. The base wrapper runs the operation and
 * calls the conversion hook once it completes.
 */
namespace Melmedex.Rsm.Client.Native
{
    using System;
    using System.Collections.ObjectModel;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Native.Utilities;
    using Melmedex.Rsm.JobManagement.Client;
    using Melmedex.Rsm.ManagementUtilities;
    using Melmedex.Rsm.ManagementUtilities.Jobs;

    /// <summary>
    /// Represents an asynchronous status query of a multiple Jobs.
    /// </summary>
    internal class NativeQueryStatusesAsyncResult : AbstractJobManagementAsyncResultWrapper<ReadOnlyCollection<Tuple<Id, IStatusResult>>, ReadOnlyCollection<Tuple<IPersistableId, IJobStatus>>>, IQueryStatusesAsyncResult
    {
        internal NativeQueryStatusesAsyncResult(IGetStatusesAsyncResult asyncResult)
            : base(asyncResult)
        {
        }

        protected override ReadOnlyCollection<Tuple<IPersistableId, IJobStatus>> CreateClientResultFromJobManagementResult(ReadOnlyCollection<Tuple<Id, IStatusResult>> jobManagementResult)
        {
            return jobManagementResult.ToClientForm();
        }
    }
}
