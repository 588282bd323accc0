/*
 * Creates one interacter per operation; each interacter is disposable and returns its async result
 * from InvokeAsync. Every creator takes a port. All except the cluster operation runner also take
 * a job Id and definition, plus arguments for that operation. The runner instead takes a cluster
 * definition, an environment map and an operation name. AsyncResultPollingTimeoutMs gives a
 * timeout, in milliseconds, for polling those results.
 */
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using System.Collections.Generic;

namespace Melmedex.Rsm.JobManagement.Factories
{
    internal interface IJobInteractionFactory
    {
        int AsyncResultPollingTimeoutMs { get;}

        IOperationInteracter<ISubmitAsyncResult> CreateSubmitter(int port, Id jobId, JobDefinition jobDefinition, ClusterConfiguration configuration);
        IOperationInteracter<IStatusAsyncResult> CreateStatusGetter(int port, Id jobId, JobDefinition jobDefinition);
        /// <summary>
        /// One creator serves both stop kinds; TerminateType picks abort or interrupt, and both
        /// give a terminate async result.
        /// </summary>
        IOperationInteracter<ITerminateAsyncResult> CreateStopper(int port, Id jobId, JobDefinition jobDefinition, TerminateType terminateType);
        IOperationInteracter<IInquireAsyncResult> CreateInquirer(int port, Id jobId, JobDefinition jobDefinition, InquireType inquireType, IEnumerable<string> tagsOrNames);
        /// <summary>
        /// Takes tags here, where IClusterHandler.Finalize takes file specifications.
        /// </summary>
        IOperationInteracter<IFinalizeAsyncResult> CreateFinalizer(int port, Id jobId, JobDefinition jobDefinition, IEnumerable<string> tags);
        IOperationInteracter<IReleaseAsyncResult> CreateReleaser(int port, Id jobId, JobDefinition jobDefinition, bool hardRelease);
        IOperationInteracter<IClusterOperationAsyncResult> CreateClusterOperationRunner(int port, ClusterDefinition clusterDefinition, IDictionary<string, string> environment, string clusterOperationName);
    }
}
