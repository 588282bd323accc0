/*
 * Submission side of the job client: look up a queue, resolve its cluster configuration and
 * cluster queue names, create a job from a definition, then submit it by Id.
 */
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface IJobSubmitClient : IJobClient
    {
        Queue GetQueue(string queueName);

        void GetQueueDetails(string queueName, out string clusterConfigurationName, out string clusterQueueName);

        /// <summary>
        /// The returned Id is what SubmitJobAsync takes.
        /// </summary>
        Id CreateJob(JobDefinition jobDefinition);

        ISubmitAsyncResult SubmitJobAsync(Id jobId);
    }
}
