/*
 * Cluster-side form of the job operations: each method returns its result directly and takes a
 * WaitHandle for cancellation. Submit works from a definition alone. Status, abort, interrupt,
 * inquire, finalize and release take both the job Id and its definition. Inquire and finalize also
 * take file specifications, and release takes a hard-release flag. RunClusterOperation is not tied
 * to a job; instead it takes a cluster definition, an environment map and an operation name.
 */
using System.Collections.Generic;
using System.Threading;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal interface IClusterHandler
    {
        SubmitResult Submit(JobDefinition jobDefinition, WaitHandle cancelHandle);

        StatusResult Status(Id jobId, JobDefinition jobDefinition, WaitHandle cancelHandle);

        TerminateResult Abort(Id jobId, JobDefinition jobDefinition, WaitHandle cancelHandle);

        TerminateResult Interrupt(Id jobId, JobDefinition jobDefinition, WaitHandle cancelHandle);

        InquireResult Inquire(Id jobId, JobDefinition jobDefinition, WaitHandle cancelHandle, IEnumerable<string> fileSpecs);

        FinalizeResult Finalize(Id jobId, JobDefinition jobDefinition, WaitHandle cancelHandle, IEnumerable<string> fileSpecs);

        OperationResult Release(Id jobId, JobDefinition jobDefinition, WaitHandle cancelHandle, bool hardRelease);

        ClusterOperationResult RunClusterOperation(ClusterDefinition clusterConfiguration, IDictionary<string, string> environment, WaitHandle cancelHandle, string operationName);
    }
}
