/*
 * Runs one handler on the thread pool through Task.Factory.StartNew. Callers can poll for its
 * result, request cancellation, or cancel and block until it ends. Start must be called once
 * before CancelAndWait, Cancel, WaitUntilDone or IsCancelled, each of which throws
 * InvalidOperationException otherwise. A second Start throws too. The cancellation token goes only
 * to StartNew, not to the handler, so cancelling before the task runs marks it cancelled without
 * running the handler. A handler that is already running keeps going.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// A generic Task that returns a result as opposed to System.Threading.Tasks.Task
    /// </summary>
    public class GenericTask<TResult> : IDisposable
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Func<TResult> _handler;
        private Task<TResult> _task;
        private bool _disposed;

        /// <summary>
        /// Nothing is scheduled here. The task exists only after Start.
        /// </summary>
        internal GenericTask(Func<TResult> handler)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _handler = handler;
        }

        internal void Start()
        {
            if (_task != null)
            {
                throw new InvalidOperationException(Message.Format("Task already started"));
            }
            _task = Task<TResult>.Factory.StartNew(_handler, _cancellationTokenSource.Token);
        }

        

        internal void CancelAndWait()
        {
            if (_task == null)
            {
                throw new InvalidOperationException(Message.Format("Task not started"));
            }
            _cancellationTokenSource.Cancel();
            try
            {
                // Wait throws AggregateException if the task faulted or was cancelled. Only the
                // cancelled case is swallowed, so exceptions from the handler reach the caller.
                _task.Wait();
            }
            catch (AggregateException)
            {
                if (IsCancelled)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Cancels the task (asynchronously).
        /// </summary>
        internal void Cancel()
        {
            if (_task == null)
            {
                throw new InvalidOperationException(Message.Format("Task not started"));
            }
            _cancellationTokenSource.Cancel();
        }

        internal bool WaitUntilDone(TimeSpan timeout, out TResult result)
        {
            if (_task == null)
            {
                throw new InvalidOperationException(Message.Format("Task not started"));
            }
            // Returns true with the handler's value once the task ends within the timeout. After a
            // timeout it returns false with default(TResult). If the handler threw, reading Result
            // throws AggregateException.
            if (_task.Wait(timeout))
            {
                result = _task.Result;
                return true;
            }
            result = default(TResult);
            return false;
        }

        /// <summary>
        /// Gets a wait handle that can be used as a notification of operation is complete or
        /// cancellation was requested.
        /// </summary>
        public WaitHandle WaitHandle
        {
            // The handle belongs to the cancellation token, so Cancel or CancelAndWait sets it.
            get { return _cancellationTokenSource.Token.WaitHandle; }
        }

        /// <summary>
        /// Indicates whether the user has requested a cancellation (if true).
        /// </summary>
        public bool CancelRequested
        {
            get { return _cancellationTokenSource.IsCancellationRequested; }
        }

        public bool IsCancelled
        {
            get
            {
                if (_task == null)
                {
                    throw new InvalidOperationException(Message.Format("Task not started"));
                }
                // True only when the task ended in the Canceled state. CancelRequested becomes
                // true as soon as cancellation is asked for, even if the handler then runs to
                // completion.
                return _task.IsCanceled;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~GenericTask()
        {
            Dispose(false);
        }
        /// <summary>
        /// The task is disposed only on the Dispose() path. The finalizer path touches no managed
        /// objects, and _disposed makes later calls skip disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_task != null)
                    {
                        _task.Dispose();
                    }
                }
            }
            _disposed = true;
        }
    }
}
