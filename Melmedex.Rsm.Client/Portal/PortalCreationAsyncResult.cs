using System;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
#pragma warning disable 1591
    /// <summary>
    /// Creates an IInteractionClient asynchronously
    /// </summary>
    internal class PortalCreationAsyncResult
        : AbstractPortalOperationAsyncResult<IInteractionClient, IInteractionClient>, ISubmissionAsyncResult
    {
        /// <summary>
        /// Creates a portal job and wraps it in an interaction client. JobSubmissionComplete is
        /// raised exactly once on every path, including failure and cancellation.
        /// </summary>
        private readonly IClientJobEventsListener _jobCallbacks;
        private readonly ClientPollingDefaults _clientPollingDefaults;
        private readonly RsmSubmitData _rsmSubmitData;

        public PortalCreationAsyncResult(IPortalService portalService, RsmSubmitData rsmSubmitData,
            IClientJobEventsListener jobCallbacks,
            ClientPollingDefaults clientPollingDefaults)
            : base(portalService)
        {
            if (rsmSubmitData == null)
            {
                throw new ArgumentNullException("rsmSubmitData");
            }
            if (jobCallbacks == null)
            {
                throw new ArgumentNullException("jobCallbacks");
            }
            if (clientPollingDefaults == null)
            {
                throw new ArgumentNullException("clientPollingDefaults");
            }
            _jobCallbacks = jobCallbacks;
            _clientPollingDefaults = clientPollingDefaults;
            _rsmSubmitData = rsmSubmitData;
        }

        protected override IInteractionClient CreateFinalResultFromTaskResult(IInteractionClient taskResult)
        {
            return taskResult;
        }

        protected override IInteractionClient DoTaskOperation()
        {
            // Set by any handler that has already raised JobSubmissionComplete, so the finally
            // block does not raise it a second time.
            bool calledJobSubmissionComplete = false;
            bool cancelled = false;
            IInteractionClient interactionClient = null;
            PortalJobId jobId = null;
            IWebResult<string> jobGetResult = null;
            try
            {
                //Throws TaskCanceledException if cancelled.
#pragma warning disable 612
                DiagnosticUtilities.WaitForTestingDelay(CancellationTokenSource.Token);
#pragma warning restore 612

                // when we create the job the job id doesn't exist yet.
                // the Portal architecture is the only architecture where this is actually used. For other
                // architectures it would be set to null and never used afterwards.
                _rsmSubmitData.PortalData = new PortalJobId("FAKE",
                    PortalService.Architecture, PortalService.ConnectionToken.Connection.Name).ToPersistableFormat();

                // job creation may fail simply because of cancellation
                jobGetResult = PortalService.CreateJob(_rsmSubmitData);

                //The job ID is only available after the job has been successfully created.
                if (String.IsNullOrEmpty(jobGetResult.Data))
                {
                    // No ID means no job exists. Each outcome is reported separately: an exception
                    // in the result, a failure, a cancellation, or a success that carried no ID.
                    PortalUtilities.ThrowIfException(jobGetResult);
                    if (jobGetResult.Failed())
                    {
                        throw new JobClientException(
                            Message.Format(
                                "Creation of the job failed and no job ID was returned.  The Job log will not be retrievable"));
                    }
                    if (jobGetResult.Cancelled())
                    {
                        throw new JobClientException(
                            Message.Format(
                                "Creation of the job was cancelled.  Cancel is not even supported so this a problem."));
                    }
                    throw new JobClientException(
                        Message.Format("Creation of the job returned successfully without a Job ID."));
                }
                // The real ID replaces the placeholder stored in PortalData before creation.
                jobId = new PortalJobId(jobGetResult.Data, PortalService.Architecture,
                    PortalService.ConnectionToken.Connection.Name);
                interactionClient = new PortalInteractionClient(jobId,
                    PortalService,
                    _jobCallbacks, _clientPollingDefaults);
            }
            catch (TaskCanceledException)
            {
                // Cancellation is rethrown without notifying here; the finally block then reports
                // it with success false and cancelled true.
                cancelled = true;
                throw;
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                throw;
            }
            catch (AggregateException ae)
            {
                // Only an aggregate containing task cancellation counts as cancelled; any other
                // aggregate is reported here as a failure, because the general Exception handler
                // below does not catch it.
                if (ae.ContainsTaskCancellation())
                {
                    cancelled = true;
                }
                else
                {
                    calledJobSubmissionComplete = true;
                    _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(jobId, interactionClient, false,
                        false));
                    Logging.LogException(ae);
                }
                throw;
            }
            catch (JobClientException e)
            {
                // A JobClientException raised because the result was cancelled is reported as
                // cancelled and converted to OperationCanceledException.
                if (jobGetResult != null && jobGetResult.Cancelled())
                {
                    //Not logging the exception here since the GetUserExceptionInfo, which is part
                    //of operationCanceledException, already logs it.
                    calledJobSubmissionComplete = true;
                    _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(jobId, interactionClient,
                        false, true));
                    throw new OperationCanceledException();
                }

                // job creation failed.
                calledJobSubmissionComplete = true;
                _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(jobId, interactionClient, false,
                    false));
                Logging.LogException(e);
                throw;
            }
            catch (Exception e)
            {
                calledJobSubmissionComplete = true;
                _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(jobId, interactionClient, false,
                    false));
                Logging.LogException(e);
                throw;
            }
            finally
            {
                if (!calledJobSubmissionComplete)
                {
                    //This is _a_ bit hacky but slightly less hacky than what it replaces, because
                    //cancel only counts after you have a job ID.  But for the UI to work we must
                    //always notify.
                    _jobCallbacks.JobSubmissionComplete(new JobSubmissionCompleteEventArgs(jobId, interactionClient,
                        !cancelled, cancelled));
                }
            }
            return interactionClient;
        }
    }
#pragma warning restore 1591
}
