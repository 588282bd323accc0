using System;
using System.IO;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class ManagementUtilitiesTests
    {
        [Fact]
        public void ConfigurationWithQueueIsSavedListedAndReadBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rsm001_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var manager = new ConfigurationManager(dir);
                var config = ConfigurationTools.CreateBasicLocalhostClusterConfiguration("cfg1", ClusterType.None, null);
                Assert.True(manager.AddConfiguration(config));
                manager.AddQueue("q1", "cfg1", "local");
                Assert.Equal(dir, manager.Save());

                var reread = new ConfigurationManager(dir);
                Assert.Contains(reread.Configurations, c => c.Name == "cfg1");
                Assert.True(reread.TryGetQueue("q1", out Queue queue));
                Assert.Equal("local", queue.ClusterQueueName);
                Assert.Equal("cfg1", reread.GetClusterConfigurationNameFromQueueName("q1"));
                Assert.Equal("localhost", reread.GetClusterConfigFromQueueName("q1").SubmitHost);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
