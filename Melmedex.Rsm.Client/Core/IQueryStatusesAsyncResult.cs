using System;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A non blocking status query of several jobs.
    /// </summary>
    public interface IQueryStatusesAsyncResult : IClientAsyncResult<ReadOnlyCollection<Tuple<IPersistableId, IJobStatus>>>
    {}
}
