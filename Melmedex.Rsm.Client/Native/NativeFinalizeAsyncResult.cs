/*
 * Runs a job's finalization as a task started from the constructor. The task waits for the job to
 * finish, aborting it first if cancelled, then starts the finalize download on the finalize client
 * and waits for that. It yields the download result paired with the final status, and the base
 * class turns that pair into a NativeFinalizationClient through CreateFinalResultFromTaskResult.
 * The DownloadStarted handle and the volatile DownloadStartedSuccessfully flag let other threads
 * learn when the download has begun or the finalize step has failed. On both the success and
 * failure paths a download-complete event is fired in the background, and failures are logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
// NOTE: MUST NOT HAVE dependencies on concrete implementations outside of Native here(i.e. Client or Wrapper).
using static System.Threading.WaitHandle;

namespace Melmedex.Rsm.Client.Native
{
    /// <summary>
    /// Native implementation of the <see cref="Core.IFinalizeAsyncResult"/>.
    /// </summary>
    internal class NativeFinalizeAsyncResult : TaskBasedClientAsyncResult2<Tuple<IDownloadResult,IJobStatus>, Core.IFinalizationClient>,
        Core.IFinalizeAsyncResult, IDisposable
    {
        #region Instance vars

        /// <summary>
        /// Starts unsignalled; it is set just before waiting on the finalize download, or in the
        /// catch block when the finalize step throws. A failure before that step, such as in
        /// WaitForCompletion, leaves it unsignalled.
        /// </summary>
        readonly ManualResetEvent _downloadStarted = new ManualResetEvent(false);

        private readonly Core.IInteractionClient _interactionClient;

        private readonly JobManagementObjectFactory _jobManagementObjectFactory;

        private readonly Core.IClientJobEventsListener _jobCallbacks;

        private readonly Native.Data.Runtime.NativeJobId _jobId;

        private readonly IJobFinalizeClient _finalizeClient;

        /// <summary>
        /// Holds the task returned by BeginTask, exposed to the base class through OperationTask.
        /// </summary>
        private readonly Task<Tuple<IDownloadResult, IJobStatus>> _asyncOperationTask;

        /// <summary>
        /// Volatile because the task thread writes it while other threads read it through
        /// DownloadStartedSuccessfully; it is only ever set to true, and never back to false.
        /// </summary>
        private volatile bool _downloadStartedSuccessfully;

        #endregion

        #region Ctor

        internal NativeFinalizeAsyncResult(JobManagementObjectFactory jobManagementObjectFactory,
            Core.IClientJobEventsListener jobCallbacks,
            Native.Data.Runtime.NativeJobId jobId,
            Core.IInteractionClient interactionClient,
            IJobFinalizeClient finalizeClient)
        {
            if (interactionClient == null)
                throw new ArgumentNullException(nameof(interactionClient));
            if (jobManagementObjectFactory == null)
                throw new ArgumentNullException(nameof(jobManagementObjectFactory));
            if (jobCallbacks == null)
                throw new ArgumentNullException(nameof(jobCallbacks));
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));
            if (finalizeClient == null)
                throw new ArgumentNullException(nameof(finalizeClient));

            _interactionClient = interactionClient;
            _jobManagementObjectFactory = jobManagementObjectFactory;
            _jobCallbacks = jobCallbacks;
            _jobId = jobId;
            _finalizeClient = finalizeClient;

            // BeginTask is called last so that every field DoTaskOperation reads is already
            // assigned.
            _asyncOperationTask = BeginTask();
        }

        #endregion

        /// <inheritdoc/>
        public WaitHandle DownloadStarted
        {
            // After this handle is signalled, a waiter reads DownloadStartedSuccessfully to tell a
            // started download from a failed finalize step.
            get { return _downloadStarted; }
        }

        /// <inheritdoc/>
        public bool DownloadStartedSuccessfully
        {
            get { return _downloadStartedSuccessfully; }
        }

        /// <inheritdoc/>
        protected override Task<Tuple<IDownloadResult, IJobStatus>> OperationTask
        {
            get { return _asyncOperationTask; }
        }

        /// <inheritdoc/>
        protected override Tuple<IDownloadResult, IJobStatus> DoTaskOperation()
        {
            // Keep in-sync with AbortingNativeInteractionClient.FinalizeAsync
            IJobStatus finalStatus;
            // Blocks until the job completes or the token's wait handle is signalled; false means
            // the wait ended without a final status.
            var statusSucceeded = _interactionClient.WaitForCompletion(
                CancellationTokenSource.Token.WaitHandle, out finalStatus);

            if (statusSucceeded == false)
            {
                // The status call can only fail if we cancelled.  Since we're not finalized though we need to call abort so that we can finalize safely.
                if (CancellationTokenSource.IsCancellationRequested)
                {
                    finalStatus = _interactionClient.AbortAndWaitForCompletion();
                }
                else
                {
                    // How did we not succeed with a cancel.  Something is broken.
                    throw new InvalidOperationException("WaitForCompletion should not have returned unless our cancellation token was cancelled.  Something is broken, this should never be hit.");
                }
            }

            // Stays NotAvailableDownloadResult unless the download finishes, so a failure before
            // that point reports no download result in the event.
            Core.Data.Runtime.IDownloadResult downloadResult = new Core.Data.Runtime.NotAvailableDownloadResult();

            try
            {
                // The cast requires a NativeJobStatus; any other IJobStatus throws
                // InvalidCastException here, inside the try, so the catch logs it, fires the
                // failure event and rethrows.
                var jobStatusResult = ((Native.Data.Runtime.NativeJobStatus)finalStatus).JobManagementStatusResult;

                // The async result from this call is disposed in the inner finally on both success
                // and failure.
                var nativeAsyncResult = _finalizeClient.FinalizeAsync(
                    _jobId.JobManagementJobId, jobStatusResult);

                try
                {
                    IFinalizeResult finalizeResult;
                    // The flag is set before the event so that a thread woken by DownloadStarted
                    // already reads true.
                    _downloadStartedSuccessfully = true;
                    _downloadStarted.Set();
                    statusSucceeded = nativeAsyncResult.WaitUntilDone(
                        CancellationTokenSource.Token.WaitHandle, out finalizeResult);

                    if (statusSucceeded == false)
                    {
                        // The status call can only fail if we link one source that get's cancelled, so if it's cancelled, then it must be us.
                        if (CancellationTokenSource.IsCancellationRequested)
                        {
                            // Cancels the finalize operation and waits for it to stop.
                            // ThrowIfCancellationRequested then throws OperationCanceledException,
                            // which the outer catch logs and reports as a failed download.
                            nativeAsyncResult.CancelAndWait();
                            CancellationTokenSource.Token.ThrowIfCancellationRequested();
                        }
                        // This can only happen if something is broken.
                        else
                        {
                            // How did we not succeed with a cancel.  Something is broken.
                            throw new InvalidOperationException("WaitForCompletion should not have returned unless our cancellation token was cancelled.  Something is broken, this should never be hit.");
                        }
                    }
                    // Built from the finalize result even when finalizeResult.Success is false;
                    // only exceptions take the catch path.
                    downloadResult = new Native.Data.Runtime.NativeDownloadResult(_downloadStartedSuccessfully,finalizeResult);

                    // The event args are passed as a factory, so the finalization client inside
                    // them is created only when the helper invokes the lambda.
                    Common.EventFiringHelper.FireDownloadCompleteInTheBackground(_jobCallbacks, () =>
                        new JobFilesDownloadCompleteEventArgs
                            (_jobId,
                                CreateFinalizationClient(downloadResult, finalStatus),
                                finalizeResult.TagsOrNames,
                                _downloadStartedSuccessfully, finalizeResult.Success));
                    // The base class converts this pair into the final NativeFinalizationClient.
                    return new Tuple<IDownloadResult, IJobStatus>(downloadResult, finalStatus);
                }
                finally
                {
                    if (nativeAsyncResult != null)
                        nativeAsyncResult.Dispose();
                }
            }
            // Notify the callbacks
            catch (Exception exception)
            {
                Common.Logging.LogException(exception);
                // Waiters on DownloadStarted are released; DownloadStartedSuccessfully tells them whether it began.
                _downloadStarted.Set();
                Common.EventFiringHelper.FireDownloadCompleteInTheBackground(_jobCallbacks, () =>
                    new JobFilesDownloadCompleteEventArgs
                        (_jobId, 
                            CreateFinalizationClientWhenFinalizeThrew(downloadResult, finalStatus),
                            new List<string>().AsReadOnly(),
                            _downloadStartedSuccessfully, false));
                // Rethrowing lets the task end faulted or cancelled instead of returning a result.
                throw;
            }
        }

        /// <inheritdoc/>
        protected override Core.IFinalizationClient CreateFinalResultFromTaskResult(Tuple<IDownloadResult, IJobStatus> taskResult)
        {
            // Called with the task's result after success; it builds a client separate from the
            // one placed in the download-complete event args.
            return new NativeFinalizationClient(_jobId, taskResult.Item1, taskResult.Item2, _jobManagementObjectFactory, _jobCallbacks);
        }

        #region IDisposable

        bool _disposed;

        /// <summary>
        /// Wait for any pending async operation and dispose.
        /// </summary>
        /// <param name="disposing">Flag to determine if we are actively disposing of async objects or finalizing</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // Only the event handle is closed here; the rest of disposal is left to
                // base.Dispose.
                _downloadStarted.Close();
            }
            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion
        
        /// <summary>
        /// Builds the same client as CreateFinalizationClient and is called only from the catch
        /// path.
        /// </summary>
        private Core.IFinalizationClient CreateFinalizationClientWhenFinalizeThrew(
            Core.Data.Runtime.IDownloadResult downloadResult,
            Core.Data.Runtime.IJobStatus finalStatus)
        {
            return new NativeFinalizationClient(_jobId, downloadResult, finalStatus, _jobManagementObjectFactory, _jobCallbacks);
        }

        private Core.IFinalizationClient CreateFinalizationClient(
            Core.Data.Runtime.IDownloadResult downloadResult,
            Core.Data.Runtime.IJobStatus finalStatus)
        {
            return new NativeFinalizationClient(_jobId, downloadResult, finalStatus, _jobManagementObjectFactory, _jobCallbacks);
        }
    }
}
