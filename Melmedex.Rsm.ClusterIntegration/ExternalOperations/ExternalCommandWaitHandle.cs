using System;
using System.Diagnostics;
using Melmedex.Rsm.ClusterIntegration.ProcessSupport;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Wait Handle for an external command
    /// </summary>
    public class ExternalCommandWaitHandle : IExternalOperationWaitHandle
    {
        private readonly Process _process;
        private readonly IJobHandle _jobHandle;
        private readonly ProcessMonitor _processMonitor;

        private readonly string _processArguments;
        private readonly string _processApplication;

        /// <summary>
        /// Wait for process until a certain amount of time
        /// </summary>
        /// <param name="process">The process to wait for</param>
        /// <param name="jobHandle">The handle to the job to determine when to kill a process.</param>
        /// <param name="processMonitor">A way to find out information from the process before exit</param>
        internal ExternalCommandWaitHandle(IJobHandle jobHandle, Process process, ProcessMonitor processMonitor)
        {
            _process = process;
            _jobHandle = jobHandle;
            _processMonitor = processMonitor;
            _processApplication = process.StartInfo.FileName;
            _processArguments = process.StartInfo.Arguments;
        }

        /// <summary>
        /// the application name
        /// </summary>
        internal string Application
        {
            get { return _processApplication; }
        }

        /// <summary>
        /// The arguments to the process
        /// </summary>
        internal string Arguments
        {
            get { return _processArguments; }
        }

        /// <summary>
        /// Return the process ID of the process instance
        /// </summary>
        public int ProcessId
        {
            get { return _process.Id; }
        }

        /// <summary>
        /// Returns true when process is complete (based on the timeout provided).
        /// This would occur when either the process exited on its own or when the job is to be terminated.
        /// </summary>
        /// <returns>true if the process is complete, otherwise false</returns>
        public bool WaitForFinish(int timeout)
        {
            // Waiting intervals are between 1ms and 250ms 
            // inclusively to avoid huge waiting/polling issues.
            int waitingInterval = Math.Max(Math.Min(timeout, 250), 1);
            // The elapsed time counts only the wait intervals, not the time spent in the checks,
            // so the real wait can be somewhat longer.
            int time = 0;
            // Uses "<=", so a timeout of 0 still waits once for 1ms, and a negative timeout
            // returns false at once.
            while (time <= timeout)
            {
                bool done = _process.WaitForExit(waitingInterval);
                if (done)
                {
                    return true;
                }

                if (_jobHandle.ShouldStop)
                {
                    // Returns true on cancellation without killing anything; only the
                    // parameterless WaitForFinish kills the process tree.
                    return true;
                }

                time += waitingInterval;
            }

            return false;
        }

        /// <summary>
        /// Wait for Process to finish until it is done
        /// </summary>
        /// <returns>completed process</returns>
        public IExternalOperationResults WaitForFinish()
        {
            bool wasKilled = false;
            bool finished = false;
            do
            {
                // Polls every 250ms so that cancellation is seen while the process runs.
                bool done = _process.WaitForExit(250);
                if (done)
                {
                    // The call without a timeout also waits for the redirected output streams to
                    // reach end of file, which the timed call does not.
                    _process.WaitForExit();
                    _processMonitor.EndCapture(false);
                    finished = true;
                    break;
                }
            }
            while (!_jobHandle.ShouldStop);

            if (!finished)
            {
                // Reached only when the job is cancelled before the process exits.
                wasKilled = true;
                KillProcessTree(_process);
                _processMonitor.EndCapture(true);
            }

            return new ExternalCommandResults(
                exitCode: wasKilled ? int.MinValue : _process.ExitCode, 
                wasKilled: wasKilled,
                wasStarted: true,
                completedProcessMonitor: _processMonitor);
        }

        private static void KillProcessTree(Process process)
        {
            try
            {
                ProcessUtilities.KillProcessTree(process);
            }
            catch (Exception e)
            {
                // A failed kill is only logged, so that the results are still returned.
                Console.WriteLine(SystemMessage.Format("Exception killing process id {0}: {1}", process, Diagnostics.FullExceptionTrace(e)));
            }
        }

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing.
            if (_disposed)
                return;

            if (disposing)
            {
                // Free any other managed objects here. 
                _process.Dispose();
            }

            _disposed = true;
        }
    }
}
