/*
 * Keeps job entries, each wrapped with its credentials, in the database supplied by the base
 * class, and serves job submission and tracking on top of it. New jobs get sequential numbers from
 * a counter that is seeded from the stored entries on first use. Later calls find a job by number
 * to change its status, end time, per-machine process ids or resource flag. Clean trims terminal
 * jobs beyond a keep count and marks old finished, cancelled or failed jobs as History so a later
 * Clean can remove them. TryGetAllJobsList flattens every job into one delimited string for the
 * client's job table.
 */
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Locale;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Melmedex.Rsm.Arc.Core.Managers
{
    /// <summary>
    /// Database interactor used as a service for job submission / tracking.
    /// </summary>
    public class JobManager : AbstractDatabaseOperations<CredentialEntityInfo<JobEntry>>, IExtendedJobDatabaseInteractor
    {
        /// <summary>
        /// A flag if the jobNumber needs to be set, usually at the beginning of a session.
        /// </summary>
        private bool _jobNumberNeedsToBeSet;

        /// <summary>
        /// Holds the next job number to use; to avoid expensive lookups.
        /// </summary>
        private int _nextJobNumber;

        #region C'tor

        /// <summary>
        /// Raises the flag so the first CreateNewJobEntry seeds _nextJobNumber from the stored
        /// entries instead of starting from the field's default of 0.
        /// </summary>
        public JobManager(string fileName, bool clean) : base(fileName, clean, "jobDatabase", "1")
        {
            _jobNumberNeedsToBeSet = true;
        }

        /// <summary>
        /// Seeds nothing, so a fresh database starts empty and its first job number becomes 1.
        /// </summary>
        protected override void AddDefaultDatabaseEntry()
        {
        }

        #endregion

        public bool HasRunningJobs
        {
            get
            {
                // True while any job is Queued, Submitting, Submitted, Running or ResourcesHeld.
                // Each GetJobsInState call scans the database on its own, and Any stops at the
                // first match, so up to five scans run when nothing is active.
                return
                GetJobsInState(JobStatus.Queued).Any() ||
                GetJobsInState(JobStatus.Submitting).Any() ||
                GetJobsInState(JobStatus.Submitted).Any() ||
                GetJobsInState(JobStatus.Running).Any() ||
                GetJobsInState(JobStatus.ResourcesHeld).Any();
            }
        }

        /// <summary>
        /// Upsert keyed by job number: a known job keeps its stored wrapper and takes the incoming
        /// credentials and field values, while an unknown job is added as the incoming wrapper
        /// itself.
        /// </summary>
        public void AddJobToSlaveDatabase(CredentialEntityInfo<JobEntry> job)
        {
            CredentialEntityInfo<JobEntry> updateJob;
            // The out variable's wrapper type selects the private overload, which is needed here
            // because Credentials is reassigned.
            if (TryGetJobByNumber(job.InternalObject.JobNumber, out updateJob))
            {
                // Update the job
                updateJob.Credentials = job.Credentials;
                // Copies onto the stored entry rather than replacing it, so anything already
                // holding that entry sees the new values.
                job.InternalObject.CopyTo(updateJob.InternalObject);
            }
            else
            {
                // Slave has no knowledge of this job, add it.
                Database.Add(job);
            }
        }

        /// <summary>
        /// Process ids are kept per machine name as invariant-culture strings in one
        /// ConvertibleList per machine. A negative id or an unknown job number is logged and
        /// returns false. Duplicates are not checked, so adding the same id twice stores it twice.
        /// </summary>
        public bool AddProcessIdToJob(int jobNumber, string machineName, int processId)
        {
            IJobEntry job;
            if (processId < 0 || !TryGetJobByNumber(jobNumber, out job))
            {
                LogService.Error(SystemMessage.Format("Failed to AddProcessId To Job for Job: {0} processId: {1} on machine: {2}",
                    jobNumber, processId, machineName));
                return false;
            }

            // Check if there already exists a list of process Ids for this machine
            var existingProcesses = job.JobProcessIds.FirstOrDefault(x => x.Key == machineName);

            if (existingProcesses != null && existingProcesses != null)
            {
                // The machine already has a list, so the id is appended to it.
                existingProcesses.Data.ListData.Add(processId.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // This is the machine's first process id for the job, so a new list is created and
                // keyed by the machine name.
                var listOfProcesses = new ConvertibleList();
                listOfProcesses.ListData.Add(processId.ToString(CultureInfo.InvariantCulture));
                job.JobProcessIds.Add(new DataEntityPair<ConvertibleList>(machineName, listOfProcesses));
            }

            return true;
        }

        /// <summary>
        /// Returns an empty read-only list both when the job is unknown (which is logged) and when
        /// the machine has no ids recorded. Otherwise it converts the stored strings back to ints.
        /// </summary>
        public ReadOnlyCollection<int> GetProcessesOnMachine(int jobNumber, string machineName)
        {
            IJobEntry job;
            if(!TryGetJobByNumber(jobNumber, out job))
            {
                LogService.Error(SystemMessage.Format("Failed to get Job from Id: {0} for machine: {1}",
                    jobNumber, machineName));
                return new List<int>().AsReadOnly();
            }

            var existingProcesses = job.JobProcessIds.FirstOrDefault(x => x.Key == machineName);
            if(existingProcesses == null || existingProcesses == null)
            {
                return new List<int>().AsReadOnly();
            }

            return existingProcesses.Data.ListData.Select(processId => {
                return Convert.ToInt32(processId);
            }).ToList().AsReadOnly();
        }

        /// <summary>
        /// Returns false without logging for a negative id, an unknown job, a machine with no list,
        /// or an id that is not listed. Only the first matching copy is removed, and the machine's
        /// list stays in JobProcessIds even after it becomes empty.
        /// </summary>
        public bool RemoveProcessIdFromJob(int jobNumber, string machineName, int processId)
        {
            if (processId < 0)
            {
                return false;
            }

            IJobEntry job;
            if (!TryGetJobByNumber(jobNumber, out job))
            {
                return false;
            }

            // Check if there already exists a list of process Ids for this machine
            var existingProcesses = job.JobProcessIds.FirstOrDefault(x => x.Key == machineName);

            if (existingProcesses != null)
            {
                // Matches on the same invariant-culture string form that AddProcessIdToJob writes,
                // and FindIndex gives -1 when nothing matches.
                int index = existingProcesses.Data.ListData.FindIndex(x => x == processId.ToString(CultureInfo.InvariantCulture));
                if (index < 0 || index >= existingProcesses.Data.ListData.Count)
                {
                    return false;
                }

                existingProcesses.Data.ListData.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only History or ResourcesHeld jobs are removed. Any other status, or an unknown number,
        /// leaves the database unchanged and returns false.
        /// </summary>
        public bool RemoveJobFromSlaveDatabase(IJobEntry job)
        {
            CredentialEntityInfo<JobEntry> updateJob;
            if (!TryGetJobByNumber(job.JobNumber, out updateJob))
            {
                return false;
            }

            if (updateJob.InternalObject.Status == JobStatus.History || updateJob.InternalObject.Status == JobStatus.ResourcesHeld)
            {
                Database.Remove(updateJob);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false only when the job number is unknown. Otherwise the flag is overwritten
        /// with value.
        /// </summary>
        public bool SetAllResourcesReclaimed(int jobNumber, bool value)
        {
            IJobEntry job;
            if (!TryGetJobByNumber(jobNumber, out job))
            {
                return false;
            }

            job.AreResourcesReclaimed = value;
            return true;
        }

        // Get a simple string with current job information to allow the client 
        // to build the job table.
        /// <param name="jobList">The job list.</param>
        public bool TryGetAllJobsList(out string jobList, out Exception ex)
        {
            // Both outputs are preset so every return path leaves them defined.
            ex = null;
            jobList = string.Empty;
            try
            {
                if (Database.Count == 0)
                {
                    jobList = string.Empty;
                    return true;
                }

                // Each job adds seven fields, each followed by the separator /\/\/. In order they
                // are: number (or None when not positive), status, user, requested execution
                // units, submission time, assigned resources and info text. Jobs are not delimited
                // separately, so the client has to split on the separator and read the fields in
                // groups of seven.
                foreach (var secureJob in Database)
                {
                    //jobId: jobNumber 
                    jobList += (secureJob.InternalObject.JobNumber > 0 ? secureJob.InternalObject.JobNumber.ToString(CultureInfo.InvariantCulture) : "None");
                    jobList += "/\\/\\/";

                    //status:
                    jobList += secureJob.InternalObject.Status;
                    jobList += "/\\/\\/";

                    //user: 
                    jobList += secureJob.Credentials.GetUserNameForThisPlatform();
                    jobList += "/\\/\\/";

                    //cores: 
                    jobList += secureJob.InternalObject.RequestedResources.ExecutionUnitCount;
                    jobList += "/\\/\\/";

                    //start time: 
                    jobList += secureJob.InternalObject.SubmissionTime.ToString("G", CultureInfo.InvariantCulture);
                    jobList += "/\\/\\/";

                    //allProcs: 
                    jobList += ListAssignedResources(secureJob.InternalObject.AssignedResources);
                    jobList += "/\\/\\/";

                    //jobInfo: 
                    jobList += DetermineUserFacingInfoStringFromJobEntry(secureJob);
                    jobList += "/\\/\\/";
                }

                // TrimEnd with a character array removes any trailing run of '/' and '\'
                // characters. This drops the final separator, and it also drops such characters at
                // the end of the last job's info text.
                jobList = jobList.TrimEnd("/\\/\\/".ToCharArray());
            }
            catch (Exception e)
            {
                // On failure jobList keeps whatever was appended before the exception, and the
                // exception is handed back through ex.
                LogService.Error("Error getting Jobs list");
                LogService.LogException(e);
                ex = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A blank message becomes "No Errors". Messages starting with Queued or Cancelled,
        /// ignoring case, are shown unchanged as notes. Anything else is prefixed with "Error: ".
        /// </summary>
        private static string DetermineUserFacingInfoStringFromJobEntry(CredentialEntityInfo<JobEntry> entry)
        {
            string errorMessage = entry.InternalObject.ErrorMessage;
            string info = string.Empty;
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                info = SystemMessage.Format("No Errors");
            }
            else if (errorMessage.StartsWith("Queued", StringComparison.OrdinalIgnoreCase) ||
                     errorMessage.StartsWith("Cancelled", StringComparison.OrdinalIgnoreCase))
            {
                info = errorMessage;
            }
            else
            {
                info = SystemMessage.Format("Error: {0}", errorMessage);
            }
            return info;
        }

        /// <summary>
        /// Builds key:count pairs joined by colons. For example, machine a with 4 units and b with
        /// 2 gives "a:4:b:2:" and then "a:4:b:2" after the trim. No assigned resources gives
        /// "None".
        /// </summary>
        private static string ListAssignedResources(ReadOnlyCollection<DataEntityPair<MachineResources>> assignedResources)
        {
            if (assignedResources.Count == 0)
            {
                return "None";
            }

            string result = assignedResources.Aggregate(String.Empty,
                (current, pair) => current + (pair.Key + ":" + pair.Data.ExecutionUnitCount + ":"));
            return result.TrimEnd(':');
        }

        /// <summary>
        /// Gets all of the jobs in the given state
        /// </summary>
        public IEnumerable<CredentialEntityInfo<JobEntry>> GetJobsInState(JobStatus status)
        {
            // Wraps the single status in a list so both overloads share one query.
            return GetJobsInState(new List<JobStatus> { status });
        }

        /// <summary>
        /// Gets all of the jobs in any of the given states
        /// </summary>
        public IEnumerable<CredentialEntityInfo<JobEntry>> GetJobsInState(IEnumerable<JobStatus> statuses)
        {
            // The query is deferred, so it reflects the database as it is when enumerated, not
            // when this method is called.
            return Database.Where(x => statuses.Contains(x.InternalObject.Status));
        }

        /// <summary>
        /// Creates a new job entry to the database, returning the IJobEntry Object.
        /// Outside classes should not use this directly, but should use the service layer
        /// object.
        /// </summary>
        public IJobEntry CreateNewJobEntry(string queue, string alias, string command, ConvertibleList arguments, string workingDirectory, string outputFile, string errorFile, string userName, MachineResources requestedResources, DistributionMode distributedMode, PasswordEntry credentials, ConvertibleDictionary environment)
        {
            // The template entry carries no number, user or submission time; the overload below
            // assigns those.
            var jobEntry = new JobEntry(queue, alias, command, arguments, workingDirectory, outputFile, errorFile, requestedResources, distributedMode, environment);
            return CreateNewJobEntry(jobEntry, credentials);
        }

        /// <summary>
        /// Returns false only for an unknown job. EndTime is stamped only once, when the job first
        /// reports IsTerminal while EndTime is still MinValue. A blank errorMessage keeps the
        /// existing message.
        /// </summary>
        public bool TryUpdateJobStatus(int jobNumber, JobStatus updatedStatus, string errorMessage)
        {
            IJobEntry job;
            if (!TryGetJobByNumber(jobNumber, out job))
            {
                return false;
            }

            // Only set the status if it has changed
            if (job.Status != updatedStatus)
            {
                job.Status = updatedStatus;
            }

            if (job.IsTerminal && job.EndTime == DateTime.MinValue)
            {
                job.EndTime = DateTime.Now;
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                job.ErrorMessage = errorMessage;
            }
            return true;
        }

        public bool TryGetJobStatus(int jobNumber, out JobStatus status)
        {
            // Queued is only a placeholder for an unknown job, so callers must check the return
            // value.
            status = JobStatus.Queued;
            IJobEntry job;
            if (!TryGetJobByNumber(jobNumber, out job))
            {
                return false;
            }
            status = job.Status;
            return true;
        }

        /// <summary>
        /// On the first call the counter becomes the last stored entry's number plus 1, taken in
        /// database order rather than as the maximum, or 1 when the database is empty. For example,
        /// if the last entry is 41, the new job gets 42 and the counter moves to 43. When the
        /// counter reaches Int32.MaxValue it resets to 1 before use, so that value is never issued.
        /// </summary>
        public IJobEntry CreateNewJobEntry(JobEntry jobEntry, PasswordEntry credentials)
        {
            // Job number needs to be set the first time a new entry is created
            if (_jobNumberNeedsToBeSet)
            {
                if (Database.Any())
                {
                    var lastEntry = Database.Last();
                    _nextJobNumber = lastEntry.InternalObject.JobNumber + 1;
                }
                else
                {
                    _nextJobNumber = 1;
                }
                _jobNumberNeedsToBeSet = false;
            }

            // Increment to next jobNumber and roll over if needed
            if (_nextJobNumber == Int32.MaxValue)
            {
                _nextJobNumber = 1;
            }
            int jobNumber = _nextJobNumber++;

            // Create new job entry
            var newJobEntry = new JobEntry(jobNumber, jobEntry.Queue, jobEntry.AliasName, jobEntry.CommandLine,
                jobEntry.Arguments, jobEntry.WorkingDirectory, jobEntry.OutputFile, jobEntry.ErrorFile,
                credentials.GetUserNameForThisPlatform(), jobEntry.RequestedResources, jobEntry.Distribution,
                DateTime.Now, jobEntry.Environment)
            {
                Status = JobStatus.Queued
            };

            // Create the secure version of the job entry
            var newSecureEntry = new CredentialEntityInfo<JobEntry>(credentials, newJobEntry);

            // Add the entry to the database
            Database.Add(newSecureEntry);

            return newJobEntry;
        }

        /// <summary>
        /// First throws when no job matches, and the catch turns that into false. As a result, a
        /// missing job and any other exception during the lookup look the same to the caller.
        /// </summary>
        public bool TryGetJobByNumber(int jobNumber, out IJobEntry job)
        {
            job = null;

            try
            {
                var tmpSecureJob = Database.First(x => x.InternalObject.JobNumber == jobNumber);
                if (tmpSecureJob != null)
                {
                    job = tmpSecureJob.InternalObject;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// First the number of removable jobs is found. For example, 12 jobs that are Finished,
        /// Failed, Cancelled, History or ResourcesHeld, with numberOfJobsToKeep 10, allow 2
        /// removals. Of those, only jobs whose status equals statusToClean are removed, in database
        /// order.
        /// </summary>
        public void Clean(int numberOfJobsToKeep, JobStatus statusToClean)
        {
            // Lets find out if we have more finished jobs than are allowed to be kept
            var maxRemoveableEntries = Database.Count(x => x.InternalObject.Status == JobStatus.Finished ||
                                                           x.InternalObject.Status == JobStatus.Failed ||
                                                           x.InternalObject.Status == JobStatus.Cancelled ||
                                                           x.InternalObject.Status == JobStatus.History ||
                                                           x.InternalObject.Status == JobStatus.ResourcesHeld) - numberOfJobsToKeep;
            // Since we don't compare to jobs not allowed to be cleaned jobs, maxRemovableEntires can be 0 or negative
            // in which case we just quit because cleaning will cause to many jobs from being kept.
            if (maxRemoveableEntries <= 0)
                return;

            // The counter increments only for jobs matching statusToClean because &&
            // short-circuits. ToList evaluates the filter once, before any removal, so the
            // database is not changed while it is being enumerated.
            var removeableJobCount = 0;
            // Lets get a list with the cleanable jobs
            var jobsToClean = Database.Where(x => x.InternalObject.Status == statusToClean &&
                                                  (removeableJobCount++ < maxRemoveableEntries)
                                                  ).ToList();
            // Remove the selected Jobs
            foreach (var job in jobsToClean)
            {
                    Database.Remove(job);
            }

            // Set jobs which have been completed somewhile ago to marked history so they can be cleaned next time
            var lingeringJobs = Database.Where(
                x => (x.InternalObject.Status == JobStatus.Finished || x.InternalObject.Status == JobStatus.Cancelled) &&
                     x.InternalObject.EndTime < DateTime.Now -
                     TimeSpan.FromMinutes(ConfigurationSettings.TimeBeforeFinishedJobsEligibleForCleanupMinutes) ||
                     x.InternalObject.Status == JobStatus.Failed &&
                     x.InternalObject.EndTime < DateTime.Now -
                     TimeSpan.FromMinutes(ConfigurationSettings.TimeBeforeFailedJobsEligibleForCleanupMinutes));
            // Finished and Cancelled jobs older than one configured age, and Failed jobs older
            // than the other, become History. The && operators bind tighter than ||, which gives
            // this grouping. A later Clean called with History can then remove them.
            foreach (var secureJob in lingeringJobs)
            {
                    secureJob.InternalObject.Status = JobStatus.History;
            }
        }

        /// <summary>
        /// Uses FirstOrDefault and returns the wrapper, so an unknown number gives false without an
        /// exception.
        /// </summary>
        private bool TryGetJobByNumber(int jobNumber, out CredentialEntityInfo<JobEntry> secureJob)
        {
            secureJob = null;

            var tmpSecureJob = Database.FirstOrDefault(x => x.InternalObject.JobNumber == jobNumber);
            if (tmpSecureJob != null && tmpSecureJob != null)
            {
                secureJob = tmpSecureJob;
                return true;
            }
            return false;
        }
    }
}
