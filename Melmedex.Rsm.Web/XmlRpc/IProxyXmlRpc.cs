/*
 * Declares the XML-RPC surface of a launched proxy: job lifecycle calls, call cancellation,
 * credential caching, and management of cluster configurations and queues. Each XmlRpcMethod
 * attribute fixes the wire name. Complex arguments and results cross as single serialized strings,
 * most results as a WebResult. Job calls take a token first, and many also take a uniqueCallId so
 * that CancelCall or CompleteCall can reach that call later. A job normally goes through
 * CreateJob, SubmitJob, status and log polling, inquiry, FinalizeJob, GetJobConclusionInformation
 * and finally ReleaseJob.
 */
using CookComputing.XmlRpc;

namespace Melmedex.Rsm.Web.XmlRpc
{
    public interface IProxyXmlRpc
    {
        [XmlRpcMethod("GetJobs", Description = "Get all the Jobs")]
        [return: XmlRpcReturnValue(Description = "Returns a list of job IDs")]
        string GetJobs(string token);

        /// <summary>
        /// Looks up a single job; GetAllJobInformation returns the same record for every job in one
        /// call, instead of one round trip per id.
        /// </summary>
        [XmlRpcMethod("GetJobInformation", Description = "Get job information")]
        [return: XmlRpcReturnValue(Description = "Returns Job information such as cluster configuration and queue")]
        string GetJobInformation(string token, string jobId);

        [XmlRpcMethod("GetAllJobInformation", Description = "Get job information for all jobs")]
        [return: XmlRpcReturnValue(Description = "Returns Job Information for all jobs")]
        string GetAllJobInformation(string token);

