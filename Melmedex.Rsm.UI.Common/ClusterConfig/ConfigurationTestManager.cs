using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.UI.Toolkit;
using Window = Melmedex.UI.Toolkit.Window;

namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// CQ tester can have up to 2 simultaneous tests: one can be submitting new test jobs,
    /// another gets job status updates (in case of certain error conditions).
    /// </summary>
    internal class ConfigurationTestManager
    {
        /// <summary>
        /// Lazily created on first access to Instance and cleared by ReleaseInstanceIfCreated, so a
        /// later access builds a fresh manager with a new log cacher.
        /// </summary>
        private static ConfigurationTestManager _instance;
        public static ConfigurationTestManager Instance
        {
            get { return _instance ?? (_instance = new ConfigurationTestManager()); }
        }
        public static bool Instantiated { get { return !(_instance == null); } }
        public static void ReleaseInstanceIfCreated()
        {
            if (_instance == null)
                return;
            // The log cacher is disposed before the instance is dropped, because every tester
            // created here shares this one cacher.
            _instance._jobLogCacher.Dispose();
            _instance.ReleaseConfigurationTests();
            // Instantiated reports false after this, so callers can check it without creating a
            // new manager.
            _instance = null;
        }

        /// <summary>
        /// The configured queues are associated with a certain cluster configuration, and each 
        /// CQ can have 0 or 1 running test.  Here we map cluster configuration names to their configured 
        /// queues (key is the original name of the associated cluster configuration). Further mapping is 
        /// done with the original queue name as the key to get any running configuration tester.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ConfigurationTester>> _configurationTesterMap = new Dictionary<string, Dictionary<string, ConfigurationTester>>();

        /// <summary>
        /// Handed to every ConfigurationTester this manager creates, so all queues share one job
        /// log cache.
        /// </summary>
        private readonly JobLogCacher _jobLogCacher;
        private ConfigurationTestManager()
        {
            _jobLogCacher = new JobLogCacher();
        }

        /// <summary>
        /// Get the updated state of the running job under the given cluster configuration name and cluster queuename.
        /// </summary>
        public JobState GetUpdatedTestStatus(string ccName, string cqName, out bool viewLogEnabled, out bool testInProgress)
        {
            // Returns Unknown with both flags false when the cluster configuration has no testers
            // at all.
            var cqTesters = ConfigurationTesters(ccName);
            if (cqTesters != null)
                return GetUpdatedTestStatus(cqTesters, cqName, out viewLogEnabled, out testInProgress);
            testInProgress = false;
            viewLogEnabled = false;
            return JobState.Unknown;
        }

        /// <summary>
        /// Get the updated state of the running job under the given cluster configuration name and cluster queuename.
        /// </summary>
        public JobState GetUpdatedTestStatus(Dictionary<string, ConfigurationTester> cqTesters, string cqName, out bool viewLogEnabled, out bool testInProgress)
        {
            ConfigurationTester cqTester;
            // A queue with no tester reads as Unknown with no log and no test in progress, the
            // same as a missing cluster configuration.
            if (cqTesters.TryGetValue(cqName, out cqTester))
                return cqTester.GetRunningTestStatus(out viewLogEnabled, out testInProgress);
            testInProgress = false;
            viewLogEnabled = false;
            return JobState.Unknown;
        }

        /// <summary>
        /// Get the tester of the given configured queue, or null if there is none.
        /// </summary>
        public ConfigurationTester GetConfigurationTester(ConfiguredQueueInformation cqInformation)
        {
            var cqTesters = ConfigurationTesters(cqInformation.OriginalClusterName);
            ConfigurationTester cqTester;
            // Keys are the original names, so a queue renamed but not yet saved is still found
            // under its old name.
            if (cqTesters == null || !cqTesters.TryGetValue(cqInformation.OriginalName, out cqTester))
                return null;
            return cqTester;
        }

        /// <summary>
        /// We don't expect to be required to return an empty dictionary.
        /// </summary>
        public Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, ConfigurationTester> GetConfigurationTesters(ClusterConfigurationProxy configurationProxy)
        {
            var cqTesters = ConfigurationTesters(configurationProxy.ClusterConfigurationInfo.OriginalName);
            // An empty dictionary is wrapped when the configuration has no testers, so callers
            // never receive null.
            return new Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, ConfigurationTester>(cqTesters ?? new Dictionary<string, ConfigurationTester>());
        }

        public void RemoveConfigurationTesters(string ccName)
        {
            var cqTesters = ConfigurationTesters(ccName);
            if (cqTesters == null)
                return;
            // The inner map is cleared before removal, so any caller still holding it from
            // GetConfigurationTesters sees it empty.
            cqTesters.Clear();
            _configurationTesterMap.Remove(ccName);
        }

        public void RemoveConfigurationTester(string ccName, string cqName)
        {
            var cqTesters = ConfigurationTesters(ccName);
            // Does nothing when either the configuration or the queue has no tester; the emptied
            // inner map is left in place.
            if (cqTesters != null && cqTesters.ContainsKey(cqName))
                cqTesters.Remove(cqName);
        }

        /// <summary>
        /// Start a submittal test against the given test definition and destination.
        /// If there is a current submission test running for the queue, abort the current test submission and submit another job.
        /// </summary>
        /// <returns>Returns if the test definition, which is sent by clicking "Test" button in the Test pages, was started or not.</returns>
        public bool StartTest(ConfigurationTester.DestinationInfo destination, RsmTestDefinition testDefinition, Window win)
        {
            var cqTesters = ConfigurationTesters(destination.ClusterConfiguration);
            if (cqTesters == null)
            {
                cqTesters = new Dictionary<string, ConfigurationTester>();
                _configurationTesterMap[destination.ClusterConfiguration] = cqTesters;
            }
            ConfigurationTester cqTester;
            // Only a running tester whose destination matches counts as the current test;
            // otherwise it is replaced below.
            if (cqTesters.TryGetValue(destination.RsmQueue, out cqTester) && cqTester.IsRunning && cqTester.Destination.IsMatching(destination))
            {
                // The matching test keeps running and only a fresh job is submitted, so false
                // means no new tester was started.
                RsmTestSubmitter.SubmitTestJob(testDefinition, win, null);
                return false;
            }
            cqTester = new ConfigurationTester(_jobLogCacher, destination, win);
            // Any earlier tester for this queue is overwritten, which keeps at most one tester per
            // queue.
            cqTesters[destination.RsmQueue] = cqTester;
            cqTester.StartTest(testDefinition);
            return true;        
        }

        private Dictionary<string, ConfigurationTester> ConfigurationTesters(string ccName)
        {
            Dictionary<string, ConfigurationTester> cqTesters;
            // Returns null rather than creating an entry; only StartTest adds new cluster
            // configuration maps.
            if (!_configurationTesterMap.TryGetValue(ccName, out cqTesters))
                return null;
            return cqTesters;
        }

        /// <summary>
        /// Report the queues that are testing the given cluster configuration.
        /// </summary>
        public ReadOnlyCollection<string> GetTestRunningQueues(ClusterConfigurationProxy configProxy)
        {
            return GetTestRunningQueues(configProxy.ClusterConfigurationInfo.OriginalName);
        }

        /// <summary>
        /// Report the queues that are testing the cluster configuration with the given name.
        /// </summary>
        public ReadOnlyCollection<string> GetTestRunningQueues(string ccName)
        {
            var cqTesters = ConfigurationTesters(ccName);
            if (cqTesters == null)
                return new List<string>().AsReadOnly();
            // Testers that have finished stay in the map, so IsRunning filters them out here.
            return cqTesters.Where(cqTester => cqTester.Value.IsRunning).Select(cqTester => cqTester.Value.ConfiguredQueue).ToList().AsReadOnly();
        }

        public bool HasRunningTests()
        {
            return _configurationTesterMap.Values.Any(ccTesters => ccTesters.Values.Any(cqTester => cqTester.IsRunning));
        }

        public void ReleaseConfigurationTests()
        {
        }
    }
}
