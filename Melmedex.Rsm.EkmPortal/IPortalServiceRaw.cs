/*
 * Portal service operations for job spaces, file transfer, cluster and queue queries, and the job
 * lifecycle. Job spaces are created from IJobSpaceCreationData, and the JobSpaceId that comes back
 * is the key taken by file transfers, most job calls and ReleaseJobSpace. Most results come back
 * as plain strings rather than typed objects. Many job calls carry a uniqueCallId, the same kind
 * of value that CancelCall and CompleteCall take.
 */
using System.Threading;

namespace Melmedex.Rsm.EkmPortal
{
	public interface IPortalServiceRaw
	{
		IJobSpaceCreationResult CreateJobSpace(IJobSpaceCreationData data);

		bool CheckClientDirectoryVisibility(IJobSpaceCreationData data);

		void ReleaseJobSpace(string jobSpaceId);

		void UploadFile(string jobSpaceId, string sourceLocalFilePath, string destinationRelativeFilePath,
			WaitHandle cancelHandle);

		void DownloadFile(string jobSpaceId, string sourceRelativeFilePath, string destinationLocalFilePath,
			WaitHandle cancelHandle);

		string GetClusterConfigurations();

		string GetClusterConfigurationsWithInformation();

		string GetQueues(string clusterConfiguration);

		string GetConfiguredQueues();

		string GetJobInformation(string jobId);

		string GetAllJobInformation();

		string GetJobs(string data);

		string GetRsmVersion();

		string CreateJob(string jobSpaceId, string rsmSubmitData);

		/// <summary>
		/// Takes both the string rsmSubmitData and the typed IPortalSubmitData, which has its own
		/// JobSpaceId apart from the jobSpaceId argument.
		/// </summary>
		string SubmitJob(string uniqueCallId, string jobSpaceId, string rsmPersistedJobId, string rsmSubmitData,
			IPortalSubmitData portalSubmitData);

		string GetJobStatus(string uniqueCallId, string jobSpaceId, string jobId);

		/// <summary>
		/// PortalServiceRawBase implements this by forwarding to a two-argument overload that
		/// ignores shallowQuery.
		/// </summary>
		string GetJobStatuses(string uniqueCallId, string jobIdList, bool shallowQuery);

		string GetJobLog(string uniqueCallId, string jobSpaceId, string jobId, string getJobLogData);

		string AddLogMessages(string jobSpaceId, string jobId, int msgType, string messageList);

		string AbortJob(string uniqueCallId, string jobSpaceId, string jobId);

		string InterruptJob(string uniqueCallId, string jobSpaceId, string jobId);

		string InquireJobByName(string uniqueCallId, string jobSpaceId, string jobId, string inquireData);

		string InquireJobByTag(string uniqueCallId, string jobSpaceId, string jobId, string inquireData);

		string FinalizeJob(string uniqueCallId, string jobSpaceId, string jobId, string finalizeData);

		string ReleaseJob(string uniqueCallId, string jobSpaceId, string jobId, string releaseData);

		string GetJobConclusionInformation(string jobSpaceId, string jobId);

		string CancelCall(string uniqueCallId);

		string CompleteCall(string uniqueCallId);

		string PerformDiagnosticOperation(string uniqueCallId, string diagnosticOperationType,
			string diagnosticOperationData);
	}
}
