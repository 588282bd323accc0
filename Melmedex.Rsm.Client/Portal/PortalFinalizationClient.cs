/*
 * Represents a Portal job in its finalization stage: it keeps the portal service, the job ID and
 * whether finalize succeeded, and passes release, report saving and log retrieval to
 * PortalUtilities with that state. Failure analysis reads the job status from the global active
 * submit cache. An unsuccessful status gives an analysis with no exit codes and makes no service
 * call, while a successful one fetches and converts the job's conclusion information. The finalize
 * flag is fixed at construction, either given directly or derived from a web finalize result, and
 * is later used by release.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
#pragma warning disable 1591
    /// <summary>
    ///     An <see cref="IFinalizationClient" /> for a Portal job.
    /// </summary>
    internal class PortalFinalizationClient : AbstractFinalizationClient
    {
        private readonly PortalJobId _jobId;
        private readonly IPortalService _portalService;
        /// <summary>
        /// Fixed at construction; it is forwarded to PortalUtilities.ReleaseJob on every release.
        /// </summary>
        private readonly bool _finalizeWasSuccessful;

        internal PortalFinalizationClient(IPortalService portalService, PortalJobId jobId,
            IDownloadResult downloadResult, IJobStatus finalStatus, bool finalizeWasSuccessful,
            IClientJobEventsListener jobCallbacks)
            : base(jobId, downloadResult, finalStatus, jobCallbacks)
        {
            // Both the job ID and the service are required; a null for either throws
            // ArgumentNullException.
            if (jobId == null)
            {
                throw new ArgumentNullException("jobId");
            }
            if (portalService == null)
            {
                throw new ArgumentNullException("portalService");
            }
            _jobId = jobId;
            _portalService = portalService;
            _finalizeWasSuccessful = finalizeWasSuccessful;
        }

        internal PortalFinalizationClient(IPortalService portalService, PortalJobId jobId,
            IDownloadResult downloadResult, IJobStatus finalStatus,
            IWebResult<IFinalizeResult> webFinalizeResult, IClientJobEventsListener jobCallbacks)
            : this(portalService, jobId, downloadResult, finalStatus,
                DetermineIfFinalizeWasSuccessful(webFinalizeResult), jobCallbacks)
        {
        }

        /// <summary>
        /// Only a Success outcome counts as success. A null result or the
        /// unknown-finalize placeholder counts as not successful.
        /// </summary>
        private static bool DetermineIfFinalizeWasSuccessful(IWebResult<IFinalizeResult> webFinalizeResult)
        {
            if (webFinalizeResult == null)
            {
                return false;
            }
            if (webFinalizeResult is PortalInteractionFactory.UnknownFinalizeResult)
            {
                return false;
            }
            // With the two special cases excluded, only a Success outcome counts, so a Failed or
            // Cancelled result gives false.
            return webFinalizeResult.Outcome == ServiceCallOutcome.Success;
        }

        public override IFailureCauseAnalysis GenerateFailureCauseAnalysis()
        {
            // The status comes from the global cache, keyed by the job's persistable form, not
            // from the service.
            IJobStatus finalStatus = ActiveSubmitCache.GlobalActiveSubmitCache.GetStatus(_jobId.ToPersistableFormat());
            if (!finalStatus.Successful)
            {
                //Should never be here since this is checked by portalJobClient.GenerateFailureCauseAnalysis
                //before getting into this method. We want to make sure to avoid the automatic download for no reason.
                return new PortalFailureCauseAnalysis(new List<int>().AsReadOnly(), finalStatus);
            }
            IWebResult<IJobConclusionInformation> conclusionResult =
                _portalService.GetJobConclusionInformation(_jobId.WebJobId);
            // An exception carried in the result is raised first; a failed result without one
            // becomes a JobClientException with the service's failure message.
            PortalUtilities.ThrowIfException(conclusionResult);
            if (conclusionResult.Failed())
            {
                throw new JobClientException(conclusionResult.FailureMessage);
            }
            return new PortalFailureCauseAnalysis(conclusionResult.Data);
        }

        public override void Release(bool immediately)
        {
            PortalUtilities.ReleaseJob(_portalService, _jobId, immediately, _finalizeWasSuccessful, JobCallbacks);
        }

        public override void SaveHtmlLog(string outputFilePath, bool includeDebug, bool includeTimestamp,
            bool includeLineNumber)
        {
            // The HTML and text logs differ only in the JobReportType passed; both use the base
            // class's FinalStatus.
            PortalUtilities.SaveJobReport(_portalService, _jobId, FinalStatus, outputFilePath, JobReportType.Html,
                includeDebug, includeTimestamp, includeLineNumber);
        }

        public override void SaveTextLog(string outputFilePath, bool includeDebug, bool includeTimestamp,
            bool includeLineNumber)
        {
            PortalUtilities.SaveJobReport(_portalService, _jobId, FinalStatus, outputFilePath, JobReportType.Text,
                includeDebug, includeTimestamp, includeLineNumber);
        }

        protected internal override IEnumerable<ILogMessage> DoGetLog(GetLogResultState lastState, out GetLogResultState newState)
        {
            // lastState is passed through and PortalUtilities sets newState, so a caller can pass
            // it as lastState on the next call.
            return PortalUtilities.GetLog(_portalService, _jobId, lastState, out newState);
        }
    }
#pragma warning restore 1591
}
