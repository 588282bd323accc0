/*
 * Watches one job's log on a timer and raises LogChanged when its size and last write time have
 * both moved on. The baseline state is read at construction, and each tick compares a fresh state
 * with it and replaces it only when an event is raised. The GetLog overloads do not touch that
 * baseline; callers keep their own LogState to read only new messages.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Client
{
    /// <summary>
    /// Carries a LogState for log change notifications; the setter is internal.
    /// </summary>
    public class LogChangedEventArgs : EventArgs
    {
        public LogState LogState { get; internal set; }
        public LogChangedEventArgs(LogState logState)
        {
            LogState = logState;
        }
    }

    public class LogWatcher : IDisposable
    {
        #region Fields (5)

        private readonly Id _jobId;
        private readonly Timer _timer;
        private bool _disposed;
        private LogState _logState;
        private readonly IJobHistoryManager _jobHistory; 

        #endregion Fields 

        #region Constructors (2) 

        /// <summary>
        /// The timer period comes from the LogWatcherPeriodMs application setting.
        /// </summary>
        public LogWatcher(Id jobId)
            : this(jobId, new JobHistoryManager(), GlobalProperties.GetAppSetting<int>("LogWatcherPeriodMs"))
        {
        }

        internal LogWatcher(Id jobId, IJobHistoryManager jobHistory,
                            int period)
        {
            _jobId = jobId;
            _jobHistory = jobHistory;
            // Taking the current state as baseline means an already existing log does not raise an
            // event on the first tick.
            _logState = _jobHistory.GetLogState(_jobId);
            _timer = new Timer(TimerCallback, null, period, period);
        }

        #endregion Constructors 

        #region EventHandlers (1)

        public event EventHandler<EventArgs> LogChanged;
        #endregion EventHandlers 

        #region Methods (4) 

        public JobLog GetLog(LogState lastState)
        {
            return _jobHistory.GetLog(_jobId, lastState); // return only updates
        }

        /// <summary>
        /// newState is the state returned with the log; passing it back as lastState next time is
        /// how a caller receives only later messages.
        /// </summary>
        public ReadOnlyCollection<ILogMessage> GetLog(LogState lastState, out LogState newState)
        {
            JobLog jobLog = _jobHistory.GetLog(_jobId, lastState);
            newState = jobLog.State;
            return jobLog.Messages;
        }

        private void TimerCallback(object notused)
        {
            // Without subscribers the baseline is not advanced, so the first tick after
            // subscribing compares against the old state.
            if (LogChanged == null) return;

            LogState newState = _jobHistory.GetLogState(_jobId);
            // Both values must differ. Example: baseline size 100 at T1 and a new state of size
            // 120 at T2 raises the event and stores the new state. A later state of size 120 at T3
            // raises nothing, because the size matches.
            if (newState.Size != _logState.Size && newState.LastWriteTime != _logState.LastWriteTime)
            {
                _logState = newState;
                // The event carries EventArgs.Empty rather than a LogChangedEventArgs, so
                // subscribers fetch the new content through GetLog.
                OnLogChanged(EventArgs.Empty);
            }
        }

        private void OnLogChanged(EventArgs e)
        {
            try
            {
                EventHandler<EventArgs> handler = LogChanged;
                if (handler != null) handler(this, e);
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format("{0} event handler threw exception: ",
                    "LogWatcher.LogChanged"), ex.Message);
                // After logging, the exception is rethrown out of the timer callback.
                throw;
            }
        }

        #endregion Methods 

        #region Disposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~LogWatcher()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Stopping the timer ends polling; the history manager is not disposed here.
                    _timer.Dispose();
                }
                _disposed = true;
            }
        }

        #endregion
    }
}
