using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Unmanaged
{
    /// <summary>
    /// The string based client calls offered to unmanaged (native) callers: job ids, statuses and
    /// lists travel as strings.
    /// </summary>
    public interface IUnmanagedClient
    {
        string GetAppSetting(string section, string name);
        /// <summary>
        /// Secure data comes in two forms: a wrapper, or a count and a char array for native
        /// callers.
        /// </summary>
        void SetSecureData(SecureStringWrapper data);
        bool SetSecureData(int count, char[] data);
        bool GetIsFileTransferRequired(string configuredQueue, string clientDirectory);
        bool CacheCredentials(string queue, string account);
        /// <summary>
        /// Here the secure data arrives as a plain string.
        /// </summary>
        bool CacheAccount(string queue, string account, string secureData);
        string VerifyCredentials(string queue, bool launchProxy, bool clearOnFailure);
        string ValidateJobName(string jobName);
        bool OpenPortalConnection(string url, string connectionName, string workspace, string account, bool closeExisting);
        string GetConfiguredQueueNames();
        /// <summary>
        /// The job definition arrives serialized and the job id returns as a string.
        /// </summary>
        string SubmitJob(string serializedFullJobDefinition);
        /// <summary>
        /// The polling period is given in seconds.
        /// </summary>
        void StartPolling(string jobId, int periodInSeconds);
        void StopPolling();
        void ReleaseJob(string jobId);
        void FinalizeJob(string jobId);
        void AbortJob(string jobId);
        void InterruptJob(string jobId);
        string GetJobStatus(string jobId);
        void SetEventCallback(IUnmanagedClientEventCallbacks callbacks);
        /// <summary>
        /// Undoes SetEventCallback.
        /// </summary>
        void ClearEventCallback();
        void InquireJobByTag(string jobId, string tag);
        void InquireJobByName(string jobId, string name);
        string GetClusterConfigurations();
        string GetQueueNames(string clusterConfiguration);
        void SetPortalConnectionName(string portalConnectionName);
        void ClearPortalConnectionName();
        string GetPortalConnectionNames();
        string GetPortalWorkspaceNames();
        string GetPortalWorkspaceNames(string connectionName);
        bool AreSubmitsPending();
        void CancelAllPendingSubmissions();
    }
}
