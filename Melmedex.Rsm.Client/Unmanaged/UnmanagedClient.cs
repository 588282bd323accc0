/*
 * Adapts the managed job client to a string-based API for unmanaged callers. Inputs and results
 * travel as serialized strings, and each job id string is parsed back into a persistable id before
 * the job is resumed. Most public members hand a private "Ex" method to InvokeWithLogging, which
 * can trace Begin and End and which logs and rethrows exceptions. Configuration, submission and
 * interaction objects are built fresh on each call from factory delegates, fed by
 * CreateRequirements. The client registers itself as the job events listener and turns those
 * events into callbacks. It maps persistable ids back to UnmanagedJobId values through a cache
 * that submit, polling, finalize and inquire fill, and that release and file download completion
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Threading;
using System.Xml;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Client.Unmanaged
{
    /// <summary>
    /// This class adapts as much of the managed client functionality to work the way the
    /// unmanaged delegation subsystem of windows needs.  This API uses lots of strings
    /// instead of parameterized types.
    /// </summary>
    public class UnmanagedClient : IUnmanagedClient, IUnmanagedClientWithTyping, IClientJobEventsListener, IDisposable
    {
        /// <summary>
        /// Builds configuration services from requirements. Every call goes through
        /// CreateConfigurationServices except OpenPortalConnection, which passes its own portal
        /// requirements.
        /// </summary>
        private readonly Func<IClientRequirements, IConfigurationServices> _createConfigurationServices;
        /// <summary>
        /// Builds a submission factory from the current requirements; CreateSubmissionClient calls
        /// it once per submission.
        /// </summary>
        private readonly Func<IClientRequirements, ISubmissionFactory> _createSubmissionFactory;
        /// <summary>
        /// Takes no requirements, because interaction clients are resumed from the persistable id
        /// inside the job id string.
        /// </summary>
        private readonly Func<IInteractionFactory> _createInteractionFactory;
        /// <summary>
        /// When true, SubmitJob returns a serialized failure result instead of rethrowing
        /// submission exceptions.
        /// </summary>
        private readonly bool _packSubmissionExceptionsIntoResult;
        /// <summary>
        /// Gates only LogException; when false, exceptions still propagate but are not logged.
        /// </summary>
        private readonly bool _enableExceptionLogging;
        /// <summary>
        /// Decides only whether SubmitJob's result carries the submission summary; the event
        /// callbacks always serialize without it.
        /// </summary>
        private readonly bool _includeSubmissionSummary;
        /// <summary>
        /// Switches the Begin/End debug traces written by TraceCall.
        /// </summary>
        private readonly bool _enableUnmanagedCallTracing;
        /// <summary>
        /// When set, CreateRequirements returns it ahead of any portal name, and
        /// SetPortalConnectionName refuses to run.
        /// </summary>
        private readonly IClientRequirements _constructionTimeDefinedRequirements;

        /// <summary>
        /// Guards _callbacks, the progress timer and the polled job id. Those are touched from
        /// caller threads, the timer thread and job event threads.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The shown code takes this lock either alone or while already holding _lock, as event
        /// handlers do through RecreateUnmanagedJobId. It never takes _lock while holding this one,
        /// so the lock order is _lock first.
        /// </summary>
        private readonly object _hackCacheLock = new object();

        /// <summary>
        /// This dictionary is a short term hack until a better way to connect
        /// WithPeristableId events to WithUnmanagedJobIdEvents is found.
        /// </summary>
        private readonly Dictionary<IPersistableId, UnmanagedJobId> _jobIdToUnmanagedCache = new Dictionary<IPersistableId, UnmanagedJobId>();

        /// <summary>
        /// Receiver on the unmanaged side; while null, every event and progress notification is
        /// dropped.
        /// </summary>
        private IUnmanagedClientEventCallbacks _callbacks;
        /// <summary>
        /// Non-null from StartPolling until StopPolling. StartPolling refuses to run while it is
        /// set, and StopPolling requires it to be set.
        /// </summary>
        private IMonitorHandle _pollingMonitorHandle;
        /// <summary>
        /// A non-empty value selects portal requirements and portal-style job ids and failure
        /// results (see InPortalSubmissionMode).
        /// </summary>
        private string _portalConnectionName;
        /// <summary>
        /// Fires once per polling period to push Progress callbacks. It is shut down by
        /// StopPolling, JobComplete or Dispose.
        /// </summary>
        private Timer _progressTimer;
        /// <summary>
        /// The exact job id string given to StartPolling; it is passed back unchanged in Progress
        /// callbacks and used to query status.
        /// </summary>
        private string _acitvelyPollingJobId;
        private bool _disposed;
        /// <summary>
        /// Holds the credential secret: an empty wrapper from the constructor, later filled or
        /// replaced by SetSecureData, and disposed with the client.
        /// </summary>
        private SecureStringWrapper _secureData;

        /// <summary>
        /// Uses the automatic factories and turns on result packing, exception logging and
        /// submission summaries. Call tracing is read from the "EnableUnmanagedCallTracing" client
        /// app setting.
        /// </summary>
        public UnmanagedClient()
            : this(ConfigurationServices.CreateAuto,
                SubmissionFactory.CreateAuto,
                InteractionFactory.CreateAuto,
                packSubmissionExceptionsIntoResult: true,
                enableExceptionLogging: true,
                includeSubmissionSummary: true,
                enableUnmanagedCallTracing: ApplicationConfiguration.AppSettingsConfiguration.ClientSettings.Get<bool>("EnableUnmanagedCallTracing"))
        {
        }

        /// <summary>
        /// Runs the default constructor first, then pins the requirements. Portal requirements also
        /// copy their connection name, so job ids and failure results use the portal layout.
        /// </summary>
        public UnmanagedClient(IClientRequirements predefinedRequirements)
            : this()
        {
            _constructionTimeDefinedRequirements = predefinedRequirements;

            var portalClientRequirements = predefinedRequirements as PortalClientRequirements;
            if (portalClientRequirements != null)
                _portalConnectionName = portalClientRequirements.ConnectionName;
        }

        /// <summary>
        /// Replaces only the submission factory; the configuration and interaction factories stay
        /// automatic.
        /// </summary>
        internal UnmanagedClient(Func<IClientRequirements, ISubmissionFactory> createSubmissionFactory,
            bool packSubmissionExceptionsIntoResult,
            bool enableExceptionLogging,
            bool includeSubmissionSummary,
            bool enableUnmanagedCallTracing)
            : this(ConfigurationServices.CreateAuto,
                createSubmissionFactory,
                InteractionFactory.CreateAuto,
                packSubmissionExceptionsIntoResult,
                enableExceptionLogging,
                includeSubmissionSummary,
                enableUnmanagedCallTracing)
        {
        }

        /// <summary>
        /// Replaces only the configuration services factory; the submission and interaction
        /// factories stay automatic.
        /// </summary>
        internal UnmanagedClient(Func<IClientRequirements, IConfigurationServices> createConfigurationServices,
            bool packSubmissionExceptionsIntoResult,
            bool enableExceptionLogging,
            bool includeSubmissionSummary,
            bool enableUnmanagedCallTracing)
            : this(createConfigurationServices,
                createSubmissionFactory: SubmissionFactory.CreateAuto,
                createInteractionFactory: InteractionFactory.CreateAuto,
                packSubmissionExceptionsIntoResult: packSubmissionExceptionsIntoResult,
                enableExceptionLogging: enableExceptionLogging,
                includeSubmissionSummary: includeSubmissionSummary,
                enableUnmanagedCallTracing: enableUnmanagedCallTracing)
        {
        }

        /// <summary>
        /// Every other constructor ends here. Fields are only stored, so no services are created
        /// until the first call that needs them.
        /// </summary>
        internal UnmanagedClient(Func<IClientRequirements, IConfigurationServices> createConfigurationServices,
            Func<IClientRequirements, ISubmissionFactory> createSubmissionFactory,
            Func<IInteractionFactory> createInteractionFactory,
            bool packSubmissionExceptionsIntoResult,
            bool enableExceptionLogging,
            bool includeSubmissionSummary,
            bool enableUnmanagedCallTracing)
        {
            _createConfigurationServices = createConfigurationServices;
            _createSubmissionFactory = createSubmissionFactory;
            _createInteractionFactory = createInteractionFactory;
            _packSubmissionExceptionsIntoResult = packSubmissionExceptionsIntoResult;
            _enableExceptionLogging = enableExceptionLogging;
            _includeSubmissionSummary = includeSubmissionSummary;
            _enableUnmanagedCallTracing = enableUnmanagedCallTracing;
            _secureData = new SecureStringWrapper(false);
        }

        private bool InPortalSubmissionMode
        {
            // True after OpenPortalConnection or SetPortalConnectionName, or with portal
            // construction-time requirements; ClearPortalConnectionName turns it off.
            get { return !string.IsNullOrEmpty(_portalConnectionName); }
        }

        #region IUnmanagedClient

        /// <summary>
        /// Not wrapped in InvokeWithLogging, so failures here are neither traced nor logged before
        /// they reach the caller.
        /// </summary>
        public string GetAppSetting(string section, string name)
        {
            IConfigurationServices configurationServices = CreateConfigurationServices();
            return configurationServices.GetAppSetting(section, name);
        }

        public void SetSecureData(SecureStringWrapper data)
        {
            // The client takes the given wrapper as its own: later credential calls use it, and
            // Dispose disposes it.
            _secureData = data;
        }

        /// <summary>
        /// Loads a wrapped secure string with the specified character array.
        /// </summary>
        /// <param name="count">Count of characters in the array. This parameter is present due to the need to marshal the data from C++ code.</param>
        /// <param name="data">The char array to convert.</param>
        public bool SetSecureData(int count, char[] data)
        {
            // count is not used; the whole array is loaded. The method always returns true, and
            // any failure surfaces as an exception from FromChars.
            _secureData.FromChars(data);
            return true;
        }

        public bool GetIsFileTransferRequired(string configuredQueue, string clientDirectory)
        {
            // Empty strings are rejected with ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(configuredQueue))
                throw new ArgumentNullException("configuredQueue");

            if (string.IsNullOrEmpty(clientDirectory))
                throw new ArgumentNullException("clientDirectory");

            IConfigurationServices configurationServices = CreateConfigurationServices();
            return configurationServices.IsFileTransferRequired(configuredQueue, clientDirectory);
        }

        public bool CacheCredentials(string queue, string account)
        {
            if (string.IsNullOrEmpty(queue))
                throw new ArgumentNullException("queue");

            if (string.IsNullOrEmpty(account))
                throw new ArgumentNullException("account");

            // The credential and portal calls treat a read-only wrapper as "secret loaded". A
            // wrapper that was never loaded fails here, before any services are created.
            if (!_secureData.IsReadOnly)
                throw new InvalidOperationException(SystemMessage.Format("SecureData was not set prior to this call"));

            IConfigurationServices configurationServices = CreateConfigurationServices();
            try
            {
                // The single queue is wrapped in a one-item list. A NotSupportedException from the
                // services becomes a false result; any other exception propagates.
                configurationServices.CacheCredentials(new List<string> { queue }, account, _secureData);
            }
            catch (NotSupportedException)
            {
                return false;
            }

            return true;
        }

        public bool CacheAccount(string queue, string account, string secureData)
        {
            if (string.IsNullOrEmpty(queue))
                throw new ArgumentNullException("queue");

            if (string.IsNullOrEmpty(account))
                throw new ArgumentNullException("account");

            if (string.IsNullOrEmpty(secureData))
                throw new ArgumentNullException("secureData");

            // Lets callers pass the secret as a plain string. It is loaded into _secureData, so it
            // stays in place for later credential or portal calls on this client.
            char[] data = secureData.ToCharArray();
            SetSecureData(data.Length, data);
            return CacheCredentials(queue, account);
        }

        public string VerifyCredentials(string queue, bool launchProxy, bool clearOnFailure)
        {
            // Errors are returned as serialized messages instead of thrown, and an empty string
            // means success. Even a null queue is reported in the string, because the check sits
            // inside the try.
            string messages = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(queue))
                    throw new ArgumentNullException("queue");

                IConfigurationServices configurationServices = CreateConfigurationServices();
                // An invalid result is turned into an InvalidCredentialException so that it
                // follows the same message-serialization path as other errors.
                if (!configurationServices.ValidateCredentials(queue, launchProxy, clearOnFailure))
                {
                    throw new InvalidCredentialException(Message.Format("Credentials are not valid"));
                }
            }
            catch (Exception ex)
            {
                // The message is the only thing passed
                messages = Serializer.SerializeExceptionMessages(ex);
            }

            return messages;
        }

        public string ValidateJobName(string jobName)
        {
            string messages = string.Empty;

            // Services are created outside the try, so a failure to create them is thrown. Only
            // ValidateJobName's own exceptions become the returned messages, and an empty result
            // means the name is acceptable.
            IConfigurationServices configurationServices = CreateConfigurationServices();
            try
            {
                configurationServices.ValidateJobName(jobName);
            }
            catch (Exception ex)
            {
                // The message is the only thing passed
                messages = Serializer.SerializeExceptionMessages(ex);
            }

            return messages;
        }

        public bool OpenPortalConnection(string url, string connectionName, string workspace, string account, bool closeExisting)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentNullException("url");

            if (string.IsNullOrEmpty(connectionName))
                throw new ArgumentNullException("connectionName");

            if (string.IsNullOrEmpty(workspace))
                throw new ArgumentNullException("workspace");

            if (string.IsNullOrEmpty(account))
                throw new ArgumentNullException("account");

            if (!_secureData.IsReadOnly)
                throw new InvalidOperationException(SystemMessage.Format("SecureData was not set prior to this call"));

            // The name is recorded before the connection is attempted, so this client switches to
            // portal mode even if opening fails. This throws when construction-time requirements
            // are set.
            SetPortalConnectionName(connectionName);

            // The portal requirements are built here from the arguments rather than through
            // CreateRequirements, so this URL, account, workspace and secret are used for the
            // connection.
            var requirements = new PortalClientRequirements(new Uri(url), account, _secureData, workspace, connectionName);
            IConfigurationServices configurationServices = _createConfigurationServices(requirements);
            IConnection connection = configurationServices.OpenConnection();
            return connection.IsOpen;
        }

        /// <summary>
        /// This and the members below share one pattern: the work is in the matching "Ex" method,
        /// run through InvokeWithLogging for tracing and exception logging.
        /// </summary>
        public string GetConfiguredQueueNames()
        {
            return InvokeWithLogging(GetConfiguredQueueNamesEx);
        }

        public string SubmitJob(string serializedFullJobDefinition)
        {
            return InvokeWithLogging(() => SubmitJobEx(serializedFullJobDefinition));
        }

        /// <summary>
        /// The period is given in seconds; StartPollingEx converts it to milliseconds for both the
        /// monitor and the progress timer.
        /// </summary>
        public void StartPolling(string jobId, int periodInSeconds)
        {
            InvokeWithLogging(() => StartPollingEx(jobId, periodInSeconds));
        }

        public void StopPolling()
        {
            InvokeWithLogging(StopPollingEx);
        }

        public void ReleaseJob(string jobId)
        {
            // Unlike finalize, abort and interrupt, release returns only after the job has
            // actually been released.
            InvokeWithLogging(() => ReleaseJobEx(jobId));
        }

        public void FinalizeJob(string jobId)
        {
            InvokeWithLogging(() => FinalizeJobEx(jobId));
        }

        public void AbortJob(string jobId)
        {
            InvokeWithLogging(() => AbortJobEx(jobId));
        }

        public void InterruptJob(string jobId)
        {
            InvokeWithLogging(() => InterruptJobEx(jobId));
        }

        public string GetJobStatus(string jobId)
        {
            return InvokeWithLogging(() => GetJobStatusEx(jobId));
        }

        public void SetEventCallback(IUnmanagedClientEventCallbacks callbacks)
        {
            InvokeWithLogging(() => SetEventCallbackEx(callbacks));
        }

        public void ClearEventCallback()
        {
            InvokeWithLogging(ClearEventCallbackEx);
        }

        public void InquireJobByTag(string jobId, string tag)
        {
            InvokeWithLogging(() => InquireJobByTagEx(jobId, tag));
        }

        public void InquireJobByName(string jobId, string name)
        {
            InvokeWithLogging(() => InquireJobByNameEx(jobId, name));
        }

        public string GetClusterConfigurations()
        {
            return InvokeWithLogging(GetClusterConfigurationsEx);
        }

        public string GetQueueNames(string clusterConfiguration)
        {
            return InvokeWithLogging(() => GetQueueNamesEx(clusterConfiguration));
        }

        public void SetPortalConnectionName(string portalConnectionName)
        {
            InvokeWithLogging(() => SetPortalConnectionNameEx(portalConnectionName));
        }

        public void ClearPortalConnectionName()
        {
            InvokeWithLogging(ClearPortalConnectionNameEx);
        }

        public string GetPortalConnectionNames()
        {
            return InvokeWithLogging(GetPortalConnectionNamesEx);
        }

        public string GetPortalWorkspaceNames()
        {
            // This overload always throws; callers must use the overload that takes a connection
            // name.
            throw new NotImplementedException("IDL needs to be updated to have Connection name paramter.");
        }

        public string GetPortalWorkspaceNames(string connectionName)
        {
            return InvokeWithLogging(() => GetPortalWorkspaceNamesEx(connectionName));
        }

        public bool AreSubmitsPending()
        {
            // Not wrapped in InvokeWithLogging; the answer comes from PendingSubmitTracker, not
            // from this instance's state.
            return PendingSubmitTracker.AreSubmitsPending();
        }
		
        public void CancelAllPendingSubmissions()
        {
            PendingSubmitTracker.CancelAllPendingSubmissions();

        }
        #endregion

        #region IUnmanagedClientWithTyping

        public string SubmitJob(FullJobDefinition fullJobDefinition)
        {
            // Serializes and reuses the string path, so deserialization errors and failure packing
            // behave the same as for string callers.
            return SubmitJob(Serializer.Serialize(fullJobDefinition));
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // There is no finalizer to suppress work for; Dispose(true) does all the cleanup.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region IClientJobEventsListener

        void IClientJobEventsListener.JobFilesUploadComplete(JobFilesUploadCompleteEventArgs args)
        {
            InvokeWithLogging(
                () =>
                {
                    // Upload completion is forwarded without a job id; it is only raised when
                    // callbacks are set.
                    if (_callbacks != null)
                    {
                        _callbacks.FileUploadComplete();
                    }
                });
        }

        /// <summary>
        /// No callback is raised for submission completion; the caller learns the outcome from
        /// SubmitJob's return value.
        /// </summary>
        void IClientJobEventsListener.JobSubmissionComplete(JobSubmissionCompleteEventArgs args)
        {
        }

        void IClientJobEventsListener.JobComplete(JobCompleteEventArgs args)
        {
            InvokeWithLogging(
                () =>
                {
                    // The callback body runs only when JobCompletedEventFilter invokes it for this
                    // persistable id. ReleaseJobEx removes jobs from that filter.
                    JobCompletedEventFilter.FilterJobCompletedEvent(args.PersistableId,
                        () =>
                        {
                            lock (_lock)
                            {
                                // Completion stops progress reporting, but _pollingMonitorHandle
                                // stays set. StopPolling is still needed before StartPolling can
                                // be called again.
                                if (_progressTimer != null)
                                {
                                    _progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    _progressTimer.Dispose();
                                    _progressTimer = null;
                                }

                                if (_callbacks != null)
                                {
                                    string status = UnmanagedCompatibilityUtilities.JobStatusToString(args.Status);
                                    // Throws InvalidOperationException when the job is not in the
                                    // cache, for example a job this instance never submitted,
                                    // polled, finalized or inquired. InvokeWithLogging logs that
                                    // exception and rethrows it to the event source.
                                    UnmanagedJobId unmanagedJobId = RecreateUnmanagedJobId(args.PersistableId);

                                    // We are intentionally not including the summary.  Not having the summary allows the legacy client 
                                    // to piggyback off an in-progress submission summary stored in report data.
                                    _callbacks.JobCompleted(Serializer.SerializeWithoutSummary(unmanagedJobId), status);
                                }
                            }
                        });
                });
        }

        void IClientJobEventsListener.JobInquireComplete(JobInquireCompleteEventArgs args)
        {
            InvokeWithLogging(
                () =>
                {
                    lock (_lock)
                    {
                        if (_callbacks != null)
                        {
                            // An inquire result is also reported through DownloadComplete, but the
                            // cache entry is kept, unlike a file download completion.
                            UnmanagedJobId unmanagedJobId = RecreateUnmanagedJobId(args.PersistableId);
                            // We are intentionally not including the summary.  Not having the summary allows the legacy client 
                            // to piggyback off an in-progress submission summary stored in report data.
                            _callbacks.DownloadComplete(Serializer.SerializeWithoutSummary(unmanagedJobId));
                        }
                    }
                });
        }

        void IClientJobEventsListener.JobFilesDownloadComplete(JobFilesDownloadCompleteEventArgs args)
        {
            InvokeWithLogging(
                () =>
                {
                    lock (_lock)
                    {
                        if (_callbacks != null)
                        {
                            try
                            {
                                UnmanagedJobId unmanagedJobId = RecreateUnmanagedJobId(args.PersistableId);
                                _callbacks.DownloadComplete(Serializer.SerializeWithoutSummary(unmanagedJobId));
                            }
                            finally
                            {
                                // Removed in finally, so the entry goes even if the callback
                                // throws; later events for this job can no longer be mapped. This
                                // happens only while callbacks are set.
                                RemoveFromHackCache(args.PersistableId);
                            }
                        }
                    }
                });
        }

        void IClientJobEventsListener.JobReleased(JobReleasedEventArgs args)
        {
            // Nothing to do since the caller effectively already knows it's been released.
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// The requirements are chosen anew on each call: construction-time requirements first,
        /// then the portal connection name, then the default. A changed portal name takes effect on
        /// the next call.
        /// </summary>
        internal IClientRequirements CreateRequirements()
        {
            if (_constructionTimeDefinedRequirements != null)
                return _constructionTimeDefinedRequirements;

            if (string.IsNullOrEmpty(_portalConnectionName))
                return Requirements.CreateRsm();

            return Requirements.CreatePortal(_portalConnectionName);
        }

        /// <summary>
        /// With disposing false only the flag is set. The timer is stopped before it is disposed,
        /// so no further ticks are scheduled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_progressTimer != null)
                    {
                        _progressTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _progressTimer.Dispose();
                    }
                    _secureData.Dispose();
                }

                // Finalization is unnecessary -- there are no UnmanagedClient owned unmanaged resources to dispose.

                _disposed = true;
            }
        }

        /// <summary>
        /// End is traced in finally, so it appears even when the action throws. The exception is
        /// logged once and rethrown with "throw;" so the original stack is kept.
        /// </summary>
        private void InvokeWithLogging(Action action)
        {
            try
            {
                TraceCall("Begin");
                try
                {
                    action.Invoke();
                }
                finally
                {
                    TraceCall("End");
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Same tracing and logging as the Action overload, for members that return a value.
        /// </summary>
        private T InvokeWithLogging<T>(Func<T> func)
        {
            try
            {
                TraceCall("Begin");
                try
                {
                    return func.Invoke();
                }
                finally
                {
                    TraceCall("End");
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Frames count from TraceCall itself: 0 is TraceCall and 1 is InvokeWithLogging. Frame 2
        /// is the member that called InvokeWithLogging, so traces read like "Begin : SubmitJob".
        /// </summary>
        private void TraceCall(string prefix)
        {
            if (_enableUnmanagedCallTracing)
            {
                var trace = new System.Diagnostics.StackTrace();
                var frames = trace.GetFrames();
                string name = "Unknown";
                if (frames != null)
                {
                    if (frames.Length >= 2)
                    {
                        name = trace.GetFrame(2).GetMethod().Name;
                    }
                    else if (frames.Length == 1)
                    {
                        name = trace.GetFrame(1).GetMethod().Name;
                    }
                }

                Logging.Debug("{0} : {1}", prefix, name);
            }
        }

        private void LogException(Exception ex)
        {
            if (_enableExceptionLogging)
                Logging.LogException(ex);
        }

        private void FinalizeJobEx(string jobId)
        {
            // The job id string is parsed into a persistable id, and the interaction is resumed
            // with this client as listener.
            IInteractionClient interactionClient = CreateInteractionClient(jobId);
            // The string overload deserializes the id. Caching it lets the resulting completion
            // events be mapped back to this id.
            UpdateHackCache(interactionClient.PersistableId, jobId);

            // Finalization runs on a background task, and this method returns without waiting for
            // it.
            TaskUtilities.StartTask(() => interactionClient.FinalizeAndWait());
        }

        private string GetConfiguredQueueNamesEx()
        {
            IConfigurationServices configurationServices = CreateConfigurationServices();
            // Returns the configured queues, serialized into one string.
            ReadOnlyCollection<IConfiguredQueue> configuredQueues = configurationServices.GetConfiguredQueues(true);
            return Serializer.Serialize(configuredQueues);
        }

        private string GetJobStatusEx(string jobId)
        {
            IInteractionClient interactionClient = null;
            try
            {
                interactionClient = CreateInteractionClient(jobId);
            }
            catch (JobNotFoundException)
            {
                // A missing job is reported as the string "NotFound". Any other failure, including
                // one from the status query, propagates.
                return "NotFound";
            }

            // Blocks until the status answer arrives; the status is then converted to the
            // unmanaged string form.
            IJobStatus jobStatus = interactionClient.QueryStatusAndWait();
            return UnmanagedCompatibilityUtilities.JobStatusToString(jobStatus);
        }

        private void InquireJobByTagEx(string jobId, string tag)
        {
            IInteractionClient interactionClient = CreateInteractionClient(jobId);
            // Cached so that JobInquireComplete can find the unmanaged id when the background
            // inquiry finishes.
            UpdateHackCache(interactionClient.PersistableId, jobId);

            TaskUtilities.StartTask(() => interactionClient.InquireByTagAndWait(tag));
        }

        private void InquireJobByNameEx(string jobId, string name)
        {
            IInteractionClient interactionClient = CreateInteractionClient(jobId);
            UpdateHackCache(interactionClient.PersistableId, jobId);

            TaskUtilities.StartTask(() => interactionClient.InquireByNameAndWait(name));
        }

        private void AbortJobEx(string jobId)
        {
            IInteractionClient interactionClient = CreateInteractionClient(jobId);
            // Abort and interrupt do not touch the cache, and both return before the operation
            // finishes.
            TaskUtilities.StartTask(() => interactionClient.AbortAndWait());
        }

        private void InterruptJobEx(string jobId)
        {
            IInteractionClient interactionClient = CreateInteractionClient(jobId);
            TaskUtilities.StartTask(() => interactionClient.InterruptAndWait());
        }

        private void ReleaseJobEx(string jobId)
        {
            // The event callback must return only after release completes.

            IInteractionClient interactionClient = CreateInteractionClient(jobId);
            try
            {
                // Blocks on purpose, so the caller's callback only returns after the release.
                interactionClient.ReleaseAndWait();
            }
            finally
            {
                // Runs even if the release fails. After it, completion and download events for
                // this job are no longer matched to an unmanaged id.
                JobCompletedEventFilter.RemoveJobFromCache(interactionClient.PersistableId);
                RemoveFromHackCache(interactionClient.PersistableId);
            }
        }

        private void StartPollingEx(string jobId, int periodInSeconds)
        {
            // Checked before the lock is taken. A second StartPolling without StopPolling in
            // between throws, even if JobComplete has already stopped the timer.
            if (_pollingMonitorHandle != null)
                throw new InvalidOperationException("Polling cannot be started while another polling thread is running.  Call StopPolling first.");

            lock (_lock)
            {
                IInteractionClient interactionClient = CreateInteractionClient(jobId);

                // Example: periodInSeconds 5 gives 5000, used as the monitoring interval and as
                // both the first due time and the repeat interval of the timer.
                int periodInMs = periodInSeconds * 1000;

                _acitvelyPollingJobId = jobId;
                UnmanagedJobId unmanagedJobId = Serializer.DeserializeUnmanagedJobId(jobId);
                // The deserialized id is cached so that Progress, completion and download events
                // can serialize it back.
                UpdateHackCache(interactionClient.PersistableId, unmanagedJobId);
                // Monitoring drives the job events. The timer separately drives Progress callbacks
                // by querying status on each tick.
                _pollingMonitorHandle = interactionClient.BeginMonitoring(periodInMs);
                _progressTimer = new Timer(ProgressTimerCallback, null, periodInMs, periodInMs);
            }
        }

        private void StopPollingEx()
        {
            if (_pollingMonitorHandle == null)
                throw new InvalidOperationException("There is no polling to stop");

            lock (_lock)
            {
                try
                {
                    // The finally block resets all polling state even if stopping the monitor
                    // throws, so polling can be started again. The exception still propagates.
                    _pollingMonitorHandle.StopPolling();
                }
                finally
                {
                    // Regardless of whether the timer is actually registered or not the Dispose implementation
                    // guarantees the callback will never run.  Because of this there isn't any benefit to extra
                    // locking while disposing.
                    _pollingMonitorHandle.Dispose();
                    _pollingMonitorHandle = null;
                    if (_progressTimer != null)
                    {
                        _progressTimer.Dispose();
                        _progressTimer = null;
                    }
                    _acitvelyPollingJobId = null;
                }
            }
        }

        private string SubmitJobEx(string serializedFullJobDefinition)
        {
            FullJobDefinition jobDefinition;
            try
            {
                // A string that cannot be deserialized gets a failure result with empty queue,
                // portal and directory fields, because no definition is known yet.
                jobDefinition = Serializer.DeserializeFullJobDefinition(serializedFullJobDefinition);
            }
            catch (Exception ex)
            {
                LogException(ex);

                if (_packSubmissionExceptionsIntoResult)
                    return Serializer.CreateSerializedResultForFailedSubmission(ex, string.Empty, string.Empty, string.Empty);
                throw;
            }

            try
            {
                // The data store node is parsed from the raw string rather than taken from the
                // deserialized definition, and it is stored inside the returned job id.
                XmlNode manualFilesToTransferNode = Serializer.ParseUnmanagedDataStoreFromSerializedFullJobDefinition(serializedFullJobDefinition);
                ISubmissionClient submissionClient = CreateSubmissionClient();
                // The submission client must implement ICommandsXmlBasedSubmissionClient;
                // otherwise the cast throws and is handled like any other submission failure. The
                // call blocks until the submission finishes.
                var interactionClient = ((ICommandsXmlBasedSubmissionClient)submissionClient).SubmitAndWait(jobDefinition);

                UnmanagedJobId unmanagedJobId = CreateAppropriateUnmanagedJobId(jobDefinition, interactionClient, manualFilesToTransferNode);

                // The result honours _includeSubmissionSummary. The cache entry added next is what
                // later event callbacks serialize, always without the summary.
                string serializedResult = SerializeUnamangedJobIdWithSummarySettingRespected(unmanagedJobId, interactionClient.PersistableId);
                UpdateHackCache(interactionClient.PersistableId, unmanagedJobId);

                return serializedResult;
            }
            catch (Exception ex)
            {
                LogException(ex);

                if (_packSubmissionExceptionsIntoResult)
                    return CreateAppropriateExceptionDuringSubmissionResult(ex, jobDefinition);

                throw;
            }
        }

        private void SetEventCallbackEx(IUnmanagedClientEventCallbacks callbacks)
        {
            lock (_lock)
            {
                // Swapped under _lock, so a timer tick or event handler already holding the lock
                // finishes with the old callbacks.
                _callbacks = callbacks;
            }
        }

        private void ClearEventCallbackEx()
        {
            lock (_lock)
            {
                _callbacks = null;
            }
        }

        private string GetClusterConfigurationsEx()
        {
            ReadOnlyCollection<string> clusterConfigurations = CreateConfigurationServices().GetAllClusterConfigurations(true);
            return Serializer.Serialize(clusterConfigurations);
        }

        private string GetQueueNamesEx(string clusterConfiguration)
        {
            ReadOnlyCollection<IQueueInformation> queueInfo = CreateConfigurationServices().GetQueues(clusterConfiguration);
            // Only the queue names are kept from the queue information.
            IEnumerable<string> queueNames = queueInfo.Select(q => q.Name);
            return Serializer.Serialize(queueNames);
        }

        private void SetPortalConnectionNameEx(string portalConnectionName)
        {
            // Only records the name and opens no connection. The next CreateRequirements call then
            // returns portal requirements.
            if (string.IsNullOrEmpty(portalConnectionName))
                throw new ArgumentNullException("portalConnectionName");

            if (_constructionTimeDefinedRequirements != null)
                throw new InvalidOperationException("SetPortalConnectionName cannot be used when construction time defined requirements are used");

            _portalConnectionName = portalConnectionName;
        }

        private void ClearPortalConnectionNameEx()
        {
            // Turns portal mode off unless construction-time requirements are set; those still
            // take precedence in CreateRequirements.
            _portalConnectionName = null;
        }

        private string GetPortalConnectionNamesEx()
        {
            // Uses limited portal services that do not depend on this client's current
            // requirements.
            IConfigurationServices configurationServices = ConfigurationServices.CreatePortalLimited();
            ReadOnlyCollection<string> connectionNames = configurationServices.GetPortalConnectionNames();
            return Serializer.Serialize(connectionNames);
        }

        private static string GetPortalWorkspaceNamesEx(string connectionName)
        {
            IConfigurationServices configurationServices = ConfigurationServices.CreatePortalLimited();
            ReadOnlyCollection<string> workspaceNames = configurationServices.GetPortalWorkspaceNames(connectionName);
            return Serializer.Serialize(workspaceNames);
        }

        private UnmanagedJobId RecreateUnmanagedJobId(IPersistableId jobId)
        {
            lock (_hackCacheLock)
            {
                UnmanagedJobId unmanagedJobId;
                // Keyed by persistable id. A missing entry throws instead of returning null,
                // naming the id in its persistable format.
                bool foundUnmanagedJobId = _jobIdToUnmanagedCache.TryGetValue(jobId, out unmanagedJobId);
                if (foundUnmanagedJobId)
                {
                    return unmanagedJobId;
                }
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Could not look up a cached unmanaged id for : {0}", jobId.ToPersistableFormat()));
            }
        }

        private string SerializeUnamangedJobIdWithSummarySettingRespected(UnmanagedJobId unmanagedJobId, IPersistableId persistableId)
        {
            // The summary variant also needs the job's architecture, which is derived from the
            // persistable id.
            return this._includeSubmissionSummary ? Serializer.SerializeWithSummary(unmanagedJobId, JobIdUtilities.GetArchitecture(persistableId)) : Serializer.SerializeWithoutSummary(unmanagedJobId);
        }

        private void UpdateHackCache(IPersistableId jobId, string serializedUnmanagedJobId)
        {
            UnmanagedJobId unmanagedJobId = Serializer.DeserializeUnmanagedJobId(serializedUnmanagedJobId);
            UpdateHackCache(jobId, unmanagedJobId);
        }

        private void UpdateHackCache(IPersistableId jobId, UnmanagedJobId unmanagedJobId)
        {
            lock (_hackCacheLock)
            {
                // The indexer overwrites, so calling this again for the same job keeps the latest
                // unmanaged id.
                _jobIdToUnmanagedCache[jobId] = unmanagedJobId;
            }
        }

        private void RemoveFromHackCache(IPersistableId jobId)
        {
            lock (_hackCacheLock)
            {
                // Removing a key that is not present does nothing, so double removal from release
                // and download completion is harmless.
                _jobIdToUnmanagedCache.Remove(jobId);
            }
        }

        private string CreateAppropriateExceptionDuringSubmissionResult(Exception ex, FullJobDefinition jobDefinition)
        {
            // Portal mode puts the connection name first and the queue second. Otherwise the queue
            // comes first and the second slot is null, the same layout as
            // CreateAppropriateUnmanagedJobId.
            if (InPortalSubmissionMode)
                return Serializer.CreateSerializedResultForFailedSubmission(ex, _portalConnectionName, jobDefinition.Destination.ConfiguredQueue, jobDefinition.Data.ClientDirectory);

            return Serializer.CreateSerializedResultForFailedSubmission(ex, jobDefinition.Destination.ConfiguredQueue, null, jobDefinition.Data.ClientDirectory);
        }

        private UnmanagedJobId CreateAppropriateUnmanagedJobId(FullJobDefinition jobDefinition, IInteractionClient interactionClient, XmlNode dataStoreNode)
        {
            // The field order matches CreateAppropriateExceptionDuringSubmissionResult, so success
            // and failure results place the queue the same way.
            if (InPortalSubmissionMode)
                return new UnmanagedJobId(interactionClient.PersistableId, _portalConnectionName, jobDefinition.Destination.ConfiguredQueue, jobDefinition.Data.ClientDirectory, dataStoreNode);

            return new UnmanagedJobId(interactionClient.PersistableId,
                jobDefinition.Destination.ConfiguredQueue,
                null,
                jobDefinition.Data.ClientDirectory,
                dataStoreNode);
        }

        private ISubmissionClient CreateSubmissionClient()
        {
            // Passing this as the listener routes the submitted job's events back to the
            // IClientJobEventsListener handlers.
            return _createSubmissionFactory(CreateRequirements()).CreateSubmissionClient(this);
        }

        private IInteractionClient CreateInteractionClient(string jobId)
        {
            IPersistableId persistableId = UnmanagedCompatibilityUtilities.ParseSinglePersistableId(jobId);
            // A new interaction factory is built on every call, and this client is registered as
            // the listener for the resumed job.
            return _createInteractionFactory().ResumeInteraction(persistableId, this);
        }

        private IConfigurationServices CreateConfigurationServices()
        {
            return _createConfigurationServices(CreateRequirements());
        }


        /// <summary>
        /// Runs on the timer thread. Exceptions are logged by InvokeWithLogging and then swallowed
        /// so they do not escape the timer thread, and the next tick tries again.
        /// </summary>
        private void ProgressTimerCallback(object notused)
        {
            try
            {
                InvokeWithLogging(() =>
                {
                    lock (_lock)
                    {
                        if (_callbacks != null)
                        {
                            // This calls the public, wrapped GetJobStatus, so each tick nests its
                            // own Begin/End traces. The status query blocks while _lock is held,
                            // so StopPolling, callback changes and event handlers wait for it.
                            string status = GetJobStatus(_acitvelyPollingJobId);
                            _callbacks.Progress(_acitvelyPollingJobId, status);
                        }
                    }
                });
            }
            catch (Exception)
            {
                // ignore
            }
        }
        #endregion
    }
}
