using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;  
using System.Globalization;

namespace Melmedex.Rsm.ManagementUtilities.History
{
    class JobHistoryManager : IJobHistoryManager, IHistoryManager
    {
        #region Fields
        public ReadOnlyCollection<Id> AllJobs
        {            
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetJobs(null, true).AsReadOnly();
            }
        }
        public ReadOnlyCollection<Id> QueuedJobs
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetJobs(QueuedJobIndicator, true).AsReadOnly();
            }
        }
        public ReadOnlyCollection<Id> RunningJobs
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetJobs(RunningJobIndicator, true).AsReadOnly();
            }
        }
        public ReadOnlyCollection<Id> ReleasedJobs
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetJobs(ReleasedJobIndicator, true).AsReadOnly();
            }
        }
        public ReadOnlyCollection<Id> FinishedJobs
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetJobs(FinishedJobIndicator, true).AsReadOnly();
            }
        }
        public ReadOnlyCollection<Id> FailedJobs
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetJobs(FailedJobIndicator, true).AsReadOnly();
            }
        }
        public ReadOnlyCollection<Id> CancelledJobs
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetJobs(CancelledJobIndicator, true).AsReadOnly();
            }
        }
        public ReadOnlyCollection<Id> TerminalJobs
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetTerminalJobs(true);
            }
        }
        public EquatableList<JobState> AllReleasedJobsWithStatus
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetAllReleasedJobsWithStatus(true);
            }
        }
        public EquatableList<JobState> AllJobsWithStatus
        {
            get
            {
                // we do not bother to lock the directory, as the _Impl methods below
                // do the locking needed for the methods they call
                return GetAllJobsWithStatus(true);
            }
        }

        const string JobsDirectoryName = "Jobs";
        const string JobIdFileName = "JobId.xml";
        const string JobDefinitionFileName = "JobDefinition.xml";
        internal const string ActivePortFileName = "activePort";

        internal const string StatusFileNameWithDot = "status.";
        internal const string StatusFileName = "status";
        internal const string NewJobIndicator = "new";
        internal const string QueuedJobIndicator = "queued";
        internal const string RunningJobIndicator = "running";
        internal const string FinishedJobIndicator = "finished";
        internal const string FailedJobIndicator = "failed";
        internal const string CancelledJobIndicator = "cancelled";
        internal const string FinalizedJobIndicator = "finalized";
        internal const string ReleasedJobIndicator = "released";
        internal const string NotFoundJobIndicator = "notfound";
        internal const string UnknownJobIndicator = "unknown";

        readonly string _jobHistoryDirectory;

        static DateTime _lastCleanup = DateTime.MinValue;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.  
        /// This version is used by unit tests (directly)
        /// </summary>
        /// <param name="jobDirectory">The directory where Job information is to live</param>
        internal JobHistoryManager(string jobDirectory)
        {
            _jobHistoryDirectory = jobDirectory;
        }

        /// <summary>
        /// Constructor.  
        /// This version is used by RSM (indirectly) via the JobHistoryCreator
        /// </summary>
        public JobHistoryManager()
            : this(System.IO.Path.Combine(AppSettingsConstants.JobHistoryDirectory, UserDirectoryName))
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the last time the cleanup thread was run.  
        /// This only is helpful in realtime mode.  
        /// In replay mode, the GlobalProperties.CurrentTime is also set in the JobHistoryManagerProxy.
        /// </summary>
        internal static DateTime LastCleanupTime
        {
            get
            {
                return _lastCleanup;
            }

            set
            {
                _lastCleanup = value;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Given an id, update it to the full Id format if it is in the shortened format.  this does NOT update the FullyDefined property of the Id!
        ///
        /// After a Job is finalized, we make sure the ids within are fully defined.  This allows Id equality test to work, verses hash comparisons.
        /// Since we don't do a full locking here, there's a window of opportunity where the Job is updated to a Finalized state and
        /// the ids are not yet updated.  Therefore, the RSM code which calls any methods in the History Manager and passes an id should
        /// call this method first to make sure the Id is in the Full Format.
        /// </summary>
        /// <param name="jobId">The job ID to verify and possibly update</param>
        /// <returns>The Id to use from now on in all HistoryManager calls.</returns>
        public Id UpdateJobIdIfNeeded(Id jobId)
        {
            if (null == jobId)
            {
                throw new ArgumentNullException("jobId");
            }

            // check the cache
            Id cachedId;
            // First check without the lock so the common case of an already cached full Id costs
            // no directory lock; the check is repeated under the lock because another thread may
            // have filled the cache meanwhile.
            if (JobHistoryMemoryCache.GetJobIdFromCache(jobId, out cachedId) && cachedId.FullyDefined)
            {
                return cachedId; 
            }
            
            string jobDirectory = MakeJobDirectoryName(jobId, _jobHistoryDirectory);            
            using (DirectoryLocker locker = LockDirectory(_jobHistoryDirectory, "UpdateJobIdIfNeeded"))
            {
                // check the cache again now that we have the lock
                if (JobHistoryMemoryCache.GetJobIdFromCache(jobId, out cachedId) && cachedId.FullyDefined)
                {
                    return cachedId;
                }
                
                // get the status
                StatusResult statusResult = GetPersistedStatus(jobId, false);

                // If it is new, the ID on disk might not be fully defined if the Job was recently
                // submitted for remote queuing and the ID processed by the server differs from
                // the ID created by the client.  For example, the initial ID sent at submission
                // time might be foo/5, but foo/5 is already taken.  When the job is ultimately saved
                // on the server, the Job might be history/foo/6.
                if (statusResult.JobStatus == JobStatus.New)
                {
                    // A new job's JobId.xml may still hold the client's provisional Id, so it is
                    // returned unchanged and nothing is cached.
                    return jobId;
                }

                // If it does not exist, it may have been recently cleaned up.  
                if (statusResult.JobStatus == JobStatus.NotFound)
                {
                    return jobId;
                }

                // if not new, get the real, saved ID
                string jobIdFile = System.IO.Path.Combine(jobDirectory, JobIdFileName);
                if (!File.Exists(jobIdFile))
                {
                    // Any job past New must have its JobId.xml, written by UpdateSubmittedJob, so
                    // its absence is a broken history rather than a normal case.
                    throw new System.InvalidOperationException("JobId file not found");
                }

                cachedId = Id.CreateFromFile(jobIdFile);
                if (!cachedId.FullyDefined)
                {
                    throw new System.InvalidOperationException("Job that is NOT New should have fully defined JobId on disk.");
                }
                // The Id and definition are cached together only once the Id on disk is fully
                // defined, so the cache never holds a provisional Id.
                JobDefinition jobDefinition = GetJobDefinition(cachedId, false);
                JobHistoryMemoryCache.CacheJobIdAndDefinition(cachedId, jobDefinition);
                return cachedId;
            }
        }

        /// <summary>
        /// Gets the Job Status from the PERSISTED information.
        /// This is implemented by inspecting the Job directory on disk and looking for a file that describes the status
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <returns>StatusResult, where the .JobStatus property is the status</returns>
        public StatusResult GetPersistedStatus(Id jobId)
        {
            return GetPersistedStatus(jobId, true);
        }

        /// <summary>
        /// Gets the exit codes of the Jobs with the specified status description.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">If the job is not finalized</exception>
        public ReadOnlyCollection<int> GetExitCodes(Id jobId)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, _jobHistoryDirectory);

            string exitCodeFile;
            ReadOnlyCollection<int> retval;

            using (DirectoryLocker locker = LockDirectory(_jobHistoryDirectory, "GetExitCodes"))
            {
                exitCodeFile = System.IO.Path.Combine(jobDirectory, FinalizedJobIndicator);
                if (!File.Exists(exitCodeFile))
                {
                    throw new InvalidOperationException(Message.Format("Job has not been finalized."));
                }

                retval = LoadExitCodes(exitCodeFile).AsReadOnly();
            }
            return retval;
        }

        /// <summary>
        /// Gets the JobDefinition.
        /// This will throw an exception if the JobDefinition is not available on disk.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns>JobDefinition</returns>
        public JobDefinition GetJobDefinition(Id jobId)
        {
            return GetJobDefinition(jobId, true);
        }

        /// <summary>
        /// Creates a Job with no JobDefinition.
        /// </summary>
        /// <param name="id">jobid to use, must be unique</param>
        /// <param name="clusterConfig">The cluster configuration to use to generate log messages</param>
        public void CreateHistory(Id id, ClusterDefinition clusterConfig)
        {
            string jobDirectory;
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "CreateHistory"))
            {
                jobDirectory = CreateJobWithoutLock(id, null, this._jobHistoryDirectory);
                AddInitialLogMessages(jobDirectory, clusterConfig);
            }
            JobHistoryMemoryCache.CacheJobIdAndDefinition(id, null);
        }

        /// <summary>
        /// Creates a Job with no JobDefinition.
        /// This is presumed to be a managed job.
        /// This creates the Job directory and the status logfile with the 'new' indicator.
        /// </summary>
        /// <param name="clusterConfig">The cluster configuration to use to generate log messages</param>
        /// <returns>job identification</returns>
        public Id CreateHistory(ClusterDefinition clusterConfig)
        {
            Id id = Id.CreateNewJobId();
            CreateHistory(id, clusterConfig);
            return id;
        }

        /// <summary>
        /// Creates a Job with no id, presumed  a managed job.
        /// This creates the Job directory and the status logfile with the 'new' indicator.
        /// </summary>
        /// <returns>job identification</returns>
        public Id CreateJob(JobDefinition jobDefinition)
        {
            Id id = Id.CreateNewJobId();
            string jobDirectory;
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "CreateJob"))
            {
                jobDirectory = CreateJobWithoutLock(id, jobDefinition, this._jobHistoryDirectory);
                AddInitialLogMessages(jobDirectory, jobDefinition);
            }
            JobHistoryMemoryCache.CacheJobIdAndDefinition(id, jobDefinition);
            return id;
        }

        /// <summary>
        /// Updates a Job after submitting it to RSM.
        /// This requires an ouble writing out of the id, in both the Id format and inside the jobDefinition object. 
        /// This is so that the jobDefinition object contains information
        /// about identifying oneself if RSM is forced to replay the job original submission.
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="jobDefinition"></param>
        /// <param name="status"></param>
        public void UpdateSubmittedJob(Id jobId, JobDefinition jobDefinition, JobStatus status)
        {
            if (null == jobId)
            {
                throw new ArgumentNullException("jobId");
            }

            if (JobStatus.New == status)
            {
                throw new ArgumentException("New status is not allowed.");
            }

            // A copy is taken so that setting FullyDefined below does not change the caller's Id
            // object.
            Id theRealId = new Id(jobId);
            string jobDirectory = MakeJobDirectoryName(theRealId, this._jobHistoryDirectory);

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "UpdateJob"))
            {
                // overwrite the JobId, which will at the same delete any old status
                // mark the Id as fully defined, which it will NOT be if a job is first saved as queued or running
                theRealId.FullyDefined = true;
                theRealId.ToXmlFile(Path.Combine(jobDirectory, JobIdFileName));

                // overwrite the JobDefinition, which is fully defined since we needed the real id to build it.
                jobDefinition.ToXmlFile(Path.Combine(jobDirectory, JobDefinitionFileName));

                // now update the status.  It may have already been deleted, but that's OK
                UpdateJobStatusWithoutLock(jobDirectory, status);
                JobHistoryMemoryCache.CacheJobIdAndDefinition(theRealId, jobDefinition);
            }
        }


        /// <summary>
        /// Updates the status of a job and optionally updates the log.
        /// This is implemented by deleting the previous status and creating a new status log file in the JobDirectory.
        /// </summary>
        /// <param name="jobId">The job identifier</param>
        /// <param name="status">the job status to update to</param>
        /// <param name="messages">the log messages describing the state (can be null)</param>
        public void UpdateStatus(Id jobId, JobStatus status, IEnumerable<ILogMessage> messages)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "UpdateJobStatus"))
            {
                UpdateJobStatusWithoutLock(jobDirectory, status);
                UpdateJobLogWithoutLock(jobDirectory, messages);
            }
        }

        /// <summary>
        /// Gets whether a job has been finalized
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <returns>exit code</returns>
        public bool IsJobFinalized(Id jobId)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);
            string finalizedFile;

            bool retval;
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "IsJobFinalized"))
            {
                finalizedFile = Path.Combine(jobDirectory, FinalizedJobIndicator);
                retval = File.Exists(finalizedFile);
            }
            return retval;
        }

        /// <summary>
        /// Finalizes a Job in the Job History.
        /// Finalizing a job includes saving the exit code.  
        /// This is implemented by deleting the previous status and creating a 'finalized' log file in the JobDirectory
        /// with the provided exit codes in it.
        /// This method is thread safe, and will do nothing if the job is already finalized.
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <param name="exitCodes">exit code</param>
        /// <param name="logMessages">messages to add to the log file</param>
        /// <returns>whether the file was finalized</returns>
        public bool FinalizeJob(Id jobId, IEnumerable<int> exitCodes, IEnumerable<ILogMessage> logMessages)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            string finalizedFile;
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "FinalizeJob"))
            {
                // The log is appended even when the job is already finalized, so repeated calls
                // still record their messages; only the exit code file is written once.
                UpdateJobLogWithoutLock(jobDirectory, logMessages);
                finalizedFile = Path.Combine(jobDirectory, FinalizedJobIndicator);
                if (File.Exists(finalizedFile))
                {
                    // job already finalized
                    return false;
                }

                // Use StreamWriter rather than FileUtilities.WriteStringToFile so that 
                // the file is not held open, and this we don't have to worry about 
                // disposing the stream.  
                // Not worried about performance because this method should be called infrequently.
                using (StreamWriter stream = new StreamWriter(finalizedFile))
                {
                    // One exit code per line in invariant form; LoadExitCodes reads them back line
                    // by line with int.Parse, so a blank line would make reading throw.
                    foreach (int exitCode in exitCodes)
                    {
                        stream.WriteLine(exitCode);
                    }
                }
            }

            // Logging happens after the lock is released, to keep the shared lock held as briefly
            // as possible.
            LogService.Log(LogLevel.Trace, SystemMessage.Format("Finalized Job {0}", jobDirectory));
            return true;
        }

        /// <summary>
        /// Releases a Job from the Job History.
        /// This is a passive operation - it merely creates a 'released' file in the Job's history folder.
        /// If the file already exists, it does nothing.  It is thread-safe.
        /// </summary>
        /// <param name="jobId">a job identification</param>
        /// <param name="messages">the log message describing the release</param>
        /// <returns>whether the job was released or not (only returns false if exception thrown)</returns>
        public bool ReleaseJob(Id jobId, IEnumerable<ILogMessage> messages)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, _jobHistoryDirectory);
            string releasedFile = Path.Combine(jobDirectory, ReleasedJobIndicator);
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "ReleaseJob"))
            {
                UpdateJobLogWithoutLock(jobDirectory, messages);
                // An existing marker returns true, so releasing twice is not an error and keeps
                // the first creation time, which cleanup measures age from.
                if(File.Exists(releasedFile)) 
                {
                    return true;
                }
                
                // releasedFile is already an absolute path, so Path.Combine returns it unchanged.
                FileUtilities.CreateEmptyFile(Path.Combine(jobDirectory,releasedFile));
            }
            // The creation time of the released marker is the release time that
            // CleanupReleasedJobs later compares with the retention spans.
            LogService.Log(LogLevel.Trace, SystemMessage.Format("Released Job {0} at {1}",
                jobDirectory,
                File.GetCreationTime(releasedFile).ToString("g", CultureInfo.InvariantCulture)));
            return true;
        }

        /// <summary>
        /// Removes a Job from the Job History.
        /// In the rare case where this fails, it throws an exception for reporting 
        /// back to the user, but it calls LogService so that a record of the error 
        /// is written to the region server logfile as well.
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public bool Remove(Id jobId)
        {
            return RemoveJob(jobId, true);
        }

        /// <summary>
        /// Updates the log for a job.
        /// This appends a log message to the log file.
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <param name="messages">messages to add to the log</param>
        public void UpdateLog(Id jobId, IEnumerable<ILogMessage> messages)
        {
            // optimize for no content
            if (!messages.Any())
            {
                return;
            }

            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "UpdateJobLog"))
            {
                UpdateJobLogWithoutLock(jobDirectory, messages);
            }

        }

        /// <summary>
        /// Gets a Job's log
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <param name="logState">which log to get</param>
        /// <returns></returns>
        public JobLog GetLog(Id jobId, LogState logState)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            JobLog retval;

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetJobLog"))
            {
                LogManager manager = new LogManager(jobDirectory);
                retval = manager.GetLog(logState);
            }

            return retval;
        }

        /// <summary>
        /// Gets whether the JobHistoryLog already exists.
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <returns></returns>
        public LogState GetLogState(Id jobId)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            LogState retval;
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetLogState"))
            {
                LogManager manager = new LogManager(jobDirectory);
                retval = manager.LogState;
            }
            return retval;
        }

        /// <summary>
        /// Cleans up old released jobs in the Job history.
        /// </summary>
        /// <returns>the number of jobs cleaned up.  -1 if an exception occurred.</returns>
        public int CleanupReleasedJobs()
        {
            TimeSpan timeBetween = GlobalProperties.TryGetAppSetting<TimeSpan>(
                "JobHistoryCleanupIntervalTimeSpan",
                TimeSpan.FromMinutes(10)); // default if setting missing

            // if it has not been long enough since our last cleanup, quit now
            if ((DateTime.Now - _lastCleanup) < timeBetween)
            {
                return 0;
            }
            // The time is recorded before the work starts, so a cleanup that throws still waits a
            // full interval before the next try.
            _lastCleanup = DateTime.Now;

            // even though this directory is supposed to only have released jobs in it, it's better we don't assume that
            TimeSpan finishedCleanerUpper = GlobalProperties.FinishedJobCleanupTimeSpan;
            TimeSpan failedCleanerUpper = GlobalProperties.FailedJobCleanupTimeSpan;
            TimeSpan cancelledCleanerUpper = GlobalProperties.CancelledJobCleanupTimeSpan;

            try
            {
                int numJobsCleanedUp = 0;
                using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "CleanupReleasedJobs"))
                {
                    // The lock is already held, so the listing and the removals below run unlocked
                    // inside it and no other thread sees a half removed set.
                    EquatableList<JobState> releasedJobsData = GetAllReleasedJobsWithStatus(false);

                    foreach (JobState job in releasedJobsData)
                    {
                        TimeSpan timespan;
                        switch (job.Item2)
                        {
                            case JobStatus.Finished:
                                timespan = finishedCleanerUpper;
                                break;

                            case JobStatus.Failed:
                                timespan = failedCleanerUpper;
                                break;

                            case JobStatus.Aborted:
                                timespan = cancelledCleanerUpper;
                                break;

                            default:
                                LogService.Log(LogLevel.Trace,
                                   SystemMessage.Format("CleanupReleasedJobs: found job in non-terminal state"));
                                // clean it up quickly
                                timespan = TimeSpan.FromSeconds(1);
                                break;
                        }

                        string releasedFile = Path.Combine(MakeJobDirectoryName(job.Item1, this._jobHistoryDirectory), ReleasedJobIndicator);
                        // Age is measured from the released marker's creation time. For example,
                        // with a 7 day finished span, a job released 8 days ago is removed and one
                        // released 6 days ago is kept.
                        if (DateTime.Now - File.GetCreationTime(releasedFile) > timespan)
                        {
                            // remove it
                            RemoveJob(job.Item1, false);
                            ++numJobsCleanedUp;
                        }
                    }
                }

                return numJobsCleanedUp;
            }
            catch (Exception e)
            {
                LogService.Log(LogLevel.Error,
                    SystemMessage.Format(
                        "Exception cleaning up released jobs: {0}",
                        e.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(e));
                return -1;
            }
        }

        /// <summary>
        /// The WileOperationsFacade calls this to get the cached data during construction/verification of a WileOperationsFacade instance
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public Tuple<int, string> GetCachedProxyData(Id jobId)
        {
            return GetCachedProxyData(jobId, true);
        }

        private Tuple<int, string> GetCachedProxyData(Id jobId, bool doLock)
        {
            // if this happens we have a serious code bug
            if (null == jobId)
            {
                throw new ArgumentNullException("jobId");
            }

            string[] portFiles;
            string directory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);
            
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetCachedProxyPort", doLock))
            {
                // ask for the port file
                portFiles = Directory.GetFiles(directory, JobHistoryManager.ActivePortFileName + ".*");
            }

            int port = 0;
            // start with the "empty" value
            Tuple<int, string> retval = new Tuple<int, string>(port, Guid.Empty.ToString("N"));

            // if none
            if (0 == portFiles.Length)
            {
                return retval;
            }

            // if more than one fall over - something is wrong
            if (1 < portFiles.Length)
            {
                // Only one port file is allowed per job; SetCachedProxyData deletes older files
                // before writing a new one to keep this rule.
                throw new InvalidOperationException(SystemMessage.Format("More than one port file in job history"));
            }

            // get the port number from the file name extension
            string extension = Path.GetExtension(portFiles[0]);
            if (String.IsNullOrEmpty(extension))
            {
                return retval;
            }

            // Substring(1) drops the leading dot that Path.GetExtension keeps.
            if (!Int32.TryParse(extension.Substring(1), out port))
            {
                return retval;
            }

            string data = retval.Item2;
            using (StreamReader reader = new StreamReader(portFiles[0], Encoding.UTF8))
            {
                data = reader.ReadLine();
            }

            return new Tuple<int, string>(port, data);
        }


        /// <summary>
        /// Sets the port and data for the proxy cache for a given job.
        /// </summary>
        /// <param name="jobId">The job id to store</param>
        /// <param name="port">The port number to store</param>
        /// <param name="data">The guid data to store</param>
        public void SetCachedProxyData(Id jobId, int port, string data)
        {
            // With caching turned off, nothing is written, and GetCachedProxyData then finds no
            // file and returns the empty value.
            if (!GlobalProperties.UserProxyPortCaching)
                return; 
            
            // if this happens we have a serious code bug
            if (null == jobId)
            {
                throw new ArgumentNullException("jobId");
            }

            string directory = MakeJobDirectoryName(jobId, _jobHistoryDirectory);

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "SetCachedProxyPort"))
            {
                // if the cache is already correct, leave
                Tuple<int, string> cachedPort = GetCachedProxyData(jobId, false);
                if (cachedPort.Item1 == port && cachedPort.Item2 == data)
                {
                    return;
                }

                // remove the old cache if there is one, since we are changing it
                if (cachedPort.Item1 != 0)
                {
                    ClearCachedProxyPort(directory);
                }

                string file = System.IO.Path.Combine(directory, ActivePortFileName);
                // Port 5000 gives "activePort.5000" in invariant culture, the same form
                // GetCachedProxyData parses.
                file = Path.ChangeExtension(file, port.ToString(CultureInfo.InvariantCulture));

                FileUtilities.CreateTestFile(file, data, 0);
            }
        }
        #endregion

        #region Implementation
        static string UserDirectoryName
        {
            get
            {
                var splitIdentity = IdentityHelper.SplitIdentity(IdentityHelper.CurrentIdentity);
                // Item2 of the split identity is the user part, so each user gets their own folder
                // under "Jobs" and this instance only sees that user's jobs.
                return Path.Combine(JobsDirectoryName, splitIdentity.Item2 /*user*/);
            }
        }

        #region Cached Data
        JobDefinition GetJobDefinition(Id jobId, bool lockDirectory)
        {
            // if this happens we have a serious code bug
            if (null == jobId)
            {
                throw new ArgumentNullException("jobId");
            }

            JobDefinition cachedJobDefinition;
            if (JobHistoryMemoryCache.GetJobDefinitionFromCache(jobId, out cachedJobDefinition))
            {
                    return cachedJobDefinition;
            }
            
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetJobDefinition", lockDirectory))
            {
                // check the cache again now that we have the lock
                if (JobHistoryMemoryCache.GetJobDefinitionFromCache(jobId, out cachedJobDefinition))
                {
                    return cachedJobDefinition;
                }

                string jobDefinitionFile = System.IO.Path.Combine(jobDirectory, JobDefinitionFileName);
                if (!File.Exists(jobDefinitionFile))
                {
                    throw new System.IO.FileNotFoundException("JobDefinition not found");
                }
                cachedJobDefinition = JobDefinition.CreateFromFile(jobDefinitionFile);
                // A definition read for an Id that is not yet fully defined is returned but not
                // cached, so the cache never pairs a definition with a provisional Id.
                if (jobId.FullyDefined) // only cache the definition if the Id has also been refined.
                {
                    JobHistoryMemoryCache.CacheJobIdAndDefinition(jobId, cachedJobDefinition);
                }
                return cachedJobDefinition;
            }
        }

        #endregion

        #region Locked calls

        /// <summary>
        /// Hidden method to create the Job directory without the lock.
        /// We need this function to be separate from the CreateJobDirectory method so that 
        /// the ContinueCancelOperation calls can call a version that does not lock (so that it can be used when not locked)
        /// </summary>
        /// <param name="jobId">job identification</param>       
        /// <param name="jobDefinition">the job definition, if available</param>     
        /// <param name="jobDirectory">the path to the jobHistoryDirectory that needs to have a new directory added</param>     
        /// <returns>the directory name of the Job just created</returns>
        static string CreateJobWithoutLock(Id jobId, JobDefinition jobDefinition, string jobDirectory)
        {
            // add it (this saves the job identies as well)
            string jobDirName = CreateJobDirectoryWithoutLock(jobId, jobDefinition, jobDirectory, (null != jobDefinition));

            // write the status log
            FileUtilities.CreateEmptyFile(Path.Combine(jobDirName, StatusFileNameWithDot + NewJobIndicator));
            LogService.Log(LogLevel.Trace, SystemMessage.Format("Created Job: {0}", jobDirName));

            return jobDirName;
        }

        /// <summary>
        /// Updates a Job's status.
        /// This doesn't save a bunch of cluster data information - it is expected to be saved elsewhere
        /// </summary>
        /// <param name="jobDirName"></param>
        /// <param name="status"></param>
        void UpdateJobStatusWithoutLock(string jobDirName, JobStatus status)
        {
            string[] statusFiles = Directory.GetFiles(jobDirName, StatusFileNameWithDot + "*");
            // Exactly one status marker must exist per job directory; zero or several is treated
            // as a corrupt history and throws.
            if (statusFiles.Length < 1)
            {
                throw new InvalidOperationException(SystemMessage.Format("Persisted Job status not found in {0}.", _jobHistoryDirectory));
            }

            if (statusFiles.Length > 1)
            {
                throw new InvalidOperationException(SystemMessage.Format("Too many Job status files in {0}.", _jobHistoryDirectory));
            }

            string statusExtension = Path.GetExtension(statusFiles[0]);
            string newStatusExtension = StatusEnumToExtension(status);
            if (newStatusExtension == statusExtension)
            {
                // same status
                return;
            }

            // a terminal status must not change
            StatusResult currentStatus = new StatusResult(true, ExtensionToStatusEnum(statusExtension), false);
            if (currentStatus.IsJobTerminal)
            {
                throw new InvalidOperationException(SystemMessage.Format("Attempted change of terminal status from {0} to {1}",
                    statusExtension, newStatusExtension));
            }

            // ok, update it!  
            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                LogService.Log(LogLevel.Trace, SystemMessage.Format("Updating Job: {0} from {1} to {2} in {3}",
                    jobDirName, statusExtension, newStatusExtension, jobDirName));
            }

            // create new file
            FileUtilities.CreateEmptyFile(Path.Combine(jobDirName, StatusFileName + newStatusExtension));

            // remove old file
            File.Delete(statusFiles[0]);

            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                LogService.Log(LogLevel.Trace, SystemMessage.Format("Updated Job: {0} from {1} to {2} in {3}",
                    jobDirName, statusExtension, newStatusExtension, jobDirName));
            }
        }

        /// <summary>
        /// Updates a Job's log
        /// </summary>
        /// <param name="jobDirectory"></param>
        /// <param name="messages"></param>
        static void UpdateJobLogWithoutLock(string jobDirectory, IEnumerable<ILogMessage> messages)
        {
            if (null == messages)
            {
                return;
            }

            LogManager mgr = new LogManager(jobDirectory);
            mgr.UpdateLog(messages);
        }

        ReadOnlyCollection<Id> GetTerminalJobs(bool lockDirectory)
        {
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetTerminalJobs", lockDirectory))
            {
                List<Id> retval = GetJobs(FinishedJobIndicator, false);
                retval.AddRange(GetJobs(FailedJobIndicator, false));
                retval.AddRange(GetJobs(CancelledJobIndicator, false));
                return retval.AsReadOnly();
            }
        }
        EquatableList<JobState> GetAllReleasedJobsWithStatus(bool lockDirectory)
        {
            EquatableList<JobState> retval = new EquatableList<JobState>();

            // serialization of dictionary of custom objects with custom compare is problematic, so we convert to non-dictionary struct list
            retval.AddRange(GetJobDictionary(
                ReleasedJobIndicator, lockDirectory).Select(
                    keyValuePair => new JobState(
                        keyValuePair.Key,
                        keyValuePair.Value.Item1,
                        keyValuePair.Value.Item2)));

            return retval;
        }
        EquatableList<JobState> GetAllJobsWithStatus(bool lockDirectory)
        {
            EquatableList<JobState> retval = new EquatableList<JobState>();

            // serialization of dictionary of custom objects with custom compare is problematic, so we convert to non-dictionary struct list
            retval.AddRange(GetJobDictionary(
                null, lockDirectory).Select(
                    keyValuePair => new JobState(
                        keyValuePair.Key,
                        keyValuePair.Value.Item1,
                        keyValuePair.Value.Item2)));

            return retval;
        }

        bool RemoveJob(Id jobId, bool lockDirectory)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "RemoveJob", lockDirectory))
            {
                // remove it
                try
                {
                    // recursive delete parameter 'true'
                    Directory.Delete(jobDirectory, true);
                }
                catch (Exception e)
                {
                    LogService.Log(LogLevel.Error,
                        SystemMessage.Format("Exception removing Job {0}: {1}",
                            jobDirectory,
                            e.Message));
                    LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(e));
                    throw;
                }

                LogService.Log(LogLevel.Trace, SystemMessage.Format("Removed Job: {0}", jobDirectory));
            }

            // The cache entry is dropped only after the directory delete succeeded; on failure the
            // rethrow leaves it in place.
            JobHistoryMemoryCache.RemoveJobIdAndDefinition(jobId);
            return true;
        }
        StatusResult GetPersistedStatus(Id jobId, bool lockDirectory)
        {
            string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);

            // see if job even exists
            if (!Directory.Exists(jobDirectory))
            {
                return new StatusResult(true, JobStatus.NotFound, false);
            }

            StatusResult retval;

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetPersistedStatus", lockDirectory))
            {
                string[] statusFiles = Directory.GetFiles(jobDirectory, StatusFileNameWithDot + "*");
                if (0 == statusFiles.Length)
                {
                    retval = new StatusResult(true, JobStatus.NotFound, false);
                }
                else
                {
                    string statusExtension = Path.GetExtension(statusFiles[0]);
                    if (String.IsNullOrEmpty(statusExtension))
                    {
                        throw new InvalidOperationException("Status file does not have extension?");
                    }

                    // Only the first status file is read here; the released flag comes from the
                    // separate marker, independent of status.
                    retval = new StatusResult(true, ExtensionToStatusEnum(statusExtension), File.Exists(Path.Combine(jobDirectory, ReleasedJobIndicator)));
                }
            }
            return retval;
        }

        Dictionary<Id, Tuple<JobStatus, bool, List<int>>> GetJobDictionary(string filter, bool lockDirectory)
        {
            // get all means get collection of job names and current status
            Dictionary<Id, Tuple<JobStatus, bool, List<int>>> retval = new Dictionary<Id, Tuple<JobStatus, bool, List<int>>>();

            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetJobDictionary", lockDirectory))
            {
                // do not lock this operation internally - this return call is locked, which is the only caller.
                List<Id> jobIds = GetJobs(filter, false);

                foreach (Id jobId in jobIds)
                {
                    StatusResult statusResult = GetPersistedStatus(jobId, false);
                    string jobDirectory = MakeJobDirectoryName(jobId, this._jobHistoryDirectory);
                    retval[jobId] = new Tuple<JobStatus, bool, List<int>>(
                        statusResult.JobStatus,
                        statusResult.IsJobReleased,
                        LoadExitCodes(Path.Combine(jobDirectory, FinalizedJobIndicator)));
                }
            }
            
            return retval;
        }

        private static List<int> LoadExitCodes(string exitCodeFile)
        {
            List<int> exitCodes = new List<int>();
            // A missing file gives an empty list rather than an error, so unfinalized jobs can be
            // listed with their status.
            if (!File.Exists(exitCodeFile))
            {
                return exitCodes;
            }

            using (StreamReader reader = new StreamReader(exitCodeFile))
            {
                while (!reader.EndOfStream)
                {
                    exitCodes.Add(int.Parse(reader.ReadLine(), CultureInfo.InvariantCulture));
                }
            }

            return exitCodes;
        }

        /// <summary>
        /// Gets the jobs in the job history directory, possibly filtered by their latest status.
        /// </summary>
        /// <param name="filter">if null or empty, gets all jobs.  If notnull, then it looks for jobs whose latest status matches the specified string</param>
        /// <param name="lockDirectory">whether to lock the job history directory</param>
        /// <returns>jobnames present and matching the filter</returns>
        private List<Id> GetJobs(string filter, bool lockDirectory)
        {
            List<Id> retval = new List<Id>();

            if (!System.IO.Directory.Exists(_jobHistoryDirectory))
            {
                return retval;
            }

            // get the list of sub directories
            string[] jobDirs;
            // Only the directory listing is locked; the filter then reads each job's files after
            // the lock is released.
            using (DirectoryLocker dirLock = LockDirectory(this._jobHistoryDirectory, "GetJobs-wFilter-" + filter, lockDirectory))
            {
                jobDirs = Directory.GetDirectories(this._jobHistoryDirectory);
            }            

            // add it to the list, possibly filtering
            retval.AddRange(jobDirs
                .Where(dir => ShouldIncludeJob(dir, filter))
                .Select(dir => CreateJobIdFromDirectoryName(dir)));
            
            return retval;
        }

        static void ClearCachedProxyPort(string directory)
        {
            string[] portFiles = Directory.GetFiles(directory, JobHistoryManager.ActivePortFileName + ".*");
            if (0 == portFiles.Length)
                return;

            foreach (string portFile in portFiles)
            {
                File.Delete(portFile);
            }
        }

        static bool ShouldIncludeJob(string jobDir, string filter)
        {
            if (String.IsNullOrEmpty(filter))
            {
                return true;
            }

            // Released is a separate marker file next to the status file, not a status, so it is
            // tested on its own and a released job still keeps its finished, failed or cancelled
            // status.
            if (filter == JobHistoryManager.ReleasedJobIndicator)
            {
                return System.IO.File.Exists(Path.Combine(jobDir, ReleasedJobIndicator));
            }

            // A directory without any status marker is left out of every filtered list but still
            // appears when the filter is null or empty.
            string[] statusFiles = Directory.GetFiles(jobDir, StatusFileNameWithDot + "*");
            if (0 == statusFiles.Length)
            {
                return false;
            }

            // The match is by file name suffix and ignores case, so a filter such as "finished"
            // selects "status.finished". A filter that is the tail of another indicator would also
            // match it.
            if (statusFiles.Any(f => f.EndsWith(filter, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Alternate Job directory creator used when building a Job that does NOT have a unique name - because it was saved on the server, but is not complete.
        /// We need this function to be separate from the CreateJobDirectory method so that 
        /// the ContinueCancelOperation calls can call a version that does not lock (so that it can be used when not locked)
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <param name="jobDefinition">a jobDefinition to save, not meant to be used when building a partial Job</param>
        /// <param name="jobDirectory">the directory where jobs are saved to</param>
        /// <param name="saveJobDefinition">whether to save the jobDefinition</param>
        /// <returns>the final directory that was created</returns>
        static string CreateJobDirectoryWithoutLock(Id jobId, AbstractXmlSerializer jobDefinition, string jobDirectory, bool saveJobDefinition)
        {
            string jobDirectoryShortname = MakeJobDirectoryName(jobId, jobDirectory);
            // The same Id always maps to the same directory name, so creating a job twice for one
            // Id throws instead of overwriting it.
            if (Directory.Exists(jobDirectoryShortname))
            {
                throw new InvalidOperationException("Job directory already exists.");
            }
            // make it a fully defined path
            jobDirectoryShortname = Path.Combine(jobDirectory, jobDirectoryShortname);

            Directory.CreateDirectory(jobDirectoryShortname);
            LogService.Log(LogLevel.Trace, SystemMessage.Format("New Job Added: {0}", jobDirectoryShortname));

            // save the id to a file
            jobId.ToXmlFile(Path.Combine(jobDirectoryShortname, JobIdFileName));
            
            // save the jobdefinition, if the IDs don't need to be trimmed
            if (saveJobDefinition)
            {
                jobDefinition.ToXmlFile(Path.Combine(jobDirectoryShortname, JobDefinitionFileName));
            }

            return jobDirectoryShortname;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Gets the JobID from the directory name.
        /// Unlike the method GetJobIDFromDirectoryName, which returns  an unqualified JobID from testcase/1663510241_2009-03-12-10-47-21 in the Jobs directory,
        /// this method just gets 16635102241 from the directory name directly.
        /// </summary>
        /// <param name="jobDirectory"></param>
        /// <returns></returns>
        internal static string GetJobIdFromDirectoryName(string jobDirectory)
        {
            string directoryName = System.IO.Path.GetFileName(jobDirectory);
            // A name without '_' gives an index of -1 and Substring throws.
            int index = directoryName.IndexOf('_');
            return directoryName.Substring(0, index);
        }

        /// <summary>
        /// Gets the JobID from the directory name
        /// </summary>
        /// <param name="jobDirectory">the job directory</param>
        /// <returns></returns>
        internal static Id CreateJobIdFromDirectoryName(string jobDirectory)
        {
            string directoryName = System.IO.Path.GetFileName(jobDirectory);
            
            // parse out the timestamp portion and the id portion
            int index = directoryName.IndexOf('_');
            string simpleId = directoryName.Substring(0, index);
            string dateString = directoryName.Substring(index + 1);
            DateTime dt;
            if(!DateTime.TryParseExact(dateString, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                throw new ArgumentException("Bad job directory name format");
            }
            
            // we need to make the DateTime a UTC time!
            // The Id class constructor assumes the DateTime passed in is UTC
            // because it set the DateTimeKind to Unspecified, and the Job Id class 
            // to a local time variant, which causes serialization errors.
            return new Id(simpleId) { Timestamp = new DateTime(dt.Ticks, DateTimeKind.Utc) };
        }

        /// <summary>
        /// Makes a job directory name
        /// </summary>
        /// <param name="jobId">job identification</param>
        /// <param name="jobDirectory">the directory where jobs are saved to</param>
        /// <returns></returns>
        internal static string MakeJobDirectoryName(Id jobId, string jobDirectory)
        {
            return System.IO.Path.Combine(jobDirectory, Melmedex.Rsm.ManagementUtilities.Id.ToShortFormat(jobId));
        }

        /// <summary>
        /// Converts a status extension (a string) to an enum
        /// </summary>
        /// <param name="statusExt"></param>
        /// <returns></returns>
        static JobStatus ExtensionToStatusEnum(string statusExt)
        {
            // remove the '.' part
            statusExt = statusExt.Substring(1);

            if (statusExt == NewJobIndicator)
            {
                return JobStatus.New;
            }

            if (statusExt == QueuedJobIndicator)
            {
                return JobStatus.Queued;
            }

            if (statusExt == RunningJobIndicator)
            {
                return JobStatus.Running;
            }

            if (statusExt == FinishedJobIndicator)
            {
                return JobStatus.Finished;
            }

            if (statusExt == FailedJobIndicator)
            {
                return JobStatus.Failed;
            }

            if (statusExt == CancelledJobIndicator)
            {
                return JobStatus.Aborted;
            }

            if (statusExt == NotFoundJobIndicator)
            {
                return JobStatus.NotFound;
            }

            if (statusExt == UnknownJobIndicator)
            {
                return JobStatus.Unknown;
            }

            throw new InvalidOperationException("Invalid status file extension");
        }

        /// <summary>
        /// Converts a status enum to a string (a .status file extension, with the '.' character included)
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        static string StatusEnumToExtension(JobStatus status)
        {
            switch (status)
            {
                case JobStatus.New:
                    return "." + NewJobIndicator;
                case JobStatus.Queued:
                    return "." + QueuedJobIndicator;
                case JobStatus.Running:
                    return "." + RunningJobIndicator;
                case JobStatus.Finished:
                    return "." + FinishedJobIndicator;
                case JobStatus.Failed:
                    return "." + FailedJobIndicator;
                case JobStatus.Aborted:
                    return "." + CancelledJobIndicator;
                case JobStatus.NotFound:
                    return "." + NotFoundJobIndicator;
                case JobStatus.Unknown:
                    return "." + UnknownJobIndicator;
            }

            // Reached only by a JobStatus value with no case above, so a new status needs a new
            // indicator constant here and in ExtensionToStatusEnum.
            throw new InvalidOperationException("New StatusEnum value added?");
        }

        static void AddInitialLogMessages(string jobDirectory, ClusterDefinition config)
        {
            
            List<ILogMessage> messages = new List<ILogMessage>();

            // The localized word for blank stands in for empty settings in the log.
            string blank = Message.Format("blank");

            try
            {
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("RSM Version: {0}, Build Date: {1}", AppSettingsConstants.Version, AppSettingsConstants.BuildDate)
                ));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("Cluster Configuration: {0} [{1}]", 
                    config.Name, 
                    config.SubmitHost)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Cluster Type: {0} ",
                    config.ClusterType.ToString())));

                string customKeyword = !string.IsNullOrEmpty(config.CustomKeyword) ? config.CustomKeyword : blank;
                
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Custom Keyword: {0} ",
                    customKeyword)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Transfer Option: {0} ",
                    config.FileTransferOption.ToString())));

                string platform;
                switch (config.SubmitHostPlatform)
                {
                    case CommandPlatform.Windows: { platform = "Windows"; break; }
                    case CommandPlatform.Linux: { platform = "Linux"; break; }
                    default: { platform = "Invalid"; break; }
                }

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Platform: {0} ",
                    platform)));

                if (config.UseExternalProtocol)
                {
                    messages.Add(new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("    Using External Communication Protocol")));
                }

                if (!string.IsNullOrEmpty(config.RemoteAccount))
                {
                    messages.Add(new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("        Remote Account: {0} ",
                        config.RemoteAccount)));
                }
            }
            catch (FormatException fe)
            {
                string msg = SystemMessage.Format("FormatException adding initial log messages.  This is likely a localization issue.");
                messages.Add(new LogMessage(
                    LogMessageType.Error,
                    LogMessageSource.Unknown,
                    0,
                    msg));
                LogService.Log(LogLevel.Error, msg);
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(fe));
            }
            
            LogManager lm = new LogManager(jobDirectory);
            lm.UpdateLog(messages);
        }

        static void AddInitialLogMessages(string jobDirectory, JobDefinition jobDefinition)
        {
            ClusterConfiguration config = jobDefinition.ClusterConfiguration;
            
            List<ILogMessage> messages = new List<ILogMessage>();

            string blank = Message.Format("blank");

            try
            {
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("RSM Version: {0}, Build Date: {1}", AppSettingsConstants.Version, AppSettingsConstants.BuildDate)
                ));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("Job Name: {0}", jobDefinition.DisplayName)));

                string type = jobDefinition.JobType ?? blank;
                
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Type: {0}",
                    type)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Client Directory: {0}",
                    jobDefinition.ClientDirectory)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Client Machine: {0}",
                    jobDefinition.ClientMachine)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Queue: {0} [{1}, {2}]",
                    jobDefinition.Queue.Name,
                    jobDefinition.Queue.ClusterConfigurationName,
                    jobDefinition.Queue.ClusterQueueName)));

                string template = !String.IsNullOrEmpty(jobDefinition.Template) ? jobDefinition.Template : blank;

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Template: {0}",
                    template)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("Cluster Configuration: {0} [{1}]", 
                    config.Name, 
                    config.SubmitHost)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Cluster Type: {0} ",
                    config.ClusterType.ToString())));

                string customKeyword = !String.IsNullOrEmpty(config.CustomKeyword) ? config.CustomKeyword : blank;
                
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Custom Keyword: {0} ",
                    customKeyword)));

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Transfer Option: {0} ",
                    config.FileTransferOption.ToString())));

                string isd = !String.IsNullOrEmpty(config.InternalStagingDirectory) ? config.InternalStagingDirectory : blank;
                
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Staging Directory: {0} ",
                    isd)));

                // The delete flag is logged only when a staging directory is set, by checking
                // against the localized blank text.
                if (!isd.Equals(blank))
                {
                    messages.Add(new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("    Delete Staging Directory: {0} ",
                        config.DeleteStagingDirectory)));
                }

                string lsd = !String.IsNullOrEmpty(config.LocalScratchDirectory) ? config.LocalScratchDirectory : blank;
                
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Local Scratch Directory: {0} ",
                    lsd)));

                ReadOnlyCollection<string> entries = config.DirectoryMappings;
                if (entries.Count > 0)
                {
                    messages.Add(new LogMessage(
                        LogMessageType.Info,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("    Directory Mappings:")));
                }
                foreach (string entry in entries)
                {
                    messages.Add(new LogMessage(
                        LogMessageType.Info,
                        LogMessageSource.Unknown,
                        0,
                        string.Format(CultureInfo.InvariantCulture, "      {0}", entry)));
                }

                string platform;
                switch (config.SubmitHostPlatform)
                {
                    case CommandPlatform.Windows: { platform = "Windows"; break; }
                    case CommandPlatform.Linux: { platform = "Linux"; break; }
                    default: { platform = "Invalid"; break; }
                }

                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Platform: {0} ",
                    platform)));

                if (config.UseExternalProtocol)
                {
                    messages.Add(new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("    Using External Communication Protocol")));
                }

                if (!string.IsNullOrEmpty(config.RemoteAccount))
                {
                    messages.Add(new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("        Remote Account: {0} ",
                        config.RemoteAccount)));
                }
                if (config.UseSshForLinuxMpi)
                {
                    messages.Add(new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("    Using SSH for inter-node communication on cluster")));
                }

                string cso = !String.IsNullOrEmpty(config.NativeSubmitOptions) ? config.NativeSubmitOptions : blank;
                
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Cluster Submit Options: {0} ",
                    cso)));

                if (config.NativeSettings.Count > 0)
                {
                    messages.Add(new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("    Cluster Settings:")));

                    messages.AddRange(config.NativeSettings.Select(nativeSetting => new LogMessage(
                        LogMessageType.MajorInfo,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("       {0}={1}", nativeSetting.Key, nativeSetting.Value))));
                }

                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("File Handling: Automatic Inputs={0}, Automatic Outputs={1}",
                    jobDefinition.FileHandlingDefinition.AutomaticInputs.ToString(CultureInfo.InvariantCulture),
                    jobDefinition.FileHandlingDefinition.AutomaticOutputs.ToString(CultureInfo.InvariantCulture))));

                ReadOnlyCollection<string> filePatterns = jobDefinition.FileHandlingDefinition.SearchPatternsForNormalInputFiles;
                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Normal Inputs: {0}",
                    MiscUtilities.EnumerableToString(filePatterns))));

                filePatterns = jobDefinition.FileHandlingDefinition.SearchPatternsForCancelInputFiles;
                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Cancel Inputs: {0}",
                    MiscUtilities.EnumerableToString(filePatterns))));

                filePatterns = jobDefinition.FileHandlingDefinition.SearchPatternsForExcludedInputFiles;
                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Excluded Inputs: {0}",
                    MiscUtilities.EnumerableToString(filePatterns))));

                filePatterns = jobDefinition.FileHandlingDefinition.SearchPatternsForNormalOutputFiles;
                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Normal Outputs: {0}",
                    MiscUtilities.EnumerableToString(filePatterns))));

                filePatterns = jobDefinition.FileHandlingDefinition.SearchPatternsForFailureOutputFiles;
                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Failure Outputs: {0}",
                    MiscUtilities.EnumerableToString(filePatterns))));

                filePatterns = jobDefinition.FileHandlingDefinition.SearchPatternsForCancelOutputFiles;
                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Cancel Outputs: {0}",
                    MiscUtilities.EnumerableToString(filePatterns))));

                filePatterns = jobDefinition.FileHandlingDefinition.SearchPatternsForExcludedOutputFiles;
                messages.Add(new LogMessage(
                    LogMessageType.Info,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("    Excluded Outputs: {0}",
                    MiscUtilities.EnumerableToString(filePatterns))));

                ReadOnlyCollection<string> tags = jobDefinition.FileHandlingDefinition.InquireTags;
                if (tags.Count > 0)
                {
                    messages.Add(new LogMessage(
                        LogMessageType.Info,
                        LogMessageSource.Unknown,
                        0,
                        Message.Format("    Inquire Files:")));
                }
                foreach (string tag in tags)
                {
                    filePatterns = jobDefinition.FileHandlingDefinition.GetSearchPatternsForInquireFiles(tag);
                    if (filePatterns.Count > 0)
                    {
                        messages.Add(new LogMessage(
                            LogMessageType.Info,
                            LogMessageSource.Unknown,
                            0,
                            string.Format(CultureInfo.InvariantCulture, "      {0}: {1}",
                            tag,
                            MiscUtilities.EnumerableToString(filePatterns))));
                    }
                }

                // add that we are now submitting
                messages.Add(new LogMessage(
                    LogMessageType.MajorInfo,
                    LogMessageSource.Unknown,
                    0,
                    Message.Format("Submission in progress...")));
            }
            catch (FormatException fe)
            {
                string msg = SystemMessage.Format("FormatException adding initial log messages.  This is likely a localization issue.");
                messages.Add(new LogMessage(
                    LogMessageType.Error,
                    LogMessageSource.Unknown,
                    0,
                    msg));
                LogService.Log(LogLevel.Error, msg);
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(fe));
            }

            LogManager lm = new LogManager(jobDirectory);
            lm.UpdateLog(messages);
        }

        /// <summary>
        /// Main locking function
        /// </summary>
        /// <param name="directory">job history directory to lock</param>
        /// <param name="lockName">locking name to use</param>
        /// <param name="doLock">if false, return immediately without locking anything</param>
        /// <returns></returns>
        static DirectoryLocker LockDirectory(string directory, string lockName, bool doLock = true)
        {
            // A missing history directory turns the lock off, so callers on a user with no history
            // yet run unlocked instead of failing to lock a path that does not exist. Every method
            // passes the whole job history directory, so all jobs of one user share one lock,
            // never one lock per job.
            return new DirectoryLocker(directory, !Directory.Exists(directory) ? false : doLock, lockName);
        }

        #endregion

        #endregion
    }
}
