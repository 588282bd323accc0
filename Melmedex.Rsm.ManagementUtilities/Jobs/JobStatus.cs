namespace Melmedex.Rsm.ManagementUtilities.Jobs
{
    /// <summary>
    /// Overall status of a job.
    /// </summary>
    public enum JobStatus
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The job was created but not yet queued.
        /// </summary>
        New = 1,
        /// <summary>
        /// The job has been queued.
        /// </summary>
        Queued = 2,
        /// <summary>
        /// The job is currently running.
        /// </summary>
        Running = 3,
        /// <summary>
        /// The job is complete (exit code may or may not have been determined yet).
        /// </summary>
        Finished = 4,
        /// <summary>
        /// The job has failed entirely (exit code is not meaningful).
        /// </summary>
        Failed = 5,
        /// <summary>
        /// The job is stopped.
        /// </summary>
        Aborted = 6,
        /// <summary>
        /// The job is not known.
        /// </summary>
        NotFound = 7
    }
}
