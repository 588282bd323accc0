/*
 * Fetches statuses for several persisted portal job ids in one timed service call and converts
 * them into client-side id and status pairs. The constructor resumes each persisted id into a
 * PortalJobId and keys it by its web job id, and those keys are what DoTaskOperation sends to the
 * service. The timeout is read from the same "PortalGetStatusTimeout" setting as the single-job
 * query. A timeout or other exception during the call yields an empty collection, and errors
 * during completion are logged and swallowed. CreateFinalResultFromTaskResult then drops entries
 * without web data before converting the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.InjectableSettings;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
	internal class PortalQueryStatusesAsyncResult : AbstractPortalOperationAsyncResult<ReadOnlyCollection<Tuple<IWebJobId, IJobState>>, ReadOnlyCollection<Tuple<IPersistableId, IJobStatus>>>, IQueryStatusesAsyncResult
	{
		#region Fields

		/// <summary>
		/// Keyed by WebJobId; Dictionary.Add throws on a duplicate key, so two persisted ids that
		/// resolve to the same web job id make the constructor fail.
		/// </summary>
		private readonly Dictionary<string, PortalJobId> _jobIds;
		private readonly TimeSpan _timeout;
		/// <summary>
		/// Passed straight through to GetJobStatuses as its shallow flag.
		/// </summary>
		private readonly bool _shallowQuery;

		#endregion

		#region Constructors

		internal PortalQueryStatusesAsyncResult(IPortalService portalService, IEnumerable<string> persistedIds, bool shallow)
			: base(portalService)
		{
			_shallowQuery = shallow;
			_jobIds = new Dictionary<string, PortalJobId>();
			foreach (PortalJobId jobId in persistedIds.Select(PortalUtilities.ResumePersistableId))
			{
				_jobIds.Add(jobId.WebJobId, jobId);
			}

			string value = ApplicationConfiguration.AppSettingsConfiguration.ClientSettings.Get<string>("PortalGetStatusTimeout");
			_timeout = TimeSpan.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		#endregion

		#region Async Operation Methods

		#region Overrides

		protected override ReadOnlyCollection<Tuple<IPersistableId, IJobStatus>> CreateFinalResultFromTaskResult(ReadOnlyCollection<Tuple<IWebJobId, IJobState>> taskResult)
		{
			// Entries whose web id has null or empty WebData are dropped, and the rest are
			// converted with ToClientForm; for example, three returned tuples with one empty
			// WebData give two pairs.
			var returnValue = taskResult.Where(tuple => !String.IsNullOrEmpty(tuple.Item1.WebData)).Select((Tuple<IWebJobId, IJobState> tuple) => new Tuple<IPersistableId, IJobStatus>(tuple.Item1.ToClientForm(), tuple.Item2.ToClientForm())).ToList();
			return returnValue.AsReadOnly();
		}

		protected override ReadOnlyCollection<Tuple<IWebJobId, IJobState>> DoTaskOperation()
		{
			IWebResult<ReadOnlyCollection<Tuple<IWebJobId, IJobState>>> statuses;
			try
			{
				statuses = AsyncFunc.Invoke(
					() => PortalService.GetJobStatuses(UniqueCallId, _jobIds.Keys, _shallowQuery),
					_timeout);
			}
			catch (TimeoutException e)
			{
				Logging.LogException(e, "Timeout during GetStatuses");
				// On timeout the caller gets an empty collection rather than an exception, and
				// CreateFinalResultFromTaskResult turns that into an empty pair list.
				return new List<Tuple<IWebJobId, IJobState>>().AsReadOnly();
			}
			catch (Exception e)
			{
				Logging.LogException(e, "Exception during GetStatuses");
				return new List<Tuple<IWebJobId, IJobState>>().AsReadOnly();
			}

			// Outside the try, so an error reported inside the web result propagates instead of
			// yielding the empty collection.
			PortalUtilities.ThrowIfException(statuses);
			return statuses.Data;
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

		#endregion

		#endregion
	}
}
