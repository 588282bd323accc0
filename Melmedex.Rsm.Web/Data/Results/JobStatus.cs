namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Status of a job.
    /// </summary>
    public enum JobStatus
    {
        /// <summary>
        /// Job status is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// New job.  Files staged but not yet submitted.
        /// </summary>
        New = 1,

        /// <summary>
        /// Job is queued and acceptable to the cluster.
        /// </summary>
        Queued = 2,

        /// <summary>
        /// Job is being executed by the cluster.
        /// </summary>
        Running = 3,

        /// <summary>
        /// Job was completed successfully.
        /// </summary>
        Finished = 4,

        /// <summary>
        /// Job failed with an error.
        /// </summary>
        Failed = 5,

        /// <summary>
        /// Job was aborted.
        /// </summary>
        Aborted = 6,

        /// <summary>
        /// Job was not found.  If the job is complete, this could be a 'soft release' and queryable job information is no longer available.
        /// </summary>
        NotFound = 7
    }
}
