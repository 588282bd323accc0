using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Melmedex.Rsm.ClusterIntegration.TopLevel;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Helper process waithandle that simplifies the wait for ironpython
    /// </summary>
    internal class ExternalIronPythonWaitHandle : IExternalOperationWaitHandle
    {
        private readonly Thread _ipyThread;
        private readonly Melmedex.Rsm.Utilities.IJobHandle _jobHandle;
        private readonly IronPythonMonitoringCallback _ipyInfo;
        private readonly ITopLevelCommandCallbacks _callbacks;

        /// <summary>
        /// Wait on process
        /// </summary>
        /// <param name="jobHandle">The handle to the job to determine when to kill a process.</param>
        /// <param name="ipyThread">Thread running the IpyProcess</param>
        /// <param name="ipyInfo">Information from the commands execution.</param>
        /// <param name="callbacks">The callbacks to use when the process executes.</param>
        internal ExternalIronPythonWaitHandle(Melmedex.Rsm.Utilities.IJobHandle jobHandle, Thread ipyThread, IronPythonMonitoringCallback ipyInfo, ITopLevelCommandCallbacks callbacks)
        {
            _ipyThread = ipyThread;
            _jobHandle = jobHandle;
            _ipyInfo = ipyInfo;
            _callbacks = callbacks;
        }

        /// <summary>
        /// Wait for Process to finish
        /// </summary>
        /// <returns>completed process</returns>
        public IExternalOperationResults WaitForFinish()
        {
            WaitForThreadToComplete();

            // Transfer everything that was streamed out during the Ipy execution, to the callbacks.
            foreach (string stdOutLine in _ipyInfo.StdOut)
                _callbacks.DisplayDebugOutput(stdOutLine);
            foreach (string stdErrLine in _ipyInfo.StdErr)
                _callbacks.DisplayDebugOutput(stdErrLine);

            bool killed = _ipyInfo.Killed;
            bool started = _ipyInfo.Started;
            // Copies are taken before _ipyInfo is disposed below, so the results do not depend on
            // the disposed object.
            Dictionary<string, string> variables = new Dictionary<string, string>(_ipyInfo.OutputVariables);

            ReadOnlyCollection<string> stdout = new List<string>(_ipyInfo.StdOut).AsReadOnly();
            ReadOnlyCollection<string> stderr = new List<string>(_ipyInfo.StdErr).AsReadOnly();
            // Killed gives int.MinValue and an exception gives int.MaxValue; otherwise the
            // sys.exit code is used, which is zero when the script ends normally.
            int returnCode = _ipyInfo.Killed ? Int32.MinValue : (_ipyInfo.Failed ? Int32.MaxValue : _ipyInfo.ExitCode);

            _ipyInfo.Dispose();
            return new ExternalCommandResults(returnCode, killed, started, stdout, stderr, variables);
        }

        private void WaitForThreadToComplete()
        {
            do
            {
                // Joins in 200ms steps so that cancellation is checked while the script runs.
                bool done = _ipyThread.Join(200);
                if (done)
                {
                    _ipyInfo.Finished = true;
                    return;
                }
            }
            while (!_jobHandle.ShouldStop);

            // Thread.Abort is needed here because the script cannot be told to stop; the abort is
            // seen in RunningSingleShotThread, which sets Killed too.
            _ipyThread.Abort();
            _ipyInfo.Killed = true;
            _ipyInfo.Finished = true;
        }

        /// <summary>
        /// Wait for the process to finish up until a certain amount of time has elapsed
        /// </summary>
        /// <returns>true if process is complete, otherwise false</returns>
        public bool WaitForFinish(int timeout)
        {
            // Waiting intervals are between 1ms and 100ms 
            // inclusively to avoid huge waiting/polling issues.
            int waitingInterval = Math.Max(Math.Min(timeout, 100), 1);
            int time = 0;
            // A timeout of 0 still waits once for 1ms, and a negative timeout returns false at
            // once.
            while (time <= timeout)
            {
                bool done = _ipyThread.Join(waitingInterval);
                if (done)
                {
                    return true;
                }

                if (_jobHandle.ShouldStop)
                {
                    return true;
                }

                time += waitingInterval;
            }
            return false;
        }

        /// <summary>
        /// Dispose of handle that maintains items only on IpyThread
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // This runs even after the parameterless WaitForFinish has already disposed _ipyInfo.
            _ipyInfo.Dispose();
        }
    }
}
