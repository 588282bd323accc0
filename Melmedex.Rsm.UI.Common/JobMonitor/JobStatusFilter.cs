/*
 * Job filter choices: all, or one of five outcomes or states.
 */
namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    public enum JobStatusFilter
    {
        All,
        Completed,
        Running,
        Queued,
        Failed,
        Cancelled
    }
}
