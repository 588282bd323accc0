using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;
using System.Timers;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Credentials;
using MessageIntent = Melmedex.Rsm.Arc.Core.MessageIntent;

namespace Melmedex.Rsm.Arc.Node
{
    /// <summary>
    /// Class to handle operations to be carried out at the node.
    /// </summary>
    public class NodeManager : IDisposable
    {
        #region Private Fields

        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _threadCrashEvent = new ManualResetEvent(false);
        private readonly Thread _asyncMasterInteractorThread;
        private readonly IExtendedJobDatabaseInteractor _jobDatabase;
        private readonly IExtendedLoadDatabaseInteractor _loadDatabase;
        private readonly ISlaveConfigDatabaseInteractor _configDatabase;
        private readonly System.Timers.Timer _databaseSaveTimer;
        private readonly System.Timers.Timer _masterLoadUpdateTimer;
        private readonly System.Timers.Timer _jobDatabaseCleanTimer;
        private readonly System.Timers.Timer _updateLostJobsTimer;

        private readonly ElapsedEventHandler _saveDatabaseDelegate;
        private readonly ElapsedEventHandler _cleanDatabaseDelegate;
        private readonly ElapsedEventHandler _updateLoadDatabaseDelegate;
        private readonly ElapsedEventHandler _updateLostJobsDelegate;
        private bool _disposed = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.  Creates the thread which communicates with the master.
        /// </summary>
        public NodeManager(
            bool cleanDatabase)
        {
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;

            //log startup
            LogService.Info(SystemMessage.Format("Node Manager started on: {0} as {1}", Core.Utilities.GetHostName(), IdentityHelper.CurrentIdentity));

            //determine and log the database directory
            var databaseDirectory = ApplicationConfiguration.DetermineArcDatabaseDirectory(ConfigurationSettings.DatabaseDirectory, forceUserSpecific: false, printLocation: false, version: ApplicationConfiguration.VersionInfo.VersionString);
            LogService.Info(SystemMessage.Format("Database directory determined as: {0}", databaseDirectory));


            //Established databases
            _jobDatabase = new JobManager(Path.Combine(databaseDirectory, ApplicationConfiguration.GetMachineSpecificArcDatabaseName(ConfigurationSettings.SlaveJobDatabaseName, ApplicationConfiguration.VersionInfo.VersionString)), cleanDatabase);
            _loadDatabase = new LoadManager(Path.Combine(databaseDirectory, ApplicationConfiguration.GetMachineSpecificArcDatabaseName(ConfigurationSettings.SlaveLoadDatabaseName, ApplicationConfiguration.VersionInfo.VersionString)), cleanDatabase);
            _configDatabase = new SlaveConfigDatabaseInteractor(Path.Combine(databaseDirectory, ApplicationConfiguration.GetMachineSpecificArcDatabaseName(ConfigurationSettings.SlaveConfigDatabaseName, ApplicationConfiguration.VersionInfo.VersionString)), false);
            // Saves the config store straight away so its file exists on disk before anything
            // reads from it.
            _configDatabase.Save();
            string errorMessage;
            SlaveNodeConfigInfo nodeInfo;
            Exception nodeInfoException;
            // On a first run, or after a cleaned database, this node has no load entry yet, so one
            // is seeded from the configured base resources. If the config cannot be read, the
            // constructor returns early and leaves the timers and thread fields null.
            if (!_loadDatabase.ValidateSlaveUsage())
            {
                if (_configDatabase.TryGetSlaveNodeConfigInfo(out nodeInfo, out nodeInfoException))
                {
                    _loadDatabase.UpdateClusterLoad(new DataEntityPair<MachineResources>(Core.Utilities.GetHostName(), nodeInfo.BaseResources));
                }
                else
                {
                    errorMessage = "The Execution node configuration database is invalid.";
                    LogService.Fatal(errorMessage);
                    Console.WriteLine(errorMessage);
                    return;
                }
            }
            PathHelper.SetPythonHome();

            //set the databaseManager timers
            _databaseSaveTimer = new System.Timers.Timer(ConfigurationSettings.DatabaseUpdateTimeMilliseconds);
            _updateLostJobsTimer = new System.Timers.Timer(ConfigurationSettings.DatabaseUpdateTimeMilliseconds);
            _jobDatabaseCleanTimer = new System.Timers.Timer(ConfigurationSettings.DatabaseCleanupIntervalMilliseconds);
            _masterLoadUpdateTimer = new System.Timers.Timer(ConfigurationSettings.CommunicationTime);

            // The handlers are kept in fields so StopThreads can unsubscribe the exact same
            // delegate instances; a fresh lambda there would not match and would stay attached.
            _saveDatabaseDelegate = (source, e) => SaveDatabase();
            _cleanDatabaseDelegate = (source, e) => _jobDatabase.Clean(ConfigurationSettings.DatabaseCleanupMinJobs, JobStatus.History);
            _updateLoadDatabaseDelegate = (source, e) => UpdateMasterLoad();
            _updateLostJobsDelegate = (source, e) => JobUpdateThread(_jobDatabase);

            //create an interactor tuple
            IExtendedJobDatabaseInteractor jobDatabase = _jobDatabase;
            IExtendedLoadDatabaseInteractor loadDatabase = _loadDatabase;
            // A node keeps no queue database, so the third slot of the tuple handed to the port
            // watcher is null.
            IQueueDatabaseInteractor queueDatabase = null;
            Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor> databaseTuple = new Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor>(jobDatabase, loadDatabase, queueDatabase);

            // create an asynchronous master interactor thread 
            _asyncMasterInteractorThread = new Thread(() => new SocketPortWatcher<Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor>>().OperationHandlerThread(databaseTuple, new NodeHandler(ConfigurationSettings.MasterToSlavePort, _configDatabase), _stopEvent, _threadCrashEvent, true))
            {
                Name = "NodeHandler"
            };
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Invoked upon .net service start.  Starts the timers and the master interactor thread.
        /// </summary>
        public void StartThreads()
        {
            //start the job database save timers (and subscribe SaveDatabase to the timers)
            _databaseSaveTimer.Elapsed += _saveDatabaseDelegate;
            _databaseSaveTimer.Start();

            //start the job database cleaning timer (and subscribe CleanJobDatabase to the timer)
            _jobDatabaseCleanTimer.Elapsed += _cleanDatabaseDelegate;
            _jobDatabaseCleanTimer.Start();

            //start the master load update timer (and subscribe UpdateLoadDatabase to the timer)
            _masterLoadUpdateTimer.Elapsed += _updateLoadDatabaseDelegate;
            _masterLoadUpdateTimer.Start();

            //update lost job timer
            _updateLostJobsTimer.Elapsed += _updateLostJobsDelegate;
            _updateLostJobsTimer.Start();

            //start the node manager thread
            _asyncMasterInteractorThread.Start();

            // Reports the load once right away, so the master does not wait a full
            // CommunicationTime interval to learn this node's capacity.
            UpdateMasterLoad();
        }

        /// <summary>
        /// Saves first so the stores are written even if stopping the timers or the thread is slow.
        /// The null checks cover a constructor that returned early.
        /// </summary>
        public void StopThreads()
        {
            //save the databases
            _jobDatabase.Save();
            _loadDatabase.Save();

            //stop the database save timer
            if (_databaseSaveTimer != null)
            {
                //unsubscrube SaveDatabase from the timer
                _databaseSaveTimer.Elapsed -= _saveDatabaseDelegate;
                _databaseSaveTimer.Stop();
            }
            //stop the job database cleaning timer
            if (_jobDatabaseCleanTimer != null)
            {
                //unsubscribe CleanJobDatabase from the timer
                _jobDatabaseCleanTimer.Elapsed -= _cleanDatabaseDelegate;
                _jobDatabaseCleanTimer.Stop();
            }
            //stop the master load update timer
            if (_masterLoadUpdateTimer != null)
            {
                //unsubscribe UpdateMasterLoad from the timer
                _masterLoadUpdateTimer.Elapsed -= _updateLoadDatabaseDelegate;
                _masterLoadUpdateTimer.Stop();
            }
            //stop the update lost jobs timer
            if (_updateLostJobsTimer != null)
            {
                //unsubscribe from the timer
                _updateLostJobsTimer.Elapsed -= _updateLostJobsDelegate;
                _updateLostJobsTimer.Stop();
            }
            //stop the node manager thread
            _stopEvent.Set();
            if (_asyncMasterInteractorThread != null)
            {
                // Waits at most five seconds for the watcher thread to see the stop event, so a
                // service stop cannot hang on it.
                _asyncMasterInteractorThread.Join(5*1000);
            }
        }

        #endregion


        /// <summary>
        /// Saves the databases to their files; invoked periodically by the save timer
        /// </summary>
        private void SaveDatabase()
        {
            _jobDatabase.Save();
            _loadDatabase.Save();
            // WaitOne(0) polls without blocking. The crash event is set by the master interactor
            // thread, and checking it here after each save means a crash is noticed within one
            // save interval and the databases are flushed just before shutdown.
            if (_threadCrashEvent.WaitOne(0))
            {
                LogService.Fatal("A thread has crashed and the Node Service will shutdown.");
                // Dispose stops the timers and saves again through StopThreads, and the _disposed
                // flag makes later calls do nothing.
                Dispose();
            }
        }

        /// <summary>
        /// This function will update the value for this node in the master load table
        /// </summary>
        private void UpdateMasterLoad()
        {
            //check that this node has an entry in the load table
            if (!_loadDatabase.ValidateSlaveUsage())
            {
                var errorMessage = SystemMessage.Format("Execution node load database cant locate node entry. {0}", _loadDatabase.FileName);
                LogService.Fatal(errorMessage);
                Console.WriteLine(errorMessage);
                return;
            }

            Exception loadConfigException;
            SlaveNodeConfigInfo nodeConfig;
            if (!_configDatabase.TryGetSlaveNodeConfigInfo(out nodeConfig, out loadConfigException))
            {
                var errorMessage = SystemMessage.Format("Execution node config database could not be loaded. {0}", _configDatabase.FileName);
                LogService.Fatal(errorMessage);
                Console.WriteLine(errorMessage);
                return;
            }

            var localLoad = _loadDatabase.GetSlaveLoad();
            // The configured capacity is written back into the load table only when it does not
            // shrink below the current free count, or when nothing is running. Example: config
            // says 8 units, load table shows 6 free with jobs running, so the table is left alone
            // until a job finishes rather than reporting units that are busy.
            if (nodeConfig.BaseResources.ExecutionUnitCount <= localLoad.Data.ExecutionUnitCount || !_jobDatabase.HasRunningJobs)
            {
                _loadDatabase.UpdateClusterLoad(new DataEntityPair<MachineResources>(localLoad.Key, nodeConfig.BaseResources));
            } //else wait until a job finishes to fix this

            var masterLoadCom = new Communicator<DataEntityPair<MachineResources>, ConvertibleString>(
                LoadValidater, (entityPair, exception, commandName, operationName, machineName) => Core.Utilities.OnLoggedCommunicationFailure(entityPair, exception, commandName, operationName, machineName, "master"));

            // Reads the load again instead of using localLoad, because the line above may just
            // have replaced it.
            masterLoadCom.SendObjectToRemoteMachine(nodeConfig.MasterMachineName, nodeConfig.MasterCommunicationPortNumber, _loadDatabase.GetSlaveLoad(), (byte)MessageIntent.SlaveUpdateLoad, (byte)MessageIntent.SlaveUpdatedLoad, "UpdateMasterLoad", "update execution node load table");

            _loadDatabase.Save();
        }

        internal void JobUpdateThread(IJobDatabaseInteractor jobDatabase)
        {
            // Repairs jobs whose local state drifted from the master; runs on the lost-jobs timer.
            // First pass: ended jobs (finished, failed, cancelled, couldn't start) that recorded an end
            // time more than five minutes ago are reported to the master, and only on a successful
            // reply is the job set to History locally. A job with EndTime still at
            // DateTime.MinValue has not ended and is skipped.
            var dbJobs = jobDatabase.GetJobsInState(new List<JobStatus> { JobStatus.Finished, JobStatus.Failed, JobStatus.Cancelled, JobStatus.CouldntStart });

            //find jobs that have been completed, but we don't know for several minutes.  lets synch it up with master.
            var  staleCompletionJobs = dbJobs.Where(x =>
                                        x.InternalObject.EndTime != DateTime.MinValue &&
                                        x.InternalObject.EndTime < DateTime.Now.AddMinutes(-5));

            foreach (var job in staleCompletionJobs)
            {
                LogService.Debug("Trying to repair job #{0} by updating its status with the master node.", job.InternalObject.JobNumber);
                if (UpdateMasterJobs(job.InternalObject))
                {
                    jobDatabase.TryUpdateJobStatus(job.InternalObject.JobNumber, JobStatus.History, null);
                    LogService.Info("Successfully repaired job #{0}", job.InternalObject.JobNumber);
                }
            }

            // Second pass: Running jobs with no JobStopEvent have lost their link to the
            // process. Each is flipped to Lost before being sent, so the master receives
            // the recoverable state; if the send fails the in-memory status goes back to Running
            // so the next tick retries it.
            var dbAssumedRunningJobs = jobDatabase.GetJobsInState(new List<JobStatus> { JobStatus.Running });
            {
                var lostConnectionToRunningJobs = dbAssumedRunningJobs.Where(x => x.InternalObject.JobStopEvent == null);

                //These jobs were launching, but we lost connection to the process because we missed the stop event
                foreach (var badJob in lostConnectionToRunningJobs)
                {
                    badJob.InternalObject.Status = JobStatus.Lost;//set back to enum which allows us to recover

                    //update master job database 
                    if (!UpdateMasterJobs(badJob.InternalObject))
                    {
                        badJob.InternalObject.Status = JobStatus.Running;//set back to enum which allows us to retry
                    } // otherwise an Error Message should have already been dumped in the UpdateMasterJobs function
                    else
                    {
                        jobDatabase.TryUpdateJobStatus(badJob.InternalObject.JobNumber,JobStatus.Lost, null);
                    }
                }
                // Saves once after both passes, so status changes from either loop are persisted
                // together.
                jobDatabase.Save();
            } 
        }

        internal bool UpdateMasterJobs(JobEntry job)
        {
            Exception configException;
            SlaveNodeConfigInfo nodeConfig;
            if (!_configDatabase.TryGetSlaveNodeConfigInfo(out nodeConfig, out configException))
            {
                LogService.Error("Execution node config database could not be loaded to update the master jobs");
                return false;
            }

            var masterJobCom = new Communicator<JobEntry, ConvertibleString>(
                JobValidater, (entityPair, exception, commandName, operationName, machineName) => Core.Utilities.OnLoggedCommunicationFailure(entityPair, exception, commandName, operationName, machineName, "master"));

            // Returns true only when the master answers with the job-update success code and
            // JobValidater accepts the reply.
            return masterJobCom.SendObjectToRemoteMachine(nodeConfig.MasterMachineName, nodeConfig.MasterCommunicationPortNumber, job, (byte)MessageIntent.SlaveUpdateJobStatus, (byte)MessageIntent.SlaveUpdatedJobStatus, "UpdateMasterJobs", "update execution node unlinked jobs");
        }

        internal static bool LoadValidater(DataEntityPair<MachineResources> slaveLoad, ConvertibleString returnedText, string communicationResult)
        {
            // The reply body is not checked here; only a failure result string counts as a
            // rejected load update.
            if (CommunicationStrings.IsFailureString(communicationResult))
            {
                LogService.Warn("Invalid Message was returned.  Execution node load not updated.");
                return false;
            }
            return true;
        }

        internal static bool JobValidater(JobEntry slaveJob, ConvertibleString returnedText, string communicationResult)
        {
            // The master is expected to echo the job number back; it is compared in invariant
            // culture so the text form does not depend on the machine's regional settings.
            if ((string)returnedText == slaveJob.JobNumber.ToString(CultureInfo.InvariantCulture))
        {
                LogService.Debug("Master/Node Job was Successfully Updated: " + returnedText);
                return true;
            }
            LogService.Warn("Invalid Message was returned.  Execution node job not updated. " + returnedText);
            return false;
        }

        public void Dispose()
        {
            // Suppressing finalization first is harmless because the class has no finalizer; the
            // _disposed flag keeps a second call, such as the one from SaveDatabase, from stopping
            // or aborting twice.
            GC.SuppressFinalize(this);

            if (!_disposed)
            {
                StopThreads();
                
                if (_databaseSaveTimer != null)
                    _databaseSaveTimer.Dispose();

                if (_jobDatabaseCleanTimer != null)
                    _jobDatabaseCleanTimer.Dispose();

                if (_masterLoadUpdateTimer != null)
                    _masterLoadUpdateTimer.Dispose();

                if (_updateLostJobsTimer != null)
                    _updateLostJobsTimer.Dispose();

                if (_asyncMasterInteractorThread != null)
                    _asyncMasterInteractorThread.Abort();

                _disposed = true;
            }
        }
    }


}
