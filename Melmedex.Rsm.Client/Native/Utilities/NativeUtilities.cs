/*
 * Supports the native client with log retrieval, wrapping of job-management async results in
 * client async-result types, exception unwrapping, persistable-id creation and resumption, job
 * report saving, and job release. Both GetLog overloads go through DoGetLog. It converts the
 * caller's log state to job-management form, fetches the log, and returns the updated state
 * through an out parameter, which a caller can pass into its next call. Persistable ids carry a
 * native architecture prefix that CreatePersistableId adds and ResumePersistableId strips before
 * asking the runtime client to rebuild the id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Native.Data.Runtime;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities.Logging;

using JobLog = Melmedex.Rsm.ManagementUtilities.Log.JobLog;
using JobReportType = Melmedex.Rsm.Utilities.Logging.JobReportType;
using JobManagementLogState = Melmedex.Rsm.ManagementUtilities.Log.LogState;

namespace Melmedex.Rsm.Client.Native.Utilities
{
    internal static class NativeUtilities
    {
        #region Internal APIs

        /// <summary>
        /// The finalize and runtime clients each expose their own GetJobLog. Each overload passes
        /// that method as a delegate, so both share one code path.
        /// </summary>
        internal static IEnumerable<ILogMessage> GetLog(
            IJobFinalizeClient client, NativeJobId jobId, GetLogResultState lastState,
            out GetLogResultState newState)
        {
            return DoGetLog(client.GetJobLog, jobId, lastState, out newState);
        }

        internal static IEnumerable<ILogMessage> GetLog(
            IJobRuntimeClient client, NativeJobId jobId, GetLogResultState lastState,
            out GetLogResultState newState)
        {
            return DoGetLog(client.GetJobLog, jobId, lastState, out newState);
        }

        /// <summary>
        /// The wrapping methods do no conversion of their own; each returns a native client wrapper
        /// around the given job-management async result.
        /// </summary>
        internal static IQueryStatusAsyncResult ToClientAsyncResult(
            this IStatusAsyncResult asyncResult)
        {
            return new NativeQueryStatusAsyncResult(asyncResult);
        }

        internal static IAbortAsyncResult ToClientAbortAsyncResult(
            this ITerminateAsyncResult asyncResult)
        {
            return new NativeAbortAsyncResult(asyncResult);
        }

        internal static IInterruptAsyncResult ToClientInterruptAsyncResult(
            this ITerminateAsyncResult asyncResult)
        {
            return new NativeInterruptAsyncResult(asyncResult);
        }

        internal static IDownloadAsyncResult ToClientDownloadAsyncResult(
            this IInquireAsyncResult asyncResult, IInteractionClient interactionClient,
            IClientJobEventsListener jobCallbacks)
        {
            return new NativeInquireAsyncResult(asyncResult, interactionClient, jobCallbacks);
        }

        /// <summary>
        /// Unlike the other wrappers, the submission result also needs the object factory, event
        /// listener and polling defaults.
        /// </summary>
        internal static ISubmissionAsyncResult ToClientAsyncResult(
            this ISubmitAsyncResult asyncResult, JobManagementObjectFactory jobManagementObjectFactory,
            IClientJobEventsListener jobCallbacks, ClientPollingDefaults clientPollingDefaults)
        {
            return new NativeSubmissionAsyncResult(jobManagementObjectFactory, jobCallbacks, clientPollingDefaults, asyncResult);
        }

        /// <summary>
        /// Follows only the single InnerException chain, starting below the aggregate itself. The
        /// type check is an exact match, so a subclass of JobOperationException is passed over. If
        /// nothing matches, the walk ends at null and null is returned.
        /// </summary>
        internal static JobOperationException FindJobOperationException(this AggregateException aggEx)
        {
            Exception innerEx = aggEx.InnerException;

            while (innerEx != null && innerEx.GetType() != typeof(JobOperationException))
            {
                innerEx = innerEx.InnerException;
            }

            return innerEx as JobOperationException;
        }

        /// <summary>
        /// The result is the native architecture prefix followed directly by the job's persistable
        /// id, formatted with the invariant culture. With prefix P and id 42, the result is "P42".
        /// </summary>
        internal static string CreatePersistableId(Id jobId)
        {
            string prefix = JobIdUtilities.GetPersistableArchitecturePrefix(ClientArchitecture.Native);
            return string.Format(
                CultureInfo.InvariantCulture, "{0}{1}", prefix, jobId.PersistableId);
        }

        /// <summary>
        /// This inverts CreatePersistableId: it strips the architecture prefix, then has the
        /// runtime client rebuild the job-management id before wrapping it as a NativeJobId.
        /// </summary>
        internal static NativeJobId ResumePersistableId(string persistableId, IJobRuntimeClient client)
        {
            string idWithoutArchitecture =
                JobIdUtilities.StripArchitectureFromPersistableId(persistableId);
            var jmJobId = client.ResumeJobId(idWithoutArchitecture);
            return DataModelConversions.ToClientForm(jmJobId);
        }

        internal static void SaveJobReport(
            IJobClient client, NativeJobId jobId, IJobStatus jobStatus, string outputFilePath,
            JobReportType reportType, bool includeDebug, bool includeTimestamp,
            bool includeLineNumber)
        {
            JobDefinition definition = client.GetJobDefinition(jobId.JobManagementJobId);
            // A newly constructed log state is passed rather than the caller's, so the report is
            // built from the log the client returns for that default state.
            JobLog messages = client.GetJobLog(jobId.JobManagementJobId, new JobManagementLogState());

            // The report combines the log messages, the definition's name, queue, configuration
            // and owner, the id's local timestamp, and the caller-supplied status.
            JobClientUtilities.SaveJobReport(
                outputFilePath, reportType, includeDebug, includeTimestamp, includeLineNumber, messages.Messages,
                definition.DisplayName, definition.QueueName, definition.ClusterConfigurationName, definition.RuntimeOwner,
                jobId.JobManagementJobId.LocalTimestamp, jobStatus);
        }

        internal static void ReleaseJob(
            IJobFinalizeClient jobFinalizeClient, NativeJobId jobId, bool immediateRelease,
            IClientJobEventsListener jobCallbacks)
        {
            try
            {
                var releaseAr = jobFinalizeClient.ReleaseWithoutFinalizeAsync(jobId.JobManagementJobId, immediateRelease);
                // Blocks until the release operation completes, so the event below follows the
                // release.
                releaseAr.WaitUntilDone();
            }
            finally
            {
                // Raised in finally, so listeners are told of the release even if starting or
                // waiting on it throws; the exception still propagates afterwards.
                jobCallbacks.JobReleased(new JobReleasedEventArgs(jobId));
            }
        }

        #endregion

        #region Private methods

        private static IEnumerable<ILogMessage> DoGetLog(
            Func<Id, JobManagementLogState, JobLog> getJobLogFunc, NativeJobId jobId,
            GetLogResultState lastState, out GetLogResultState newState)
        {
            // The caller's state is converted before the call and the returned state is converted
            // after it. The out parameter is therefore set only when the fetch succeeds.
            var lastJmState = lastState.ToJobManagementForm();
            var jmJobLog = getJobLogFunc.Invoke(jobId.JobManagementJobId, lastJmState);
            newState = jmJobLog.State.ToClientForm();
            return jmJobLog.Messages;
        }

        #endregion
    }
}
