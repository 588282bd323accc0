using System;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A client connection interface for downloading status from a job which is completing.
    /// </summary>
    public interface IFinalizationClient : IJobBoundClient
    {
        #region Workspace Management Properties
        /// <summary>
        /// A data structure which provides status on downloading job results from a HPCS.
        /// </summary>
        IDownloadResult DownloadResult { get; }
        #endregion

        #region Finalize Only Function
        /// <summary>
        /// Generates data structure providing an analysis of the cause of a job failure.
        /// </summary>
        /// <returns>A failure data structure. Null on success.</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If something went wrong</exception>
        IFailureCauseAnalysis GenerateFailureCauseAnalysis();

        /// <summary>
        /// The final status of the job at completion
        /// </summary>
        IJobStatus FinalStatus { get; }
        #endregion

        #region Job Release Functions

        /// <summary>
        /// Releases the job. You can no longer access this job after the completion of this function.
        /// </summary>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If something went wrong</exception>
        void Release();

        /// <summary>
        /// Releases the job. You can no longer access this job after the completion of this function.
        /// </summary>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If something went wrong</exception>
        Boolean TryRelease();
        #endregion
    }
}
