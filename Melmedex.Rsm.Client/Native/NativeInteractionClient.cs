/*
 * Drives a submitted job that may still be running: abort, interrupt, inquiry by tag or name,
 * status queries, polling monitors, release, report saving and log access. The constructor takes a
 * runtime client and a finalize client from the factory. Abort, interrupt, inquiry, status, log
 * reading and adding log messages go through the runtime client, while release and report saving
 * go through the finalize client. Async calls return job management async results converted to
 * client form by NativeUtilities. FinalizeAsync hands this instance and the finalize client to a
 * NativeFinalizeAsyncResult, which waits for completion by calling back into this object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.Utilities.Logging;
// NOTE: MUST NOT HAVE dependencies on concrete implementations outside of Native here(i.e. Client or Wrapper).

namespace Melmedex.Rsm.Client.Native
{
    /// <inheritdoc/>
    internal class NativeInteractionClient : AbstractInteractionClient
    {
        private readonly Native.Data.Runtime.NativeJobId _jobId;
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;
        private readonly IJobRuntimeClient _jobRuntimeClient;
        private readonly IJobFinalizeClient _jobFinalizeClient;

        internal NativeInteractionClient(Native.Data.Runtime.NativeJobId jobId,
            JobManagementObjectFactory jobManagementObjectFactory,
            IClientJobEventsListener jobCallbacks,
            ClientPollingDefaults pollingDefaults)
            : base(jobCallbacks, pollingDefaults)
        {
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));
            if (jobManagementObjectFactory == null)
                throw new ArgumentNullException(nameof(jobManagementObjectFactory));

            _jobId = jobId;
            _jobManagementObjectFactory = jobManagementObjectFactory;
            // Both clients are created once per instance and reused by every later call.
            _jobRuntimeClient = _jobManagementObjectFactory.RuntimeCreator();
            _jobFinalizeClient = _jobManagementObjectFactory.FinalizeCreator();
        }

        /// <summary>
        /// Uses ClientPollingDefaults.CreateDefault() when the caller supplies no polling defaults.
        /// </summary>
        internal NativeInteractionClient(Native.Data.Runtime.NativeJobId jobId, JobManagementObjectFactory jobManagementObjectFactory,
            IClientJobEventsListener jobCallbacks)
            : this(jobId, jobManagementObjectFactory, jobCallbacks, ClientPollingDefaults.CreateDefault())
        {
        }

        #region Overrides

        /// <inheritdoc/>
        public override Core.Data.Runtime.IPersistableId PersistableId
        {
            // The native job id itself serves as the persistable id.
            get { return _jobId; }
        }


        /// <inheritdoc/>
        public override Core.IAbortAsyncResult AbortAsync()
        {
            // Calls Abort on the global active-submit cache with the job's persistable form before
            // sending the abort request to the runtime client.
            Core.Utilities.ActiveSubmitCache.GlobalActiveSubmitCache.Abort(_jobId.ToPersistableFormat());
            var nativeAsyncResult = _jobRuntimeClient.AbortAsync(_jobId.JobManagementJobId);

            return Native.Utilities.NativeUtilities.ToClientAbortAsyncResult(nativeAsyncResult);
        }

        /// <inheritdoc/>
        public override Core.IInterruptAsyncResult InterruptAsync()
        {
            // Interrupt also calls Abort on the cache, the same as AbortAsync, before sending the
            // interrupt request.
            Core.Utilities.ActiveSubmitCache.GlobalActiveSubmitCache.Abort(_jobId.ToPersistableFormat());
            var nativeAsyncResult = _jobRuntimeClient.InterruptAsync(_jobId.JobManagementJobId);

            return Native.Utilities.NativeUtilities.ToClientInterruptAsyncResult(nativeAsyncResult);
        }

        /// <inheritdoc/>
        public override Core.IDownloadAsyncResult InquireByTagAsync(ReadOnlyCollection<string> tags)
        {
            // Tag and name inquiries use the same runtime InquireAsync call and differ only in
            // InquireType; this client and the callbacks are passed along to the wrapper.
            var nativeAsyncResult = _jobRuntimeClient.InquireAsync(_jobId.JobManagementJobId, InquireType.ByTag, tags);

            return Native.Utilities.NativeUtilities.ToClientDownloadAsyncResult(
                nativeAsyncResult, this, JobCallbacks);
        }

        /// <inheritdoc/>
        public override Core.IDownloadAsyncResult InquireByNameAsync(ReadOnlyCollection<string> names)
        {
            var nativeAsyncResult = _jobRuntimeClient.InquireAsync(_jobId.JobManagementJobId,
                InquireType.ByName, names);

            return Native.Utilities.NativeUtilities.ToClientDownloadAsyncResult(
                nativeAsyncResult, this, JobCallbacks);
        }

        /// <inheritdoc/>
        public override Core.IQueryStatusAsyncResult QueryStatusAsync()
        {
            // Returns without waiting; QueryStatusAndWait is the blocking form used by monitoring
            // and report saving.
            var nativeAsyncResult = _jobRuntimeClient.GetStatusAsync(_jobId.JobManagementJobId);

            return Native.Utilities.NativeUtilities.ToClientAsyncResult(nativeAsyncResult);
        }

        /// <inheritdoc/>
        public override Core.IMonitorHandle BeginMonitoring(int millisecondsPollFrequency)
        {
            // MonitorManager receives the blocking QueryStatusAndWait as its status source and
            // HandleCompleteCallback as its completion action, with the poll interval in
            // milliseconds.
            Func<Core.Data.Runtime.IJobStatus> queryStatusMethod = QueryStatusAndWait;

            Action<Core.Data.Runtime.IJobStatus> completeCallback = HandleCompleteCallback;
            return MonitorManager.Start(_jobId, millisecondsPollFrequency, queryStatusMethod, completeCallback);
        }

        /// <inheritdoc/>
        public override Core.IFinalizeAsyncResult FinalizeAsync()
        {
            // Each call creates a new result, and its constructor starts the finalize task at
            // once.
            return new NativeFinalizeAsyncResult(_jobManagementObjectFactory, JobCallbacks, _jobId, this, _jobFinalizeClient);
        }

        /// <inheritdoc/>
        protected override void HandleCompleteCallback(Core.Data.Runtime.IJobStatus finalStatus)
        {
            // Reports completion with this client and the final status to the listener.
            JobCallbacks.JobComplete(new Core.Events.JobCompleteEventArgs(_jobId, this, finalStatus));
        }

        /// <inheritdoc/>
        public override void ReleaseAndWait(bool immediateRelease)
        {
            // Release goes through the finalize client and the same helper that
            // NativeFinalizationClient.Release uses.
            Native.Utilities.NativeUtilities.ReleaseJob(_jobFinalizeClient, _jobId, immediateRelease, JobCallbacks);
        }

        /// <inheritdoc/>
        public override void SaveHtmlLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
        {
            // Unlike NativeFinalizationClient, which uses its stored final status, this queries
            // the status now, so the report on a running job shows its state at this call.
            var finalStatus = QueryStatusAndWait();

            Native.Utilities.NativeUtilities.SaveJobReport(_jobFinalizeClient, _jobId, finalStatus, outputFilePath, JobReportType.Html, includeDebug,
                includeTimestamp, includeLineNumber);
        }

        /// <inheritdoc/>
        public override void SaveTextLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
        {
            var finalStatus = QueryStatusAndWait();

            Native.Utilities.NativeUtilities.SaveJobReport(_jobFinalizeClient, _jobId, finalStatus, outputFilePath, JobReportType.Text, includeDebug,
                includeTimestamp, includeLineNumber);
        }

        /// <inheritdoc/>
        protected internal override IEnumerable<ILogMessage> DoGetLog(Core.Data.Runtime.Advanced.GetLogResultState lastState, out Core.Data.Runtime.Advanced.GetLogResultState newState)
        {
            // Reads the log from the runtime client, while NativeFinalizationClient reads it from
            // the finalize client.
            return Native.Utilities.NativeUtilities.GetLog(_jobRuntimeClient, _jobId, lastState, out newState);
        }

        #endregion

        /// <inheritdoc/>
        public override void AddLogMessages(LogMessageType msgType, IEnumerable<string> messages)
        {
            // Messages are sent to the runtime client under the job's job management id.
            _jobRuntimeClient.AddLogMessages(_jobId.JobManagementJobId, msgType, messages);
        }

    }
}
