/*
 * Contract for caching logs per job id; append true adds messages to the cached log, otherwise
 * replaces it, with a watched client and job id.
 */
using System.Collections.ObjectModel;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.UI.Common
{
    public interface IJobLogCacher
    {
        IJobLogCache JobLogCache { get; }
        IInteractionClient WatchedInteractionClient { get; set; }
        string WatchedJobId { get; set; }

        int CachedLogCount(string jobId);

        void UpdateCachedLog(ReadOnlyCollection<ILogMessage> messages, string jobId, bool append = true);
    }
}
