/*
 * Serves portal job, queue and configuration requests by forwarding them to an XML-RPC proxy and
 * launcher, adding the stored session token to most proxy calls. Job spaces are plain directory
 * paths on the local file system, so uploads and downloads are file copies between a job space
 * directory and a local path. Static settings read once from the launcher service configuration
 * can make selected calls throw on purpose or sleep after each transfer; they default to off.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.XmlRpc;
using CookComputing.XmlRpc;

namespace Melmedex.Rsm.Web.Portal.XmlRpc
{
    class XmlRpcPortalService : PortalServiceRawBase
    {
        /// <summary>
        /// The token comes from the raw factory: either the in-process identifier or the token
        /// returned when a proxy was launched.
        /// </summary>
        public XmlRpcPortalService(ILauncherXmlRpc launcherXmlRpc, IProxyXmlRpc xmlRcpApi, string token)
        {
            _launcherXmlRpc = launcherXmlRpc;
            _proxyXmlRpc = xmlRcpApi;
            _token = token;
        }

        //we have some debug options to straight inject errors and debug configurations - all of them should default to off/empty
        private static readonly string FileTransferTestRoot = AppSettingsConfiguration.LauncherServiceSettings.TryGet("DebugXmlRpcFileTransferTestRoot", (string) null);
        /// <summary>
        /// Milliseconds to sleep after each upload or download; 0 means no sleep.
        /// </summary>
        private static readonly int FileTransferTestDelayMs = AppSettingsConfiguration.LauncherServiceSettings.TryGet("DebugXmlRpcFileTransferTestDelayMs", 0);
        /// <summary>
        /// Each of these flags makes the matching method throw InvalidOperationException before
        /// doing any work when set.
        /// </summary>
        private static readonly bool ThrowDuringUpload = AppSettingsConfiguration.LauncherServiceSettings.TryGet("DebugXmlRpcThrowExceptionDuringUpload", false);
        private static readonly bool ThrowDuringDownload = AppSettingsConfiguration.LauncherServiceSettings.TryGet("DebugXmlRpcThrowExceptionDuringDownload", false);
        private static readonly bool ThrowDuringCreateJobSpace = AppSettingsConfiguration.LauncherServiceSettings.TryGet("DebugXmlRpcThrowExceptionDuringCreateJobSpace", false);
        private static readonly bool ThrowDuringCreateJob = AppSettingsConfiguration.LauncherServiceSettings.TryGet("DebugXmlRpcThrowExceptionDuringCreateJob", false);
        private static readonly bool ThrowDuringSubmitJob = AppSettingsConfiguration.LauncherServiceSettings.TryGet("DebugXmlRpcThrowExceptionDuringSubmitJob", false);


        private readonly IProxyXmlRpc _proxyXmlRpc;
        private readonly ILauncherXmlRpc _launcherXmlRpc;
        /// <summary>
        /// Passed as the first argument to the job calls; CancelCall, CompleteCall, GetRsmVersion
        /// and PerformDiagnosticOperation do not send it.
        /// </summary>
        private readonly string _token;

        #region ILauncherBehavior XmlRpc

        public override string GetRsmVersion()
        {
            return _proxyXmlRpc.GetRsmVersion();
        }

        public override string GetClusterConfigurations()
        {
            return _launcherXmlRpc.GetClusterConfigurations();
        }

        public override string GetQueues(string clusterConfiguration)
        {
            return _launcherXmlRpc.GetQueues(clusterConfiguration);
        }

        #endregion

        #region IJobBehavior XmlRpc

        /// <summary>
        /// The data argument is not forwarded; the proxy lists jobs for the token alone.
        /// </summary>
        public override string GetJobs(string data)
        {
            return _proxyXmlRpc.GetJobs(_token);
        }

        public override string GetJobInformation(string jobId)
        {
            return _proxyXmlRpc.GetJobInformation(_token, jobId);
        }

        public override string GetAllJobInformation()
        {
            return _proxyXmlRpc.GetAllJobInformation(_token);
        }

        #endregion

        #region IJobExecutionBehavior XmlRpc

        public override string GetClusterConfigurationsWithInformation()
        {
            return _launcherXmlRpc.GetClusterConfigurationsWithInformation();
        }

        public override string GetConfiguredQueues()
        {
            return _launcherXmlRpc.GetConfiguredQueues();
        }

        /// <summary>
        /// The job space id is not sent; the proxy only gets the token and the submit data.
        /// </summary>
        public override string CreateJob(string jobSpaceId, string rsmSubmitData)
        {
            if (ThrowDuringCreateJob)throw new InvalidOperationException("CreateJob failed");

            return _proxyXmlRpc.CreateJob(_token, rsmSubmitData);
        }

        public override string SubmitJob(string uniqueCallId, string jobSpaceId, string rsmPersistedJobId, string rsmSubmitData, IPortalSubmitData portalSubmitData)
        {
            if (ThrowDuringSubmitJob)throw new InvalidOperationException("SubmitJob failed");

            // A null call id is sent as an empty string, as in the other call-id methods here; the
            // job space id and portal submit data are not forwarded.
            return _proxyXmlRpc.SubmitJob(_token, uniqueCallId ?? "", rsmPersistedJobId, rsmSubmitData);
        }

        public override string GetJobStatuses(string uniqueCallId, string jobIdList, bool shallowQuery)
        {
            return _proxyXmlRpc.GetJobStatuses(_token, uniqueCallId ?? "", jobIdList, shallowQuery);
        }

        public override string GetJobStatus(string uniqueCallId, string jobSpaceId, string jobId)
        {
            return _proxyXmlRpc.GetJobStatus(_token, uniqueCallId ?? "", jobId);
        }

        public override string GetJobLog(string uniqueCallId, string jobSpaceId, string jobId, string getJobLogData)
        {
            return _proxyXmlRpc.GetJobLog(_token, uniqueCallId ?? "", jobId, getJobLogData);
        }

        public override string AddLogMessages(string jobSpaceId, string jobId, int msgType, string messageList)
        {
            return _proxyXmlRpc.AddLogMessages(_token, jobId, msgType, messageList);
        }

        public override string AbortJob(string uniqueCallId, string jobSpaceId, string jobId)
        {
            return _proxyXmlRpc.AbortJob(_token, uniqueCallId ?? "", jobId);
        }

        public override string InterruptJob(string uniqueCallId, string jobSpaceId, string jobId)
        {
            return _proxyXmlRpc.InterruptJob(_token, uniqueCallId ?? "", jobId);
        }

        public override string InquireJobByName(string uniqueCallId, string jobSpaceId, string jobId, string inquireData)
        {
            return _proxyXmlRpc.InquireJobByName(_token, uniqueCallId ?? "", jobId, inquireData);
        }

        public override string InquireJobByTag(string uniqueCallId, string jobSpaceId, string jobId, string inquireData)
        {
            return _proxyXmlRpc.InquireJobByTag(_token, uniqueCallId ?? "", jobId, inquireData);
        }

        public override string FinalizeJob(string uniqueCallId, string jobSpaceId, string jobId, string finalizeData)
        {
            // The result has three possible outcomes: the finalize response when it failed, the
            // finalize response again when the follow-up conclusion request succeeds, or the
            // conclusion response when that request fails.
            var finalizeJob = _proxyXmlRpc.FinalizeJob(_token, uniqueCallId ?? "", jobId, finalizeData);

            //Finalize only contains status and canonical status, everything else will be null
            var result = Serializer.DeserializeWebResult<FinalizeResult, IFinalizeResult>(finalizeJob);
            if (!result.Successful())
            {
                return finalizeJob;
            }

            //This additional request (normally done by ToolKit) of JobConclusionInformation sets session state data for the job
            //which is what allows the below call of GetJobConclusionInformation to function
            var jci = _proxyXmlRpc.GetJobConclusionInformation(_token, jobId);
            var jciResult = Serializer.DeserializeWebResult<JobConclusionInformation, IJobConclusionInformation>(jci);

            if (jciResult.Successful())
            {
                return finalizeJob;
            }

            return jci;
        }

        public override string ReleaseJob(string uniqueCallId, string jobSpaceId, string jobId, string releaseData)
        {
            return _proxyXmlRpc.ReleaseJob(_token, uniqueCallId ?? "", jobId, releaseData);
        }

        public override string GetJobConclusionInformation(string jobSpaceId, string jobId)
        {
            return _proxyXmlRpc.GetJobConclusionInformation(_token, jobId);
        }

        #endregion


        #region XmlRpcCallManagement

        /// <summary>
        /// Cancel and complete work on the call id alone, without the session token.
        /// </summary>
        public override string CancelCall(string uniqueCallId)
        {
            return _proxyXmlRpc.CancelCall(uniqueCallId);
        }

        public override string CompleteCall(string uniqueCallId)
        {
            return _proxyXmlRpc.CompleteCall(uniqueCallId);
        }

        #endregion

        /// <summary>
        /// The job space id is treated as a directory path and deleted recursively with all its
        /// contents; if the directory is absent nothing happens.
        /// </summary>
        public override void ReleaseJobSpace(string jobSpaceId)
        {
            if (Directory.Exists(jobSpaceId))
            {
                Directory.Delete(jobSpaceId,true);
            }
        }

        #region IFileTransferStrategy
        /// <summary>
        /// The client directory must already contain the marker file or this throws. Without a test
        /// root the id is null and the client directory is used as the working path. With a test
        /// root, for example one that expands to a scratch folder, a randomly named subdirectory is
        /// created there and becomes both the id and the working path.
        /// </summary>
        public override IJobSpaceCreationResult CreateJobSpace(IJobSpaceCreationData data)
        {
            string currentJobspaceId;
            if(ThrowDuringCreateJobSpace)throw new InvalidOperationException("Failed to CreateJobSpace");

            var markerFilePath = Path.Combine(data.ClientDirectory, data.MarkerName);
            if(!File.Exists(markerFilePath))
            {
                throw new InvalidOperationException(SystemMessage.Format("XmlRpc PortalService should always be able to see the client directory, but it could not find : {0}", markerFilePath));
            }

            currentJobspaceId = FileTransferTestRoot;
            if(!string.IsNullOrEmpty(currentJobspaceId))
            {
                // Environment variables in the configured root are expanded before the existence
                // check, and a root that does not exist throws rather than being created.
                currentJobspaceId = PathHelper.ExpandEnvironmentVariables(currentJobspaceId, true);
                if(!Directory.Exists(currentJobspaceId))
                {
                    throw new InvalidOperationException("XmlRpcFileTransferTestRoot resolves to nonexistant directory");
                }
                currentJobspaceId = Path.Combine(currentJobspaceId, Path.GetRandomFileName());
                Directory.CreateDirectory(currentJobspaceId);
            }


            // The second argument is true only when no test root produced an id. The ?? falls back
            // to the client directory only on null, so an empty test root setting passes an empty
            // string through.
            return new JobSpaceCreationResult(currentJobspaceId, string.IsNullOrEmpty(currentJobspaceId), currentJobspaceId ?? data.ClientDirectory);
        }

        #endregion

        /// <summary>
        /// Runs the full CreateJobSpace, so it throws when the marker file is missing and creates a
        /// directory whenever a test root is set.
        /// </summary>
        public override bool CheckClientDirectoryVisibility(IJobSpaceCreationData data)
        {
            var result = CreateJobSpace(data);
            return result.CanSeeClientWorkingDirectory;
        }

        /// <summary>
        /// The wait handle is not consulted; the copy runs to completion and overwrites any
        /// existing destination file.
        /// </summary>
        public override void UploadFile(string jobSpaceId, string sourceLocalFilePath, string destinationRelativeFilePath, WaitHandle cancHandle)
        {
            if (string.IsNullOrEmpty(jobSpaceId)) throw new ArgumentNullException(nameof(jobSpaceId));
            // If the relative path is rooted, Path.Combine returns it unchanged and the job space
            // id is ignored.
            var destinationAbs = Path.Combine(jobSpaceId, destinationRelativeFilePath);

            if (ThrowDuringUpload) throw new InvalidOperationException(SystemMessage.Format("Failed to upload {0} to {1}", sourceLocalFilePath, destinationAbs));

            //this assumes the paths are legit, in this XmlRpc_UseInProcessMode it will not transfer to other machines.
            var destinationFileParent = Path.GetDirectoryName(destinationAbs);
            // Missing parent directories are created so nested relative paths can be written.
            if(!Directory.Exists(destinationFileParent))
            {
                Directory.CreateDirectory(destinationFileParent);
            }
            File.Copy(sourceLocalFilePath, destinationAbs, true);

            if(FileTransferTestDelayMs != 0)
            {
                Thread.Sleep(FileTransferTestDelayMs);
            }
        }

        /// <summary>
        /// The wait handle is not consulted; the copy overwrites an existing local file after
        /// creating its parent directory.
        /// </summary>
        public override void DownloadFile(string jobSpaceId, string sourceRelativeFilePath, string destinationLocalFilePath, WaitHandle cancHandle)
        {
            if (string.IsNullOrEmpty(jobSpaceId)) throw new ArgumentNullException(nameof(jobSpaceId));

            var sourceAbs = Path.Combine(jobSpaceId, sourceRelativeFilePath);

            if (ThrowDuringDownload) throw new InvalidOperationException(SystemMessage.Format("Failed to download {0} to {1}", sourceAbs, destinationLocalFilePath));

            //this assumes the paths are legit, in this XmlRpc_UseInProcessMode it will not transfer to other machines.
            var destinationFileParent = Path.GetDirectoryName(destinationLocalFilePath);
            if(!Directory.Exists(destinationFileParent))
            {
                Directory.CreateDirectory(destinationFileParent);
            }
            File.Copy(sourceAbs, destinationLocalFilePath, true);

            if(FileTransferTestDelayMs != 0)
            {
                Thread.Sleep(FileTransferTestDelayMs);
            }
        }

        /// <summary>
        /// The call id is forwarded as given, with no empty-string substitution and no token.
        /// </summary>
        public override string PerformDiagnosticOperation(string uniqueCallId, string diagnosticOperationType, string diagnosticOperationData)
        {
            return _proxyXmlRpc.PerformDiagnosticOperation(uniqueCallId, diagnosticOperationType, diagnosticOperationData);
        }
    }
}
