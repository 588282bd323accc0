using System;

namespace Melmedex.Rsm.Utilities.Remoting
{
    /// <summary>
    /// Result type for the HostStop() method call
    /// </summary>
    public enum HostStopResult
    {
        /// <summary>
        /// Success
        /// </summary>
        Success = 0,  // Important to keep Success as 0 since it is 'default' value

        /// <summary>
        /// Call not allowed since caller process does not own the lock
        /// </summary>
        NotAllowed,

        /// <summary>
        /// Exception thrown while stopping host
        /// </summary>
        Exception,

        /// <summary>
        /// Current process was not the one that started the host
        /// </summary>
        NotRunning
    }
}
