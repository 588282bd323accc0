using System.Collections.Generic;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A non blocking test job run; completes with whether the test passed.
    /// </summary>
    public interface ITestingClientAsyncResult : IClientAsyncResult<bool>
    {
        IPersistableId PersistableId { get; }
        IJobStatus CurrentJobStatus { get; }
        List<string> Messages { get; }
        int ClientSleepTimeAfterAction { get; set; }
    }
}
