using System.Collections.ObjectModel;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Arc.Core.Managers
{
    /// <summary>
    /// Extension of the jobs interactor that allows change of ownership when moving to slaves.
    /// </summary>
    public interface IExtendedJobDatabaseInteractor : IJobDatabaseInteractor
    {
        /// <summary>
        /// Add the job to the database of a slave (and update his file permissions).
        /// </summary>
        /// <param name="job">Job entry to add.</param>
        void AddJobToSlaveDatabase(CredentialEntityInfo<JobEntry> job);

        /// <summary>
        /// Clean the Master database to the specified number of entries.
        /// </summary>
        /// <param name="numberOfEntriesToLeave">Number of entries to leave in db.</param>
        /// <param name="statusToClean">Status entries to clean up.</param>
        void Clean(int numberOfEntriesToLeave, JobStatus statusToClean);

        /// <summary>
        /// Add a process ID to the running job.
        /// </summary>
        /// <param name="jobNumber">Job Unique ID.</param> 
        /// <param name="machineName">name of the machine that runs this process.</param> 
        /// <param name="processId">Process ID.</param>
        /// <returns>True if successful.</returns>
        bool AddProcessIdToJob(int jobNumber, string machineName, int processId);

        /// <summary>
        /// Get the list of process on a machine, for a given job.
        /// </summary>
        /// <param name="jobNumber">Job number.</param>
        /// <param name="machineName">Machine name.</param>
        /// <returns>List of process IDs.</returns>
        ReadOnlyCollection<int> GetProcessesOnMachine(int jobNumber, string machineName);

        /// <summary>
        /// Removes the process ID from the running job.
        /// </summary>
        /// <param name="jobNumber">Job Unique ID.</param> 
        /// <param name="machineName">Machine name.</param> 
        /// <param name="processId">Process ID.</param> 
        /// <returns>True if it was removed.</returns>
        bool RemoveProcessIdFromJob(int jobNumber, string machineName, int processId);

        /// <summary>
        /// Remove a job from the slave database.
        /// </summary>
        /// <param name="job">The job to remove.</param> 
        /// <returns>True if successful.</returns>
        bool RemoveJobFromSlaveDatabase(IJobEntry job);

        /// <summary>
        /// Set or reset the flag that indicates resources have been reclaimed.
        /// </summary>
        /// <param name="jobNumber">Job Unqiue Number</param>
        /// <param name="value">Value to set Flag to</param>
        /// <returns>True if successful</returns>
        bool SetAllResourcesReclaimed(int jobNumber, bool value);

        /// <summary>
        /// Get the list of all jobs database. 
        /// </summary>
        /// <param name="jobList">Out string containing job list.</param>
        /// <param name="ex">Out exception if any.</param>
        /// <returns>True if successful.</returns>
        bool TryGetAllJobsList(out string jobList, out System.Exception ex);

        #region Properties
        /// <summary>
        /// Read-only, so callers cannot set it; its value comes from whatever job state the
        /// implementing class tracks, not from a flag they assign.
        /// </summary>
        bool HasRunningJobs { get; }
        #endregion
    }
}
