/*
 * Tracks submissions by persisted job id while they finish in the background. Add puts the async
 * result in the active map and starts a task that waits on it. When that wait ends,
 * OnSubmissionComplete disposes and removes the entry and, if the wait threw, records the
 * exception in the completed map. GetStatus reads both maps to build an ActiveSubmitStatus, Abort
 * and AbortAll cancel pending results, and Remove clears a recorded failure. Each map is guarded
 * by locking on itself, and the process-wide instance is created lazily under a static lock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Core.Utilities
{
    internal class ActiveSubmitCache
    {
        static ActiveSubmitCache _globalSubmitCache;
        /// <summary>
        /// The lock ensures that concurrent first reads from several threads still create and share
        /// a single instance.
        /// </summary>
        internal static ActiveSubmitCache GlobalActiveSubmitCache
        {
            get
            {
                lock (SyncRoot)
                {
                    return _globalSubmitCache ?? (_globalSubmitCache = new ActiveSubmitCache());
                }
            }
        }


        /// <summary>
        /// An entry lives from Add until the background wait for that submission ends.
        /// </summary>
        private readonly Dictionary<string, ISubmissionAsyncResult> _activeSubmissions = new Dictionary<string, ISubmissionAsyncResult>();
        /// <summary>
        /// Only submissions whose wait threw are stored here, together with their exception, and
        /// they stay until Remove. A successful submission leaves nothing behind, so a missing key
        /// can mean success or an unknown id.
        /// </summary>
        private readonly Dictionary<string, Exception> _completedSubmissions = new Dictionary<string, Exception>();
        private static readonly object SyncRoot = new object();

        public int ActiveCount { get { lock (_activeSubmissions) { return _activeSubmissions.Count; } } }
        internal int CompletedCount { get { lock (_completedSubmissions) { return _completedSubmissions.Count; } } }

        internal bool IsActive(string persistedJobId)
        {
            lock (_activeSubmissions)
            {
                return _activeSubmissions.ContainsKey(persistedJobId);
            }
        }

        internal bool IsFailedOrCancelled(string persistedJobId)
        {
            lock (_completedSubmissions)
            {
                return _completedSubmissions.ContainsKey(persistedJobId);
            }
        }

        /// <summary>
        /// A duplicate active id makes Dictionary.Add throw, and no background task is started. The
        /// task is started after the lock is released because its completion callback takes the
        /// same lock.
        /// </summary>
        internal void Add(string persistedJobId, ISubmissionAsyncResult asyncResult)
        {
            lock (_activeSubmissions)
            {
                _activeSubmissions.Add(persistedJobId, asyncResult);
            }
            // start the task that will complete this 
            CompleteAsyncSubmitInBackground(persistedJobId, asyncResult, OnSubmissionComplete);
        }


        /// <summary>
        /// This runs on the background task. An id missing from the map throws, and
        /// CompleteAsyncSubmitInBackground logs that exception. A failure in Dispose is only
        /// logged, so the entry is still removed.
        /// </summary>
        private void OnSubmissionComplete(string persistedJobId, Exception ex)
        {
            ISubmissionAsyncResult submissionAsyncResult;
            lock (_activeSubmissions)
            {
                if (!_activeSubmissions.TryGetValue(persistedJobId, out submissionAsyncResult))
                {
                    throw new InvalidOperationException("ISubmissionAsyncResult not found");
                }
                try
                {
                    submissionAsyncResult.Dispose();
                }
                catch (Exception e)
                {
                    Common.Logging.LogException(e, "Exception while disposing of submission async result");
                }

                _activeSubmissions.Remove(persistedJobId);
            }
            if (ex != null)
            {
                lock (_completedSubmissions)
                {
                    _completedSubmissions.Add(persistedJobId, ex);
                }
            }
        }

        /// <summary>
        /// A job that is still active gives Pending. A recorded exception for which DueToCancel is
        /// true gives Aborted, and any other recorded exception gives Failed. With no active entry
        /// and no exception, the result reports IsTerminal and Successful as true.
        /// </summary>
        internal IJobStatus GetStatus(string persistedJobId)
        {
            if (IsActive(persistedJobId))
            {
                return new ActiveSubmitStatus(true, false, false);
            }
            var exception = GetException(persistedJobId);
            if (exception == null)
            {
                // probably still active but the status isn't available
                return new ActiveSubmitStatus(false, false, false);
            }
            bool dueToCancel = exception.DueToCancel();
            return new ActiveSubmitStatus(false, !dueToCancel, dueToCancel);
        }

        internal Exception GetException(string persistedJobId)
        {
            lock (_completedSubmissions)
            {
                return _completedSubmissions.TryGetValue(persistedJobId, out var ex)
                    ? ex
                    : null;
            }
        }

        internal void Remove(string persistedJobId)
        {
            lock (_completedSubmissions)
            {
                _completedSubmissions.Remove(persistedJobId);
            }
        }

        /// <summary>
        /// The lookup is done under the lock, but Cancel is called outside it. WaitOne(0) tests the
        /// completion handle without blocking, so a result that has already completed is not
        /// cancelled. The entry is removed later by the background completion path.
        /// </summary>
        internal void Abort(string persistedJobId)
        {
            ISubmissionAsyncResult submissionAsyncResult;
            lock (_activeSubmissions)
            {
                if (!_activeSubmissions.TryGetValue(persistedJobId, out submissionAsyncResult)) return; // already done
            }

            // this will eventually trigger completion from 
            // the call to CompleteAsyncSubmitInBackground
            if (!submissionAsyncResult.CompleteHandle.WaitOne(0))
            {
                submissionAsyncResult.Cancel();
            }
        }

        /// <summary>
        /// Every active result is cancelled while the lock is held. Completion callbacks that try
        /// to remove entries block until the loop ends.
        /// </summary>
        internal void AbortAll()
        {
            lock (_activeSubmissions)
            {
                foreach (KeyValuePair<string, ISubmissionAsyncResult> kvp in _activeSubmissions)
                {
                    kvp.Value.Cancel();
                }
            }
        }

        /// <summary>
        /// The loop counts iterations as milliseconds, but Sleep(1) can take longer, so the real
        /// wait can exceed the timeout. For example, a timeout of 5 checks at counts 0 to 5 (six
        /// checks) and then throws.
        /// </summary>
        internal void WaitForCompletion(string persistedJobId, int timeoutMilliseconds)
        {
            int milliseconds = 0;
            do
            {
                if (!IsActive(persistedJobId)) return; 
                System.Threading.Thread.Sleep(1);
                milliseconds += 1;
            }
            while (milliseconds <= timeoutMilliseconds);

            throw new TimeoutException("ActiveSubmitCache.WaitForCompletion timed out");
        }

        /// <summary>
        /// starts a task to complete the submit async
        /// </summary>
        /// <param name="persistedJobId"></param>
        /// <param name="asyncResult"></param>
        /// <param name="onSubmitComplete">a callback to run when submit is complete</param>
        private static void CompleteAsyncSubmitInBackground(string persistedJobId, ISubmissionAsyncResult asyncResult,
    Action<string, Exception> onSubmitComplete)
        {
            // The inner catch stores the exception and rethrows it, and the finally reports
            // completion with a null exception on success. Cancellation exceptions are swallowed.
            // An AggregateException is logged only when it holds no task cancellation, and other
            // errors are logged.
            TaskUtilities.StartTask(() =>
            {
                try
                {
                    Exception ex = null;
                    try
                    {
                        asyncResult.WaitForCompletion();
                    }
                    catch (Exception exception)
                    {
                        ex = exception;
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            onSubmitComplete(persistedJobId, ex);
                        }
                        catch (Exception e)
                        {
                            Common.Logging.LogException(e, "Exception calling OnSubmitComplete");
                        }
                    }
                }
                catch (TaskCanceledException)
                {

                }
                catch (OperationCanceledException)
                {

                }
                catch (AggregateException aex)
                {
                    if (!aex.ContainsTaskCancellation())
                    {
                        Common.Logging.LogException(aex);
                    }
                }
                catch (Exception e)
                {
                    Common.Logging.LogException(e);
                }
            });
        }

    }
}
