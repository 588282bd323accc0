/*
 * Stops a job on its cluster in a background task. InvokeAsync starts the task and returns the
 * object itself as the handle. PerformClusterInteraction gets a handler for the configured cluster
 * type and calls either Interrupt or Abort on it.
 */
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Core
{
    public class JobStopper : AbstractClusterInteracter<ITerminateAsyncResult, ITerminateResult>, ITerminateAsyncResult
    {
        private readonly TerminateType _type;

        public JobStopper(Id jobId, TerminateType type, JobDefinition jobDefinition, ClusterConfiguration config)
        {
            _type = type;
            Initialize(jobId, jobDefinition, config);
        }

        public sealed override ITerminateAsyncResult InvokeAsync()
        {
            AsyncTask.Start();
            return this;
        }

        protected override ITerminateResult PerformClusterInteraction()
        {
            IClusterHandler clusterHandler = ClusterHandlerFactory.CreateClusterHandler(ClusterConfiguration.ClusterType);
            // Only TerminateType.Interrupt leads to an interrupt; every other value aborts the
            // job.
            return _type == TerminateType.Interrupt
              ? clusterHandler.Interrupt(JobId, JobDefinition, AsyncTask.WaitHandle)
              : clusterHandler.Abort(JobId, JobDefinition, AsyncTask.WaitHandle);
        }
    }
}
