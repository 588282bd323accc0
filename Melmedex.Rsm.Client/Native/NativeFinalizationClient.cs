/*
 * Gives callers of a finished job a way to save its report, read its log, release it and get a
 * failure-cause analysis. The constructor stores the job id and factory and asks the factory for
 * one finalize client. Each method then passes that client and the job id to NativeUtilities, or
 * queries the client directly. The final status handed to the base class is used when saving
 * reports. The failure analysis instead asks the finalize client for the status again.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Client.Common;
// NOTE: MUST NOT HAVE dependencies on concrete implementations outside of Native here(i.e. Client or Wrapper).

namespace Melmedex.Rsm.Client.Native
{
    /// <inheritdoc/>
    internal class NativeFinalizationClient : AbstractFinalizationClient
    {
        private readonly Native.Data.Runtime.NativeJobId _jobId;
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;
        private readonly JobManagement.Client.IJobFinalizeClient _jobFinalizeClient;

        #region Ctor

        internal NativeFinalizationClient(Native.Data.Runtime.NativeJobId jobId, Core.Data.Runtime.IDownloadResult downloadResult, Core.Data.Runtime.IJobStatus finalStatus,
            JobManagementObjectFactory jobManagementObjectFactory, Core.IClientJobEventsListener jobCallbacks)
            :base(jobId, downloadResult, finalStatus, jobCallbacks)
        {
            // The base constructor has already received these arguments before these checks run,
            // so the checks guard only this class's own use of them.
            if (jobId == null)
                throw new System.ArgumentNullException(nameof(jobId));
            if (jobCallbacks == null)
                throw new System.ArgumentNullException(nameof(jobCallbacks));
            if (jobManagementObjectFactory == null)
                throw new System.ArgumentNullException(nameof(jobManagementObjectFactory));

            _jobId = jobId;
            _jobManagementObjectFactory = jobManagementObjectFactory;

            // Created once here and shared by every later call, so all report, log, release and
            // status calls go through the same finalize client instance.
            _jobFinalizeClient = _jobManagementObjectFactory.FinalizeCreator();
        }

        #endregion

        /// <inheritdoc/>
        // ReSharper disable once RedundantOverridenMember
        public override void SaveHtmlLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
        {
            // FinalStatus is the inherited property filled from the status given to the
            // constructor; the report type is the only difference from SaveTextLog.
            Native.Utilities.NativeUtilities.SaveJobReport(_jobFinalizeClient, _jobId, FinalStatus, outputFilePath, Rsm.Utilities.Logging.JobReportType.Html, includeDebug,
                includeTimestamp, includeLineNumber);
        }

        /// <inheritdoc/>
        // ReSharper disable once RedundantOverridenMember
        public override void SaveTextLog(string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
        {
            Native.Utilities.NativeUtilities.SaveJobReport(_jobFinalizeClient, _jobId, FinalStatus, outputFilePath, Rsm.Utilities.Logging.JobReportType.Text, includeDebug,
                includeTimestamp, includeLineNumber);
        }

        /// <inheritdoc/>
        // ReSharper disable once RedundantOverridenMember
        public override void Release(bool immediately)
        {
            // Uses the same release helper as NativeInteractionClient.ReleaseAndWait, passing the
            // inherited JobCallbacks along.
            Native.Utilities.NativeUtilities.ReleaseJob(_jobFinalizeClient, _jobId, immediately, JobCallbacks);
        }

        /// <inheritdoc/>
        public override Core.Data.IFailureCauseAnalysis GenerateFailureCauseAnalysis()
        {
            // Queries the finalize client again instead of reusing FinalStatus, so the exit codes
            // and status come from what the client reports at this call.
            var finalResult = _jobFinalizeClient.FinalStatus(_jobId.JobManagementJobId);

            // The IStatusResult overload of NativeFailureCauseAnalysis converts this StatusResult
            // to client form before the base analysis receives it.
            return new NativeFailureCauseAnalysis(finalResult.ExitCodes,
                    new Rsm.ManagementUtilities.Jobs.StatusResult(true, finalResult.FinalStatus, finalResult.IsReleased));
        }

        /// <inheritdoc/>
        protected internal override IEnumerable<Rsm.Utilities.Logging.ILogMessage> DoGetLog(Core.Data.Runtime.Advanced.GetLogResultState lastState, out Core.Data.Runtime.Advanced.GetLogResultState newState)
        {
            // Reads the log through the finalize client, unlike NativeInteractionClient.DoGetLog,
            // which reads through the runtime client.
            return Native.Utilities.NativeUtilities.GetLog(_jobFinalizeClient, _jobId, lastState, out newState);
        }
    }
}
