/*
 * Runs the cluster submission step of a job as a background task and turns its outcome into an
 * interaction client. The constructor stores its collaborators and then starts the task.
 * DoTaskOperation waits on the wrapped job-management submit operation and accepts a failure that
 * still carries a job ID. It then converts the ID and builds a NativeInteractionClient. Each run
 * signals that file upload is complete. When the application setting asks for it, the run also
 * reports submission completion once, with flags for success and cancellation. Dispose waits for
 * the task to finish before releasing it.
 */
namespace Melmedex.Rsm.Client.Native
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Events;
    using Melmedex.Rsm.Client.Core.Utilities;
    using Melmedex.Rsm.Client.Native.Data.Runtime;
    using Melmedex.Rsm.Client.Native.Utilities;
    using Melmedex.Rsm.JobManagement.Client;
    using Melmedex.Rsm.JobManagement.Core;
    using Melmedex.Rsm.ManagementUtilities.Jobs;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// Represents an asynchronous submission operation of a Job.
    /// </summary>
    internal class NativeSubmissionAsyncResult : AbstractTaskBasedJobManagementAsyncResult<ISubmitResult, IInteractionClient, IInteractionClient>, ISubmissionAsyncResult
    {
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;
        private readonly IClientJobEventsListener _jobCallbacks;
        private readonly ClientPollingDefaults _clientPollingDefaults;

        /// <summary>
        /// Created once in the constructor and exposed through OperationTask; Dispose waits on it
        /// and then disposes it.
        /// </summary>
        private readonly Task<IInteractionClient> _asyncOperationTask;

        internal NativeSubmissionAsyncResult(JobManagementObjectFactory jobManagementObjectFactory, IClientJobEventsListener jobCallbacks, ClientPollingDefaults clientPollingDefaults, ISubmitAsyncResult asyncResult)
            : base(asyncResult)
        {
            if (jobManagementObjectFactory == null)
            {
                throw new ArgumentNullException("jobManagementObjectFactory");
            }
            if (jobCallbacks == null)
            {
                throw new ArgumentNullException("jobCallbacks");
            }
            if (clientPollingDefaults == null)
            {
                throw new ArgumentNullException("clientPollingDefaults");
            }

            _jobManagementObjectFactory = jobManagementObjectFactory;
            _jobCallbacks = jobCallbacks;
            _clientPollingDefaults = clientPollingDefaults;

            // BeginTask is called only after the null checks and field assignments, because the
            // task's operation reads these fields.
            _asyncOperationTask = BeginTask();
        }

        private bool _disposed;

        protected override Task<IInteractionClient> OperationTask
        {
            get
            {
                return _asyncOperationTask;
            }
        }

        /// <summary>
        /// Perform the submission operation.
        /// </summary>
        protected override IInteractionClient DoTaskOperation()
        {
            // These locals carry the outcome into the catch and finally blocks: whether the
            // completion callback already ran, whether the run was cancelled, and the ID, client
            // and raw result reached so far, each left null if its step was never reached.
            bool callbackWasFired = false;
            bool cancelled = false;
            NativeJobId nativeJobId = null;
            IInteractionClient interactionClient = null;

            ISubmitResult submissionResult = null;

            try
            {
                try
                {
                    // Runs inside the inner try, so the upload-complete notification in its
                    // finally still fires if this step throws.
                    DiagnosticUtilities.WaitForTestingDelay(CancellationTokenSource.Token);

                    try
                    {
                        // Waits until the submit operation finishes or the token's wait handle is
                        // signalled; a false return is handled below as cancellation or as an
                        // internal error.
                        bool waitResult = JobManagementAsyncResult.WaitUntilDone(CancellationTokenSource.Token.WaitHandle, out submissionResult);

                        if (!waitResult)
                        {
                            // We are relying on JobManagementAsyncResult.WaitUntilDone being patient, we shouldn't hit this case, but just in case...
                            if (CancellationTokenSource.IsCancellationRequested)
                            {
                                // We had a cancellation, propagate it
                                JobManagementAsyncResult.CancelAndWait();
                                // After the underlying submit has been cancelled and waited on,
                                // this throws OperationCanceledException, which the outer catch
                                // marks as cancelled.
                                CancellationTokenSource.Token.ThrowIfCancellationRequested();
                            }

                            // Reached only when the wait returned false without a cancellation
                            // request; the outer generic catch then reports a failed submission
                            // when the setting is on.
                            throw new InvalidOperationException(
                                "WaitUntilDone should not have returned unless our cancellation token was cancelled.  Something is broken, this should never be hit.");
                        }
                    }
                    catch (AggregateException ex)
                    {
                        // We have to check to see if we got an exception but got past it so we can continue
                        JobOperationException jobOperationException = ex.FindJobOperationException();
                        // An aggregate without a job operation exception cannot be recovered here
                        // and goes to the outer AggregateException handler.
                        if (jobOperationException == null)
                        {
                            // Something else broke, rethrow
                            throw;
                        }

                        if (jobOperationException.JobId == null)
                        {
                            // We didn't get an ID so we can't continue, rethrow
                            throw;
                        }

                        // A failed submit that still produced a job ID becomes a result built from
                        // that ID, and the Cancelled and Failed checks below decide whether to
                        // continue.
                        submissionResult = new SubmitResult(jobOperationException.JobId);
                    }

                    // A cancelled submit is raised as a JobClientException; the outer handler sees
                    // the Cancelled flag and turns it into an OperationCanceledException.
                    if (submissionResult.Cancelled)
                    {
                        throw new JobClientException(Message.Format("Submission of the job was cancelled"));
                    }

                    // The ID is converted before the Failed check, so the completion callback for
                    // a failed submission can still carry the job's ID.
                    nativeJobId = submissionResult.JobId.ToClientForm();

                    if (submissionResult.Failed)
                    {
                        throw new JobClientException(Message.Format("Submission of the job failed"));
                    }

                    interactionClient = new NativeInteractionClient(
                        nativeJobId,
                        _jobManagementObjectFactory,
                        _jobCallbacks,
                        _clientPollingDefaults);
                }
                finally
                {
                    // Fires on every path through the inner block, whether it succeeds or fails,
                    // and before any completion callback from the outer handlers.
                    _jobCallbacks.JobFilesUploadComplete(new JobFilesUploadCompleteEventArgs());
                }
            }
            catch (TaskCanceledException)
            {
                // Marks the run as cancelled, so the finally block reports completion with success
                // false and cancelled true.
                cancelled = true;
                throw;
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                throw;
            }
            catch (AggregateException ex)
            {
                // An aggregate that wraps task cancellation is treated like a direct cancellation
                // and left to the finally block; any other aggregate is reported right away as a
                // failure.
                if (ex.ContainsTaskCancellation())
                {
                    cancelled = true;
                }
                else if (ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission)
                {
                    callbackWasFired = true;
                    _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(nativeJobId, interactionClient, false, false));
                }

                throw;
            }
            catch (JobClientException)
            {
                // A JobClientException with a cancelled submit result comes from the cancelled
                // check above, so it is reported as cancelled and rethrown as
                // OperationCanceledException; any other JobClientException is reported as failed.
                if (submissionResult != null && submissionResult.Cancelled)
                {
                    // This is our way of taking the cancellation we might have gotten in wait for completion and translating it:
                    if (ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission)
                    {
                        callbackWasFired = true;
                        _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(nativeJobId, interactionClient, false, true));
                    }

                    // callbackWasFired stops the finally block from reporting again, and the new
                    // OperationCanceledException replaces the JobClientException for the caller.
                    throw new OperationCanceledException();
                }
                else
                {
                    if (ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission)
                    {
                        callbackWasFired = true;
                        _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(nativeJobId, interactionClient, false, false));
                    }
                    throw;
                }
            }
            catch (Exception)
            {
                // Any other failure, including the InvalidOperationException from an unexpected
                // wait result, is reported as failed and not as cancelled.
                if (ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission)
                {
                    callbackWasFired = true;
                    _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(nativeJobId, interactionClient, false, false));
                }
                throw;
            }
            finally
            {
                // Covers success and the cancellation paths that did not fire the callback. For
                // example, a normal run has cancelled false and reports success true, cancelled
                // false; a token cancellation reports success false, cancelled true.
                if (!callbackWasFired && ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission)
                {
                    _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(nativeJobId, interactionClient, !cancelled, cancelled));
                }
            }

            // Reached only when no exception escaped, so this is the NativeInteractionClient built
            // above.
            return interactionClient;
        }

        protected override IInteractionClient CreateFinalResultFromTaskResult(IInteractionClient taskResult)
        {
            // The task already yields the interaction client, so it is passed through unchanged.
            return taskResult;
        }

        protected override void Dispose(bool disposing)
        {
            // _disposed stops a second Dispose call from waiting on and disposing the task again.
            if (disposing && !_disposed)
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
