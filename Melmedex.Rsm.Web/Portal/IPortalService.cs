using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;

namespace Melmedex.Rsm.Web.Portal
{
    /// <summary>
    /// IPortalService is the interface for an abstraction of the RSM functionality hosted on an EKM Portal web-site.
    /// </summary>
    public interface IPortalService : IPortalCancellationSupport
    {
        /// <summary>
        /// Architecture - Ekm or XmlRpc.
        /// </summary>
        PortalArchitecture Architecture { get; }

        /// <summary>
        /// The ConnectionToken.
        /// </summary>
        ConnectionToken ConnectionToken { get; }

        /// <summary>
        /// Check directory visibility.
        /// </summary>
        /// <param name="clientDirectory">Working directory on the client.</param>
        IWebResult<bool> CheckClientDirectoryVisibility(string clientDirectory);

        /// <summary>
        /// Get list of cluster configurations.
        /// </summary>
        /// <returns>ClusterConfiguration names assigned to this connection.</returns>
        IWebResult<ReadOnlyCollection<string>> GetClusterConfigurations();

        /// <summary>
        /// Get list of cluster configurations.
        /// </summary>
        /// <returns>ClusterConfigurations with queue information assigned to this connection.</returns>
        IWebResult<ReadOnlyCollection<IClusterConfigurationInformation>> GetClusterConfigurationsWithInformation();

        /// <summary>
        /// Get list of queues.
        /// </summary>
        /// <param name="clusterConfiguration">The ClusterConfiguration name.</param>
        /// <returns>List of QueueInformation.</returns>
        IWebResult<ReadOnlyCollection<IQueueInformation>> GetQueues(string clusterConfiguration);

        /// <summary>
        /// Get list of configured queues.
        /// </summary>
        /// <returns>List of Configured queues</returns>
        IWebResult<ReadOnlyCollection<IConfiguredQueue>> GetConfiguredQueues();

        /// <summary>
        /// Get job data for a job.
        /// </summary>
        /// <param name="jobId">The RSM Job Id.</param>
        IWebResult<IJobInformation> GetJobInformation(string jobId);

        /// <summary>
        /// Get job data for a job.
        /// </summary>
        IWebResult<ReadOnlyCollection<IJobInformation>> GetAllJobInformation();

        /// <summary>
        /// Get the jobs.
        /// </summary>
        /// <returns>De-serialize result into a ReadOnlyCollection of WebJobId objects.</returns>
        IWebResult<ReadOnlyCollection<IWebJobId>> GetJobs();

        /// <summary>
        /// Get the RsmVersion.
        /// </summary>
        /// <remarks>
        /// The RsmVersion required for WebService operations are RSM 13.0, 14.0, 15.0, and 16.0.
        /// The current RsmVersion value is hardcoded in the Management Module.
        /// As a workaround for the web services approach, we execute a job in RSM 13.0, 14.0, 15.0, and 16.0 to dynamically get the version value.
        /// </remarks>
        /// <returns>De-serialize result into a WebVersionInfo object.</returns>
        IWebResult<IWebVersionInfo> GetRsmVersion();

        /// <summary>
        /// Create a job.  Does not submit it, but does stage the files on the portal server.
        /// </summary>
        /// <param name="rsmSubmitData">The RsmSubmitData.</param>
        /// <returns>De-serialize result into an WebJobId object.</returns>
        IWebResult<string> CreateJob(RsmSubmitData rsmSubmitData);

        /// <summary>
        /// Submit a job.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="portalServiceJobId">Portal Service Job Id.</param>
        /// <param name="rsmSubmitData">RSM Submit Data.</param>
        /// <param name="uploadCompleteCallback">Method to call after files are uploaded.</param> 
        /// <param name="cancelHandle">Cancel IWaitHandle.</param>
        /// <returns>De-serialize result into a WebJobId object.</returns>
        IWebResult<string> SubmitJob(string uniqueCallId, string portalServiceJobId, RsmSubmitData rsmSubmitData, System.Action uploadCompleteCallback, WaitHandle cancelHandle);
        /// <summary>
        /// Same as the callback overload, with an object that is told when upload to the portal has
        /// finished.
        /// </summary>
        IWebResult<string> SubmitJob(string uniqueCallId, string portalServiceJobId, RsmSubmitData rsmSubmitData, IPortalSubmitJobEventListener eventListener, WaitHandle cancelHandle);

