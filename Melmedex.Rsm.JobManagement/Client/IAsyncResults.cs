using System;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.JobManagement.Client
{
    /// <summary>Files found for an inquire by tag or by name.</summary>
    public interface IInquireResult : IOperationResultWithFiles
    {
    }

    /// <summary>Asynchronous submit of a job.</summary>
    public interface ISubmitAsyncResult : IOperationAsyncResult<ISubmitResult>
    {
    }

    /// <summary>Asynchronous status query of one job.</summary>
    public interface IStatusAsyncResult : IOperationAsyncResult<IStatusResult>
    {
    }

    /// <summary>Asynchronous status query of several jobs.</summary>
    public interface IGetStatusesAsyncResult : IOperationAsyncResult<ReadOnlyCollection<Tuple<Id, IStatusResult>>>
    {
    }

    /// <summary>Asynchronous abort or interrupt of a job.</summary>
    public interface ITerminateAsyncResult : IOperationAsyncResult<ITerminateResult>
    {
    }

    /// <summary>Asynchronous inquire of a job's files.</summary>
    public interface IInquireAsyncResult : IOperationAsyncResult<IInquireResult>
    {
    }

    /// <summary>Asynchronous finalize of a job.</summary>
    public interface IFinalizeAsyncResult : IOperationAsyncResult<IFinalizeResult>
    {
    }

    /// <summary>Asynchronous release of a job.</summary>
    public interface IReleaseAsyncResult : IOperationAsyncResult<IOperationResult>
    {
    }

    /// <summary>Asynchronous release of several jobs.</summary>
    public interface IReleaseJobsAsyncResult : IOperationAsyncResult<IOperationResult>
    {
    }

    /// <summary>Asynchronous run of a named cluster operation.</summary>
    public interface IClusterOperationAsyncResult : IOperationAsyncResult<IClusterResult>
    {
    }
}
