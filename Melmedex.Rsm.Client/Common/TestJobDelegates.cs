using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// Performs an action on a running test job and validates its outcome.
    /// </summary>
    public delegate bool PerformActionAndValidate(String clientDirectory, IInteractionClient client, Object jobController);

    /// <summary>
    /// Cleans up a test job before it is finalized.
    /// </summary>
    public delegate void PreFinalizeCleanup(String clientDirectory, Object jobController);

    /// <summary>
    /// Validates the final results of a test job.
    /// </summary>
    public delegate bool ValidateFinalResults(String clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, Object jobController);
}
