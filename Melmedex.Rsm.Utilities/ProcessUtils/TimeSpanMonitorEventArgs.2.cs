#region using statements

using System;

#endregion  // using statements

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    #region Class TimeSpanMonitorEventArgs

    /// <summary>
    /// This is the EventArgs type you utilize for when you have hooked the
    /// TimeSpanAnomalyTrigger().  This event is thrown when a process is above
    /// a certain threshold for a certain amount of time.  Thresholds are configurable
    /// within the TimeSpanMonitor class.
    /// </summary>
    public class TimeSpanMonitorEventArgs : EventArgs
    {
        #region Variables

        /// <summary>
        /// Used to keep track of the time span that was met.
        /// </summary>
        private readonly TimeSpan timeSpan;

        /// <summary>
        /// The command that has this in its list of monitors.
        /// </summary>
        private readonly string processCommand;

        /// <summary>
        /// The name of the monitor that spawned this event.
        /// </summary>
        private readonly string monitorName;

        /// <summary>
        /// The AsyncProcessRunner that has kicked off this event.  Will be either
        /// a pid or your AsyncRunner instance.
        /// </summary>
        private readonly AsyncProcessRunner apr;

        #endregion  // Variables

        #region Properties

        /// <summary>
        /// Gets the command that is being monitored.
        /// </summary>
        public string ProcessCommand
        {
            get { return processCommand; }
        }

        /// <summary>
        /// Gets the timespan that the performance counter was exceeded for.
        /// </summary>
        public TimeSpan TimeSpan
        {
            get { return timeSpan; }
        }

        /// <summary>
        /// The monitor name that is being used to monitor this process.
        /// </summary>
        public string MonitorName
        {
            get { return monitorName; }
        }

        /// <summary>
        /// Either the AsyncProcessRunner you are watching, if provided when you created
        /// your monitor, or null.
        /// </summary>
        public AsyncProcessRunner AsyncRunner
        {
            get { return apr; }
        }

        #endregion  // Properties
        #region Constructor
        /// <summary>
        /// Constructs the memory trigger event core input.
        /// </summary>
        /// <param name="command">Command name of the command that raised the time span event.</param>
        /// <param name="monitorName">Monitor name used to keep track of which monitor raised the event.</param>
        /// <param name="timeSpan">The TimeSpan the command met/surpassed the limit for</param>
        public TimeSpanMonitorEventArgs(string command, string monitorName, TimeSpan timeSpan, AsyncProcessRunner apr)
        {
            // This is the time past the deadline as worked out by the time span monitor, not the
            // total time out of range.
            this.timeSpan = timeSpan;
            // Null when the monitor was started without a runner.
            processCommand = command;
            this.monitorName = monitorName;
            // May be null for a monitor used on its own.
            this.apr = apr;
        }
        #endregion
    }  // class TimeSpanMonitorEventArgs
    #endregion
}
