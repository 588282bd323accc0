/*
 * Keeps the task started by Run and serves it as OperationTask, so no work runs until Run is
 * called. Waits that read the task, such as the parameterless WaitForCompletion or CancelAndWait,
 * throw InvalidOperationException before Run. Disposal blocks until a started task finishes,
 * disposes it, then runs the base disposal.
 */
namespace Melmedex.Rsm.Client.Common
{
    using System;
    using System.Threading.Tasks;

    internal abstract class TaskBasedClientAsyncResult2<TTaskResult, TFinalResult> : TaskBasedClientAsyncResult<TTaskResult, TFinalResult>, IRunableTaskBasedAsyncResult
    {
        private Task<TTaskResult> _asyncOperationTask;
        private bool _disposed;

        public void Run()
        {
            _asyncOperationTask = BeginTask();
        }

        protected override Task<TTaskResult> OperationTask
        {
            get
            {
                if (_asyncOperationTask == null)
                {
                    throw new InvalidOperationException("The task has not been started yet");
                }

                return _asyncOperationTask;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing before Run skips the wait and the task disposal and only runs the base
            // disposal.
            if (!_disposed && _asyncOperationTask != null)
            {
                // A task can only be disposed once it has finished, so wait for it first.
                ((IAsyncResult)_asyncOperationTask).AsyncWaitHandle.WaitOne();
                _asyncOperationTask.Dispose();
            }

            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
