/*
 * Asks the cluster which files of one job match a list of names or tags. The constructor copies
 * the list and stores the job and cluster settings. InvokeAsync starts the inherited task and
 * returns this same object as the async result. PerformClusterInteraction builds the search
 * patterns and sends them to a handler made for the configured cluster type.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// Asks the cluster handler which files match the given names or tags for a job.
    /// </summary>
    public class JobInquirer : AbstractClusterInteracter<IInquireAsyncResult, IInquireResult>, IInquireAsyncResult
    {
        private readonly InquireType _type;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<string> _tagsOrNames;

        public JobInquirer(Id jobId, InquireType type, IEnumerable<string> tagsOrNames, JobDefinition jobDefinition, ClusterConfiguration config)
        {
            _type = type;
            // A null sequence makes ToList throw, so no inquirer is built.
            _tagsOrNames = tagsOrNames.ToList().AsReadOnly();
            Initialize(jobId, jobDefinition, config);
        }

        public sealed override IInquireAsyncResult InvokeAsync()
        {
            AsyncTask.Start();
            // The caller waits on this same instance.
            return this;
        }

        protected override IInquireResult PerformClusterInteraction()
        {
            // Tags are turned into inquire-specific search patterns. Names are passed through
            // unchanged.
            var searchPatternList = _type == InquireType.ByTag ? JobDefinition.FileHandlingDefinition.GetSearchPatterns(_tagsOrNames, Melmedex.Rsm.Utilities.FileTransferDirection.Download) : _tagsOrNames;

            IClusterHandler clusterHandler = ClusterHandlerFactory.CreateClusterHandler(ClusterConfiguration.ClusterType);
            // Passing the task's wait handle lets the handler see cancellation.
            return clusterHandler.Inquire(JobId, JobDefinition, AsyncTask.WaitHandle, searchPatternList);
        }
    }
}
