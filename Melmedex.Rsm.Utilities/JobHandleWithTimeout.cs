namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Threading;

    /// <summary>
    /// Implement the IJobHandle interface using a timer.
    /// </summary>
    public sealed class JobHandleWithTimeout : IJobHandle, IDisposable
    {
        private readonly Timer _timer;
        private readonly ManualResetEvent _stopEvent;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the JobHandleWithTimeout class.
        /// </summary>
        /// <param name="timeout">The timeout to kill the job (in milliseconds).</param>
        public JobHandleWithTimeout(int timeout)
        {
            _stopEvent = new ManualResetEvent(false);
            // Fires once after the timeout in milliseconds and never repeats; Timeout.Infinite as
            // the due time would never signal stop.
            _timer = new Timer(TimerCallback, null, timeout, Timeout.Infinite);
        }

        /// <summary>
        /// Get the kill status.
        /// </summary>
        public bool HasBeenKilled
        {
            // Zero-wait poll; the event is manual-reset, so once the timeout fires every later
            // read returns true. Reading after Dispose throws.
            get { return _stopEvent.WaitOne(0); }
        }

        /// <summary>
        /// Get the 'stop' status
        /// </summary>
        public bool ShouldStop
        {
            get { return HasBeenKilled; }
        }

        /// <summary>
        /// Clean up resources used by the timer and the event handle.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing; the flag is not synchronized with concurrent calls.
            if (_disposed)
            {
                return;
            }

            // The timer is disposed first so its callback is less likely to set an event that is
            // already disposed.
            _timer.Dispose();
            _stopEvent.Dispose();

            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Set the stop event when the timeout has elapsed.
        /// </summary>
        /// <param name="notUsedStateVariable">The timer state (unused).</param>
        private void TimerCallback(object notUsedStateVariable)
        {
            try
            {
                _stopEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // The handle was disposed while this callback was queued; nothing is left to signal.
            }
        }
    }
}
