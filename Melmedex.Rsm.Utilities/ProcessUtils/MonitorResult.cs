using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// Cancelation encoding of the monitor
    /// </summary>
    public enum MonitorCancelation
    {
        /// <summary>
        /// The operation was not canceled
        /// </summary>
        NotCanceled = 0x00000000,
        /// <summary>
        /// The operation was canceled
        /// </summary>
        Canceled = 0x10000000,
        /// <summary>
        /// The operation was canceled by the user
        /// </summary>
        CanceledByUser = Canceled + 1,
        /// <summary>
        /// The operation was canceled by another melmedex product
        /// </summary>
        CanceledByApr = Canceled + 2
    }

    /// <summary>
    /// Execution state
    /// </summary>
    public enum MonitorState
    {
        /// <summary>
        /// The operation is running
        /// </summary>
        Running = 0x00000001,
        /// <summary>
        /// The operation is not running
        /// </summary>
        NotRunning = 0x10000000,
        /// <summary>
        /// The operation is finished and finished successfully
        /// </summary>
        FinishedSuccessfully = NotRunning + 1,
        /// <summary>
        /// The operation is finished and failed
        /// </summary>
        FailedMiserably = NotRunning + 2,
        /// <summary>
        /// The operation is canceled
        /// </summary>
        Canceled = 0x10000004,
        /// <summary>
        /// The bit shared by the states in which the operation has stopped
        /// </summary>
        Done = NotRunning
    }
}
