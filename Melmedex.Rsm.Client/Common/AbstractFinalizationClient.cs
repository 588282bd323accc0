/*
 * Provides the base for clients that represent a finished job. The constructor requires a
 * persistable id, download result, final status and event listener, all non-null, and exposes them
 * read-only. Log access comes from AbstractLogAccessClient. Release and failure analysis are left
 * to derived classes. The parameterless Release means Release(false), and both TryRelease forms
 * log any exception and return false instead of throwing.
 */
using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Common
{
	public abstract class AbstractFinalizationClient : AbstractLogAccessClient, IFinalizationClientAdvanced
	{
		private readonly IPersistableId _persistableId;
		private readonly IDownloadResult _downloadResult;
		private readonly IJobStatus _finalStatus;
		private readonly IClientJobEventsListener _jobCallbacks;

		protected AbstractFinalizationClient(IPersistableId persistableId, IDownloadResult downloadResult, IJobStatus finalStatus, IClientJobEventsListener jobCallbacks)
		{
			if (persistableId == null)
			{
				throw new ArgumentNullException("persistableId");
			}
			if (downloadResult == null)
			{
				throw new ArgumentNullException("downloadResult");
			}
			if (finalStatus == null)
			{
				throw new ArgumentNullException("finalStatus");
			}
			if (jobCallbacks == null)
			{
				throw new ArgumentNullException("jobCallbacks");
			}

			_persistableId = persistableId;
			_downloadResult = downloadResult;
			_finalStatus = finalStatus;
			_jobCallbacks = jobCallbacks;
		}

		public IPersistableId PersistableId
		{
			get { return _persistableId; }
		}

		public IDownloadResult DownloadResult
		{
			get { return _downloadResult; }
		}

		public IJobStatus FinalStatus
		{
			get { return _finalStatus; }
		}

		protected IClientJobEventsListener JobCallbacks
		{
			get { return _jobCallbacks; }
		}

		public void Release()
		{
			// Without an argument, the release is requested as not immediate.
			Release(false);
		}

		public bool TryRelease(bool immediately)
		{
			try
			{
				Release(immediately);
				return true;
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				return false;
			}
		}

		public bool TryRelease()
		{
			try
			{
				Release();
				return true;
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				return false;
			}
		}

		/// <summary>
		/// Release(), TryRelease() and TryRelease(bool) all end in this override.
		/// </summary>
		public abstract void Release(bool immediately);

		public abstract IFailureCauseAnalysis GenerateFailureCauseAnalysis ();
	}
}