        /// <summary>
        /// Get the JobStatus.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        /// <returns>De-serialize result into a JobStatus object.</returns>
        IWebResult<IJobState> GetJobStatus(string uniqueCallId, string jobId);

        /// <summary>
        /// Get the JobStatuses for a list of jobs.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobIds">RSM Job Id.</param>
        /// <param name="shallowQuery">Shallow query returns from local database rather than submit host.</param>
        /// <returns>De-serialize result into a List of JobStatus objects.</returns>
        IWebResult<ReadOnlyCollection<Tuple<IWebJobId, IJobState>>> GetJobStatuses(string uniqueCallId, IEnumerable<string> jobIds, bool shallowQuery);

        /// <summary>
        /// Get job log.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        /// <param name="getJobLogData">Serialized data transfer.</param>
        /// <returns>De-serialize result into a GetJobLogResult object.</returns>
        IWebResult<IGetJobLogResult> GetJobLog(string uniqueCallId, string jobId, GetJobLogData getJobLogData);

        /// <summary>
        /// Add the log messages pushed from a client.
        /// </summary>
        /// <param name="jobId">RSM Job Id.</param>
        /// <param name="msgType">RSM LogMessageType</param>
        /// <param name="messages">RSM log messages</param>
        /// <returns>WebExceptionResult string with empty results</returns>
        IWebResult AddLogMessages(string jobId, LogMessageType msgType, ReadOnlyCollection<string> messages);

        /// <summary>
        /// Abort a job.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        IWebResult AbortJob(string uniqueCallId, string jobId);

        /// <summary>
        /// Interrupt a job.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        IWebResult InterruptJob(string uniqueCallId, string jobId);

        /// <summary>
        /// Inquire for specific file(s).
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        /// <param name="names">List of file names.</param>
        /// <param name="cancelHandle">Cancel IWaitHandle.</param>
        /// <returns>De-serialize result into a InquiryResult object.</returns>
        IWebResult<IFileTransferResult> InquireJobByName(string uniqueCallId, string jobId, ReadOnlyCollection<string> names, WaitHandle cancelHandle);

        /// <summary>
        /// Inquire for specific file(s).
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        /// <param name="tags">List of tags.</param>
        /// <param name="cancelHandle">Cancel IWaitHandle.</param>
        /// <returns>De-serialize result into a InquiryResult object.</returns>
        IWebResult<IFileTransferResult> InquireJobByTag(string uniqueCallId, string jobId, ReadOnlyCollection<string> tags, WaitHandle cancelHandle);

        /// <summary>
        /// Finalize the Job.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        /// <param name="finalizeData">Serialized data transfer.</param>
        /// <param name="cancelHandle">Cancel IWaitHandle.</param>
        /// <returns>De-serialize result into a InquiryResult object.</returns>
        IWebResult<IFinalizeResult> FinalizeJob(string uniqueCallId, string jobId, FinalizeData finalizeData, WaitHandle cancelHandle);

        /// <summary>
        /// Release the Job and cleanup files from client directory.
        /// </summary>
        /// <param name="uniqueCallId">Call Id.</param>
        /// <param name="jobId">RSM Job Id.</param>
        /// <param name="releaseData">Serialized data transfer.</param>
        IWebResult ReleaseJob(string uniqueCallId, string jobId, ReleaseData releaseData);

        /// <summary>
        /// This method must be called after job has been completed and prior to releasing the job.
        /// </summary>
        /// <param name="jobId">RSM Job Id.</param>
        /// <returns>De-serialize result into a JobConclusionInformation object.</returns>
        IWebResult<IJobConclusionInformation> GetJobConclusionInformation(string jobId);
    }

    /// <summary>
    /// Receives progress events from SubmitJob.
    /// </summary>
    public interface IPortalSubmitJobEventListener
    {
        /// <summary>
        /// Raised once the job files are uploaded, before submission completes.
        /// </summary>
        void UploadToPortalComplete();
    }
}
