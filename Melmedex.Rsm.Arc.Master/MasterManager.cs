/*
 * Hosts the master side of the service. It opens the job, load and queue databases from one
 * directory, then runs a scheduling thread and two socket-watcher threads over those same three
 * instances while two timers periodically save and clean them. Construction only builds objects;
 * nothing runs until StartThreads subscribes the timer handlers and starts the threads. All
 * threads share a stop event and a crash event. StopThreads sets the stop event and joins each
 * thread, while the save timer checks the crash event after every save and shuts down through
 * Dispose when it is set.
 */
using System;
using System.Timers;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Databases;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Master
{
    /// <summary>
    /// Main class for the master manager.
    /// </summary>
    public sealed class MasterManager : IDisposable
    {
        /// <summary>
        /// Loops scheduling and submission until the stop or crash event is set; built in the
        /// constructor, started in StartThreads.
        /// </summary>
        private readonly System.Threading.Thread _schedulerAndSubmissionThread;
        private readonly System.Threading.Thread _asyncCommandWatcherThread;
        private readonly System.Threading.Thread _asyncSlaveWatcherThread;

        /// <summary>
        /// Manual-reset, so once set it stays set and every thread polling it sees the stop, not
        /// just the first waiter.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _stopEvent = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Handed to the scheduler loop and both socket watchers; SaveDatabase polls it after each
        /// save and disposes this instance when it is set.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _threadCrashedEvent = new System.Threading.ManualResetEvent(false);

        private readonly IExtendedJobDatabaseInteractor _jobDatabase;
        private readonly IExtendedLoadDatabaseInteractor _loadDatabase;
        private readonly IQueueDatabaseInteractor _queueDatabase;

        /// <summary>
        /// System.Timers.Timer fires Elapsed repeatedly on pool threads, so saves can overlap
        /// scheduler and handler work on the same databases.
        /// </summary>
        private readonly System.Timers.Timer _databaseSaveTimer;
        private readonly System.Timers.Timer _jobDatabaseCleanTimer;

        /// <summary>
        /// Kept in fields so StopThreads can unsubscribe the exact delegate instances that
        /// StartThreads subscribed.
        /// </summary>
        private readonly ElapsedEventHandler _saveDatabaseDelegate;
        private readonly ElapsedEventHandler _cleanDatabaseDelegate;

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterManager"/> class.
        /// </summary>
        /// <param name="cleanDatabase">if set to <c>true</c> clean all databases before starting.</param>
        public MasterManager(bool cleanDatabase)
        {
            // Registered before any database is opened, so failures during the rest of
            // construction also reach the shared handler.
            AppDomain.CurrentDomain.UnhandledException +=
                Core.Utilities.CurrentDomain_UnhandledException;

            LogService.Info(Locale.SystemMessage.Format("Master Manager started on: {0} as {1}", Core.Utilities.GetHostName(), IdentityHelper.CurrentIdentity));

            var databaseDirectory =
                ApplicationConfiguration.DetermineArcDatabaseDirectory(ConfigurationSettings.DatabaseDirectory, false, false,
                                                                        ApplicationConfiguration.VersionInfo.VersionString);

            LogService.Info(Locale.SystemMessage.Format("Database directory determined as: {0}", databaseDirectory));

            var jobDatabasePath =
                System.IO.Path.Combine(databaseDirectory,
                    ApplicationConfiguration.GetMachineSpecificArcDatabaseName(ConfigurationSettings.MasterJobDatabaseName,
                        version: ApplicationConfiguration.VersionInfo.VersionString));

            // The job, load and queue files sit in the same directory; each name comes from the
            // configured base name plus the current version string.
            _jobDatabase = new JobManager(jobDatabasePath, cleanDatabase);

            var loadDatabasePath =
                System.IO.Path.Combine(databaseDirectory,
                    ApplicationConfiguration.GetMachineSpecificArcDatabaseName(ConfigurationSettings.MasterLoadDatabaseName,
                        version: ApplicationConfiguration.VersionInfo.VersionString));

            _loadDatabase = new LoadManager(loadDatabasePath, cleanDatabase);

            var queueDatabasePath =
                System.IO.Path.Combine(databaseDirectory,
                    ApplicationConfiguration.GetMachineSpecificArcDatabaseName(ConfigurationSettings.MasterConfigDatabaseName,
                        version: ApplicationConfiguration.VersionInfo.VersionString));

            // The queue manager is always opened with false, so the cleanDatabase flag reaches
            // only the job and load managers; its file name comes from the config database name
            // setting.
            _queueDatabase = new QueueManager(queueDatabasePath, false);

            PathHelper.SetPythonHome();

            //Setup timers
            _databaseSaveTimer = new System.Timers.Timer(ConfigurationSettings.DatabaseUpdateTimeMilliseconds);
            // Both timers only get their Elapsed handlers in StartThreads, so a constructed but
            // unstarted manager never saves or cleans.
            _jobDatabaseCleanTimer = new System.Timers.Timer(ConfigurationSettings.DatabaseCleanupIntervalMilliseconds);

            _saveDatabaseDelegate = (source, e) =>
            {
                // Passes the shared crash event so the periodic save also serves as the crash
                // watchdog.
                SaveDatabase(_threadCrashedEvent);
            };

            // JobStatus is not a flags enum: Finished | Failed | Cancelled (10 | 8 | 9) is 11,
            // JobStatus.Lost, so Clean purges only Lost jobs; DatabaseCleanupMinJobs is passed
            // through to Clean unchanged.
            _cleanDatabaseDelegate = (source, e) => _jobDatabase.Clean(ConfigurationSettings.DatabaseCleanupMinJobs,
                                                                       JobStatus.Finished | JobStatus.Failed | JobStatus.Cancelled);

            //Start the threads
            _schedulerAndSubmissionThread = new System.Threading.Thread(() => SchedulerAndSubmittorThread(_jobDatabase, _loadDatabase, _queueDatabase, _stopEvent, _threadCrashedEvent))
            {
                Name = "MELMEDEX RSM NativeCluster Scheduler"
            };

            // One tuple holding the same three database instances is shared by both socket
            // watchers and the scheduler thread.
            var databaseTuple = new Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor>
                (_jobDatabase, _loadDatabase, _queueDatabase);

            // User commands are handled with setupEncryption set to true; the worker-node watcher
            // on the other port runs with it set to false.
            _asyncCommandWatcherThread = new System.Threading.Thread(() =>
                                                            new SocketPortWatcher<Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor>>()
                                                            .OperationHandlerThread(databaseTuple, new CommandHandler(ConfigurationSettings.CommandPort),
                                                                                     _stopEvent, _threadCrashedEvent, setupEncryption:true)
                                                )
            {
                // Thread names let each thread be identified in logs and debuggers.
                Name = "CommandHandler"
            };

            // Listens on the configured slave-to-master port with a MasterHandler, sharing the
            // stop and crash events with the other threads.
            _asyncSlaveWatcherThread = new System.Threading.Thread(() =>
                                                            new SocketPortWatcher<Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor>>()
                                                            .OperationHandlerThread(databaseTuple, new MasterHandler(ConfigurationSettings.SlaveToMasterPort),
                                                                                     _stopEvent, _threadCrashedEvent, setupEncryption:false)
                                )
            {
                Name = "MasterHandler"
            };
        }

        /// <summary>
        /// Starts the threads.
        /// </summary>
        public void StartThreads()
        {
            //Start timers
            _databaseSaveTimer.Elapsed += _saveDatabaseDelegate;
            // Handlers are attached before Start so the first Elapsed tick already has its
            // handler.
            _databaseSaveTimer.Start();

            _jobDatabaseCleanTimer.Elapsed += _cleanDatabaseDelegate;
            _jobDatabaseCleanTimer.Start();


            LogService.Info(Locale.SystemMessage.Format("Starting Scheduler and Manager."));
            // Threads start in a fixed order: the scheduler begins before either port watcher
            // accepts connections.
            _schedulerAndSubmissionThread.Start();
            LogService.Info(Locale.SystemMessage.Format("Scheduler and Manager Started."));

            LogService.Info(Locale.SystemMessage.Format("Starting Command Handler on port: {0}", ConfigurationSettings.CommandPort));
            _asyncCommandWatcherThread.Start();
            LogService.Info(Locale.SystemMessage.Format("Command Handler Started."));

            LogService.Info(Locale.SystemMessage.Format("Starting Master Handler on port: {0}", ConfigurationSettings.SlaveToMasterPort));
            _asyncSlaveWatcherThread.Start();
            LogService.Info(Locale.SystemMessage.Format("Master Handler Started."));
        }

        /// <summary>
        /// Stops the threads.
        /// </summary>
        public void StopThreads()
        {
            //Stop the Timers
            if (_databaseSaveTimer != null)
            {
                // Unsubscribing before Stop keeps any later tick from reaching SaveDatabase, which
                // could call Dispose again.
                _databaseSaveTimer.Elapsed -= _saveDatabaseDelegate;
                _databaseSaveTimer.Stop();
            }

            if (_jobDatabaseCleanTimer != null)
            {
                _jobDatabaseCleanTimer.Elapsed -= _cleanDatabaseDelegate;
                _jobDatabaseCleanTimer.Stop();
            }

            // Set Events
            _stopEvent.Set();

            // Join Scheduler to this thread
            if (_schedulerAndSubmissionThread != null && !_schedulerAndSubmissionThread.Join(5000))
                Console.WriteLine("Failed To Join JobSchedulerAndSubmitter");

            // Join AsyncCommandWatcher to this Thread
            if (_asyncCommandWatcherThread != null && !_asyncCommandWatcherThread.Join(5000))
                Console.WriteLine("Failed To Join CommandHandler");

            // Join AsyncSlaveWatcher to this Thread
            if (_asyncSlaveWatcherThread != null && !_asyncSlaveWatcherThread.Join(5000))
                Console.WriteLine("Failed To Join MasterToNodeInteractor");
        }

        private void SaveDatabase(System.Threading.WaitHandle threadCrashedEvent)
        {
            // The three databases are saved in sequence on the timer thread, job first and queue
            // last.
            _jobDatabase.Save();
            _loadDatabase.Save();
            _queueDatabase.Save();

            // WaitOne(0) polls without blocking; when a thread has set the crash event, the save
            // above still runs first so the latest state is written before shutdown.
            if (threadCrashedEvent.WaitOne(0))
            {
                LogService.Fatal("A thread has crashed and the Master Service will shutdown.");
                // Shutdown runs on the timer thread; Dispose stops the timers and threads and the
                // _disposed flag keeps later calls from repeating it.
                Dispose();
            }
        }

        private static void SchedulerAndSubmittorThread(IJobDatabaseInteractor jobDatabase, ILoadDatabaseInteractor loadDatabase, IQueueDatabaseInteractor queueDatabase, System.Threading.WaitHandle stopEvent, System.Threading.ManualResetEvent threadCrashedEvent)
        {
            // Each pass waits up to 500 ms for the stop event and then polls the crash event. For
            // example, with neither set, a pass runs once roughly every 500 ms plus the time the
            // two iterations take.
            while (!stopEvent.WaitOne(500) && !threadCrashedEvent.WaitOne(0))
            {
                // Scheduling runs before submission within the same pass, so the submitter sees
                // this pass's scheduling decisions.
                Scheduler.RunSchedulerIteration(jobDatabase, loadDatabase, queueDatabase);
                JobSubmitter.RunManagerIteration(jobDatabase, loadDatabase);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Set only after the whole shutdown sequence, so a second Dispose does nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        ///   Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            if (!_disposed)
            {
                // Stops the timers and joins the threads before the wait handle and timers below
                // are disposed.
                StopThreads();

                if (_stopEvent != null)
                    _stopEvent.Dispose();

                if (_databaseSaveTimer != null)
                    _databaseSaveTimer.Dispose();

                if (_jobDatabaseCleanTimer != null)
                    _jobDatabaseCleanTimer.Dispose();

                // Runs after StopThreads has already tried to join with a timeout, for any thread
                // that did not join in time.
                if (_schedulerAndSubmissionThread != null)
                    _schedulerAndSubmissionThread.Abort();

                if (_asyncCommandWatcherThread != null)
                    _asyncCommandWatcherThread.Abort();
                _disposed = true;
            }
        }

        #endregion
    }
}
