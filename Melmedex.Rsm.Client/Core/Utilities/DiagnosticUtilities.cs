using System;
using System.Globalization;
using System.Threading;

using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.Client.Core.Utilities
{
    internal static class DiagnosticUtilities
    {
        internal static void StartClientLog()
        {
            // Starting the log again does nothing, so this can be called from many places.
            if (LogService.Started)
            {
                return;
            }

            // Performance logging is on when either environment variable is set to a value that is
            // not empty.
            bool logPerformance = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("TESTBENCH_RUN")) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MELMEDEX_RSM_DEVELOPMENT"));
            int pid = ProcessHelper.GetCurrentProcessID();
            string identity = IdentityHelper.FileNameValidForm(IdentityHelper.CurrentIdentity);
            // The log file name includes the identity and the process id, so separate processes
            // write separate files.
            string logFileRoot = string.Format(CultureInfo.InvariantCulture, "rsmclient_{0}_", identity);
            string pidPart = "_" + pid;
            ServiceLogHelper.StartServiceLog("Client", logFileRoot, pidPart, false, logPerformance);
        }



        // Asynchronous Result Testing Diagnostic Methods
        //      Used to Pause all async results
        private static readonly ManualResetEvent AsyncResultPauseStartHandle = new ManualResetEvent(true);
        // method used to pause all async results
        internal static void PauseFutureAsyncSubmits(int timeout)
        {
            _timeout = timeout;
            // Reset makes waiters block; the event starts set, so at first nothing is paused.
            AsyncResultPauseStartHandle.Reset();
        }
        // method used to resume async results
        internal static void UnpauseAsyncSubmits()
        {
            AsyncResultPauseStartHandle.Set();
        }

        // time to keep checking too see if the thread is resumed or cancelled before giving up
        private static int _timeout = 1000;

        // use this method for all code paths that rsm client resumer might want to pause
        internal static void WaitForTestingDelay(CancellationToken cancelleationToken)
        {
            // The pause is checked first, so a paused submission gets no artificial delay until it
            // is unpaused.
            BlockExecutionIfAsyncResultsPaused(cancelleationToken);
            DelaySubmissionIfEnabled(cancelleationToken);
        }

        // use this method if you want to ignore the artificial delay config setting
        internal static void BlockExecutionIfAsyncResultsPaused(CancellationToken cancelleationToken)
        {
            // Wait method can return three ways as per the WaitAny statement
            // one way is through its timeout, which is nonexpected here. 
            // Client Resume class can pause all submissions and then restart or a cancel just like a client submission
            // Here, we use a seperate cancelleationToken.WaitHandle because the client thing may unpause after a cancel test has already logged new test name.
            // Adding an extra wait on cancel means that after rsmClientResumer ("feeder") unpauses, it doesn't log a test name to soon.
            int result = WaitHandle.WaitAny(new[] { AsyncResultPauseStartHandle, cancelleationToken.WaitHandle }, _timeout);

            // This wait applies even when nothing is paused; WaitAny then returns at once because
            // the event is set.
            if (result == WaitHandle.WaitTimeout)
            {
                throw new TimeoutException("Async Result execution was blocked for longer than the time out value of " + _timeout + " miliseconds.");
            }
            // Also throws when the pause was released but the token was cancelled.
            cancelleationToken.ThrowIfCancellationRequested();
        }

        internal static void DelaySubmissionIfEnabled(CancellationToken cancelleationToken)
        {
            if (DelaySubmissionIfEnabled(cancelleationToken.WaitHandle))
            {
                cancelleationToken.ThrowIfCancellationRequested();
            }
        }

        private static bool DelaySubmissionIfEnabled(WaitHandle cancelHandle)
        {
            int delay = AppSettingsConfiguration.ClientSettings.TryGet<int>(ClientApplicationSettingsConstants.ArtificialSubmissionDelayInSeconds, 0);
            if (delay == 0)
            {
                return false;
            }
            int seconds = 0;
            // The counter goes up once per one second wait, so it counts seconds. For example, a
            // delay of 3 waits about 3 seconds.
            while (!cancelHandle.WaitOne(1000))
            {
                ++seconds;
                if (seconds >= delay)
                    return false;
            }
            // True only when the wait ended because of cancellation, which makes the caller throw.
            return true;
        }
    }
}
