/*
 * Job list filter choices: all jobs, or completed, running, queued, failed or cancelled.
 */
namespace Melmedex.Rsm.UI.Common
{
    internal enum JobStateFilter
    {
        AllJobs,
        CompletedJobs,
        RunningJobs,
        QueuedJobs,
        FailedJobs,
        CancelledJobs
    }
}
