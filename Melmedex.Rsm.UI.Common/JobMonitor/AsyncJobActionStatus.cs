/*
 * Lifecycle states of an async job action, from Idle to a Cancelled, Failed or Finished end.
 */
namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    public enum AsyncJobActionStatus
    {
        Idle,
        Running,
        Cancelled,
        Failed,
        Finished
    }
}
