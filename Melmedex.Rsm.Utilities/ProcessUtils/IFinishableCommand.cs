namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// A background command which provides a way to determine whether it has finished its background
    /// processing by polling.
    /// Intended to be implemented by wrappers which launch a thread (as does current Head node code) or
    /// launch another background program (example Windows vs. Linux vs. Cluster jobs)
    /// </summary>
    public interface IFinishableCommand
    {
        /// <summary>
        /// Polled to detect completion, so callers need not block on the background work.
        /// </summary>
        bool IsCommandDone();
    }
}
