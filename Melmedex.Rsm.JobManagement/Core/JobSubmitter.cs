/*
 * Submits a job definition to its cluster in a background task. InvokeAsync starts the task and
 * returns the object itself as the handle.
 */
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Core
{
    public class JobSubmitter : AbstractClusterInteracter<ISubmitAsyncResult, ISubmitResult>, ISubmitAsyncResult
    {
        public JobSubmitter(JobDefinition jobDefinition, ClusterConfiguration clusterConfiguration)
        {
            // No job id exists before submission, so the base class is initialized with null.
            Initialize(null, jobDefinition, clusterConfiguration);
        }

        public sealed override ISubmitAsyncResult InvokeAsync()
        {
            AsyncTask.Start();
            return this;
        }

        protected override ISubmitResult PerformClusterInteraction()
        {
            IClusterHandler clusterHandler = ClusterHandlerFactory.CreateClusterHandler(ClusterConfiguration.ClusterType);
            return clusterHandler.Submit(JobDefinition, AsyncTask.WaitHandle);
        }
    }
}
