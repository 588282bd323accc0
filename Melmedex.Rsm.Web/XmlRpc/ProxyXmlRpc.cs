/*
 * Runs an XML-RPC listener that lets remote clients create, submit, watch, stop, finalize and
 * release jobs, read job logs and reports, cache and check credentials, edit cluster
 * configurations and queues, and start a servo process; each interface method answers with a
 * serialized WebResult string. Each public method hands a private Ex method to a CatchAllInvoke
 * overload, which turns exceptions into failure results. Most Ex methods validate the token,
 * decode the persisted job id, log the call, use one of three lazily created job clients and block
 * on an async result. A call with a unique call id registers that async result in
 * _cancellableCalls so CancelCall can cancel it. A cancel that arrives before registration goes
 * into _blockedCalls, and the later call then returns Cancelled without running; both collections
 * are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.GeneralUtilities.Strings;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using CookComputing.XmlRpc;
using System.Linq;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities.Credentials;
using JobLog = Melmedex.Rsm.ManagementUtilities.Log.JobLog;
using Message = Melmedex.Rsm.Utilities.Locale.Message;
using PasswordEntry = Melmedex.Rsm.Utilities.Credentials.PasswordEntry;
using ProcessUtilities = Melmedex.Rsm.Utilities.ProcessUtils.ProcessUtilities;
using PlatformHelper = Melmedex.Rsm.Utilities.PlatformHelper;
using XmlRpcUtilities = Melmedex.Rsm.Web.XmlRpc.XmlRpcUtilities;
using IFinalizeResult = Melmedex.Rsm.Web.Data.Results.IFinalizeResult;
using IPasswordCache = Melmedex.Rsm.CredentialManagement.IBasicCredentialCache;
using PasswordCacheFactory = Melmedex.Rsm.CredentialManagement.CredentialCacheFactory;

namespace Melmedex.Rsm.Web.XmlRpc
{
	#region XmlRpc Proxy Server

	public partial class ProxyXmlRpc : XmlRpcListener, IProxyXmlRpc
	{
		#region Fields

		/// <summary>
		/// Used as the service identifier and as the path segment of the listener address, so
		/// changing it changes the URL that clients must use.
		/// </summary>
		private const string ServiceName = "UserProxy";

		/// <summary>
		/// Read once when the type is initialised and defaults to true. When false, ValidateToken
		/// still touches the activity tracker but accepts any token, including an empty one.
		/// </summary>
		internal static bool TokenVerification =
			ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.TryGet("TokenVerification", defaultValue: true);

		/// <summary>
		/// Prepended to each message that AddLogMessagesEx writes into a job log. It defaults to
		/// null, and concatenating null with a string in C# leaves the message unchanged.
		/// </summary>
		internal static string PortalMessagePrefix = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.TryGet("ProxyXmlRpcLogMessagePrefix", defaultValue: (string)null);

		/// <summary>
		/// Backing fields for the lazily created job clients; the internal setters let another
		/// client instance be put in place of the default.
		/// </summary>
		private JobSubmitClient _submitClient;
		private JobRuntimeClient _runtimeClient;
		private JobFinalizeClient _finalizeClient;     

		/// <summary>
		/// Stored as ClientDataStore when the submit data carries no portal data. GetJobsEx and
		/// DoGetJobInformation skip jobs whose ClientDataStore is empty, so without this marker
		/// jobs created with no portal data would not be listed.
		/// </summary>
		internal const string PortalUiJobMarker = "Portal UI Job";

		/// <summary>
		/// Maps a client's unique call id to the async operation that call is waiting on.
		/// CancelCallEx uses it to find that operation. Its instance is also the lock object for
		/// _blockedCalls.
		/// </summary>
		private readonly Dictionary<string, ManagementUtilities.ICancellableAsyncResult> _cancellableCalls = new Dictionary<string, ManagementUtilities.ICancellableAsyncResult>();
		/// <summary>
		/// Call ids that were cancelled before any operation was registered under them; IsBlocked
		/// checks this set so the matching call returns Cancelled instead of running.
		/// </summary>
		private readonly HashSet<string> _blockedCalls = new HashSet<string>();
		#endregion

		#region Public

		public ProxyXmlRpc()
		{}

		public static string FormatServiceAddress(string machine, int port, bool secure)
		{
			string protocol = secure ? "https" : "http";
			return string.Format(CultureInfo.InvariantCulture, "{3}://{0}:{1}/{2}/", machine, port, ServiceName, protocol);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Passed to each job client when it is first created and to every ConfigurationManager
		/// built here. Set it before the first client is read, because a client keeps the directory
		/// it was built with.
		/// </summary>
		internal string ConfigurationStorageDirectory { get; set; }

		/// <summary>
		/// Built on first read from the current ConfigurationStorageDirectory and then reused for
		/// every later call.
		/// </summary>
		internal JobSubmitClient SubmitClient
		{
			get
			{
				if (_submitClient == null)
				{
					_submitClient = new JobSubmitClient(ConfigurationStorageDirectory);
				}
				return _submitClient;
			}
			set { _submitClient = value; }
		}

		/// <summary>
		/// Built on first read in the same way as SubmitClient; used for job ids, definitions,
		/// status, logs, inquiries and stop requests.
		/// </summary>
		internal JobRuntimeClient RuntimeClient
		{
			get
			{
				if (_runtimeClient == null)
				{
					_runtimeClient = new JobRuntimeClient(ConfigurationStorageDirectory);
				}
				return _runtimeClient;
			}
			set { _runtimeClient = value; }
		}

		/// <summary>
		/// Built on first read in the same way; used by finalize, release and final-status calls.
		/// </summary>
		internal JobFinalizeClient FinalizeClient
		{
			get
			{
				if (_finalizeClient == null)
				{
					_finalizeClient = new JobFinalizeClient(ConfigurationStorageDirectory);
				}
				return _finalizeClient;
			}
			set { _finalizeClient = value; }
		}
		#endregion

		#region Base class overrides

		protected override string ServiceIdentifier()
		{
			return ServiceName;
		}

		protected override string FormatServicePrefix(string machine, int port, bool secure)
		{
			return FormatServiceAddress(machine, port, secure);
		}

		/// <summary>
		/// Sends openContexts GetRsmVersion requests to the listener's own URL, using the one
		/// method that needs no token. With openContexts 3 the loop sends three requests; zero or a
		/// negative count sends none.
		/// </summary>
		protected override void ClearRequests(Uri url, int openContexts)
		{
			// Curiously, with xml-rpc.net there is no other way than to load an additional proxy object to achieve the connection.

			IProxyXmlRpcClient proxy = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
			proxy.Url = url.OriginalString;
			proxy.XmlEncoding = Encoding.UTF8;
			for (int i = openContexts; i > 0; i--)
			{
				proxy.GetRsmVersion();
			}
		}
		#endregion

		#region Proxy interface Impl
		/// <summary>
		/// Uses the overload without a call id, so this method is never blocked and never registers
		/// for cancellation.
		/// </summary>
		public string GetRsmVersion()
		{
			return CatchAllInvoke(GetRsmVersionEx);
		}

		public string GetJobs(string token)
		{
			return CatchAllInvoke(() => GetJobsEx(token));
		}

		public string GetJobInformation(string token, string jobId)
		{
			return CatchAllInvoke(() => GetJobInformationEx(token, jobId));
		}

		public string GetAllJobInformation(string token)
		{
			return CatchAllInvoke(() => GetAllJobInformationEx(token));
		}

		public string CreateJob(string token, string rsmSubmitData)
		{
			// Submit through job portal never runs a validation step.
			return CreateJob(token, rsmSubmitData, false);
		}

		/// <summary>
		/// Lets callers inside the assembly ask for a validation run, which the public overload
		/// always sets to false.
		/// </summary>
		internal string CreateJob(string token, string rsmSubmitData, bool validation)
		{
			return CatchAllInvoke(() => CreateJobEx(token, rsmSubmitData, validation));
		}

		/// <summary>
		/// The call id goes to CatchAllInvoke so a call cancelled early is answered as Cancelled,
		/// and so its registration is removed once the call ends.
		/// </summary>
		public string SubmitJob(string token, string uniqueCallId, string jobId, string rsmSubmitData)
		{
			return CatchAllInvoke(uniqueCallId, () => SubmitJobEx(token, uniqueCallId, jobId, rsmSubmitData));
		}

		public string GetJobStatus(string token, string uniqueCallId, string jobId)
		{
			return CatchAllInvoke(uniqueCallId, () => GetJobStatusEx(token, uniqueCallId, jobId));
		}

		public string GetJobStatuses(string token, string uniqueCallId, string jobIdList, bool shallowQuery)
		{
			return CatchAllInvoke(uniqueCallId, () => GetJobStatusesEx(token, uniqueCallId, jobIdList, shallowQuery));
		}

		public string GetJobLog(string token, string uniqueCallId, string jobId, string getJobLogData)
		{
			return CatchAllInvoke(() => GetJobLogEx(token, jobId, getJobLogData));
		}

		/// <summary>
		/// Passing a null call id selects the tuple overload while making IsBlocked return false
		/// and RemoveCancellableCall return at once.
		/// </summary>
		public string AddLogMessages(string token, string jobId, int messageType, string messages)
		{
			return CatchAllInvoke(null, () => AddLogMessagesEx(token, jobId, messageType, messages));
		}

		public string GetJobReport(string token, string jobId, string saveJobReportData)
		{
			return CatchAllInvoke(() => GetJobReportEx(token, jobId, saveJobReportData));
		}

		public string AbortJob(string token, string uniqueCallId, string jobId)
		{
			return CatchAllInvoke(uniqueCallId, () => AbortJobEx(token, uniqueCallId, jobId));
		}

		public string InterruptJob(string token, string uniqueCallId, string jobId)
		{
			return CatchAllInvoke(uniqueCallId, () => InterruptJobEx(token, uniqueCallId, jobId));
		}

		public string InquireJobByName(string token, string uniqueCallId, string jobId, string inquireData)
		{
			return CatchAllInvoke(uniqueCallId, () => InquireJobByNameEx(token, uniqueCallId, jobId, inquireData));
		}

		public string InquireJobByTag(string token, string uniqueCallId, string jobId, string inquireData)
		{
			return CatchAllInvoke(uniqueCallId, () => InquireJobByTagEx(token, uniqueCallId, jobId, inquireData));
		}

		public string FinalizeJob(string token, string uniqueCallId, string jobId, string finalizeData)
		{
			return CatchAllInvoke(uniqueCallId, () => FinalizeJobEx(token, uniqueCallId, jobId, finalizeData));
		}

		public string ReleaseJob(string token, string uniqueCallId, string jobId, string releaseData)
		{
			return CatchAllInvoke(uniqueCallId, () => ReleaseJobEx(token, uniqueCallId, jobId, releaseData));
		}

		public string GetJobConclusionInformation(string token, string jobId)
		{
			return CatchAllInvoke(() => GetJobConclusionInformationEx(token, jobId));
		}

		/// <summary>
		/// CancelCall and CompleteCall use overloads without a call id. Otherwise the finally step
		/// would remove the blocked entry that CancelCallEx has just added.
		/// </summary>
		public string CancelCall(string uniqueCallId)
		{
			return CatchAllInvoke(() => CancelCallEx(uniqueCallId));
		}

		public string CompleteCall(string uniqueCallId)
		{
			return CatchAllInvoke(() => CompleteCallEx(uniqueCallId));
		}

		public string LaunchServo(string servoLaunchData)
		{
			return CatchAllInvoke(() => LaunchServoEx(servoLaunchData));
		}

		/// <summary>
		/// The call id only enables the blocked check and cleanup here;
		/// PerformDiagnosticOperationEx registers nothing that could be cancelled.
		/// </summary>
		public string PerformDiagnosticOperation(string uniqueCallId, string diagnosticOperationType, string diagnosticOperationData)
		{
			return CatchAllInvoke(uniqueCallId, () => PerformDiagnosticOperationEx(diagnosticOperationType, diagnosticOperationData));
		}

		public string GetCachedAccounts()
		{
			return CatchAllInvoke(GetCachedAccountsEx);
		}

		/// <summary>
		/// The password reaches CacheCredentialsEx as plain text in the XML-RPC request and is
		/// wrapped there before it is cached.
		/// </summary>
		public string CacheCredentials(string accountName, string password, string configurations)
		{
			return CatchAllInvoke(
				() => CacheCredentialsEx(accountName, password, configurations)
			);
		}

		public string ValidateCredentials(string configuredQueue)
		{
			return CatchAllInvoke(
				() => ValidateCredentialsEx(configuredQueue)
			);
		}

		public string ClearCredentials(string account)
		{
			return CatchAllInvoke(
				() => ClearCredentialsEx(account)
			);
		}

		/// <summary>
		/// The configuration read calls are handled by the static helpers in LauncherXmlRpc, given
		/// the same storage directory that this listener uses.
		/// </summary>
		public string GetClusterConfigurationsWithInformation()
		{
			return CatchAllInvoke(() => LauncherXmlRpc.GetClusterConfigurationsWithInformationEx(ConfigurationStorageDirectory));
		}

		public string GetClusterConfiguration(string clusterConfigurationName)
		{
			return CatchAllInvoke(() => LauncherXmlRpc.GetClusterConfigurationEx(ConfigurationStorageDirectory,
				clusterConfigurationName));
		}

		public string AddOrUpdateClusterConfiguration(string clusterConfiguration)
		{
			return CatchAllInvoke(() => AddOrUpdateClusterConfigurationEx(clusterConfiguration));
		}

		public string DeleteClusterConfiguration(string clusterConfigurationName)
		{
			return CatchAllInvoke(() => DeleteClusterConfigurationEx(clusterConfigurationName));
		}

		public string GetConfiguredQueues()
		{
			return CatchAllInvoke(() => LauncherXmlRpc.GetConfiguredQueuesEx(ConfigurationStorageDirectory));
		}

		public string AddOrUpdateConfiguredQueue(string configuredQueueName, string clusterConfigurationName, string clusterQueueName)
		{
			return CatchAllInvoke(() => AddOrUpdateConfiguredQueueEx(configuredQueueName, clusterConfigurationName, clusterQueueName));
		}

		public string DeleteConfiguredQueue(string configuredQueueName)
		{
			return CatchAllInvoke(() => DeleteConfiguredQueueEx(configuredQueueName));
		}

		#endregion Proxy interface Impl

		#region Proxy Implementations

		/// <summary>
		/// Touches the activity tracker like the token-checked calls, but this method does no token
		/// check.
		/// </summary>
		private static WebResult<IWebVersionInfo> GetRsmVersionEx()
		{
			ProcessActivityTracker.Touch();
			return WebResult.Create<IWebVersionInfo>(new WebVersionInfo(ApplicationConfiguration.VersionInfo.Version));
		} // GetRsmVersion


		/// <summary>
		/// Lists every job and keeps only those with client data. Each kept job is returned as its
		/// persistable id paired with that data.
		/// </summary>
		private WebResult<ReadOnlyCollection<IWebJobId>> GetJobsEx(string token)
		{
			ValidateToken(token);
			LogXmlRpcCall("GetJobs");

			// The ids are copied into a list before the loop, which then calls the runtime client
			// again for each job definition.
			var jobIds = RuntimeClient.GetAllJobs().ToList();
			var results = new List<IWebJobId>();
			foreach (var jobId in jobIds)
			{
				var jobDef = RuntimeClient.GetJobDefinition(jobId);

				// If it doesn't have any data it is an internal job.
				if (string.IsNullOrEmpty(jobDef.ClientDataStore)) continue;

				// Wrap the Id and the PortalData. Callers of GetJobs will unwrap the pair of values using the WebJobId class.
				results.Add(new WebJobId(jobId.PersistableId, jobDef.ClientDataStore));
			}
			return WebResult.Create(results.AsReadOnly());
		}

		/// <summary>
		/// Has no token check of its own; DoGetJobInformation validates the token for each job. A
		/// job that disappears between listing and lookup raises JobNotFoundException and is
		/// skipped. Jobs with no portal data come back as null and are skipped too.
		/// </summary>
		private WebResult<ReadOnlyCollection<IJobInformation>> GetAllJobInformationEx(string token)
		{
			LogXmlRpcCall("GetAllJobInformation");

			var jobIds = RuntimeClient.GetAllJobs().ToList();
			var results = new List<IJobInformation>();
			foreach (var jobId in jobIds)
			{
				try
				{
					var jobInformation = DoGetJobInformation(token, jobId);
					if (jobInformation != null)
					{
						results.Add(jobInformation);
					}
				}
				catch (ManagementUtilities.Jobs.JobNotFoundException )
				{

				}
			}
			return WebResult.Create(results.AsReadOnly());
		}

		/// <summary>
		/// This wrapper pattern repeats throughout: the tuple carries the ObscureMethod that
		/// decoded the input, so CatchAllInvoke serializes the result the same way.
		/// </summary>
		private Tuple<WebResult<IJobInformation>, ObscureMethod> GetJobInformationEx(string token, string persistedJobId)
		{
			ObscureMethod methodUsed;
			var webResult = GetJobInformationEx(token, persistedJobId, out methodUsed);
			return new Tuple<WebResult<IJobInformation>, ObscureMethod>(webResult, methodUsed);
		}

		private WebResult<IJobInformation> GetJobInformationEx(string token, string persistedJobId, out ObscureMethod methodUsed)
		{
			// Unobscure decodes the client's persisted id and reports the decoding method used;
			// ResumeJobId rebuilds the job id from the decoded string.
			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("GetJobInformation {0}", jobId.RealId);

			var jobInformation = DoGetJobInformation(token, jobId);
			if (jobInformation == null)
			{
				// DoGetJobInformation returns null for jobs with no client data, so a lookup of
				// such a job reports a failure rather than an empty result.
				return WebResult.CreateFailure<IJobInformation>(Message.Format("Failed to retrieve Job information."));
			}
			return WebResult.Create(jobInformation);
		}

		private Tuple<WebResult<string>, ObscureMethod> CreateJobEx(string token, string rsmSubmitData, bool validation)
		{
			ObscureMethod methodUsed;
			var result = CreateJobEx(token, rsmSubmitData, validation, out methodUsed);
			return new Tuple<WebResult<string>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// Checks the token, decodes the submit data, builds and creates the job definition, and
		/// returns the new job's persistable id. The validation flag is passed on unchanged to
		/// SubmitClient.CreateJob.
		/// </summary>
		private WebResult<string> CreateJobEx(string token, string rsmSubmitData, bool validation, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			RsmSubmitData submitData = Serializer.Deserialize<RsmSubmitData>(rsmSubmitData, out methodUsed);

			try
			{
				var jobDefinition = JobDefinitionFromSubmitData(submitData);
				if (string.IsNullOrEmpty(jobDefinition.ClientDataStore))
				{
					jobDefinition.ClientDataStore = PortalUiJobMarker;
				}

				var jobId = SubmitClient.CreateJob(jobDefinition, validation);

				LogXmlRpcCall("CreateJob {0}", jobId.InternalId);

				return WebResult.Create(jobId.PersistableId);
			}
			catch (AggregateException aex)
			{
				if (!aex.Contains(out ManagementUtilities.Jobs.JobOperationException exception))
				{
					throw;
				}
				return new WebResult<string>(ServiceCallOutcome.Exception, "Exception during job create", exception, exception.JobId.PersistableId);
			}
			catch (ManagementUtilities.Jobs.JobOperationException exception)
			{
				return new WebResult<string>(ServiceCallOutcome.Exception, "Exception during job create", exception, exception.JobId.PersistableId);
			}
		}

		private Tuple<WebResult<string>, ObscureMethod> SubmitJobEx(string token, string uniqueCallId, string persistedJobId, string rsmSubmitData)
		{
			ObscureMethod methodUsed;
			var result = SubmitJobEx(token, uniqueCallId, persistedJobId, rsmSubmitData, out methodUsed);
			return new Tuple<WebResult<string>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// methodUsed is set first by Unobscure and then by Deserialize, so the response is encoded
		/// by the method that decoded the submit data.
		/// </summary>
		private WebResult<string> SubmitJobEx(string token, string uniqueCallId, string persistedJobId, string rsmSubmitData, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("SubmitJob {0}", jobId.InternalId);

			// Pull out the RSM submit data to get to the PortalData, which will typically contains the URL
			var submitData = Serializer.Deserialize<RsmSubmitData>(rsmSubmitData, out methodUsed);

			if (submitData.PortalData == null)
			{
				LogXmlRpcCall("Job submitted from EKM Web UI");
			}

			// waits for the completion of the operation
			var submitResultAsync = SubmitClient.SubmitJobAsync(jobId);
			// The call is registered before the wait starts, so a CancelCall made during the wait
			// can find and cancel this submit.
			AddCancellableCall(uniqueCallId, submitResultAsync);
			try
			{
				// Blocks until the submit ends; the result is Success, Failed, or otherwise
				// reported as Cancelled, each carrying the job's persistable id.
				var result = submitResultAsync.WaitUntilDone();

				if (result.Success)
				{
					return WebResult.Create(result.JobId.PersistableId);
				}
				if (result.Failed)
				{
					return new WebResult<string>(ServiceCallOutcome.Failure, "Job submit failed", result.JobId.PersistableId);
				}
				return new WebResult<string>(ServiceCallOutcome.Cancelled, "Job submit cancelled", result.JobId.PersistableId);
			}
			catch (AggregateException aex)
			{
				if (!aex.Contains(out ManagementUtilities.Jobs.JobOperationException exception))
				{
					throw;
				}
				return new WebResult<string>(ServiceCallOutcome.Exception, exception.MessagesToString(), exception, exception.JobId.PersistableId);

			}
			catch (ManagementUtilities.Jobs.JobOperationException exception)
			{
				return new WebResult<string>(ServiceCallOutcome.Exception, exception.MessagesToString(), exception, exception.JobId.PersistableId);
			}
		}

		/// <summary>
		/// Turns the client's submit data into a job definition. Input patterns become Upload
		/// searches and output patterns become Download searches, each keeping its tag.
		/// </summary>
		private ManagementUtilities.Jobs.JobDefinition JobDefinitionFromSubmitData(RsmSubmitData submitData)
		{
			FileHandlingDefinition fileHandlingDefinition = new FileHandlingDefinition(
				submitData.AutomaticInputs,
				submitData.AutomaticOutputs)
			{
				SnapshotInitialDirectoryContents = submitData.CaptureClientDirectoryInitialContents,
			};

			foreach (var fileSearchDefinition in submitData.Inputs)
			{
				fileHandlingDefinition.AddSearchDefinition(
					new Utilities.FileSearchDefinition(fileSearchDefinition.SearchPattern, FileTransferDirection.Upload, fileSearchDefinition.Tag));
			}

			foreach (var fileSearchDefinition in submitData.Outputs)
			{
				fileHandlingDefinition.AddSearchDefinition(
					new Utilities.FileSearchDefinition(fileSearchDefinition.SearchPattern, FileTransferDirection.Download, fileSearchDefinition.Tag));
			}

			ManagementUtilities.Jobs.JobDefinition jobDefinition =
				new ManagementUtilities.Jobs.JobDefinition
				{
					DisplayName = submitData.DisplayName,
					ClientDirectory = submitData.ClientDirectory,
					ClientDataStore = submitData.PortalData,
					CommandsXmlFileName = submitData.CommandsXmlFileName,
					JobType = submitData.JobType,
					JobName = submitData.JobName,
					Template = submitData.TemplateFileName,
					FileHandlingDefinition = fileHandlingDefinition,
				};

			jobDefinition.AddOrUpdateEnvironmentVariables(submitData.EnvironmentVariables);

			// If the named queue is unknown, the InvalidOperationException is not caught by
			// CreateJobEx, so CatchAllInvoke turns it into an exception result.
			var cq = SubmitClient.GetQueue(submitData.ConfiguredQueue);
			if (cq == null)
			{
				throw new InvalidOperationException("ConfiguredQueue was not found");
			}
			jobDefinition.Queue = cq;
			return jobDefinition;
		}

		private Tuple<WebResult<IJobState>, ObscureMethod> GetJobStatusEx(string token, string uniqueCallId, string persistedJobId)
		{
			ObscureMethod methodUsed;
			var result = GetJobStatusEx(token, uniqueCallId, persistedJobId, out methodUsed);
			return new Tuple<WebResult<IJobState>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// A JobNotFoundException wrapped in an AggregateException during the status request gives
		/// a successful NotFound state. An unwrapped one, or one raised by ResumeJobId, reaches
		/// CatchAllInvoke and is reported as "Job was not found".
		/// </summary>
		private WebResult<IJobState> GetJobStatusEx(string token, string uniqueCallId, string persistedJobId, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("GetJobStatus {0}", jobId.RealId);

			ManagementUtilities.Jobs.IStatusResult result;
			try
			{
				var statusAsync = RuntimeClient.GetStatusAsync(jobId);
				AddCancellableCall(uniqueCallId, statusAsync);
				// waits for the completion of the operation
				result = statusAsync.WaitUntilDone();
			}
			catch (AggregateException aex)
			{
				if (aex.Contains(out ManagementUtilities.Jobs.JobNotFoundException exception))
				{
					return WebResult.Create<IJobState>(new JobState(JobStatus.NotFound, false));
				}
				throw;
			}

			// Success is mapped to a web state that includes the released flag; Failed becomes a
			// failure result and anything else becomes Cancelled.
			if (result.Success)
			{
				return WebResult.Create<IJobState>(ConvertJobStatusToWebStatus(result));
			}
			if (result.Failed)
			{
				return WebResult.CreateFailure<IJobState>("Failed to get job status");
			}

			return WebResult.CreateCancelled<IJobState>();
		}

		private Tuple<WebResult<ReadOnlyCollection<SerializableTuple<IWebJobId, IJobState>>>, ObscureMethod> GetJobStatusesEx(string token, string uniqueCallId, string jobIdList, bool shallowQuery)
		{
			ObscureMethod methodUsed;
			var result = GetJobStatusesEx(token, uniqueCallId, jobIdList, shallowQuery, out methodUsed);
			return new Tuple<WebResult<ReadOnlyCollection<SerializableTuple<IWebJobId, IJobState>>>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// The id list is decoded as a whole, and each entry is handed to ResumeJobId without
		/// Unobscure. shallowQuery is passed to the runtime client for the batch.
		/// </summary>
		private WebResult<ReadOnlyCollection<SerializableTuple<IWebJobId, IJobState>>> GetJobStatusesEx(string token, string uniqueCallId, string serializeIdList, bool shallowQuery, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			LogXmlRpcCall("GetJobStatuses");

			var jobIds = Serializer.DeserializeCollection(serializeIdList, out methodUsed);
			var ids = jobIds.Select(persistedJobId => RuntimeClient.ResumeJobId(persistedJobId)).ToList();

			var batchAsync = RuntimeClient.GetStatusesAsync(ids, shallowQuery);
			AddCancellableCall(uniqueCallId, batchAsync);
			// waits for the completion of the operation
			var results = batchAsync.WaitUntilDone();

			var outResults = new List<SerializableTuple<IWebJobId, IJobState>>();
			foreach (var result in results)
			{
				// A job whose definition is gone is still returned, with a null ClientDataStore,
				// so the output keeps one entry for each status result.
				ManagementUtilities.Jobs.JobDefinition jobDefinition = null;
				try
				{
					jobDefinition = RuntimeClient.GetJobDefinition(result.Item1);
				}
				catch (ManagementUtilities.Jobs.JobNotFoundException ex)
				{
					LogXmlRpcCall(LogLevel.Debug, "Job {0} was not found", ex.JobId);
				}

				var id = new WebJobId(result.Item1.PersistableId, jobDefinition?.ClientDataStore);
				outResults.Add(new SerializableTuple<IWebJobId, IJobState>(id, ConvertJobStatusToWebStatus(result.Item2)));
			}
			return WebResult.Create(outResults.AsReadOnly());
		}

		private Tuple<WebResult<IGetJobLogResult>, ObscureMethod> GetJobLogEx(string token, string persistedJobId, string getJobLogData)
		{
			ObscureMethod methodUsed;
			var result = GetJobLogEx(token, persistedJobId, getJobLogData, out methodUsed);
			return new Tuple<WebResult<IGetJobLogResult>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// Returns the log incrementally: the client sends the last write time, size and position
		/// it holds, and gets the new messages plus an updated state to send next time.
		/// </summary>
		private WebResult<IGetJobLogResult> GetJobLogEx(string token, string persistedJobId, string getJobLogData, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("GetJobLog {0}", jobId.RealId);

			// These deserializations do not report a method, so methodUsed stays the one from
			// decoding the job id.
			var logData = Serializer.Deserialize<GetJobLogData>(getJobLogData);

			var state = new ManagementUtilities.Log.LogState(logData.LastWriteTime, logData.Size, logData.Position);

			JobLog jobLog = RuntimeClient.GetJobLog(jobId, state);

			var result = new GetJobLogResult(jobLog.State.LastWriteTime, 
				jobLog.State.Size, jobLog.State.Position, jobLog.Messages.Cast<Utilities.Logging.LogMessage>());
			return WebResult.Create<IGetJobLogResult>(result);
		}

		private Tuple<WebResult, ObscureMethod> AddLogMessagesEx(string token, string jobId, int messageType, string messages)
		{
			ObscureMethod methodUsed;
			var result = AddLogMessagesEx(token, jobId, messageType, messages, out methodUsed);
			return new Tuple<WebResult, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// Prefixes each deserialized line with PortalMessagePrefix and appends them all to the job
		/// log under the message type given by the integer code.
		/// </summary>
		private WebResult AddLogMessagesEx(string token, string persistedJobId, int messageType, string messages, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("AddLogMessages {0}", jobId.RealId);

			var lines = Serializer.DeserializeCollection(messages);

			var prefixMsgs = lines.Select(msg => PortalMessagePrefix + msg).ToList();

			RuntimeClient.AddLogMessages(jobId, (Utilities.Logging.LogMessageType)messageType, prefixMsgs);

			return WebResult.Create();
		}

		private Tuple<WebResult<string>, ObscureMethod> GetJobReportEx(string token, string persistedJobId, string saveJobReportData)
		{
			ObscureMethod methodUsed;
			var result = GetJobReportEx(token, persistedJobId, saveJobReportData, out methodUsed);
			return new Tuple<WebResult<string>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// Builds a text report from the job's status, its definition and its whole log. The status
		/// request is not registered for cancellation, so this call cannot be cancelled while it
		/// waits.
		/// </summary>
		private WebResult<string> GetJobReportEx(string token, string persistedJobId, string saveJobReportData, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("GetJobReport {0}", jobId.RealId);

			var saveData = Serializer.Deserialize<GetJobReportData>(saveJobReportData);

			var statusAsync = RuntimeClient.GetStatusAsync(jobId);
			// waits for the completion of the operation
			var statusResult = statusAsync.WaitUntilDone();

			var definition = RuntimeClient.GetJobDefinition(jobId);
			// An empty LogState asks for the log from its start, unlike GetJobLogEx, which
			// continues from the client's saved position.
			var jobLog = RuntimeClient.GetJobLog(jobId, new ManagementUtilities.Log.LogState());
			var jobReport = new Utilities.Logging.JobReport
			{
				Type = saveData.Format,
				ShowTimestamp = saveData.Timestamps,
				ShowDebug = saveData.Debug,
				ShowLineNumber = saveData.LineNumbers,
			};

			var reportData = new Utilities.Logging.JobReportData
			{
				JobName = definition.DisplayName,
				Status = Message.Format(statusResult.JobStatus.ToString()),
				QueueName = definition.QueueName, 
				ServerName = definition.ClusterConfigurationName, 
				OwnerIdentity = definition.RuntimeOwner,
				Submitted = jobId.LocalTimestamp,
			};

			var contents = jobReport.SaveReportAsString(jobLog.Messages, reportData);
			return WebResult.Create(contents);
		}

		private Tuple<WebResult, ObscureMethod> AbortJobEx(string token, string uniqueCallId, string persistedJobId)
		{
			ObscureMethod methodUsed;
			var result = AbortJobEx(token, uniqueCallId, persistedJobId, out methodUsed);
			return new Tuple<WebResult, ObscureMethod>(result, methodUsed);
		}

		private WebResult AbortJobEx(string token, string uniqueCallId, string persistedJobId, out ObscureMethod methodUsed)
		{
			return StopJob(token, uniqueCallId, persistedJobId, "AbortJob", RuntimeClient.AbortAsync, out methodUsed);
		}

		private Tuple<WebResult, ObscureMethod> InterruptJobEx(string token, string uniqueCallId, string persistedJobId)
		{
			ObscureMethod methodUsed;
			var result = InterruptJobEx(token, uniqueCallId, persistedJobId, out methodUsed);
			return new Tuple<WebResult, ObscureMethod>(result, methodUsed);
		}

		private WebResult InterruptJobEx(string token, string uniqueCallId, string persistedJobId, out ObscureMethod methodUsed)
		{
			return StopJob(token, uniqueCallId, persistedJobId, "InterruptJob", RuntimeClient.InterruptAsync, out methodUsed);
		}

		/// <summary>
		/// Shared by AbortJob and InterruptJob. stopFunc selects the runtime operation and
		/// methodName is used for the log line and the failure message, so both share the same
		/// cancellation and result mapping.
		/// </summary>
		private WebResult StopJob(string token, string uniqueCallId, string persistedJobId, string methodName, Func<ManagementUtilities.Id, ITerminateAsyncResult> stopFunc, out ObscureMethod methodUsed)
		{
			ValidateToken(token);

			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("{0} {1}", methodName, jobId.RealId);

			var terminateAsync = stopFunc.Invoke(jobId);
			AddCancellableCall(uniqueCallId, terminateAsync);
			// waits for the completion of the operation
			var result = terminateAsync.WaitUntilDone();

			if (result.Success)
			{
				return WebResult.Create();
			}
			if (result.Failed)
			{
				return WebResult.CreateFailure(methodName + " failed");
			}
			return WebResult.CreateCancelled();
		}

		private Tuple<WebResult<IFileTransferResult>, ObscureMethod> InquireJobByNameEx(string token, string uniqueCallId, string persistedJobId, string inquireData)
		{
			ObscureMethod methodUsed;
			var result = InquireJobByNameEx(token, uniqueCallId, persistedJobId, inquireData, out methodUsed);
			return new Tuple<WebResult<IFileTransferResult>, ObscureMethod>(result, methodUsed);
		}

		private WebResult<IFileTransferResult> InquireJobByNameEx(string token, string uniqueCallId, string persistedJobId, string inquireData, out ObscureMethod methodUsed)
		{
			return InquireJob(token, uniqueCallId, persistedJobId, "InquireJobByName", InquireType.ByName, inquireData, out methodUsed);
		}

		private Tuple<WebResult<IFileTransferResult>, ObscureMethod> InquireJobByTagEx(string token, string uniqueCallId, string persistedJobId, string inquireData)
		{
			ObscureMethod methodUsed;
			var webResult = InquireJobByTagEx(token, uniqueCallId, persistedJobId, inquireData, out methodUsed);
			return new Tuple<WebResult<IFileTransferResult>, ObscureMethod>(webResult, methodUsed);
		}

		private WebResult<IFileTransferResult> InquireJobByTagEx(string token, string uniqueCallId, string persistedJobId, string inquireData, out ObscureMethod methodUsed)
		{
			return InquireJob(token, uniqueCallId, persistedJobId, "InquireJobByTag", InquireType.ByTag, inquireData, out methodUsed);
		}

		/// <summary>
		/// inquireData is a serialized list of file names or tags, depending on type. A success
		/// returns the transferred files, the downloadable files and the matched tags or names.
		/// </summary>
		private WebResult<IFileTransferResult> InquireJob(string token, string uniqueCallId, string persistedJobId, string methodName, InquireType type,
			string inquireData, out ObscureMethod methodUsed)
		{
			ValidateToken(token);
			var collection = Serializer.DeserializeCollection(inquireData);
			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("{0} {1}", methodName, jobId.RealId);

			var batchAsync = RuntimeClient.InquireAsync(jobId, type, collection);
			AddCancellableCall(uniqueCallId, batchAsync);
			// waits for the completion of the operation
			var result = batchAsync.WaitUntilDone();

			if (result.Success)
			{
				var ftr = new FileTransferResult(result.FilesTransferred, result.DownloadableFiles, result.TagsOrNames);
				return WebResult.Create<IFileTransferResult>(ftr);
			}

			if (result.Failed)
			{
				return WebResult.CreateFailure<IFileTransferResult>(methodName + " failed");
			}

			return WebResult.CreateCancelled<IFileTransferResult>();
		}

		private Tuple<WebResult<IFinalizeResult>, ObscureMethod> FinalizeJobEx(string token, string uniqueCallId, string persistedJobId, string serializedFinalizeData)
		{
			ObscureMethod methodUsed;
			var result = FinalizeJobEx(token, uniqueCallId, persistedJobId, serializedFinalizeData, out methodUsed);
			return new Tuple<WebResult<IFinalizeResult>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// The job status reported by the client is converted into the job-management status and
		/// given to FinalizeAsync. An unmapped web status throws ArgumentOutOfRangeException here
		/// before anything is started.
		/// </summary>
		private WebResult<IFinalizeResult> FinalizeJobEx(string token, string uniqueCallId, string persistedJobId, string serializedFinalizeData, out ObscureMethod methodUsed)
		{
			ValidateToken(token);
			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("FinalizeJob {0}", jobId.RealId);

			var finalizeData = Serializer.Deserialize<FinalizeData>(serializedFinalizeData);
			var statusResult = new ManagementUtilities.Jobs.StatusResult(true, ConvertWebStatusToJobStatus(finalizeData.JobStatus), false);
			var batchAsync = FinalizeClient.FinalizeAsync(jobId, statusResult);
			AddCancellableCall(uniqueCallId, batchAsync);
			// waits for the completion of the operation
			var result = batchAsync.WaitUntilDone();

			if (result.Success)
			{
				var fr = new FinalizeResult(result.FilesTransferred, result.DownloadableFiles, result.TagsOrNames);
				return WebResult.Create<IFinalizeResult>(fr);
			}

			if (result.Failed)
			{
				return WebResult.CreateFailure<IFinalizeResult>("Failed to finalize job");
			}

			return WebResult.CreateCancelled<IFinalizeResult>();
		}

		private Tuple<WebResult, ObscureMethod> ReleaseJobEx(string token, string uniqueCallId, string persistedJobId, string serializedReleaseData)
		{
			ObscureMethod methodUsed;
			var result = ReleaseJobEx(token, uniqueCallId, persistedJobId, serializedReleaseData, out methodUsed);
			return new Tuple<WebResult, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// Immediate selects a hard or soft release, as the log line shows. JobFinalized selects
		/// between releasing with a finalize result and releasing without finalize.
		/// </summary>
		private WebResult ReleaseJobEx(string token, string uniqueCallId, string persistedJobId, string serializedReleaseData, out ObscureMethod methodUsed)
		{
			ValidateToken(token);
			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));
			var releaseData = Serializer.Deserialize<ReleaseData>(serializedReleaseData);

			LogXmlRpcCall("ReleaseJob {0}, {1}", jobId.RealId, releaseData.Immediate ? "hard" : "soft");

			IReleaseAsyncResult batchAsync;
			if (releaseData.JobFinalized)
			{
				var fr = new JobManagement.Core.FinalizeResult(releaseData.JobFinalized, null, null);
				batchAsync = FinalizeClient.ReleaseAsync(jobId, fr, releaseData.Immediate);
			}
			else
			{
				batchAsync = FinalizeClient.ReleaseWithoutFinalizeAsync(jobId, releaseData.Immediate);
			}
			AddCancellableCall(uniqueCallId, batchAsync);
			// waits for the completion of the operation
			var result = batchAsync.WaitUntilDone();

			if (result.Success)
			{
				return WebResult.Create();
			}
			if (result.Failed)
			{
				return WebResult.CreateFailure(Message.Format("Failed to release job"));
			}

			return WebResult.CreateCancelled();
		}

		private Tuple<WebResult<IJobConclusionInformation>, ObscureMethod> GetJobConclusionInformationEx(string token, string persistedJobId)
		{
			ObscureMethod methodUsed;
			var result = GetJobConclusionInformationEx(token, persistedJobId, out methodUsed);
			return new Tuple<WebResult<IJobConclusionInformation>, ObscureMethod>(result, methodUsed);
		}

		/// <summary>
		/// Reads the job's final status, its released flag and its exit codes from the finalize
		/// client; this does not wait on an async result.
		/// </summary>
		private WebResult<IJobConclusionInformation> GetJobConclusionInformationEx(string token, string persistedJobId, out ObscureMethod methodUsed)
		{
			ValidateToken(token);
			var jobId = RuntimeClient.ResumeJobId(Serializer.Unobscure(persistedJobId, out methodUsed));

			LogXmlRpcCall("GetJobConclusionInformation {0}", jobId.RealId);

			var info = FinalizeClient.FinalStatus(jobId);

			var conclusionInformation = new JobConclusionInformation(ConvertJobStatusToWebStatus(info.FinalStatus), info.IsReleased, info.ExitCodes);
			return WebResult.Create<IJobConclusionInformation>(conclusionInformation);
		}

		/// <summary>
		/// If the call is registered, it is cancelled and awaited after the lock is released, so
		/// other calls can still register or finish meanwhile. If it is not registered, the id is
		/// blocked so a call that starts later with it returns Cancelled; for example,
		/// CancelCall("c1") arriving before SubmitJob("c1") stops that submit from running.
		/// </summary>
		private WebResult CancelCallEx(string uniqueCallId)
		{
			ManagementUtilities.ICancellableAsyncResult result;
			lock (_cancellableCalls)
			{
				if (!_cancellableCalls.TryGetValue(uniqueCallId, out result))
				{
					// We suppose that completed already.

					_blockedCalls.Add(uniqueCallId);
					return WebResult.Create();
				}
			}
			result.CancelAndWait();
			return WebResult.Create();
		}

		/// <summary>
		/// Lets the client clear a blocked id left over when a cancel arrived for a call that had
		/// already finished and removed itself.
		/// </summary>
		private WebResult CompleteCallEx(string uniqueCallId)
		{
			lock (_cancellableCalls)
			{
				if (_blockedCalls.Contains(uniqueCallId))
				{
					_blockedCalls.Remove(uniqueCallId);
				}
			}
			return WebResult.Create();
		}

		/// <summary>
		/// Starts a detached Java servo process from the deserialized launch data and returns its
		/// process id. An account that differs from the current identity only causes a warning, and
		/// the process still runs as the current identity.
		/// </summary>
		private static WebResult<ServoLaunchResult> LaunchServoEx(string servoLaunchData)
		{
			if (string.IsNullOrEmpty(servoLaunchData))
			{
				throw new ArgumentException("ServoLaunchData is null or empty.");
			}

			string currentIdentity = IdentityHelper.CurrentIdentity;

			var input = Serializer.Deserialize<ServoLaunchData>(servoLaunchData);

			if (!input.Account.Equals(currentIdentity, StringComparison.OrdinalIgnoreCase))
			{
				LogXmlRpcCall(LogLevel.Warning, Utilities.Locale.SystemMessage.Format("Servo account {0} doesn't match current identity {1}", input.Account, currentIdentity));
			}

			string arguments = BuildServoCommandArgs(input);
			// The Java path is chosen by OS platform, Unix or not, and environment variables in it
			// are expanded.
			var javaPath =
				Environment.OSVersion.Platform == PlatformID.Unix ? 
					PathHelper.ExpandEnvironmentVariables(input.JavaPathLinux, true) : 
					PathHelper.ExpandEnvironmentVariables(input.JavaPathWindows, true);

			LogXmlRpcCall(LogLevel.Info, Utilities.Locale.SystemMessage.Format("Starting process {0} {1} as {2}...", javaPath, arguments, currentIdentity));

			// Writes into a temp directory.
			string workingDirectory = System.IO.Path.GetTempPath();
			// Windows uses a detached process start; other platforms use StartServoLinux. Both run
			// in the system temp directory.
			int id =
				PlatformHelper.IsOnWindows ?
					ProcessUtilities.StartDetachedProcess(javaPath, arguments, null, workingDirectory) : StartServoLinux(javaPath, arguments, workingDirectory);

			var result = new ServoLaunchResult(id);

			LogXmlRpcCall(LogLevel.Info, Utilities.Locale.SystemMessage.Format("Success"));
			return WebResult.Create(result);
		}

		/// <summary>
		/// Starts the application without a window or shell in the given directory and returns the
		/// new process id.
		/// </summary>
		private static int StartServoLinux(string application, string arguments, string workingDirectory)
		{
			using (var process = new Utilities.ProcessUtils.ManagedProcess())
			{
				var info = new ProcessStartInfo(application, arguments)
				{
					CreateNoWindow = true,
					UseShellExecute = false,
					WorkingDirectory = workingDirectory,
				};

				process.Start(info);
				return process.Id;
			}
		}
		
		private Tuple<WebResult, ObscureMethod> PerformDiagnosticOperationEx(string diagnosticOperationType, string diagnosticOperationData)
		{
			// DeserializeAny reports its decoding method, so the failure result below is encoded
			// the way the request was.
			var name = Serializer.DeserializeAny<DiagnosticOperationNames>(diagnosticOperationType, out ObscureMethod methodUsed);

			LogXmlRpcCall("PerformDiagnosticOperation {0}", name);

			// No diagnostic operation is defined, so every requested one is reported as unsupported.
			return new Tuple<WebResult, ObscureMethod>(
				WebResult.CreateFailure(Message.Format("Unsupported diagnostic operation {0}", name)), methodUsed);
		}

		/// <summary>
		/// Returns, for each cached password entry, the user name for this platform and its
		/// destinations; no password is put in the result.
		/// </summary>
		private static WebResult<IGetCachedAccountsResult> GetCachedAccountsEx()
		{
			var cachedAccounts = new List<CachedAccount>();
			ReadOnlyCollection<PasswordEntry> passwordEntries = PasswordCacheFactory.GetCredentialCache().GetAllPasswordEntries();
			foreach (var entry in passwordEntries)
			{
				cachedAccounts.Add(new CachedAccount(entry.GetUserNameForThisPlatform(), entry.Destinations));
			}

			var result = new GetCachedAccountsResult(cachedAccounts);
			return WebResult.Create<IGetCachedAccountsResult>(result);
		}

		private static WebResult<bool> CacheCredentialsEx(string accountName, string password, string clusterConfigurations)
		{
			// The plain-text password is wrapped before caching, and the same credentials are
			// cached for each configuration name in the deserialized list.
			var securedPwd = new SecureStringWrapper(false).FromString(password);
			var configurationNames = Serializer.DeserializeCollection(clusterConfigurations, out var methodUsed);

			PasswordCacheFactory.GetCredentialCache().CacheCredentials(
				configurationNames, accountName, securedPwd);

			return WebResult.Create(true);
		}

		private static WebResult<bool> ClearCredentialsEx(string account)
		{
			// Removes every cached password entry for the account and returns true whenever no
			// exception is thrown.
			PasswordCacheFactory.GetCredentialCache().RemoveAllPasswordEntriesForAccount(account);
			return WebResult.Create(true);
		}

		/// <summary>
		/// Resolves the queue to its cluster configuration, fetches the credentials cached for that
		/// configuration and checks them against its submit host. A missing queue or configuration
		/// throws; missing credentials return false.
		/// </summary>
		private WebResult<bool> ValidateCredentialsEx(string configuredQueue)
		{
			bool result = false;

			var manager = new ManagementUtilities.ConfigurationManager(ConfigurationStorageDirectory);
			ManagementUtilities.Queue queue;

			if (!manager.TryGetQueue(configuredQueue, out queue))
			{
				throw new InvalidOperationException(Utilities.Locale.SystemMessage.Format("Queue {0} not found.", configuredQueue));
			}

			if (string.IsNullOrEmpty(queue.ClusterConfigurationName))
			{
				throw new ArgumentException(Utilities.Locale.SystemMessage.Format("Cluster Configuration name is undefined."));
			}

			ManagementUtilities.ClusterConfiguration config;
			if (!manager.TryGetConfiguration(queue.ClusterConfigurationName, out config))
			{
				throw new ArgumentException(Utilities.Locale.SystemMessage.Format("Cluster configuration {0} not found.", queue.ClusterConfigurationName));
			}

			IPasswordCache cache = PasswordCacheFactory.GetCredentialCache();
			string account;
			SecureStringWrapper pwd;

			bool credentialsCached = cache.TryGetCredentialsFromCache(config.Name, out account, out pwd);
			if (!credentialsCached)
			{
				LogService.Log(LogLevel.Error, Utilities.Locale.SystemMessage.Format(Utilities.Locale.SystemMessage.Format("Credentials not cached for destination: {0}", config.Name)));
				return WebResult.Create(false);
			}

			try
			{
				var validator = new Melmedex.Rsm.JobManagement.Utilities.DefaultCredentialValidator();
				result = validator.ValidateCredentials(account, pwd, config.Name, config.SubmitHost);
			}
			finally
			{
				if (result == false)
				{
					try
					{
						cache.RemoveDestinationFromFirstMatch(config.Name, null);
					}
					catch (Exception ex)
					{
						LogService.Log(LogLevel.Error, Utilities.Locale.SystemMessage.Format("Exception removing destination {0} for account: {1}", config.Name, ex.Message));
					}
				}
			}

			return WebResult.Create(result);
		}

		private WebResult AddOrUpdateClusterConfigurationEx(string clusterConfiguration)
		{
			var webConfig = Serializer.Deserialize<WebClusterConfiguration>(clusterConfiguration);

			var cm = new ManagementUtilities.ConfigurationManager(ConfigurationStorageDirectory);

			// The lookup result is ignored: WebToJobManagement is given the stored configuration,
			// if one exists, together with the web data, and the value it returns is saved.
			cm.TryGetConfiguration(webConfig.Name, out var jobConfig);

			jobConfig = WebClusterConfiguration.WebToJobManagement(webConfig, jobConfig);

			cm.SaveClusterConfiguration(jobConfig);

			return WebResult.Create();
		}

		private WebResult<bool> DeleteClusterConfigurationEx(string clusterConfigurationName)
		{
			var cm = new ManagementUtilities.ConfigurationManager(ConfigurationStorageDirectory);

			// Returns the boolean from RemoveConfiguration as the result data.
			var result = cm.RemoveConfiguration(clusterConfigurationName);

			return WebResult.Create(result);
		}

		private WebResult AddOrUpdateConfiguredQueueEx(string configuredQueueName, string clusterConfigurationName, string clusterQueueName)
		{
			var cm = new ManagementUtilities.ConfigurationManager(ConfigurationStorageDirectory);
			// An existing queue is removed first, so AddQueue always receives a name that is not
			// already in use; SaveQueues then persists the change.
			if (cm.TryGetQueue(configuredQueueName, out _))
			{
				// Queue exists. Remove the old and add the new.
				cm.RemoveQueue(configuredQueueName);
			}
			cm.AddQueue(configuredQueueName, clusterConfigurationName, clusterQueueName);

			cm.SaveQueues();

			return WebResult.Create();
		}

		private WebResult DeleteConfiguredQueueEx(string configuredQueueName)
		{
			var cm = new ManagementUtilities.ConfigurationManager(ConfigurationStorageDirectory);
			// SaveQueues runs even if the queue did not exist, so deleting an unknown name still
			// rewrites the stored queues.
			if (cm.TryGetQueue(configuredQueueName, out _))
			{
				cm.RemoveQueue(configuredQueueName);
			}

			cm.SaveQueues();

			return WebResult.Create();
		}

		#endregion Impl

		#region Misc

		/// <summary>
		/// Checks for a blocked id before running, and removes both the registration and any
		/// blocked entry in finally, even on the blocked path. For example, a blocked "c1" returns
		/// Cancelled once and is then cleared, so a retry with "c1" runs.
		/// </summary>
		private string CatchAllInvoke(string uniqueCallId, Func<Tuple<WebResult, ObscureMethod>> func)
		{
			try
			{
				if (IsBlocked(uniqueCallId))
				{
					return WebResult.CreateCancelled().Serialize();
				}

				var result = func.Invoke();

				return result.Item1.Serialize(result.Item2);
			}
			catch (AggregateException aex)
			{
				if (aex.Contains<ManagementUtilities.Jobs.JobNotFoundException>(out _))
				{
					return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
				}
				return XmlRpcUtilities.CreateExceptionWebResult(aex).Serialize();
			}
			catch (ManagementUtilities.Jobs.JobNotFoundException)
			{
				return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
			}
			catch (Exception ex)
			{
				return XmlRpcUtilities.CreateExceptionWebResult(ex).Serialize();
			}
			finally
			{
				RemoveCancellableCall(uniqueCallId);
			}
		}

		/// <summary>
		/// The same flow as the overload above for results that carry data. The not-found and
		/// early-cancel results are serialized as results without data.
		/// </summary>
		private string CatchAllInvoke<TWebResultDataType>(string uniqueCallId, Func<Tuple<WebResult<TWebResultDataType>, ObscureMethod>> func)
		{
			try
			{
				if (IsBlocked(uniqueCallId))
				{
					return WebResult.CreateCancelled().Serialize();
				}

				var result = func.Invoke();

				return result.Item1.Serialize(result.Item2);
			}
			catch (AggregateException aex)
			{
				if (aex.Contains<ManagementUtilities.Jobs.JobNotFoundException>(out _))
				{
					return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
				}
				return XmlRpcUtilities.CreateExceptionWebResult(aex).Serialize();
			}
			catch (ManagementUtilities.Jobs.JobNotFoundException)
			{
				return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
			}
			catch (Exception ex)
			{
				return XmlRpcUtilities.CreateExceptionWebResult(ex).Serialize();
			}
			finally
			{
				RemoveCancellableCall(uniqueCallId);
			}
		}

		/// <summary>
		/// Has no call id, so it does no blocked check and no cleanup; it serializes the result
		/// with its default encoding because no ObscureMethod is returned.
		/// </summary>
		private static string CatchAllInvoke(Func<WebResult> func)
		{
			try
			{
				var webResult = func.Invoke();

				return webResult.Serialize();
			}
			catch (AggregateException aex)
			{
				if (aex.Contains<ManagementUtilities.Jobs.JobNotFoundException>(out _))
				{
					return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
				}
				return XmlRpcUtilities.CreateExceptionWebResult(aex).Serialize();
			}
			catch (ManagementUtilities.Jobs.JobNotFoundException)
			{
				return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
			}
			catch (Exception ex)
			{
				return XmlRpcUtilities.CreateExceptionWebResult(ex).Serialize();
			}
		}

		/// <summary>
		/// For tuple results without a call id; the direct not-found and general exception paths
		/// keep the data type, while the aggregate not-found path does not.
		/// </summary>
		private static string CatchAllInvoke<TWebResultDataType>(Func<Tuple<WebResult<TWebResultDataType>, ObscureMethod>> func)
		{
			try
			{
				var result = func.Invoke();

				return result.Item1.Serialize(result.Item2);
			}
			catch (AggregateException aex)
			{
				if (aex.Contains<ManagementUtilities.Jobs.JobNotFoundException>(out _))
				{
					return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
				}
				return XmlRpcUtilities.CreateExceptionWebResult(aex).Serialize();
			}
			catch (ManagementUtilities.Jobs.JobNotFoundException)
			{
				return WebResult.CreateFailure<TWebResultDataType>(Message.Format("Job was not found")).Serialize();
			}
			catch (Exception ex)
			{
				return XmlRpcUtilities.CreateExceptionWebResult<TWebResultDataType>(ex).Serialize();
			}
		}

		/// <summary>
		/// For data results that are neither cancellable nor tied to an input encoding.
		/// </summary>
		private static string CatchAllInvoke<TWebResultDataType>(Func<WebResult<TWebResultDataType>> func)
		{
			try
			{
				var webResult = func.Invoke();

				return webResult.Serialize();
			}
			catch (AggregateException aex)
			{
				if (aex.Contains<ManagementUtilities.Jobs.JobNotFoundException>(out _))
				{
					return WebResult.CreateFailure(Message.Format("Job was not found")).Serialize();
				}
				return XmlRpcUtilities.CreateExceptionWebResult(aex).Serialize();
			}
			catch (ManagementUtilities.Jobs.JobNotFoundException)
			{
				return WebResult.CreateFailure<TWebResultDataType>(Message.Format("Job was not found")).Serialize();
			}
			catch (Exception ex)
			{
				return XmlRpcUtilities.CreateExceptionWebResult<TWebResultDataType>(ex).Serialize();
			}
		}

		/// <summary>
		/// Returns null for jobs with no definition or no client data. Otherwise it builds the
		/// job's information, including the real id from the runtime client and the cluster queue
		/// name from the definition's queue.
		/// </summary>
		private IJobInformation DoGetJobInformation(string token, ManagementUtilities.Id jobId)
		{
			ValidateToken(token);

			var definition = RuntimeClient.GetJobDefinition(jobId);

			// This indicates it is a non-portal (i.e. admin user) job.
			if (definition == null || string.IsNullOrEmpty(definition.ClientDataStore))
			{
				return null;
			}

			return new JobInformation(
				new WebJobId(jobId.PersistableId, definition.ClientDataStore),
				definition.DisplayName,
				definition.RuntimeOwner,
				jobId.Timestamp,
				definition.QueueName,
				definition.ClusterConfigurationName,
				definition.Queue.ClusterQueueName,
				RuntimeClient.GetRealId(jobId),
				definition.ClientDirectory);
		}

		/// <summary>
		/// Touches the activity tracker before the verification switch is checked, so every
		/// token-checked call counts as activity. The token must match ProxyVerifier.Identifier
		/// exactly; a mismatch throws a SecurityException, which CatchAllInvoke turns into an
		/// exception result.
		/// </summary>
		private static void ValidateToken(string token)
		{
			ProcessActivityTracker.Touch();

			if (!TokenVerification) return;

			if (string.IsNullOrEmpty(token)) throw new System.Security.SecurityException(Message.Format("Security token is empty"));
			// Check that the token matches the one generated by the client process user.
			if (ProxyVerifier.Identifier != token) throw new System.Security.SecurityException(Message.Format("Security token is invalid"));
		}

		/// <summary>
		/// Does nothing for a null or empty id. Otherwise it drops both the registration and any
		/// blocked entry under the shared lock, so neither outlives its call.
		/// </summary>
		private void RemoveCancellableCall(string uniqueCallId)
		{
			if (string.IsNullOrEmpty(uniqueCallId))
			{
				return;
			}
			lock (_cancellableCalls)
			{
				_cancellableCalls.Remove(uniqueCallId);
				if (_blockedCalls.Contains(uniqueCallId))
				{
					_blockedCalls.Remove(uniqueCallId);
				}
			}
		}

		/// <summary>
		/// Ignores null or empty ids, which leaves those calls unable to be cancelled.
		/// </summary>
		private void AddCancellableCall(string uniqueCallId, ManagementUtilities.ICancellableAsyncResult asyncResult)
		{
			if (string.IsNullOrEmpty(uniqueCallId))
			{
				return;
			}
			lock (_cancellableCalls)
			{
				_cancellableCalls.AddWithErrorMessages(uniqueCallId, asyncResult);
			}
		}

		/// <summary>
		/// Null or empty ids are never reported as blocked.
		/// </summary>
		private bool IsBlocked(string uniqueCallId)
		{
			lock (_cancellableCalls)
			{
				return !string.IsNullOrEmpty(uniqueCallId) && _blockedCalls.Contains(uniqueCallId);
			}
		}

		/// <summary>
		/// Maps each web status to the job-management status of the same name. A value outside
		/// these eight throws ArgumentOutOfRangeException.
		/// </summary>
		private static ManagementUtilities.Jobs.JobStatus ConvertWebStatusToJobStatus(Data.Results.JobStatus jobStatus)
		{
			switch (jobStatus)
			{
			case Data.Results.JobStatus.Unknown:
				return ManagementUtilities.Jobs.JobStatus.Unknown;
			case Data.Results.JobStatus.New:
				return ManagementUtilities.Jobs.JobStatus.New;
			case Data.Results.JobStatus.Queued:
				return ManagementUtilities.Jobs.JobStatus.Queued;
			case Data.Results.JobStatus.Running:
				return ManagementUtilities.Jobs.JobStatus.Running;
			case Data.Results.JobStatus.Finished:
				return ManagementUtilities.Jobs.JobStatus.Finished;
			case Data.Results.JobStatus.Failed:
				return ManagementUtilities.Jobs.JobStatus.Failed;
			case Data.Results.JobStatus.Aborted:
				return ManagementUtilities.Jobs.JobStatus.Aborted;
			case Data.Results.JobStatus.NotFound:
				return ManagementUtilities.Jobs.JobStatus.NotFound;
			}

			throw new ArgumentOutOfRangeException(nameof(jobStatus));
		}

		/// <summary>
		/// The reverse mapping sends any status not listed here to Unknown instead of throwing.
		/// </summary>
		private static Data.Results.JobStatus ConvertJobStatusToWebStatus(ManagementUtilities.Jobs.JobStatus status)
		{
			switch (status)
			{
			case ManagementUtilities.Jobs.JobStatus.New:
				return Data.Results.JobStatus.New;
			case ManagementUtilities.Jobs.JobStatus.Queued:
				return Data.Results.JobStatus.Queued;
			case ManagementUtilities.Jobs.JobStatus.Running:
				return Data.Results.JobStatus.Running;
			case ManagementUtilities.Jobs.JobStatus.Finished:
				return Data.Results.JobStatus.Finished;
			case ManagementUtilities.Jobs.JobStatus.Failed:
				return Data.Results.JobStatus.Failed;
			case ManagementUtilities.Jobs.JobStatus.Aborted:
				return Data.Results.JobStatus.Aborted;
			case ManagementUtilities.Jobs.JobStatus.NotFound:
				return Data.Results.JobStatus.NotFound;
			default:
				return Data.Results.JobStatus.Unknown;
			}
		}

		/// <summary>
		/// Combines the mapped status with the job's released flag.
		/// </summary>
		private static JobState ConvertJobStatusToWebStatus(ManagementUtilities.Jobs.IStatusResult statusResult)
		{
			var state = ConvertJobStatusToWebStatus(statusResult.JobStatus);
			return new JobState(state, statusResult.IsJobReleased);
		}

		/// <summary>
		/// Appends only the options that are set, after the required Java options. For example,
		/// JavaOptions "-Xmx512m", JarPath "servo.jar", Account "u" and Verbose true give "-Xmx512m
		/// -jar servo.jar -user u -verbose".
		/// </summary>
		private static string BuildServoCommandArgs(ServoLaunchData input)
		{
			//Command looks like (where workspace and workspaceroot are root directory 
			//and jobs folder which are defaulted to empty string):
			//<java executable> <java options> -jar <servo jar> -ekmurl <portal url> -user <account> -workspace -workspaceroot -verbose

			if (string.IsNullOrEmpty(input.JavaOptions))
			{
				throw new ArgumentException("ServoLaunchData.JavaOptions is null or empty");
			}

			var cmd = input.JavaOptions;
			if (!string.IsNullOrEmpty(input.JarPath))
			{
				cmd += " -jar " + PathHelper.ExpandEnvironmentVariables(input.JarPath, true);
			}
			if (!string.IsNullOrEmpty(input.EkmUrl))
			{
				cmd += " -ekmurl " + input.EkmUrl;
			}
			if (!string.IsNullOrEmpty(input.Account))
			{
				cmd += " -user " + input.Account;
			}
			if (!string.IsNullOrEmpty(input.Workspace))
			{
				cmd += " -workspace " + input.Workspace;
			}
			if (!string.IsNullOrEmpty(input.WorkspaceRoot))
			{
				cmd += " -workspaceroot " + input.WorkspaceRoot;
			}
			if (input.Verbose)
			{
				cmd += " -verbose";
			}

			return cmd;
		}

		#endregion Misc

		#region Logging

		/// <summary>
		/// Logs at Debug level, which LogXmlRpcCall drops unless development functionality is
		/// enabled.
		/// </summary>
		internal static void LogXmlRpcCall(string format, params object[] args)
		{
			LogXmlRpcCall(LogLevel.Debug, format, args);
		}

		/// <summary>
		/// Debug entries are dropped unless development functionality is on; other levels are
		/// always logged, with a "[XMLRPC] " prefix and invariant-culture formatting.
		/// </summary>
		internal static void LogXmlRpcCall(LogLevel level, string format, params object[] args)
		{
			// Debug level uses debug build configuration
			if (level == LogLevel.Debug && !ApplicationConfiguration.EnableDevelopmentFunctionality) return;

			LogService.Log(level, string.Format(CultureInfo.InvariantCulture, "[XMLRPC] " + format, args));
		}

		#endregion
	}
	#endregion
}
