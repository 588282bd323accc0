/*
 * Creates jobs and submits them; CreateJob must run first, and the id it returns is what
 * SubmitJobAsync accepts. CreateJob can check that the queue exists, and it always loads the named
 * cluster configuration, optionally validating it. It then attaches that configuration and a fresh
 * JobRuntimeInformation to the caller's definition and records the definition in history.
 * SubmitJobAsync derives a new id from the client id and starts a SubmitAsyncResult with it.
 */
using System;
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.JobManagement.Client
{
    public class JobSubmitClient : JobClientBase, IJobSubmitClient
    {
        public JobSubmitClient()
        {
        }

        internal JobSubmitClient(string configurationDirectory)
            : base(configurationDirectory)
        {
        }

        #region IJobSubmitClient Implementation

        /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
        /// <exception cref="ArgumentException">The Queue Name was not found.</exception>
        /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
        /// <exception cref="ArgumentException">ClusterConfiguration is not valid.</exception>
        /// <exception cref="ArgumentException">The Queue Name was not found.</exception>
        /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        public Id CreateJob(JobDefinition jobDefinition)
        {
            // The public path always validates the queue and the configuration.
            return CreateJob(jobDefinition, true);
        }

 
        /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
        /// <exception cref="ArgumentException">The Queue Name was not found.</exception>
        /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
        /// <exception cref="ArgumentException">ClusterConfiguration is not valid.</exception>
        /// <exception cref="ArgumentException">The Queue Name was not found.</exception>
        /// <exception cref="ArgumentNullException">ArgumentNullException</exception>
        /// <exception cref="InvalidOperationException">InvalidOperationException</exception>
        internal Id CreateJob(JobDefinition jobDefinition, bool validateDefinition)
        {
            if (jobDefinition == null)
                throw new ArgumentNullException("jobDefinition");

            if (validateDefinition)
            {
                // This queue check uses a ConfigurationManager built without
                // ConfigurationStorageDirectory, unlike the queue lookups in the base class.
                var cm = new ConfigurationManager();
                Queue queue;
                if (!cm.TryGetQueue(jobDefinition.QueueName, out queue))
                    throw new ArgumentException(SystemMessage.Format("Queue not found: {0}", jobDefinition.QueueName));
            }

            ClusterConfiguration clusterConfig;
            // The configuration is loaded even when validation is off, so an unknown name throws
            // in both modes.
            if (!ConfigurationManager.LoadConfiguration(jobDefinition.ClusterConfigurationName, out clusterConfig))
            {
                throw new ArgumentException(
                    SystemMessage.Format("ClusterConfiguration not found: {0}",
                                         jobDefinition.ClusterConfigurationName));
            }
            if(validateDefinition)
                ClusterConfiguration.Validate(clusterConfig, false);


            // Checked after all validation and before anything is written to history, so a forced
            // failure leaves no job entry behind.
            if (ThrowDuringCreateJob)
            {
                throw new InvalidOperationException("Forced exception in CreateJob");
            }
            // Store a copy of the ClusterDefinition together with the history
            jobDefinition.ClusterConfiguration = clusterConfig;
            // The attached configuration is made editable after it is placed on the definition.
            jobDefinition.ClusterConfiguration.MakeEditable();
            // Any runtime settings the caller supplied are replaced by a fresh instance.
            jobDefinition.RuntimeSettings = new JobRuntimeInformation();

            // The caller's JobDefinition object has been modified in place by the steps above.
            return JobHistoryManager.CreateJob(jobDefinition);
        }


        public ISubmitAsyncResult SubmitJobAsync(Id jobId)
        {
            if (jobId == null)
                throw new ArgumentNullException("jobId");
            // Only a client id without a cluster id can be submitted.
            if (!string.IsNullOrEmpty(jobId.RealId))
                throw new ArgumentException("jobId.ClusterId should be empty");
            // The operation runs under the id built by Id.CreateNewJobId, not under the caller's
            // Id instance.
            Id clientJobId = Id.CreateNewJobId(jobId);

            var op = new SubmitAsyncResult(clientJobId, JobHistoryManager, JobInteractionFactory, FileHandlerFactory);
            op.Start();

            return op;
        }

        #endregion

        /// <summary>
        /// Read once when the type is first initialized, defaulting to false when the setting is
        /// absent; a later change to the setting needs a process restart to take effect.
        /// </summary>
        private static readonly bool ThrowDuringCreateJob =
            global::Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.JobManagementSettings.TryGet(
                "DebugThrowExceptionDuringCreateJob", false);
    }
}
