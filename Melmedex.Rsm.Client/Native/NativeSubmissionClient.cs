/*
 * Submits a job for the native architecture in two stages. First, a creation operation runs to
 * completion to obtain an interaction client and its native job ID. Then the job is handed to the
 * job-management submit client, and its async result is wrapped for the client. Depending on
 * AllowBackgroundSubmission, the caller gets either that submission result or the creation result.
 * In the second case, the submission is kept in the global active-submit cache, keyed by the
 * persisted ID.
 */
namespace Melmedex.Rsm.Client.Native
{
    using System;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Core.Data.Submission;
    using Melmedex.Rsm.Client.Core.Events;
    using Melmedex.Rsm.Client.Core.Utilities;
    using Melmedex.Rsm.Client.Native.Data.Runtime;
    using Melmedex.Rsm.Client.Native.Utilities;
    using Melmedex.Rsm.JobManagement.Client;

    /// <summary>
    /// This class represents the ClientSubmitter for the Native submission architecture.
    /// </summary>
    /// <remarks>
    /// This class is less than thread safe
    /// </remarks>
    internal class NativeSubmissionClient : AbstractSubmissionClient
    {
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;

        internal NativeSubmissionClient(
            JobManagementObjectFactory jobManagementObjectFactory,
            IClientJobEventsListener jobCallbacks,
            ClientPollingDefaults clientPollingDefaults)
            : base(jobCallbacks, clientPollingDefaults)
        {
            if (jobManagementObjectFactory == null)
            {
                throw new ArgumentNullException("jobManagementObjectFactory");
            }

            _jobManagementObjectFactory = jobManagementObjectFactory;
        }

        /// <summary>
        /// Used when no listener is supplied; it passes a NullClientJobEventsListener as the
        /// callbacks.
        /// </summary>
        internal NativeSubmissionClient(JobManagementObjectFactory jobManagementObjectFactory, ClientPollingDefaults clientPollingDefaults)
            : this(jobManagementObjectFactory,
            new NullClientJobEventsListener(),
            clientPollingDefaults)
        {
        }

        internal override ClientArchitecture Architecture
        {
            get { return ClientArchitecture.Native; }
        }

        protected override ISubmissionAsyncResult DoSubmitAsync(FullJobDefinition fullJobDefinition, IClientJobEventsListener jobCallbacks)
        {
            var creationResult = new NativeCreationAsyncResult(_jobManagementObjectFactory, fullJobDefinition, jobCallbacks, PollingDefaults);
            // Blocks until creation finishes, so the submission below starts only after the job
            // exists and has an ID.
            var interactionClient = creationResult.WaitForCompletion();

            var nativeJobId = interactionClient.PersistableId as NativeJobId;

            // An ID of any other type cannot be given to the job-management submit client, so it
            // is rejected here.
            if (nativeJobId == null)
            {
                throw new ArgumentException("Job ID is not of a supported type");
            }

            // Written before submission starts, so the ID is persisted even if the submit later
            // fails.
            JobIdUtilities.PersistJobIdToFileForTestbench(nativeJobId, fullJobDefinition.Data.DisplayName, fullJobDefinition.Data.ClientDirectory);

            var jobSubmitClient = _jobManagementObjectFactory.SubmitCreator();

            var submissionAsyncResult = jobSubmitClient.SubmitJobAsync(nativeJobId.JobManagementJobId).ToClientAsyncResult(_jobManagementObjectFactory, jobCallbacks, PollingDefaults);

            // Without background submission, the caller waits on the submission result itself.
            // With it, the caller gets the finished creation result while the submission keeps
            // running, and the cache tracks it.
            if (!AllowBackgroundSubmission)
            {
                return submissionAsyncResult;
            }
            ActiveSubmitCache.GlobalActiveSubmitCache.Add(
                interactionClient.PersistableId.ToPersistableFormat(),
                submissionAsyncResult);
            return creationResult;
        }
    }
}
