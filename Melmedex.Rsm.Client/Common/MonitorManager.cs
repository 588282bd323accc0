/*
 * Runs one background polling task per started monitor. Each task calls a status function at a
 * fixed interval until it reports a terminal state, then invokes the completion callback on a
 * separate task. A static dictionary keyed by job id holds the live handles behind a single lock,
 * and a handle removes itself when polling ends, whether by stop, completion or repeated failure.
 * ClearAll disposes every registered handle. Ten consecutive status failures end polling and
 * deliver a synthetic failed status to the callback instead.
 */
namespace Melmedex.Rsm.Client.Common
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.GeneralUtilities;

    internal static class MonitorManager
    {
        /// <summary>
        /// Counts job ids with at least one live monitor, not handles: two monitors on one job
        /// count as one.
        /// </summary>
        internal static int ActiveMonitorCount
        {
            get
            {
                lock (_lock)
                {
                    return _activeMonitors.Count;
                }
            }
        }

        /// <summary>
        /// Several monitors may exist for one job id, and each is appended to that id's list. The
        /// handle starts its task in its constructor while the lock is held, so that task's
        /// RemoveMonitor cleanup cannot run until the handle is registered, even if polling ends at
        /// once.
        /// </summary>
        internal static IMonitorHandle Start(IPersistableId jobId, int millisecondsPollFrequency, Func<IJobStatus> getStatusFunc, Action<IJobStatus> fireComplete)
        {
            lock (_lock)
            {
                var monitor = new ManagedMonitorHandle(jobId, millisecondsPollFrequency, getStatusFunc, fireComplete);
                List<IMonitorHandle> listForItem;
                if (_activeMonitors.TryGetValue(jobId, out listForItem))
                {
                    listForItem.Add(monitor);
                }
                else
                {
                    listForItem = new List<IMonitorHandle> { monitor };
                    _activeMonitors.Add(jobId, listForItem);
                }

                return monitor;
            }
        }

        /// <summary>
        /// Handles are copied out under the lock, so a handle's own RemoveMonitor finds nothing
        /// left to remove when it runs during Dispose.
        /// </summary>
        internal static void ClearAll()
        {
            var toDispose = new List<IMonitorHandle>();
            lock (_lock)
            {
                foreach (var monitors in _activeMonitors.Values)
                {
                    toDispose.AddRange(monitors);
                }

                // Empties the dictionary before the monitors are disposed.
                _activeMonitors.Clear();
            }

            foreach (var monitor in toDispose)
            {
                // Disposed outside the lock, since Dispose waits for the poll task whose cleanup
                // takes the lock.
                monitor.Dispose();
            }
        }

        /// <summary>
        /// Removes a single handle and drops the job's entry once its list is empty, which keeps
        /// ActiveMonitorCount at zero when nothing is polling.
        /// </summary>
        private static void RemoveMonitor(IPersistableId jobId, IMonitorHandle monitor)
        {
            lock (_lock)
            {
                List<IMonitorHandle> listForItem;
                // Thanks to the short-circuit, a handle that is already gone makes Remove return
                // false and leaves the dictionary untouched, so repeated cleanup is harmless.
                if (_activeMonitors.TryGetValue(jobId, out listForItem) && listForItem.Remove(monitor) && listForItem.Count == 0)
                {
                    _activeMonitors.Remove(jobId);
                }
            }
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<IPersistableId, List<IMonitorHandle>> _activeMonitors = new Dictionary<IPersistableId, List<IMonitorHandle>>();

        private sealed class ManagedMonitorHandle : IMonitorHandle
        {
            private readonly IPersistableId _persistableId;
            private readonly Func<IJobStatus> _getStatusFunc;
            private readonly Action<IJobStatus> _fireComplete;
            private readonly int _millisecondsPollFrequency;

            /// <summary>
            /// _requestStopPolling asks the loop to end. _stopPollingComplete is set only after
            /// cleanup, and Active and StopComplete read it.
            /// </summary>
            private readonly ManualResetEvent _requestStopPolling = new ManualResetEvent(false);
            private readonly ManualResetEvent _stopPollingComplete = new ManualResetEvent(false);
            private readonly Task _monitorTask;
            /// <summary>
            /// Becomes true only after an outside StopPolling finishes. Cleanup from the task
            /// thread leaves it false, so a later public stop still waits for the task.
            /// </summary>
            private bool _publicStopCalled;
            private bool _disposed;

            internal ManagedMonitorHandle(IPersistableId persistableId, int millisecondsPollFrequency, Func<IJobStatus> getStatusFunc, Action<IJobStatus> fireComplete)
            {
                _persistableId = persistableId;
                _getStatusFunc = getStatusFunc;
                _fireComplete = fireComplete;
                _millisecondsPollFrequency = millisecondsPollFrequency;
                _monitorTask = TaskUtilities.StartTask(MonitorThread);
            }

            public IPersistableId PersistableId
            {
                get
                {
                    return _persistableId;
                }
            }

            public bool Active
            {
                get
                {
                    // WaitOne(0) tests the event without blocking, so Active stays true until
                    // cleanup has set it.
                    return !_stopPollingComplete.WaitOne(0);
                }
            }

            public WaitHandle StopComplete
            {
                get
                {
                    return _stopPollingComplete;
                }
            }

            /// <summary>
            /// StopPolling waits for the task, and a task that gave up rethrows as an
            /// AggregateException, which is swallowed here. The wait handles and the task are
            /// closed only after that wait.
            /// </summary>
            public void Dispose()
            {
                if (!_disposed)
                {
                    try
                    {
                        StopPolling();
                    }
                    catch (AggregateException)
                    {
                        // The poll task already logged its own failure.
                    }

                    _stopPollingComplete.Close();
                    _requestStopPolling.Close();
                    _monitorTask.Dispose();
                }

                _disposed = true;
                GC.SuppressFinalize(this);
            }

            public void StopPolling()
            {
                StopPolling(false);
            }

            /// <summary>
            /// The first pass polls at once. Each later pass waits up to the poll interval on the
            /// stop event and exits as soon as it is set. For example, with 5000 ms the status is
            /// read at start and then about every 5 s.
            /// </summary>
            private void MonitorThread()
            {
                try
                {
                    int failCount = 0;
                    bool firstRun = true;
                    while (firstRun || !_requestStopPolling.WaitOne(_millisecondsPollFrequency))
                    {
                        firstRun = false;

                        Action fireCompleteTask = null;

                        IJobStatus status;
                        try
                        {
                            status = _getStatusFunc();
                            // A success resets the count, so only consecutive failures count
                            // toward giving up: nine failures, a success, then nine more never
                            // reach the limit.
                            failCount = 0;
                        }
                        catch (Exception ex)
                        {
                            Logging.LogException(ex);
                            failCount++;

                            // this is the giving-up-point;
                            if (failCount >= 10)
                            {
                                throw;
                            }
                            else
                            {
                                // Continuing goes back through the loop condition, so a failed
                                // read still waits a full interval or ends on a stop request.
                                continue;
                            }
                        }

                        if (status.IsTerminal)
                        {
                            if (fireCompleteTask == null)
                            {
                                fireCompleteTask = () => _fireComplete(status);
                            }

                            // The callback runs on its own task so it cannot delay this loop's
                            // cleanup. Polling stops after the first terminal status.
                            TaskUtilities.StartTask(fireCompleteTask);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex);

                    // Fire that this job had a status query problem.
                    Action fireCompleteErrorTask = () => _fireComplete(new JobStatusForExceptionDuringMonitoring());
                    TaskUtilities.StartTask(fireCompleteErrorTask);

                    // Rethrowing leaves the polling task faulted, which is why Dispose catches
                    // AggregateException.
                    throw;
                }
                finally
                {
                    // need to clean up.
                    StopPolling(true);
                }
            }

            /// <summary>
            /// Shared by the public stop and the task's own cleanup. It signals the loop, waits for
            /// the task only when called from outside, and always unregisters and signals
            /// completion.
            /// </summary>
            private void StopPolling(bool stoppingFromTaskThread)
            {
                if (_publicStopCalled)
                {
                    return;
                }

                try
                {
                    _requestStopPolling.Set();

                    if (!stoppingFromTaskThread)
                    {
                        // Task.Wait rethrows a faulted task's exception wrapped in an
                        // AggregateException, but the finally below still runs.
                        _monitorTask.Wait();
                    }
                }
                finally
                {
                    _publicStopCalled = !stoppingFromTaskThread;

                    // Make sure we always clean up.
                    RemoveMonitor(PersistableId, this);
                    // Set last, so anyone woken by StopComplete sees the handle already removed
                    // from the registry.
                    _stopPollingComplete.Set();
                }
            }
        }

        /// <summary>
        /// A status that is terminal, failed, existing and not aborted. The completion callback
        /// receives it when polling gives up after repeated status failures.
        /// </summary>
        private class JobStatusForExceptionDuringMonitoring : IJobStatusAdvanced
        {
            public bool IsTerminal
            {
                get
                {
                    return true;
                }
            }

            public bool IsActive
            {
                get
                {
                    return false;
                }
            }

            public bool Failed
            {
                get
                {
                    return true;
                }
            }

            public bool Successful
            {
                get
                {
                    return false;
                }
            }

            public bool Aborted
            {
                get
                {
                    return false;
                }
            }

            public bool Exists
            {
                get
                {
                    return true;
                }
            }

            public bool IsReleased
            {
                get
                {
                    return false;
                }
            }

            public bool Running
            {
                get
                {
                    return false;
                }
            }

            public bool Queued
            {
                get
                {
                    return false;
                }
            }

            public bool Pending
            {
                get
                {
                    return false;
                }
            }

            public bool RunningOrLaterState
            {
                get
                {
                    return true;
                }
            }
        }
    }
}
