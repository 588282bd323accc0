using System.Collections.Generic;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Helper class that represents a process IWaithandle that was never started
    /// because it belongs to an external post or pre process that was cancelled federated
    /// job.
    /// </summary>
    internal sealed class StoppedBeforeRanProcessWaitHandle : IExternalOperationWaitHandle
    {
        /// <summary>
        /// The process never started, so there is nothing to wait for.
        /// </summary>
        /// <param name="timeout">ignored</param>
        /// <returns>always true</returns>
        public bool WaitForFinish(int timeout)
        {
            // Returns at once whatever the timeout.
            return true;
        }

        /// <summary>
        /// Returns a basic result that represents the fact that the process was never
        /// started.
        /// </summary>
        /// <returns>result that states process was not started</returns>
        public IExternalOperationResults WaitForFinish()
        {
            // Exit code 0 with WasKilled false and WasStarted false, so Failed is false, and
            // callers tell a skipped run apart only by WasStarted.
            return new ExternalCommandResults(0, false, false, new List<string>().AsReadOnly(), new List<string>().AsReadOnly(), new Dictionary<string, string>());
        }

        public void Dispose()
        {
        }
    }
}
