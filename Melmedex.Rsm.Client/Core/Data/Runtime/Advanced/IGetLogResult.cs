using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Core.Data.Runtime.Advanced
{
    /// <summary>
    /// Messages read from a job log and the position to read on from.
    /// </summary>
    public interface IGetLogResult
    {
        ReadOnlyCollection<ILogMessageAdvanced> Messages { get; }
        GetLogResultState State { get; }
    }
}
