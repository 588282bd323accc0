/*
 * Holds the monitor's set of watched jobs, one JobViewItem row per job keyed by ViewedJobId, so
 * key equality follows ViewedJobId's Equals and GetHashCode. Jobs come in through AddJobViewItem
 * or AddOrUpdateJobViewItem; for a job already present, only status and release changes are copied
 * into the row's image and status cells. RemoveOldItemsFromJobs drops jobs that no longer appear
 * in the latest id list and returns those that were in view.
 */
using System.Collections.Generic;
using System.Linq;


namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    //////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Maintains a list of jobs to display in the job monitor.
    /// </summary>
    //////////////////////////////////////////////////////////////////////////////////
    class JobViewItemWatcher : IJobViewItemWatcher
    {
        private readonly Dictionary<ViewedJobId, JobViewItem> _watchedJobs = new Dictionary<ViewedJobId, JobViewItem>();

        public int WatchedJobsCount
        {
            get { return _watchedJobs.Count; }
        }

        public IEnumerable<JobViewItemTag> WatchedJobTags
        {
            // Deferred: the selection runs at each enumeration, and changing the dictionary during
            // that enumeration makes it throw.
            get { return _watchedJobs.Select(item => item.Value.Tag); }
        }

        public bool AnyJobInView
        {
            get { return _watchedJobs.Any(job => job.Value.Tag.InView); }
        }

        public void AddJobViewItem(JobViewItemTag jobTag)
        {
            // Stores the given tag without copying it, and throws on an id that is already
            // present.
            _watchedJobs.Add(jobTag.PersistableJobId, AddItemProperties(jobTag));
        }

        public JobViewItemState AddOrUpdateJobViewItem(JobViewItemTag jobTag)
        {
            JobViewItem currentItem;
            if (!_watchedJobs.TryGetValue(jobTag.PersistableJobId, out currentItem))
            {
                // Stores a copy, so later changes to the caller's tag leave the watched row
                // unaffected.
                _watchedJobs.Add(jobTag.PersistableJobId, AddItemProperties(new JobViewItemTag(jobTag)));
                return JobViewItemState.New;
            }

            // Updated means a visible cell changed; a changed destination alone still reports
            // Unchanged.
            return UpdateItemProperties(currentItem, jobTag) ? JobViewItemState.Updated : JobViewItemState.Unchanged;
        }

        public void ClearWatchedJobs()
        {
            _watchedJobs.Clear();
        }

        // Used in setting up data structures that we may need for quickly finding
        // what items were in view
        internal IEnumerable<JobViewItem> WatchedJobsEnumerable
        {
            get { return _watchedJobs.Values; }
        }

        // Used in removing job items that may have finished and are to be viewed
        // but are no longer returned as part of currently running jobs
        internal List<JobViewItem> RemoveOldItemsFromJobs(List<ViewedJobId> newJobs)
        {
            // Identify currently watched jobs that are in view and those that are not
            var jobsInView = new List<JobViewItem>();
            var jobIdsToRemove = new List<ViewedJobId>();
            foreach (var job in _watchedJobs)
            {
                // List.Contains scans the whole list for each watched job, comparing with
                // ViewedJobId.Equals.
                if (!newJobs.Contains(job.Key))
                {
                    // No longer in RSM interface? Might have finished, and is
                    // being viewed.
                    jobIdsToRemove.Add(job.Key);
                    var jobItem = job.Value;

                    if (jobItem.Tag.InView)
                        jobsInView.Add(jobItem);
                }
            }

            // Removal happens in a second pass because removing entries while enumerating a
            // Dictionary throws.
            foreach (ViewedJobId jobId in jobIdsToRemove)
            {
                _watchedJobs.Remove(jobId);
            }

            return jobsInView;
        }

        /// <summary>
        /// Returns the live dictionary, so callers see and can change the watcher's contents
        /// directly.
        /// </summary>
        internal Dictionary<ViewedJobId, JobViewItem> WatchedJobs { get { return _watchedJobs; } }

        private static JobViewItem AddItemProperties(JobViewItemTag tag)
        {
            return new JobViewItem(tag);
        }

        private static bool UpdateItemProperties(JobViewItem item, JobViewItemTag jobTag)
        {
            var displayUpdated = false;

            // Only status and release flag are copied from the incoming tag; the row keeps its
            // other fields and cells.
            var statusChanged = (item.Tag.Status != jobTag.Status);
            if (statusChanged) item.Tag.Status = jobTag.Status;

            var releaseChanged = (item.Tag.IsReleased != jobTag.IsReleased);
            if (releaseChanged) item.Tag.IsReleased = jobTag.IsReleased;

            for (int index = 0; index < JobViewHelper.NumEnabledHeaders; index++)
            {
                var header = JobViewHelper.GetHeaderAtIndex(index);

                switch (header)
                {
                    case JobInformationHeader.JobName:
                        // The name cell's image depends on both status and release, so it is
                        // redrawn when either changes.
                        if (!statusChanged && !releaseChanged) continue;
                        item.RowCells[index].Image = JobStateHelper.GetJobStatusImage(item.Tag.Status, item.Tag.IsReleased);
                        displayUpdated = true;
                        break;

                    case JobInformationHeader.JobStatus:
                        if (!statusChanged) continue;
                        item.RowCells[index].Text = item.Tag.LocalizedJobStatus;
                        displayUpdated = true;
                        break;
                }
            }

            // Copied on every call and not counted as a display change.
            item.Tag.JobDestination = jobTag.JobDestination;

            return displayUpdated;
        }
    }
}
