/*
 * Polls the job history on a timer and raises JobsChanged when the list of jobs with their states
 * differs from the last snapshot. The snapshot is taken at construction and then compared and
 * replaced under JobsLock. The timer runs on thread-pool threads, so handlers are invoked there.
 * Reading ChangeOccurred from outside also advances the snapshot, which uses up a change the timer
 * would otherwise have reported.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.JobManagement.Client
{
    internal class JobsWatcher : IDisposable
    {
        private readonly Object JobsLock = new Object();

        private readonly IJobHistoryManager _jobHistory;
        private readonly Timer _timer;
        private bool _disposed;
        private EquatableList<ManagementUtilities.Jobs.JobState> _jobs;

        public event EventHandler<EventArgs> JobsChanged;

        /// <summary>
        /// The configured period is used both as the first delay and as the interval.
        /// </summary>
        public JobsWatcher() : this(new JobHistoryManager(),
                                    GlobalProperties.GetAppSetting<int>("JobsWatcherPeriodMs"))
        {
        }

        internal JobsWatcher(IJobHistoryManager jobHistory, int period)
        {
            _jobHistory = jobHistory;
            _jobs = _jobHistory.AllJobsWithStatus;
            // Ticks can run concurrently if one takes longer than the period; the lock in
            // ChangeOccurred keeps each compare-and-replace atomic.
            _timer = new Timer(TimerCallback, null, period, period);
        }

        public bool ChangeOccurred
        {
            get
            {
                lock (JobsLock)
                {
                    EquatableList<ManagementUtilities.Jobs.JobState> jobs = _jobHistory.AllJobsWithStatus;
                    // Equal lists mean no change and the snapshot is kept; otherwise the new list
                    // becomes the snapshot before true is returned.
                    if (_jobs.Equals(jobs)) return false;

                    _jobs = jobs;
                    return true;
                }
            }
        }

        public ReadOnlyCollection<ManagementUtilities.Jobs.JobState> Jobs
        {
            get
            {
                lock (JobsLock)
                {
                    // A copy is made under the lock, so the caller's collection does not change
                    // when the snapshot is later replaced.
                    return _jobs.ToList().AsReadOnly();
                }
            }
        }

        private void TimerCallback(Object notused)
        {
            // Without subscribers the snapshot is not advanced, so changes made meanwhile are
            // reported on the first tick after someone subscribes.
            if (JobsChanged == null) return;
            if (!ChangeOccurred) return;

            OnJobsChanged(EventArgs.Empty);
        }

        private void OnJobsChanged(EventArgs e)
        {
            EventHandler<EventArgs> handler = JobsChanged;
            if (handler == null) return;
            try
            {
                handler(this, e);
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format("{0} event handler threw exception: ",
                    "JobsWatcher.JobsChanged"), ex.Message);
                // After logging, the exception is rethrown and leaves the timer callback.
                throw;
            }
        }

        #region Disposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~JobsWatcher()
        {
            // The finalizer passes false, so the timer object is not touched from the finalizer
            // thread.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Disposing the timer stops polling, so no further JobsChanged events are
                    // raised by new ticks.
                    _timer.Dispose();
                }
                _disposed = true;
            }
        }

        #endregion
    }
}
