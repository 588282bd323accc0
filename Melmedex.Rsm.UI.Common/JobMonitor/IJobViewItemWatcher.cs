using System.Collections.Generic;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    /// <summary>
    /// Tracks job view items by tag. Adding the same job id again updates its entry instead of
    /// adding a duplicate.
    /// </summary>
    internal interface IJobViewItemWatcher
    {
        int WatchedJobsCount { get; }
        IEnumerable<JobViewItemTag> WatchedJobTags { get; }
        bool AnyJobInView { get; }

        /// <summary>
        /// Adds an item for this job id if it's not already added. Otherwise, update the status if it has changed.
        /// </summary>
        void AddJobViewItem(JobViewItemTag jobTag);

        /// <summary> Adds an item for this job id if it's not already added. Otherwise, update the status if it has changed.</summary>
        JobViewItemState AddOrUpdateJobViewItem(JobViewItemTag jobTag);

        /// <summary>
        /// Removes all watched jobs, after which WatchedJobsCount is expected to be zero.
        /// </summary>
        void ClearWatchedJobs();
    }
}
