/*
 * Round-trips management data through disk and back. A cluster configuration and its queue are
 * saved by one ConfigurationManager and read by a new one on the same directory. A Queue is turned
 * into XML and parsed again. Job records written by one JobHistoryManager are queried from a new
 * instance. Rereading through a new object checks what was persisted, not what one object held in
 * memory.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class ManagementUtilitiesTests
    {
        [Fact]
        public void ConfigurationWithQueueIsSavedListedAndReadBack()
        {
            // A GUID-suffixed directory keeps repeated or parallel runs from seeing each other's
            // saved configurations.
            string dir = Path.Combine(Path.GetTempPath(), "rsm001_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var manager = new ConfigurationManager(dir);
                var config = ConfigurationTools.CreateBasicLocalhostClusterConfiguration("cfg1", ClusterType.None, null);
                Assert.True(manager.AddConfiguration(config));
                // The queue names its configuration, so the configuration is added first; "local"
                // comes back as the queue's ClusterQueueName.
                manager.AddQueue("q1", "cfg1", "local");
                Assert.Equal(dir, manager.Save());

                var reread = new ConfigurationManager(dir);
                Assert.Contains(reread.Configurations, c => c.Name == "cfg1");
                Assert.True(reread.TryGetQueue("q1", out Queue queue));
                Assert.Equal("local", queue.ClusterQueueName);
                Assert.Equal("cfg1", reread.GetClusterConfigurationNameFromQueueName("q1"));
                // Resolving the queue to its configuration gives the localhost submit host of the
                // basic localhost configuration.
                Assert.Equal("localhost", reread.GetClusterConfigFromQueueName("q1").SubmitHost);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void QueueKeepsItsClusterTypeThroughXml()
        {
            // Parsing into an empty instance means the asserted ClusterType can only come from the
            // XML that ToString produced.
            var reread = new Queue();
            reread.FromXmlString(new Queue("q1", "all.q", "cfg1", ClusterType.SGE, true).ToString());
            Assert.Equal(ClusterType.SGE, reread.ClusterType);
        }

        [Fact]
        public void JobHistoryRecordsFinishedJobAndAnswersQueries()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rsm001h_" + Guid.NewGuid().ToString("N"));
            var history = new JobHistoryManager(dir);
            var definition = new JobDefinition { JobName = "solve", ClusterConfiguration = ConfigurationTools.CreateDefaultLocalhostClusterConfiguration(),
                Queue = new Queue("Local", "local", "localhost", ClusterType.None, true) };
            Id finished = history.CreateJob(definition);
            Id running = history.CreateJob(definition);
            // Both jobs go to Running first; only finished later moves to Finished, which splits
            // them between FinishedJobs and RunningJobs after the reread.
            history.UpdateSubmittedJob(finished, definition, JobStatus.Running);
            history.UpdateSubmittedJob(running, definition, JobStatus.Running);
            var messages = new ILogMessage[] { new LogMessage(LogMessageType.Info, LogMessageSource.System, 0, DateTime.Now, "solver done") };
            history.UpdateStatus(finished, JobStatus.Finished, messages);
            Assert.True(history.FinalizeJob(finished, new[] { 0, 3 }, messages));
            // A second finalize returns false, and the reread still gives {0, 3}, so the first
            // finalization stands.
            Assert.False(history.FinalizeJob(finished, new[] { 0 }, messages));

            var reread = new JobHistoryManager(dir);
            Assert.Equal(new[] { finished }, reread.FinishedJobs);
            Assert.Equal(new[] { running }, reread.RunningJobs);
            Assert.Equal(JobStatus.Finished, reread.GetPersistedStatus(finished).JobStatus);
            Assert.Equal(new[] { 0, 3 }, reread.GetExitCodes(finished));
            Assert.Equal("solve", reread.GetJobDefinition(finished).JobName);
            // A job that was never finalized has no exit codes to return, and the call throws.
            Assert.Throws<InvalidOperationException>(() => reread.GetExitCodes(running));
            Directory.Delete(dir, true);
        }
    }
}
