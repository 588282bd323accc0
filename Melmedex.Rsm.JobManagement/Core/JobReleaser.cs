/*
 * Releases a job on its cluster in a background task. InvokeAsync starts the task and returns the
 * object itself as the handle. PerformClusterInteraction gets a handler for the configured cluster
 * type and passes the hard-release flag on to its Release call.
 */
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Core
{
    public class JobReleaser : AbstractClusterInteracter<IReleaseAsyncResult, IOperationResult>, IReleaseAsyncResult
    {
        private bool _hardRelease;

        public JobReleaser(Id jobId, JobDefinition jobDefinition, ClusterConfiguration config, bool hardRelease)
        {
            _hardRelease = hardRelease;
            Initialize(jobId, jobDefinition, config);
        }

        public sealed override IReleaseAsyncResult InvokeAsync()
        {
            AsyncTask.Start();
            return this;
        }

        protected override IOperationResult PerformClusterInteraction()
        {
            IClusterHandler clusterHandler = ClusterHandlerFactory.CreateClusterHandler(ClusterConfiguration.ClusterType);
            return clusterHandler.Release(JobId, JobDefinition, AsyncTask.WaitHandle, _hardRelease);
        }
    }
}
