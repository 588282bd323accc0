/*
 * Fetches the status of one portal job as an asynchronous operation. It first asks the global
 * active-submit cache and then, with a time limit, asks the portal service. The limit comes from
 * the "PortalGetStatusTimeout" client setting and is parsed once in the constructor. A timeout or
 * any other exception while fetching is logged and turned into an Unknown, unsuccessful status
 * instead of being thrown. Errors raised while the base class completes the task are also logged
 * and swallowed, and the task result is passed on unchanged as the final result.
 */
using System;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.InjectableSettings;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
	internal class PortalQueryStatusAsyncResult : AbstractPortalOperationAsyncResult<IJobStatus, IJobStatus>, IQueryStatusAsyncResult
	{
		#region Fields

		private readonly PortalJobId _jobId;
		private readonly TimeSpan _timeout;

		#endregion

		#region Constructors

		internal PortalQueryStatusAsyncResult(IPortalService portalService, PortalJobId jobId) : base(portalService)
		{
			_jobId = jobId;
			string value = ApplicationConfiguration.AppSettingsConfiguration.ClientSettings.Get<string>("PortalGetStatusTimeout");
			// Parsed with the invariant culture, so a setting such as "00:00:30" gives thirty
			// seconds whatever the machine locale; a missing or malformed value makes the
			// constructor throw.
			_timeout = TimeSpan.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		#endregion

		#region AsyncOperation Methods
		#region Overrides

		protected override IJobStatus DoTaskOperation()
		{
			IWebResult<IJobState> jobState;
			try
			{
				// Try to obtain status from the active submit
				IJobStatus jobStatus = ActiveSubmitCache.GlobalActiveSubmitCache.GetStatus(_jobId.ToPersistableFormat());
				// An unsuccessful status from the cache is returned as is, with no service call;
				// only a successful one goes on to query the portal.
				if (!jobStatus.Successful)
				{
					return jobStatus;
				}

				// AsyncFunc.Invoke bounds the service call by _timeout, and the TimeoutException
				// catch below maps an overrun to Unknown.
				jobState = AsyncFunc.Invoke(() => PortalService.GetJobStatus(UniqueCallId, _jobId.WebJobId), _timeout);
			}
			catch (TimeoutException e)
			{
				// Cannot wait, return Unknown
				Logging.LogException(e, "Timeout during GetStatus");
				return new PortalJobStatus(JobStatus.Unknown, false);
			}
			catch (Exception e)
			{
				Logging.LogException(e, "Exception during GetStatus");
				return new PortalJobStatus(JobStatus.Unknown, false);
			}
			// Sits outside the try, so an error carried inside the web result is not caught by the
			// handlers above and reaches the caller instead of becoming Unknown.
			PortalUtilities.ThrowIfException(jobState);
			return new PortalJobStatus(jobState.Data.JobStatus, jobState.Data.IsReleased);
		}

		protected override void DoTaskOperationComplete()
		{
			try
			{
				base.DoTaskOperationComplete();
			}
			catch (Exception e)
			{
				// This can happen during polling if communication bounces - we don't have a way
				// to signal errors from the status polling, so we log it and continue on
				Logging.LogException(e);
			}
		}

		protected override IJobStatus CreateFinalResultFromTaskResult(IJobStatus taskResult)
		{
			return taskResult;
		}

		#endregion
		#endregion
	}
}
