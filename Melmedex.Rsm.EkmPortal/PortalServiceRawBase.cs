/*
 * Base IPortalServiceRaw in which every member throws NotSupportedException except the
 * three-argument GetJobStatuses. Subclasses override the calls their portal supports. Because the
 * class is concrete and every member is virtual, a call that is not overridden fails at run time
 * rather than at compile time.
 */
using System;
using System.Threading;

namespace Melmedex.Rsm.EkmPortal
{
	public class PortalServiceRawBase : IPortalServiceRaw
	{
		/// <summary>
		/// Creating a job space yields the jobSpaceId that most later calls take; that step is
		/// unsupported here.
		/// </summary>
		public virtual IJobSpaceCreationResult CreateJobSpace(IJobSpaceCreationData data)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// Takes the same creation data as CreateJobSpace but returns only a flag.
		/// </summary>
		public virtual bool CheckClientDirectoryVisibility(IJobSpaceCreationData data)
		{
			throw new NotSupportedException();
		}


		public virtual void ReleaseJobSpace(string jobSpaceId)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// cancelHandle is never observed here, because the call throws at once.
		/// </summary>
		public virtual void UploadFile(string jobSpaceId, string sourceLocalFilePath, string destinationRelativeFilePath,
			WaitHandle cancelHandle)
		{
			throw new NotSupportedException();
		}


		public virtual void DownloadFile(string jobSpaceId, string sourceRelativeFilePath, string destinationLocalFilePath,
			WaitHandle cancelHandle)
		{
			throw new NotSupportedException();
		}


		public virtual string GetClusterConfigurations()
		{
			throw new NotSupportedException();
		}

		public virtual string GetClusterConfigurationsWithInformation()
		{
			throw new NotSupportedException();
		}

		public virtual string GetQueues(string clusterConfiguration)
		{
			throw new NotSupportedException();
		}


		public virtual string GetConfiguredQueues()
		{
			throw new NotSupportedException();
		}


		public virtual string GetJobInformation(string jobId)
		{
			throw new NotSupportedException();
		}


		public virtual string GetAllJobInformation()
		{
			throw new NotSupportedException();
		}


		public virtual string GetJobs(string data)
		{
			throw new NotSupportedException();
		}


		public virtual string GetRsmVersion()
		{
			throw new NotSupportedException();
		}


		public virtual string CreateJob(string jobSpaceId, string rsmSubmitData)
		{
			throw new NotSupportedException();
		}


		public virtual string SubmitJob(string uniqueCallId, string jobSpaceId, string rsmPersistedJobId,
			string rsmSubmitData, IPortalSubmitData portalSubmitData)
		{
			throw new NotSupportedException();
		}


		public virtual string GetJobStatus(string uniqueCallId, string jobSpaceId, string jobId)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// This extra overload is not part of IPortalServiceRaw; it is the target that the
		/// three-argument version delegates to.
		/// </summary>
		public virtual string GetJobStatuses(string uniqueCallId, string jobIdList)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Forwards through virtual dispatch to the two-argument overload and drops shallowQuery. A
		/// subclass that overrides only that overload serves both forms, and with neither
		/// overridden the call throws NotSupportedException. Example: GetJobStatuses(id, list,
		/// true) and GetJobStatuses(id, list, false) return the same result unless this method is
		/// overridden.
		/// </summary>
		public virtual string GetJobStatuses(string uniqueCallId, string jobIdList, bool shallowQuery)
		{
			return GetJobStatuses(uniqueCallId, jobIdList);
		}

		public virtual string GetJobLog(string uniqueCallId, string jobSpaceId, string jobId, string getJobLogData)
		{
			throw new NotSupportedException();
		}


		public virtual string AddLogMessages(string jobSpaceId, string jobId, int msgType, string messageList)
		{
			throw new NotSupportedException();
		}


		public virtual string AbortJob(string uniqueCallId, string jobSpaceId, string jobId)
		{
			throw new NotSupportedException();
		}


		public virtual string InterruptJob(string uniqueCallId, string jobSpaceId, string jobId)
		{
			throw new NotSupportedException();
		}


		public virtual string InquireJobByName(string uniqueCallId, string jobSpaceId, string jobId, string inquireData)
		{
			throw new NotSupportedException();
		}


		public virtual string InquireJobByTag(string uniqueCallId, string jobSpaceId, string jobId, string inquireData)
		{
			throw new NotSupportedException();
		}


		public virtual string FinalizeJob(string uniqueCallId, string jobSpaceId, string jobId, string finalizeData)
		{
			throw new NotSupportedException();
		}


		public virtual string ReleaseJob(string uniqueCallId, string jobSpaceId, string jobId, string releaseData)
		{
			throw new NotSupportedException();
		}


		public virtual string GetJobConclusionInformation(string jobSpaceId, string jobId)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// CancelCall and CompleteCall take the same kind of uniqueCallId that the job calls above
		/// accept; both throw here.
		/// </summary>
		public virtual string CancelCall(string uniqueCallId)
		{
			throw new NotSupportedException();
		}


		public virtual string CompleteCall(string uniqueCallId)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// A diagnostic operation is named by a string type and carries string data; none is
		/// supported here.
		/// </summary>
		public virtual string PerformDiagnosticOperation(string uniqueCallId, string diagnosticOperationType,
			string diagnosticOperationData)
		{
			throw new NotSupportedException();
		}
	}
}
