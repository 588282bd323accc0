using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A non blocking status query of one job.
    /// </summary>
    public interface IQueryStatusAsyncResult : IClientAsyncResult<IJobStatus>
    {}
}
