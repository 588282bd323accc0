/*
 * Runs the second phase of a portal submit. It sends the submit data to the portal under a job id
 * obtained earlier and, on success, wraps the returned id in a PortalInteractionClient. The
 * constructor rejects null submit data, callbacks, polling defaults or job id. The cancellation
 * token reaches both the testing delay and SubmitJob, through its wait handle. The upload-complete
 * callback is raised on the job events listener. Cancellation and aggregate exceptions are
 * rethrown untouched, other failures are logged and rethrown, and a JobClientException on a
 * cancelled result becomes an OperationCanceledException.
 */
using System;
using System.Threading;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
	internal class PortalSubmissionAsyncResult : AbstractPortalOperationAsyncResult<IInteractionClient, IInteractionClient>, ISubmissionAsyncResult
	{
		#region Fields

		private readonly IClientJobEventsListener _jobCallbacks;
		private readonly ClientPollingDefaults _clientPollingDefaults;
		private readonly RsmSubmitData _rsmSubmitData;
		/// <summary>
		/// The job id handed to SubmitJob, as the creation phase obtained it.
		/// </summary>
		private readonly string _portalServiceJobId;

		#endregion

		#region Constructors

		public PortalSubmissionAsyncResult(IPortalService portalService, string portalServiceJobId, RsmSubmitData rsmSubmitData, IClientJobEventsListener jobCallbacks, ClientPollingDefaults clientPollingDefaults)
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
			if (portalServiceJobId == null)
			{
				throw new ArgumentNullException("portalServiceJobId");
			}
			_portalServiceJobId = portalServiceJobId;
			_rsmSubmitData = rsmSubmitData;
			_jobCallbacks = jobCallbacks;
			_clientPollingDefaults = clientPollingDefaults;
		}

		#endregion
		#region Async Operation Methods

		protected override IInteractionClient DoTaskOperation()
		{
			IInteractionClient finalJob = null;
			IWebResult<string> result = null;
			try
			{
				DiagnosticUtilities.WaitForTestingDelay(CancellationTokenSource.Token);
				// PortalData is filled, before the data is sent, with a PortalJobId whose web id
				// is the literal "FAKE" and which carries the service's architecture and
				// connection name.
				_rsmSubmitData.PortalData = new PortalJobId("FAKE", PortalService.Architecture, PortalService.ConnectionToken.Connection.Name).ToPersistableFormat();
				result = PortalService.SubmitJob(UniqueCallId, _portalServiceJobId, _rsmSubmitData, () => _jobCallbacks.JobFilesUploadComplete(new JobFilesUploadCompleteEventArgs()), CancellationTokenSource.Token.WaitHandle);
				// With no job id returned, every branch throws, checked in order: an error carried
				// by the result, then a failed result, then a cancelled one, then a generic
				// failure.
				if (String.IsNullOrEmpty(result.Data))
				{
					PortalUtilities.ThrowIfException(result);
					if (result.Failed())
					{
						throw new JobClientException(Message.Format("Submission of the job failed and no job id was returned.  The Job log will not be retrievable"));
					}
					if (result.Cancelled())
					{
						throw new JobClientException(Message.Format("Submission of the job was cancelled"));
					}
					throw new JobClientException(Message.Format("Submission of the job failed without a Job ID.  No Log will be available."));
				}
				// Built from the same architecture and connection name as the PortalData above,
				// but with the web id returned by the portal.
				var jobId = new PortalJobId(result.Data, PortalService.Architecture, PortalService.ConnectionToken.Connection.Name);
				finalJob = new Portal.PortalInteractionClient(jobId, PortalService, _jobCallbacks, _clientPollingDefaults);
			}
			catch (System.Threading.Tasks.TaskCanceledException)
			{
				throw;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (AggregateException)
			{
				throw;
			}
			catch (JobClientException e)
			{
				// result is still null if the exception came before SubmitJob returned. When a
				// result exists and reports Cancelled, the JobClientException (for example the one
				// thrown for a cancelled submit) is replaced by OperationCanceledException and is
				// not logged.
				if (result != null)
				{
					if (result.Cancelled())
					{
						throw new OperationCanceledException();
					}
				}
				Logging.LogException(e);
				throw;
			}
			catch (Exception e)
			{
				Logging.LogException(e);
				throw;
			}
			return finalJob;
		}

		protected override IInteractionClient CreateFinalResultFromTaskResult(IInteractionClient taskResult)
		{
			return taskResult;
		}

		#endregion
	}
}
