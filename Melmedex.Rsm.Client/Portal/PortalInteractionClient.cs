/*
 * Portal-backed interaction client for a single job, identified by a PortalJobId. Each operation
 * forwards to the IPortalService using the job's web id, either directly or by starting one of the
 * portal async-result classes and returning it. Abort and interrupt first call Abort on the global
 * active-submit cache, keyed by the job's persistable form, and then start the web call. Inquire
 * by tag and by name differ only in the lambda handed to PortalInquireAsyncResult. Log saving
 * queries the status synchronously and passes it to SaveJobReport.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
    internal class PortalInteractionClient : AbstractInteractionClient
    {
        private readonly PortalJobId _jobId;
        private readonly IPortalService _portalService;

        /// <summary>
        /// jobCallbacks and pollingDefaults go to the base class. The job id and portal service are
        /// required here.
        /// </summary>
        internal PortalInteractionClient(PortalJobId jobId, IPortalService portalService, IClientJobEventsListener jobCallbacks, ClientPollingDefaults pollingDefaults) : base(jobCallbacks, pollingDefaults)
        {
            if (jobId == null) { throw new ArgumentNullException("jobId"); }
            if (portalService == null) { throw new ArgumentNullException("portalService"); }

            _jobId = jobId;
            _portalService = portalService;
        }

        #region IInteractionClient Implementation

        /// <summary>
        /// The job id itself serves as the persistable id, which is what
        /// PortalInteractionFactory.ResumeInteraction expects back.
        /// </summary>
        public override IPersistableId PersistableId
        {
            get { return _jobId; }
        }

        public override IAbortAsyncResult AbortAsync()
        {
            // The cache entry is aborted before the web abort is started.
            ActiveSubmitCache.GlobalActiveSubmitCache.Abort(_jobId.ToPersistableFormat());
            return new PortalAbortAsyncResult(_portalService, _jobId).Start();
        }

        public override IInterruptAsyncResult InterruptAsync()
        {
            // Interrupt performs the same cache Abort step as AbortAsync before starting the
            // interrupt call.
            ActiveSubmitCache.GlobalActiveSubmitCache.Abort(_jobId.ToPersistableFormat());
            return new PortalInterruptAsyncResult(_portalService, _jobId).Start();
        }

        public override IDownloadAsyncResult InquireByTagAsync(ReadOnlyCollection<string> tags)
        {
            // The lambda captures the tags and the web job id. Passing this lets the inquire event
            // report this client and its persistable id.
            return new PortalInquireAsyncResult(_portalService, this, JobCallbacks,
                (uniqueCallId, cancelHandle) => _portalService.InquireJobByTag(uniqueCallId, _jobId.WebJobId, tags, cancelHandle)).Start();
        }

        public override IDownloadAsyncResult InquireByNameAsync(ReadOnlyCollection<string> names)
        {
            // Same pattern as inquire by tag, with the portal's by-name inquire call.
            return new PortalInquireAsyncResult(_portalService, this, JobCallbacks, 
                (uniqueCallId, cancelHandle) => _portalService.InquireJobByName(uniqueCallId, _jobId.WebJobId, names, cancelHandle)).Start();
        }

        public override IQueryStatusAsyncResult QueryStatusAsync()
        {
            return new PortalQueryStatusAsyncResult(_portalService, _jobId).Start();
        }

        public override IMonitorHandle BeginMonitoring(int millisecondsPollFrequency)
        {
            // The monitor receives QueryStatusAndWait as its status query and
            // HandleCompleteCallback as the handler for the final status.
            return MonitorManager.Start(_jobId, millisecondsPollFrequency, QueryStatusAndWait, HandleCompleteCallback);
        }

        public override IFinalizeAsyncResult FinalizeAsync()
        {
            // Passing this lets the finalize operation wait for completion and abort the job
            // through this client.
            return new PortalFinalizeAsyncResult(_portalService, _jobId, this, JobCallbacks).Start();
        }

        /// <summary>
        /// Releases the job via the portal service.
        /// </summary>
        public override void ReleaseAndWait(bool immediateRelease)
        {
            _portalService.ReleaseJob(_jobId, immediateRelease, false, JobCallbacks);
        }

        protected override void HandleCompleteCallback(IJobStatus finalStatus)
        {
            // Raises JobComplete on the callbacks with this client and the final status.
            JobCallbacks.JobComplete(new JobCompleteEventArgs(_jobId, this, finalStatus));
        }

        public override void SaveHtmlLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
        {
            // A blocking status query runs first because SaveJobReport takes the status as input.
            var status = QueryStatusAndWait();
            _portalService.SaveJobReport(_jobId, status, outputFilePath, JobReportType.Html, includeDebug, includeTimestamp, includeLineNumber);
        }

        public override void SaveTextLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
        {
            var status = QueryStatusAndWait();
            _portalService.SaveJobReport(_jobId, status, outputFilePath, JobReportType.Text, includeDebug, includeTimestamp, includeLineNumber);
        }

        #endregion

        #region Advanced interaction client methods

        /// <summary>
        /// Log retrieval is incremental: the state from the previous call goes in, and the state to
        /// use next time comes back through newState.
        /// </summary>
        protected internal override IEnumerable<ILogMessage> DoGetLog(GetLogResultState lastState,
            out GetLogResultState newState)
        {
            return _portalService.GetLog(_jobId, lastState, out newState);
        }

        public override void AddLogMessages(LogMessageType msgType, IEnumerable<string> messages)
        {
            _portalService.AddLogMessages(_jobId, msgType, messages);
        }

        #endregion

    }
}