        /// <summary>
        /// Stages the job without submitting it; the JobId in the returned WebResult is what
        /// SubmitJob and each later job call take as jobId.
        /// </summary>
        [XmlRpcMethod("CreateJob", Description = "Create a job")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into WebResult containing persisted JobId")]
        string CreateJob(string token, string rsmSubmitData);

        /// <summary>
        /// Expects the jobId from CreateJob; rsmSubmitData is sent again for this call, and
        /// uniqueCallId lets CancelCall reach a submit that is still running.
        /// </summary>
        [XmlRpcMethod("SubmitJob", Description = "Submit a job")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into WebResult containing persisted JobId")]
        string SubmitJob(string token, string uniqueCallId, string jobId, string rsmSubmitData);

        [XmlRpcMethod("GetJobStatus", Description = "Get status of a Job")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string GetJobStatus(string token, string uniqueCallId, string jobId);

        /// <summary>
        /// Batch form of GetJobStatus: the ids travel together in the one jobIdList string, and
        /// shallowQuery asks for the locally stored status instead of asking the submit host.
        /// </summary>
        [XmlRpcMethod("GetJobStatuses", Description = "Get status of a list of Jobs")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string GetJobStatuses(string token, string uniqueCallId, string jobIdList, bool shallowQuery);

        /// <summary>
        /// getJobLogData is a serialized request; in the result, a Position below Size means the
        /// log was split for download and more remains.
        /// </summary>
        [XmlRpcMethod("GetJobLog", Description = "Get Job log")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string GetJobLog(string token, string uniqueCallId, string jobId, string getJobLogData);

        /// <summary>
        /// messageType travels as a plain int and the messages as one string, whereas the
        /// portal-level call takes a LogMessageType and a collection.
        /// </summary>
        [XmlRpcMethod("AddLogMessages", Description = "Add log messages")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string AddLogMessages(string token, string jobId, int messageType, string messages);

        /// <summary>
        /// Unlike the other job calls, the return is the report text in the requested format rather
        /// than a serialized result, and this call takes no uniqueCallId.
        /// </summary>
        [XmlRpcMethod("GetJobReport", Description = "Get Job report as a string")]
        [return: XmlRpcReturnValue(Description = "Return value is actual report in requested format")]
        string GetJobReport(string token, string jobId, string saveJobReportData);

        [XmlRpcMethod("AbortJob", Description = "Abort a job")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string AbortJob(string token, string uniqueCallId, string jobId);

        [XmlRpcMethod("InterruptJob", Description = "Interrupt a job")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string InterruptJob(string token, string uniqueCallId, string jobId);

        /// <summary>
        /// InquireJobByName and InquireJobByTag share one shape. inquireData carries the file names
        /// or tags, and the result lists the files transferred, the downloadable files, and the
        /// tags or names.
        /// </summary>
        [XmlRpcMethod("InquireJobByName", Description = "Inquire providing specific file names")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string InquireJobByName(string token, string uniqueCallId, string jobId, string inquireData);

        [XmlRpcMethod("InquireJobByTag", Description = "Inquire providing tags")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string InquireJobByTag(string token, string uniqueCallId, string jobId, string inquireData);

        /// <summary>
        /// Any download from a remote submit host or staging directory happens inside this call,
        /// and its uniqueCallId lets CancelCall reach it.
        /// </summary>
        [XmlRpcMethod("FinalizeJob", Description = "Finalize a job.  Includes download from remote submit host or staging directory if needed")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string FinalizeJob(string token, string uniqueCallId, string jobId, string finalizeData);

        /// <summary>
        /// After a soft release, history may remain, yet status queries can report
        /// JobStatus.NotFound because queryable job information is gone.
        /// </summary>
        [XmlRpcMethod("ReleaseJob", Description = "Release a job.  Job history may be still available if 'soft' release.")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string ReleaseJob(string token, string uniqueCallId, string jobId, string releaseData);

        /// <summary>
        /// Returns the final status, the released flag and the command exit codes; call it once the
        /// job has completed and before ReleaseJob.
        /// </summary>
        [XmlRpcMethod("GetJobConclusionInformation", Description = "Gets information about a job after it has completed")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string GetJobConclusionInformation(string token, string jobId);

        /// <summary>
        /// Takes no token, like the management calls that follow.
        /// </summary>
        [XmlRpcMethod("GetRsmVersion", Description = "Returns the internal RSM version number.")]
        [return: XmlRpcReturnValue(Description = "internal RSM version number")]
        string GetRsmVersion();

        // Managements stuff
        [XmlRpcMethod("CancelCall", Description = "Cancel one of the method called with a uniqueCallId.")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string CancelCall(string uniqueCallId);

        /// <summary>
        /// Pairs with CancelCall: it dequeues the call with this id, and a call that was cancelled
        /// then yields a complete result.
        /// </summary>
        [XmlRpcMethod("CompleteCall", Description = "Mark method called with uniqueCallId as completed")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialized into appropriate result object")]
        string CompleteCall(string uniqueCallId);

        /// <summary>
        /// Same wire name and argument as the launcher's LaunchServo, so a proxy answers it too.
        /// </summary>
        [XmlRpcMethod("LaunchServo", Description = "Launch data management process")]
        [return: XmlRpcReturnValue(Description = "Return value is deserialize into result object")]
        string LaunchServo(string servoLaunchData);

        [XmlRpcMethod("PerformDiagnosticOperation", Description = "Performs a diagnostic operation")]
        [return: XmlRpcReturnValue(Description = "Returns the result of the operation")]
        string PerformDiagnosticOperation(string uniqueCallId, string diagnosticOperationType, string diagnosticOperationData);

        /// <summary>
        /// Each entry pairs an account name with its destinations, matching the CachedAccount list
        /// of IGetCachedAccountsResult.
        /// </summary>
        [XmlRpcMethod("GetCachedAccounts", Description = "Get list of cached accounts with associated queues.")]
        [return: XmlRpcReturnValue(Description = "Returns list of { accountName, destinations } objects")]
        string GetCachedAccounts();

        /// <summary>
        /// configurations is one string naming the cluster configurations to store the credentials
        /// for; ValidateCredentials later checks them for each configured queue, and
        /// ClearCredentials removes them by account.
        /// </summary>
        [XmlRpcMethod("CacheCredentials", Description = "Store user credentials for specified cluster configurations")]
        [return: XmlRpcReturnValue(Description = "Returns some confirmation")]
        string CacheCredentials(string accountName, string password, string configurations);

        [XmlRpcMethod("ValidateCredentials", Description = "Validate cached user credentials for specified queue.")]
        [return: XmlRpcReturnValue(Description = "Returns some confirmation")]
        string ValidateCredentials(string configuredQueue);

        [XmlRpcMethod("ClearCredentials", Description = "Remove user credentials from database.")]
        [return: XmlRpcReturnValue(Description = "Returns some confirmation")]
        string ClearCredentials(string account);

        /// <summary>
        /// The credential validator calls this on a freshly launched proxy and treats a successful
        /// result with data as proof that the credentials work.
        /// </summary>
        [XmlRpcMethod("GetClusterConfigurationsWithInformation", Description = "Returns Cluster Configurations with queue information.")]
        [return: XmlRpcReturnValue(Description = "List of ClusterConfigurationInformation objects.")]
        string GetClusterConfigurationsWithInformation();

        [XmlRpcMethod("GetClusterConfiguration", Description = "Get settings for a ClusterConfiguration.")]
        [return: XmlRpcReturnValue(Description = "Returns WebResult containing ClusterConfiguration object")]
        string GetClusterConfiguration(string clusterConfigurationName);

        /// <summary>
        /// Creates or updates from one serialized ClusterConfiguration string, while
        /// DeleteClusterConfiguration takes only the name.
        /// </summary>
        [XmlRpcMethod("AddOrUpdateClusterConfiguration", Description = "Update/Create settings for a ClusterConfiguration.")]
        [return: XmlRpcReturnValue(Description = "Returns WebResult")]
        string AddOrUpdateClusterConfiguration(string clusterConfiguration);

        [XmlRpcMethod("DeleteClusterConfiguration", Description = "Delete settings for a ClusterConfiguration.")]
        [return: XmlRpcReturnValue(Description = "Returns WebResult")]
        string DeleteClusterConfiguration(string clusterConfigurationName);

        [XmlRpcMethod("GetConfiguredQueues", Description = "Returns a list of the Configured Queues")]
        [return: XmlRpcReturnValue(Description = "List of ConfiguredQueue objects.")]
        string GetConfiguredQueues();

        /// <summary>
        /// The wire name is AddConfiguredQueue, not the .NET method name, so XML-RPC callers must
        /// send AddConfiguredQueue; it binds a configured queue name to a cluster configuration and
        /// a cluster queue.
        /// </summary>
        [XmlRpcMethod("AddConfiguredQueue", Description = "Add/Update Configured Queue.")]
        [return: XmlRpcReturnValue(Description = "Returns WebResult")]
        string AddOrUpdateConfiguredQueue(string configuredQueueName, string clusterConfigurationName, string clusterQueueName);

        [XmlRpcMethod("DeleteConfiguredQueue", Description = "Delete Configured Queue.")]
        [return: XmlRpcReturnValue(Description = "Returns WebResult")]
        string DeleteConfiguredQueue(string configuredQueueName);
    }
}
