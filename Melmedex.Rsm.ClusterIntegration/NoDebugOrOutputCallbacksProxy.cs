using Melmedex.Rsm.ClusterIntegration.Interfaces;
using Melmedex.Rsm.ClusterIntegration.ProcessSupport;
using Melmedex.Rsm.ClusterIntegration.TopLevel;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// No debug or output callback class
    /// </summary>
    public class NoDebugOrOutputCallbacksProxy : ITopLevelCommandCallbacks, IProcessCallbacks, IDisplayOutput, IDisplayDebugOutput
    {
        /// <summary>
        /// Ignores standard output data
        /// </summary>
        public void StdoutReceived(string data)
        {
            
        }

        /// <summary>
        /// Ignores standard error data
        /// </summary>
        public void StderrReceived(string data)
        {
            
        }

        /// <summary>
        /// Ignores output messages
        /// </summary>
        public void DisplayOutput(string message)
        {
            
        }

        /// <summary>
        /// Ignores debug output messages
        /// </summary>
        public void DisplayDebugOutput(string message)
        {
            
        }
    }
}
