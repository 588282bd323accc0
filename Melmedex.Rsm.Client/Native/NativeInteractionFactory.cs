namespace Melmedex.Rsm.Client.Native
{
    using System;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Native.Data.Runtime;
    using Melmedex.Rsm.Client.Native.Utilities;
    using Melmedex.Rsm.JobManagement.Client;
    using Melmedex.Rsm.ManagementUtilities.Jobs;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// This interaction factory class defines the methods to create interactions with the Native RSM submission architecture.
    /// </summary>
    /// <remarks>
    /// This class is less than thread safe.
    /// </remarks>
    internal class NativeInteractionFactory : AbstractInteractionFactory
    {
        #region Fields

        private readonly JobManagementObjectFactory _jobManagementObjectFactory;
        private readonly ClientPollingDefaults _clientPollingDefaults;

        #endregion

        #region ClientSubmitter-specific members

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeInteractionFactory"/> class.
        /// </summary>
        /// <param name="jobManagementObjectFactory">the JobManagementObjectFactory</param>
        /// <param name="clientPollingDefaults">the ClientPollingDefaults</param>
        /// <exception cref="System.ArgumentNullException"><c>jobManagementObjectFactory</c> is <c>null</c>.</exception>
        /// <exception cref="System.ArgumentNullException"><c>clientPollingDefaults</c> is <c>null</c>.</exception>
        internal NativeInteractionFactory(JobManagementObjectFactory jobManagementObjectFactory, ClientPollingDefaults clientPollingDefaults)
        {
            if (jobManagementObjectFactory == null)
            {
                throw new ArgumentNullException("jobManagementObjectFactory");
            }
            if (clientPollingDefaults == null)
            {
                throw new ArgumentNullException("clientPollingDefaults");
            }

            _jobManagementObjectFactory = jobManagementObjectFactory;
            _clientPollingDefaults = clientPollingDefaults;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeInteractionFactory"/> class.
        /// </summary>
        /// <param name="jobManagementObjectFactory">the JobManagementObjectFactory</param>
        /// <exception cref="System.ArgumentNullException"><c>jobManagementObjectFactory</c> is <c>null</c>.</exception>
        internal NativeInteractionFactory(JobManagementObjectFactory jobManagementObjectFactory)
            : this(jobManagementObjectFactory, ClientPollingDefaults.CreateDefault())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeInteractionFactory"/> class with the default factory and polling defaults.
        /// </summary>
        internal NativeInteractionFactory()
            : this(JobManagementObjectFactory.CreateDefault(), ClientPollingDefaults.CreateDefault())
        {
        }

        #endregion

        /// <summary>
        /// Resumes an interaction with a previously submitted job.
        /// </summary>
        /// <param name="id">the ID</param>
        /// <param name="jobCallbacks">the JobCallbacks</param>
        /// <returns>An interaction client representing the interaction.</returns>
        /// <exception cref="System.ArgumentException"><c>id</c> is not of the correct type for the submission architecture.</exception>
        /// <exception cref="System.Exception">the job cannot be resumed</exception>
        public override IInteractionClient ResumeInteraction(IPersistableId id, IClientJobEventsListener jobCallbacks)
        {
            // Only a NativeJobId can be resumed here; any other IPersistableId, including null,
            // falls through to the ArgumentException.
            NativeJobId nativeJobId = id as NativeJobId;
            if (nativeJobId != null)
            {
                return new NativeInteractionClient(nativeJobId, _jobManagementObjectFactory, jobCallbacks, _clientPollingDefaults);
            }

            throw new ArgumentException("id is not of a supported type");
        }

        /// <summary>
        /// Resumes a finalize operation with a previously submitted and completed job.
        /// </summary>
        /// <param name="id">the ID</param>
        /// <param name="jobCallbacks">the JobCallbacks</param>
        /// <returns>A finalization client representing the interaction.</returns>
        /// <exception cref="System.ArgumentException"><c>id</c> is not of the correct type for the submitter</exception>
        /// <exception cref="System.InvalidOperationException"><c>id</c> represents a job that is not yet complete.</exception>
        public override IFinalizationClient ResumeFinalize(IPersistableId id, IClientJobEventsListener jobCallbacks)
        {
            NativeJobId nativeJobId = id as NativeJobId;
            if (nativeJobId == null)
            {
                throw new ArgumentException("id is not of a supported type");
            }

            // Finalizing a resumed job has no download from this session, so a not-available
            // placeholder stands in for the download result.
            var downloadResult = new NotAvailableDownloadResult();

            IJobRuntimeClient jobClient = _jobManagementObjectFactory.RuntimeCreator();
            IJobStatus jobStatus;
            try
            {
                // This blocks until the status query finishes, so ResumeFinalize is synchronous
                // even though the underlying call is asynchronous.
                jobStatus = jobClient.GetStatusAsync(nativeJobId.JobManagementJobId).WaitUntilDone().ToClientForm();
            }
            catch (AggregateException ex)
            {
                Melmedex.Rsm.Client.Core.JobNotFoundException jobNotFoundException;
                // Only a wrapped JobNotFoundException is turned into a JobClientException; any
                // other aggregate failure is rethrown unchanged.
                if (ex.Contains(out jobNotFoundException))
                {
                    throw new JobClientException(SystemMessage.Format("Exception getting Job status."), jobNotFoundException);
                }

                throw;
            }

            // A job that is still active must be resumed with ResumeInteraction, because
            // finalizing needs a job that has stopped running.
            if (jobStatus.IsActive)
            {
                throw new InvalidOperationException(
                    "ResumeFinalize can only be used on Jobs that are no longer actively running.  Use ResumeInteraction instead");
            }

            return new NativeFinalizationClient(nativeJobId, downloadResult, jobStatus, _jobManagementObjectFactory, jobCallbacks);
        }

        /// <summary>
        /// Parses a string into the ID for this submitter.
        /// </summary>
        /// <param name="persistedId">the previously persisted ID string.</param>
        /// <returns>A representation of an ID associated with this submitter as created from the parsed string.</returns>
        public override IPersistableId ParseId(string persistedId)
        {
            // Parsing needs a runtime client as well as the string, so each call creates a fresh
            // one from the factory.
            return NativeUtilities.ResumePersistableId(persistedId, _jobManagementObjectFactory.RuntimeCreator());
        }

        /// <summary>
        /// Gets the job information for a specified ID.
        /// </summary>
        /// <param name="id">the job</param>
        /// <returns>the JobInformation</returns>
        /// <exception cref="System.ArgumentException"><c>id</c> is not of the correct type for the submission architecture.</exception>
        public override IJobInformation GetJobInformation(IPersistableId id)
        {
            NativeJobId nativeJobId = id as NativeJobId;
            if (nativeJobId == null)
            {
                throw new ArgumentException("id is not of a supported type");
            }

            // Every failure in this block, including the ones from GetRealId, is wrapped in a
            // JobClientException.
            try
            {
                IJobRuntimeClient jobClient = _jobManagementObjectFactory.RuntimeCreator();

                JobDefinition jobDefinition;
                try
                {
                    // A job that the manager no longer knows about is not an error here; it falls
                    // back to the placeholder information below.
                    jobDefinition = jobClient.GetJobDefinition(nativeJobId.JobManagementJobId);
                }
                catch (Melmedex.Rsm.ManagementUtilities.Jobs.JobNotFoundException)
                {
                    jobDefinition = null;
                }

                var undefined = SystemMessage.Format("undefined");

                // When no definition exists, the display name becomes "Storage", the owner becomes
                // the current identity, and the queue, cluster and directory fields read
                // "undefined".
                var display = SystemMessage.Format("Storage");
                if (jobDefinition != null)
                {
                    return new JobInformation(id, jobDefinition.DisplayName, jobDefinition.RuntimeOwner, nativeJobId.JobManagementJobId.LocalTimestamp, jobDefinition.QueueName, jobDefinition.ClusterConfigurationName, jobDefinition.Queue.ClusterQueueName, jobClient.GetRealId(nativeJobId.JobManagementJobId), jobDefinition.ClientDirectory);
                }

                return new JobInformation(id, display, IdentityHelper.CurrentIdentity, nativeJobId.JobManagementJobId.LocalTimestamp, undefined, undefined, undefined, jobClient.GetRealId(nativeJobId.JobManagementJobId), undefined);
            }
            catch (Exception ex)
            {
                throw new JobClientException(SystemMessage.Format("Exception getting Job Information."), ex);
            }
        }
    }
}
