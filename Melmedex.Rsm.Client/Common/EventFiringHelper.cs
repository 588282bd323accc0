/*
 * Fires job-event callbacks on background tasks and lets callers collect those tasks so they can
 * wait for them. Each Fire method builds its event arguments inside the task, so both argument
 * creation and the callback run off the caller's thread. A static event announces every task that
 * starts, and a TaskCaptureContext subscribes to it while alive and records the tasks for WaitAll.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// A helper for firing events on a background thread
    /// </summary>
    internal static class EventFiringHelper
    {
        #region Nested Classes

        internal class BackgroundEventTaskStartedEventArgs : System.EventArgs
        {
            internal BackgroundEventTaskStartedEventArgs(Task task)
            {
                BackgroundTask = task;
            }

            internal Task BackgroundTask { get; private set; }
        }

        internal class TaskCaptureContext : System.IDisposable
        {
            /// <summary>
            /// Synchronized because tasks may be announced from several threads at once.
            /// </summary>
            private readonly SynchronizedCollection<Task> _tasksStarted = new SynchronizedCollection<Task>();

            internal TaskCaptureContext()
            {
                // Subscribing to a static event means the context records tasks started on any
                // thread, not just its creator's, until Dispose unsubscribes it.
                BackgroundEventTaskStarted += EventFiringHelperBackgroundEventTaskStarted;
            }

            internal ReadOnlyCollection<Task> BackgroundsTasks
            {
                get
                {
                    // Returns a snapshot copy, so later additions do not change a collection
                    // already handed out.
                    return _tasksStarted.ToList().AsReadOnly();
                }
            }

            internal void WaitAll(int millisecondsTimeout)
            {
                if (_tasksStarted.Count == 0)
                    return;

                // If the tasks finish within the timeout and any of them faulted, Task.WaitAll
                // throws an AggregateException carrying the logged exception.
                Task.WaitAll(_tasksStarted.ToArray(), millisecondsTimeout);
            }

            public void Dispose()
            {
                // Without this the static event keeps the context alive and it goes on collecting
                // tasks.
                BackgroundEventTaskStarted -= EventFiringHelperBackgroundEventTaskStarted;
                System.GC.SuppressFinalize(this);
            }

            private void EventFiringHelperBackgroundEventTaskStarted(object sender,
                BackgroundEventTaskStartedEventArgs e)
            {
                _tasksStarted.Add(e.BackgroundTask);
            }
        }

        #endregion

        #region Private Static Members

        private static event System.EventHandler<BackgroundEventTaskStartedEventArgs> BackgroundEventTaskStarted;

        #endregion

        #region Firing Operations

        internal static Task FireDownloadCompleteInTheBackground(IClientJobEventsListener jobCallbacks, System.Func<JobFilesDownloadCompleteEventArgs> createEventArgs)
        {
            return FireInTheBackground(createEventArgs, jobCallbacks.JobFilesDownloadComplete);
        }

        internal static Task FireInquireCompleteInTheBackground(IClientJobEventsListener jobCallbacks, System.Func<JobInquireCompleteEventArgs> createEventArgs)
        {
            return FireInTheBackground(createEventArgs, jobCallbacks.JobInquireComplete);
        }

        internal static Task FireJobCompleteInTheBackground(IClientJobEventsListener jobCallbacks, System.Func<JobCompleteEventArgs> createEventArgs)
        {
            return FireInTheBackground(createEventArgs, jobCallbacks.JobComplete);
        }

        internal static TaskCaptureContext BeginBackgroundEventTaskCapture()
        {
            return new TaskCaptureContext();
        }

        #endregion

        #region Implementation

        private static Task FireInTheBackground<T>(System.Func<T> createEventArgs, System.Action<T> fireEvent)
        {
            var task = TaskUtilities.StartTask(() =>
            {
                try
                {
                    var eventArgs = createEventArgs();
                    fireEvent(eventArgs);
                }
                catch (System.Exception e)
                {
                    // The exception is logged here and rethrown, so the returned task ends faulted
                    // and a caller that waits on it sees the exception.
                    Logging.LogException(e);
                    throw;
                }
            } );

            // The task is announced after it starts, so a capture context records it even if it
            // has already finished.
            HandleCapture(task);

            return task;
        }

        private static void HandleCapture(Task task)
        {
            if (BackgroundEventTaskStarted != null)
            {
                BackgroundEventTaskStarted(null, new BackgroundEventTaskStartedEventArgs(task));
            }
        }

        #endregion
    }
}
