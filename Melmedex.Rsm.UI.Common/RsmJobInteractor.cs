using System.Threading;

using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Client.Core;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Holds what a test or job run needs to be cancelled. A cancellation token is cancelled in addition to
    /// aborting through the interaction client.
    /// </summary>
    public class RsmJobInteractor
    {
        // For synchronization between the submit thread set up the InteractionClient
        private volatile IInteractionClient _interactionClient;
        public IInteractionClient InteractionClient { 
            get { return _interactionClient; } 
            set { 
                // Don't allow resetting an already set non-null property
                if (_interactionClient != null && value != null)
                    return;
                _interactionClient = value;
                RegisterInteractionClient(_interactionClient);
            }
        }

        public virtual void RegisterInteractionClient(IInteractionClient interactionClient) { }

        // Async job operations
        public string ConfiguredQueue { get; set; }

        // Global cancellation token source for a given RSM Test
        public CancellationTokenSource CancellationTokenSource { get; private set; }

        // Should the client directory be cleaned after a job?
        public bool CleanupClientDirectory { get; private set; }

        public RsmJobInteractor(bool useCancellationTokenSource = true, bool cleanupClientDirectory = true)
        {
            ConfiguredQueue = null;

            CancellationTokenSource = (useCancellationTokenSource == false) ? null : new CancellationTokenSource();
            CleanupClientDirectory = cleanupClientDirectory;
        }

        public bool AbortJob()
        {
            // See if we are doing a new test connection (file submit)
            // If so, cancel the request
            if (CancellationTokenSource != null)
            {
                // When a token source exists, the token is cancelled and the interaction
                // client is also asked to abort if one is set.
                CancellationTokenSource.Cancel();
            }

            // See if we're able to aborting the job via the job id
            if (InteractionClient == null)
                return CancellationTokenSource != null;

            // Async fire-and-forget the abort
            InteractionClient.AbortAsync();

            return true; // Job was aborted ... does not mean job *is* aborted
        }

        public virtual void UpdateJobState(JobState jobState) { }
    }
}
