/*
 * Queries a job's status on its cluster in a background task. InvokeAsync starts the task and
 * returns the object itself as the handle. PerformClusterInteraction gets a handler for the
 * configured cluster type and returns what its Status call gives back.
 */
using System;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.JobManagement.Core
{
    public class JobStatusGetter : AbstractClusterInteracter<IStatusAsyncResult, IStatusResult>, IStatusAsyncResult
    {
        public JobStatusGetter(Id jobId, JobDefinition jobDefinition, ClusterConfiguration clusterConfiguration)
        {
            Initialize(jobId, jobDefinition, clusterConfiguration);
        }

        public sealed override IStatusAsyncResult InvokeAsync()
        {
            AsyncTask.Start();
            return this;
        }

        protected override IStatusResult PerformClusterInteraction()
        {
            IClusterHandler clusterHandler = ClusterHandlerFactory.CreateClusterHandler(ClusterConfiguration.ClusterType);
            // An empty cluster job id is only logged as an exception; the status query still goes
            // ahead.
            if (string.IsNullOrEmpty(JobId.RealId))
            {
                LogService.LogException(new InvalidOperationException(SystemMessage.Format("Cluster Job ID is empty`")));
            }
            return clusterHandler.Status(JobId, JobDefinition, AsyncTask.WaitHandle);
        }
    }
}
