using Melmedex.Rsm.Client;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.JobView;
using System;
using System.IO;

namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// Testing controls for cluster configs & queues
    /// </summary>
    internal class ConfigurationTester : RsmJobInteractor
    {
        private readonly Window _parentWindow;

        #region Constructors

        /// <summary>
        /// Testing controls for cluster configs and queues
        /// </summary>
        public ConfigurationTester(IJobLogCacher logCacher, DestinationInfo destination, Window win) :
            base(false, true)
        {
            LogCacher = logCacher;
            Destination = destination;
            _parentWindow = win;
        }

        #endregion

        /// <summary>
        /// Determines what queue we're setting up
        /// </summary>
        public ConfiguredQueueInformation QueueInformation
        {
            get;
            set;
        }

        /// <summary>
        /// Job log manager
        /// </summary>
        public IJobLogCacher LogCacher { get; private set; }

        /// <summary>
        /// Job destination info
        /// </summary>
        public DestinationInfo Destination { get; private set; }

        /// <summary>Returns true if a test is running</summary>
        public bool IsRunning
        {
            get
            {
                return _isTestRunning;
            }
        }

        /// <summary>Returns the status of the test</summary>
        public JobState TestStatus
        {
            get
            {
                return _status;
            }
        }

        /// <summary>
        /// Returns the status of the test and whether a log is available.
        /// </summary>
        /// <param name="isLogAvailable">whether a log is available</param>
        /// <returns>the status of the test</returns>
        public JobState GetTestStatus(out bool isLogAvailable)
        {
            isLogAvailable = _isLogAvailable;
            return _status;
        }

        /// <summary>
        /// Returns the status of a running test.
        /// </summary>
        ///<remarks>
        /// Return testInProgress to help the client decide when test is complete
        /// and the log cacher/interactionClient can be unregistered
        /// Unregistering cacher during a complete test and then having to re-register
        /// this tester will cause the test to abort, as it will be assumed lost
        /// </remarks>
        /// <param name="isLogAvailable">whether a log is available</param>
        /// <param name="testInProgress">neither complete, nor aborted</param>
        /// <returns>the status of the test</returns>
        public JobState GetRunningTestStatus(out bool isLogAvailable, out bool testInProgress)
        {
            isLogAvailable = _isLogAvailable;
            // A completed status counts as not in progress even before the running flag is
            // cleared, so a caller does not unregister during a completed test.
            testInProgress = _isTestRunning && !JobStateHelper.IsCompleted(_status);
            return _status;
        }

        /// <summary>
        /// Submit a test run
        /// </summary>
        public void SubmitTest(RsmTestDefinition testDefinition, RsmJobInteractor interactor = null)
        {
            try
            {
                RsmTestSubmitter.SubmitTestJob(testDefinition, _parentWindow, interactor);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception submitting test:\n{0}", ex.Message);
                if (interactor == this)
                    UpdateJobState(JobState.Failed);
            }
        }

        /// <summary>
        /// Start testing the configuration and the specified queue.  Only one test for the
        /// the same configuration can be started at a time.  Also, only one test running at a time per
        /// ClusterConfigurationProxy.
        /// </summary>
        public void StartTest(RsmTestDefinition testDefinition)
        {
            // When a test is already running, the new submission gets no interactor, so only the
            // first test's state is tracked by this tester.
            if (_isTestRunning)
            {
                SubmitTest(testDefinition);
            }
            else
            {
                // The running flag is set before submission because the interactor callbacks may
                // arrive on another thread before SubmitTest returns.
                _isTestRunning = true;
                _status = JobState.New;
                SubmitTest(testDefinition, this);
            }
        }

        /// <summary>
        /// Stop testing the configuration and the specified queue
        /// </summary>
        public bool StopTest()
        {
            if (_isTestRunning && !_isAborting)
            {
                // If AbortJob fails, the job has probably not been registered yet, so the abort is
                // deferred to RegisterInteractionClient. The result is true only on a second
                // request while one is already pending.
                if (AbortJob())
                {
                    _isAborting = true;
                    _isAbortBeforeSubmitRequested = false;
                    return true;
                }
                else
                {
                    bool result = _isAbortBeforeSubmitRequested;
                    _isAbortBeforeSubmitRequested = true;
                    return result;
                }
            }
            return false;
        }

        /// <summary>
        /// Release the test info
        /// </summary>
        public void ReleaseTest()
        {
        }

        #region RsmJobInteractor Overrides

        ///<summary>
        ///This method will be called just before the Job Submission.  It is
        /// a chance for the implementer to build a client that will
        /// connect with rsmCore and be their Client for the duration of
        /// the job.  Since this method is not called on the UI thread you
        /// must do whatever marshaling is neccesary to acheive a good user
        /// experience.  An example of this is if your client has progress
        /// it may want to present this to the uses (e.g. Loading Project file...).
        /// You can not just execute UI thread code here because it will lock
        /// the UI.</summary>
        /// <param name="interactionClient">The interaction client that should be used with the job.</param>
        public override void RegisterInteractionClient(IInteractionClient interactionClient)
        {
            if (interactionClient == null)
            {
                _isLogAvailable = false;
            }
            else
            {
                _isLogAvailable = true;
                // A deferred abort is carried out here, once a client exists to receive it.
                if (_isAbortBeforeSubmitRequested)
                {
                    _isAbortBeforeSubmitRequested = false;
                    _isAborting = AbortJob();
                }
            }
        }

        /// <summary>
        /// This virtual method is called whenever a JobState event occurs for
        /// this JobId.  The argument is the updated state to which the
        /// job has transtitioned.
        /// </summary>
        public override void UpdateJobState(JobState jobState)
        {
            _status = jobState;

            // A completed state resets every flag, so the next StartTest starts from a clean
            // state.
            if (JobStateHelper.IsCompleted(jobState))
            {
                _isTestRunning = false;
                _isAborting = false;
                _isAbortBeforeSubmitRequested = false;
            }
        }

        #endregion

        #region Internal

        /// <summary>
        /// Create / ensures the configuration test directory exists
        /// </summary>
        /// <returns>path to configuration test directory</returns>
        public static String CreateConfigTestDirectoryIfNeeded()
        {
            // Only the directory is created here, and an existing directory is reused as it is.
            String configTestDirectory = Path.Combine(ApplicationConfiguration.UserTempDirectory, "RsmConfigTest");
            if (!Directory.Exists(configTestDirectory))
            {
                Directory.CreateDirectory(configTestDirectory);
            }
            return configTestDirectory;
        }

        #endregion

        #region Protected Members

        /// <summary>Current status of the test</summary>
        volatile JobState _status;

        /// <summary>Flag that is set to true when test is running</summary>
        volatile bool _isTestRunning;

        /// <summary>Flag that is set to true when test is being aborted</summary>
        volatile bool _isAborting;

        /// <summary>Flag that is set to true when test was requested to abort form client while the job is submitted</summary>
        volatile bool _isAbortBeforeSubmitRequested;

        /// <summary>Flag that is set to true when test log is available</summary>
        volatile bool _isLogAvailable;

        #endregion

        /// <summary>
        /// Job destination info.
        /// </summary>
        public class DestinationInfo
        {
            /// <summary>
            /// Create test destination info.
            /// </summary>
            /// <param name="queueInfo">Configuration queue information</param>
            /// <param name="submitHost">Cluster submit host</param>
            public DestinationInfo(ConfiguredQueueInformation queueInfo, string submitHost = "")
            {
                RsmQueue = queueInfo.OriginalName;
                ClusterQueue = queueInfo.OriginalQueueName;
                ClusterConfiguration = queueInfo.OriginalClusterName;
                // A null submit host becomes an empty string, so IsMatching can call Equals on it
                // without a null check.
                SubmitHost = submitHost ?? "";
            }

            /// <summary>
            /// Create test destination info with no values.
            /// </summary>
            public DestinationInfo()
            {
                RsmQueue = "";
                ClusterQueue = "";
                ClusterConfiguration = "";
                SubmitHost = "";
            }

            /// <summary>
            /// RSM queue.
            /// </summary>
            public string RsmQueue
            {
                get;
                set;
            }

            /// <summary>
            /// Cluster queue.
            /// </summary>
            public string ClusterQueue
            {
                get;
                set;
            }

            /// <summary>
            /// Cluster.
            /// </summary>
            public string ClusterConfiguration
            {
                get;
                set;
            }

            /// <summary>
            /// Cluster submit host.
            /// </summary>
            public string SubmitHost
            {
                get;
                set;
            }

            /// <summary>
            /// Determines if the destination settings matches the current destination.
            /// </summary>
            public bool IsMatching(DestinationInfo destination)
            {
                // don't check the RSM queue here, we can run tests for any queue that is
                // associated to the cluster then
                if (!SubmitHost.Equals(destination.SubmitHost, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return ClusterQueue == destination.ClusterQueue;
            }
        }
    }
}
