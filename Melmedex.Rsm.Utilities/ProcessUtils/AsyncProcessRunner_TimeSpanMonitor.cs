#region using statements

using System;
using System.Threading;

#endregion  // using statements

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    #region Class AsyncProcessRunner_TimeSpanMonitor

    /// <summary>
    /// This class is a process monitor that will watch a process, and spawn an event
    /// if a time period passes where the process's performance counter value is 
    /// not between upperBound and lowerBound for at least pollingTimeSpan amount of time.
    /// If the counter drops and pops out of bounds within this threshold, the 
    /// time used for measuring a time span event is dropped and the value needs to fall between
    /// upperBound and lowerBound again to be considered "anomalous".
    /// </summary>
    /// <returns>MonitorState</returns>
    /// 
    /// <remarks>
    /// pollingRate - 
    /// Used to control canceling rate polling.
    /// 
    /// Typical Values :
    /// 
    /// 10 milliseconds - if a job needs to be canceled immediately
    /// 500 milliseconds - default value
    /// 1000 milliseconds - if CPU utilization needs to be optimized
    /// 
    /// Example value : TimeSpan PollingInterval = new System.TimeSpan(0, 0, 0, 1, 0);
    /// is equal to a polling rate of 1000 milliseconds or 1 second
    /// 
    /// upperBound -
    /// the upper bound of "normal" values returned by the process performance counter
    /// 
    /// lowerBound - 
    /// the lower bound of "normal" values returned by the process performance counter
    /// 
    /// pollingTimeSpan - 
    /// the amount of time the process very value is anomalous before generating a time span event
    /// 
    /// hProcessToEvent -
    /// the event to signal when a time span anomaly is found
    /// </remarks>
    public class
        AsyncProcessRunner_TimeSpanMonitor : AsyncProcessRunnerMonitor
    {
        #region Variables
        /// <summary>
        /// the upper bound of "normal" values returned by the process performance counter
        /// </summary>
        public float upperBound;
        /// <summary>
        /// the lower bound of "normal" values returned by the process performance counter
        /// </summary>
        public float lowerBound;
        /// <summary>
        /// Used to control canceling rate polling.  Type is System.TimeSpan
        ///
        /// Typical Values :
        ///
        /// 10 milliseconds - if a job needs to be canceled immediately
        /// 500 milliseconds - default value
        /// 1000 milliseconds - if CPU utilization needs to be optimized
        ///
        /// Example value : TimeSpan PollingInterval = new System.TimeSpan(0, 0, 0, 1, 0);
        /// is equal to a polling rate of 1000 milliseconds or 1 second
        /// </summary>
        public TimeSpan pollingRate;
        /// <summary>
        /// The time span threshold before raising a time span anomaly event
        /// </summary>
        public TimeSpan triggerTimePeriod;
        #endregion // Variables

        #region Events
        /// <summary>
        /// Raised someone factor such as cpu utilization or memory usage exceeds
        /// some predefined time span.
        /// </summary>
        public event EventHandler<TimeSpanMonitorEventArgs> TriggerEvent;

        #endregion // Events

        #region Constructor
        /// <summary>
        /// Constructors class with a name for itself
        /// </summary>
        /// <param name="monitorName">The name of this monitor</param>
        public AsyncProcessRunner_TimeSpanMonitor(string monitorName)
            : base(monitorName)
        {
        }
        #endregion // Constructor

        #region Methods
        /// <summary>
        /// Monitoring logic for the time span monitor.
        /// </summary>
        /// <returns>MonitorState</returns>
        internal override MonitorState Run()
        {
            // Start sets the counter before it begins this call, so null here means the counter
            // was cleared before the run began.
            if (pc == null)
            {
                return MonitorState.FailedMiserably;
            }

            try
            {
                // A monitor with no handler fails at once instead of polling to no purpose.
                if (TriggerEvent == null)
                {
                    return MonitorState.FailedMiserably;
                }

                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                Thread.CurrentThread.Name = "Monitor Type: " + monitorName + " ProcessID: " + processId + " ProcessName: " + processName;

                // MinValue means "no out-of-range stretch is being timed".
                DateTime shouldFire = DateTime.MinValue;
                while (true)
                {
                    lock (this)
                    {
                        // If this object has been disposed, return the Canceled state.
                        if (isDisposed || BeingCancelled())
                        {
                            return MonitorState.Canceled;
                        }
                    } // release lock

                    // While code runs within normal mode
                    float currentPerfCounterValue = pc.NextValue();

                    // check if it is the first time a value is out of bounds
                    if (shouldFire.CompareTo(DateTime.MinValue) == 0)
                    {
                        // With the defaults (0 to Single.MaxValue) only negative values count as
                        // out of range.
                        if (currentPerfCounterValue < lowerBound || currentPerfCounterValue > upperBound)
                        {
                            // Example: a value goes out of range at 10:00:00 with a 30 s trigger
                            // period, so the event is due after 10:00:30 if the value stays out of
                            // range.
                            shouldFire = DateTime.Now;
                            shouldFire = shouldFire.Add(triggerTimePeriod);
                        }
                    }

                    // see if we need to drop an anomalous value
                    if (shouldFire.CompareTo(DateTime.MinValue) != 0 &&
                        currentPerfCounterValue >= lowerBound &&
                        currentPerfCounterValue <= upperBound)
                    {
                        // Any single in-range reading cancels the timer, and timing starts over
                        // from the next out-of-range reading.
                        shouldFire = DateTime.MinValue;
                    }

                    // check if it is time to fire the event
                    if (shouldFire != DateTime.MinValue)
                    {
                        // Raise the event, this is arguably not completely kosher, as we must assume some of the event handlers might block here,
                        // but we will just have to rely on the client application being responsible enough not to do that.
                        DateTime now = DateTime.Now;
                        // Strictly later than the deadline. With a 1 s polling rate the event
                        // fires up to about one poll after the deadline.
                        if (now.CompareTo(shouldFire) > 0)
                        {
                            // The span passed on is the time past the deadline, not the total time
                            // spent out of range; for example, firing at 10:00:31 with a 10:00:30
                            // deadline gives about 1 s.
                            TriggerEvent(this, new TimeSpanMonitorEventArgs(apr != null ? apr.Process.Command : null, monitorName, DateTime.Now.Subtract(shouldFire), apr));
                            // Reset the anomalous state value.
                            shouldFire = DateTime.MinValue;
                        }

                    }
                    // Stop and StopAndWait set this event, so a cancel cuts the wait short instead
                    // of waiting for the polling interval to end.
                    runSleepEvent.WaitOne(pollingRate, false);
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException, such as the counter failing once the watched
                // process is gone, is treated as a normal end.
                return MonitorState.FinishedSuccessfully;
            }
            catch (Exception)
            {
                return MonitorState.FailedMiserably;
            }
            finally
            {
                // The counter is always released when Run ends, so a later Start must create a new
                // one.
                pc.Dispose();
                pc = null;
            }
        }

        /// <summary>
        /// Resets the state of this monitor to be able to re-monitor a
        /// process you have previously monitored.
        /// </summary>
        /// <returns></returns>
        public override bool Reset()
        {
            return base.Reset();
        }

        /// <summary>
        /// Assists in the initialization of this class
        /// </summary>
        protected override void Initialize()
        {
            // The variables have already been initialized
            // at type initialization.
            // Reinitialize what is needed.
            base.Initialize();

            asyncIAR = null;
            // With these defaults, only negative readings count as anomalous.
            upperBound = Single.MaxValue;
            lowerBound = 0;
            pollingRate = TimeSpan.FromSeconds(1);
            // A zero period makes the event due at the first poll after the value leaves range.
            triggerTimePeriod = TimeSpan.Zero;

            // Handlers are cleared on Dispose, since Dispose calls Initialize.
            TriggerEvent = null;
        }

        /// <summary>
        /// Used to release unmanaged resources and to call IDispose on the contained
        /// performance counter
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion // Methods

    } // class TimeSpanMonitor
    #endregion // Class AsyncProcessRunner_TimeSpanMonitor
}
