/*
 * Base for asynchronous client operations that run one worker task and expose its result through
 * waits. Subclasses supply the work, the conversion to the final result, and the task itself
 * through OperationTask, normally taken from BeginTask. A wrapper sets a ManualResetEvent when the
 * work ends, whatever the outcome. Every wait on CompleteHandle therefore also returns after
 * failure or cancellation, and then reads the task result, which rethrows the failure.
 */
namespace Melmedex.Rsm.Client.Common
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.Utilities;

    internal abstract class TaskBasedClientAsyncResult<TTaskResult, TFinalResult> : IClientAsyncResult<TFinalResult>, IDisposable
    {
        private readonly CancellationTokenSource _cancelleationTokenSource;
        private readonly ManualResetEvent _completeEvent;
        private bool _disposed;

        protected abstract Task<TTaskResult> OperationTask { get; }

        protected abstract TTaskResult DoTaskOperation();

        protected abstract TFinalResult CreateFinalResultFromTaskResult(TTaskResult taskResult);

        protected TaskBasedClientAsyncResult()
        {
            _completeEvent = new ManualResetEvent(false);
            _cancelleationTokenSource = new CancellationTokenSource();
        }

        public WaitHandle CompleteHandle
        {
            get
            {
                return _completeEvent;
            }
        }

        protected CancellationTokenSource CancellationTokenSource
        {
            get
            {
                return _cancelleationTokenSource;
            }
        }

        /// <summary>
        /// Only signals the token between the two hooks. The work must watch the token itself, and
        /// Cancel does not wait for it to stop.
        /// </summary>
        public virtual void Cancel()
        {
            PreTokenCancel();
            _cancelleationTokenSource.Cancel();
            PostTokenCancel();
        }

        /// <summary>
        /// A cancelled task surfaces from Wait as an AggregateException and is swallowed. Any other
        /// failure is rethrown.
        /// </summary>
        public void CancelAndWait()
        {
            Cancel();

            try
            {
                OperationTask.Wait();
            }
            catch (AggregateException)
            {
                if (!OperationTask.IsCanceled)
                {
                    throw;
                }
            }
        }

        public TFinalResult WaitForCompletion()
        {
            return WaitOnTaskAndCreateFinalResult();
        }

        /// <summary>
        /// WaitAny returns the lowest signalled index, so if both handles are set the completion
        /// wins and the result is produced.
        /// </summary>
        public bool WaitForCompletion(WaitHandle breakHandle, out TFinalResult result)
        {
            var handleArray = new WaitHandle[] { CompleteHandle, breakHandle };
            int waitResult = WaitHandle.WaitAny(handleArray);
            if (waitResult == 0)
            {
                result = WaitOnTaskAndCreateFinalResult();
                return true;
            }

            result = default(TFinalResult);
            return false;
        }

        public bool WaitForCompletion(int millisecondsTimeout, out TFinalResult result)
        {
            return WaitForCompletion(TimeSpan.FromMilliseconds(millisecondsTimeout), out result);
        }

        /// <summary>
        /// Only the completion event is timed. Once it is set, the task wait that follows returns
        /// almost at once, because the event is set as the work ends.
        /// </summary>
        public bool WaitForCompletion(TimeSpan timeout, out TFinalResult result)
        {
            if (CompleteHandle.WaitOne(timeout))
            {
                result = WaitOnTaskAndCreateFinalResult();
                return true;
            }

            result = default(TFinalResult);
            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void PreTokenCancel()
        {
        }

        protected virtual void PostTokenCancel()
        {
        }

        protected virtual void DoTaskOperationComplete()
        {
        }

        /// <summary>
        /// Releases the token source and the event without waiting for the task, so a task still
        /// running can later set a closed event.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _cancelleationTokenSource.Dispose();
                _completeEvent.Close();
            }

            _disposed = true;
        }

        protected Task<TTaskResult> BeginTask()
        {
            // The token is given to the task start; a cancel issued before the task starts can
            // leave it cancelled without running the wrapper, so a continuation sets
            // CompleteHandle in that case.
            Task<TTaskResult> task = TaskUtilities.StartTask(
                DoTaskOperationWrapper,
                _cancelleationTokenSource.Token);

            // A task cancelled before it starts never runs the wrapper, so signal completion here.
            task.ContinueWith(t => _completeEvent.Set(), TaskContinuationOptions.OnlyOnCanceled);

            return task;
        }

        /// <summary>
        /// DoTaskOperationComplete runs only after the work succeeded. The completion event is set
        /// in an inner finally, so waiters are released even if that hook throws.
        /// </summary>
        private TTaskResult DoTaskOperationWrapper()
        {
            bool errorEncountered = false;

            try
            {
                return DoTaskOperation();
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged, so the task can end cancelled rather than faulted when the
                // exception carries the task's token.
                errorEncountered = true;
                throw;
            }
            catch (Exception ex)
            {
                errorEncountered = true;
                var msg = ex.MessagesToString();
                // Every other operation failure reaches waiters as a JobClientException carrying
                // the flattened messages.
                throw new JobClientException(msg, ex);
            }
            finally
            {
                try
                {
                    if (!errorEncountered)
                    {
                        DoTaskOperationComplete();
                    }
                }
                finally
                {
                    _completeEvent.Set();
                }
            }
        }

        /// <summary>
        /// On failure Task.Wait throws an AggregateException, which wraps the JobClientException
        /// built by the wrapper.
        /// </summary>
        private TFinalResult WaitOnTaskAndCreateFinalResult()
        {
            OperationTask.Wait();
            return CreateFinalResultFromTaskResult(OperationTask.Result);
        }
    }
}
