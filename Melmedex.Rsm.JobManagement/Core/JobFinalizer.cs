/*
 * Finalizes a job on its cluster in a background task. InvokeAsync starts the task and returns the
 * object itself as the async handle. PerformClusterInteraction gets a handler for the configured
 * cluster type and passes it the job, the task's wait handle and a list of download search
 * patterns.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.JobManagement.Core
{
    public class JobFinalizer : AbstractClusterInteracter<IFinalizeAsyncResult, IFinalizeResult>, IFinalizeAsyncResult
    {
        private List<string> _tags;

        public JobFinalizer(Id jobId, IEnumerable<string> tags, JobDefinition jobDefinition, ClusterConfiguration config)
        {
            // The tags are copied, so later changes to the caller's sequence do not affect the
            // patterns; null tags make ToList throw.
            _tags = tags.ToList();
            Initialize(jobId, jobDefinition, config);
        }

        public sealed override IFinalizeAsyncResult InvokeAsync()
        {
            AsyncTask.Start();
            return this;
        }

        protected override IFinalizeResult PerformClusterInteraction()
        {
            // When the UseStorageManagement setting is true, the handler gets an empty pattern
            // list. When the setting is missing, it counts as false.
            bool useStorageManagement = AppSettingsConfiguration.JobManagementSettings.TryGet<bool>("UseStorageManagement", false);
            var searchPatternList = useStorageManagement ? new List<string>().AsReadOnly() : JobDefinition.FileHandlingDefinition.GetSearchPatterns(_tags, FileTransferDirection.Download);

            IClusterHandler clusterHandler = ClusterHandlerFactory.CreateClusterHandler(ClusterConfiguration.ClusterType);
            return clusterHandler.Finalize(JobId, JobDefinition, AsyncTask.WaitHandle, searchPatternList);
        }
    }
}
