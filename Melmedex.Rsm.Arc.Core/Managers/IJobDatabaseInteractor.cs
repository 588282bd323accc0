using System.Collections.Generic;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Managers
{
    /// <summary>
    /// Provides access to the job db.
    /// </summary>
    /// <remarks>
    /// All methods in this object can throw an SqlException if db is not accessible.
    /// </remarks>
    public interface IJobDatabaseInteractor : IDatabaseInteractor
    {
        /// <summary>
        /// Get the list of jobs in the given state.
        /// </summary>
        /// <param name="status">Job state.</param>
        /// <returns>The list of jobs.</returns>
        IEnumerable<CredentialEntityInfo<JobEntry>> GetJobsInState(JobStatus status);

        /// <summary>
        /// Get the list of jobs in the given state.
        /// </summary>
        /// <param name="statuses">Job states.</param>
        /// <returns>The list of jobs.</returns>
        IEnumerable<CredentialEntityInfo<JobEntry>> GetJobsInState(IEnumerable<JobStatus> statuses);

        /// <summary>
        /// Create a new job in the database based on the given job entry.
        /// </summary>
        /// <param name="jobEntry">The job entry for the new job.</param>
        /// <param name="credentials">The username/password for the user who is submitting this job.</param>
        /// <returns>A new job entry.</returns>
        IJobEntry CreateNewJobEntry(JobEntry jobEntry, PasswordEntry credentials);
        /// <summary>
        /// Create a new job in the database.
        /// </summary>
        /// <param name="queue">The Queue to which this job should be submitted.</param>
        /// <param name="alias">The alias/title for this job.</param>
        /// <param name="command">The command to execute.</param>
        /// <param name="arguments">The arguments for the command.</param>
        /// <param name="workingDirectory">The working directory for the command execution.</param>
        /// <param name="outputFile">The file to which stdout should be redirected.</param>
        /// <param name="errorFile">The file to which stderr should be redirected.</param>
        /// <param name="userName">The username for the identity under which the job should run.</param>
        /// <param name="requestedResources">The requested resources (nodes, cores, etc.) to allocate for this job.</param>
        /// <param name="distributedMode">The job distribution mode.</param>
        /// <param name="credentials">The username/password for the user who is submitting this job.</param>
        /// <param name="environment">The environment that should be passed to the executing command.</param>
        /// <returns>A new job entry.</returns>
        IJobEntry CreateNewJobEntry(string queue,
                                           string alias,
                                           string command,
                                           ConvertibleList arguments,
                                           string workingDirectory,
                                           string outputFile,
                                           string errorFile,
                                           string userName,
                                           MachineResources requestedResources,
                                           DistributionMode distributedMode,
                                           PasswordEntry credentials,
                                           ConvertibleDictionary environment);
        /// <summary>
        /// Get information about a previously submitted job by its unique number.
        /// </summary>
        /// <param name="jobNumber">The identifier of the desired job.</param>
        /// <param name="job">The job object.</param>
        /// <returns>True if job is found.</returns>
        bool TryGetJobByNumber(int jobNumber, out IJobEntry job);

        /// <summary>
        /// Update the job status in the Database.
        /// </summary>
        /// <param name="jobNumber">Unique job number for the job to update.</param>
        /// <param name="updatedStatus">New job status.</param>
        /// <param name="errorMessage">Optional information (error message).</param>
        /// <returns>True if update was successful.</returns>
        bool TryUpdateJobStatus(int jobNumber, JobStatus updatedStatus, string errorMessage);

        /// <summary>
        /// Get job status from the master.
        /// </summary>
        /// <param name="jobNumber">Unique job number.</param>
        /// <param name="status">Job status.</param>
        /// <returns>True if successful.</returns>
        bool TryGetJobStatus(int jobNumber, out JobStatus status);
    }
}
