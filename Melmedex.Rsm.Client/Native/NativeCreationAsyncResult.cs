using System.Threading.Tasks;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Utilities;
// NOTE: MUST NOT HAVE dependencies on concrete implementations outside of Native here(i.e. Client or Wrapper).

namespace Melmedex.Rsm.Client.Native
{
    /// <summary>
    /// Native implementation of the <see cref="Core.ISubmissionAsyncResult"/>.
    /// </summary>
    internal class NativeCreationAsyncResult : AbstractTaskBasedJobManagementAsyncResult<JobManagement.Client.ISubmitResult, Core.IInteractionClient, Core.IInteractionClient>,
        Core.ISubmissionAsyncResult
    {
        /// <summary>
        /// Supplies the submit client that creates the job and, once it exists, the runtime and
        /// finalize clients used by the new interaction client.
        /// </summary>
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;

        private readonly Core.IClientJobEventsListener _jobCallbacks;

        private readonly Core.ClientPollingDefaults _clientPollingDefaults;

        private readonly Core.Data.Submission.FullJobDefinition _fullJobDefinition;

        private readonly Task<Core.IInteractionClient> _asyncOperationTask;

        private bool _disposed;

        #region Ctor

        internal NativeCreationAsyncResult(JobManagementObjectFactory jobManagementObjectFactory,
            Core.Data.Submission.FullJobDefinition fullJobDefinition,
            Core.IClientJobEventsListener jobCallbacks,
            Core.ClientPollingDefaults clientPollingDefaults)
            : base(null)
        {
            if (jobManagementObjectFactory == null)
                throw new System.ArgumentNullException(nameof(jobManagementObjectFactory));
            if (jobCallbacks == null)
                throw new System.ArgumentNullException(nameof(jobCallbacks));
            if (clientPollingDefaults == null)
                throw new System.ArgumentNullException(nameof(clientPollingDefaults));
            if (fullJobDefinition == null)
                throw new System.ArgumentNullException(nameof(fullJobDefinition));

            _jobManagementObjectFactory = jobManagementObjectFactory;
            _jobCallbacks = jobCallbacks;
            _clientPollingDefaults = clientPollingDefaults;
            _fullJobDefinition = fullJobDefinition;

            // The task is started here, so every field it reads must already be assigned above
            // this line.
            _asyncOperationTask = BeginTask();
        }

        #endregion

        /// <inheritdoc/>
        protected override Task<Core.IInteractionClient> OperationTask
        {
            get { return _asyncOperationTask; }
        }

        /// <inheritdoc/>
        protected override Core.IInteractionClient DoTaskOperation()
        {
            // These flags decide in the finally block whether a successful or cancelled submission
            // complete event is still owed to the listener.
            var calledJobSubmissionComplete = false;
            var submitCanceled = false;
            Native.Data.Runtime.NativeJobId newJobId = null;
            Core.IInteractionClient newJob = null;
            JobManagement.Client.ISubmitResult submitResult = null;
            try
            {
                // Observes the cancellation token before any job is created, so a cancel at this
                // point leaves nothing on the server.
                Core.Utilities.DiagnosticUtilities.WaitForTestingDelay(CancellationTokenSource.Token);

                // Create the new job
                var jobSubmitClient = _jobManagementObjectFactory.SubmitCreator();
                var newJobManagementJob = Native.Utilities.DataModelConversions.ToJobManagementForm(_fullJobDefinition,
                    jobSubmitClient);
                var newJobManagementId = jobSubmitClient.CreateJob(newJobManagementJob);

                // A null id from CreateJob counts as failure, so the result is marked failed and
                // the throw below is raised.
                submitResult = new Rsm.JobManagement.Core.SubmitResult(newJobManagementId, newJobManagementId != null);

                if (submitResult.Failed)
                    throw new Core.JobClientException(Rsm.Utilities.Locale.Message.Format("Creation of the job failed"));

                newJobId = Native.Utilities.DataModelConversions.ToClientForm(submitResult.JobId);
                newJob = new Native.NativeInteractionClient(newJobId, _jobManagementObjectFactory, _jobCallbacks, _clientPollingDefaults);
            }
            // ReSharper disable once RedundantCatchClause
            catch (TaskCanceledException)
            {
                submitCanceled = true;
                throw;
            }
            // ReSharper disable once RedundantCatchClause
            catch (System.OperationCanceledException)
            {
                submitCanceled = true;
                throw;
            }
            // ReSharper disable once RedundantCatchClause
            catch (System.AggregateException e)
            {
                // An aggregate that wraps a task cancellation is reported as a cancel rather than
                // a failure.
                if (e.ContainsTaskCancellation())
                    submitCanceled = true;
                throw;
            }
            catch (Core.JobClientException)
            {
                // A non-null submit result means CreateJob already returned, so the failure is
                // turned into a cancellation for the caller.
                if (submitResult != null)
                {
                    if (Core.Utilities.ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission == false)
                    {
                        //don't fire the event after we lose connection AFTER JMS has accepted the SubmitAsync call
                        calledJobSubmissionComplete = true;
                        _jobCallbacks.JobSubmissionComplete(new Core.Events.JobSubmissionCompleteEventArgs(newJobId, newJob, false, false));
                    }
                    throw new System.OperationCanceledException();
                }
                throw;
            }
            catch (System.Exception)
            {
                if (Core.Utilities.ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission == false)
                {
                    //don't fire the event after we lose connection AFTER JMS has accepted the SubmitAsync call
                    calledJobSubmissionComplete = true;
                    _jobCallbacks.JobSubmissionComplete(new Core.Events.JobSubmissionCompleteEventArgs(newJobId, newJob, false, false));
                }
                throw;
            }
            finally
            {
                // Fires at most one completion event per submission: catch blocks that already
                // fired one set calledJobSubmissionComplete to stop this.
                if (calledJobSubmissionComplete == false && Core.Utilities.ClientApplicationSettings.FireSubmissionCompleteAfterClusterSubmission == false)
                {
                    _jobCallbacks.JobSubmissionComplete(new Core.Events.JobSubmissionCompleteEventArgs(newJobId, newJob, !submitCanceled, submitCanceled));
                }
            }

            return newJob;
        }

        /// <inheritdoc/>
        protected override Core.IInteractionClient CreateFinalResultFromTaskResult(Core.IInteractionClient taskResult)
        {
            return taskResult;
        }

        /// <summary>
        /// Wait for any pending async operation and dispose.
        /// </summary>
        /// <param name="disposing">Flag to determine if we are actively disposing of async objects or finalizing</param>
        protected override void Dispose(bool disposing)
        {
            // The operation task is disposed only on an explicit dispose, and only the first time.
            if (disposing && !_disposed)
            {
                ((System.IAsyncResult)_asyncOperationTask).AsyncWaitHandle.WaitOne();
                _asyncOperationTask.Dispose();
            }
            // Set even when finalizing, so a later explicit dispose does not touch the task.
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
