using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Utilities.Credentials;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class ArcCoreTests
    {
        // The master's queue database: a clean start writes "default" and "local" under its root tag,
        // an added queue survives a reload, a second add of the same name is refused, and removal drops it.
        [Fact]
        public void QueueManagerAddsPersistsAndRemovesQueues()
        {
            string file = Path.Combine(Path.GetTempPath(), "arcqueues" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var manager = new QueueManager(file, true);
                var doc = new XmlDocument();
                doc.Load(file);
                Assert.Equal("queueConfigDatabase", doc.DocumentElement.Name);

                var entry = new QueueEntry(5, TimeSpan.FromHours(1), TimeSpan.FromHours(20), true, 3,
                    new List<string> { "node1" }, new List<string> { "alice" });
                Assert.True(manager.TryAddQueue(new DataEntityPair<QueueEntry>("q1", entry), out _, out bool exists));
                Assert.False(exists);
                Assert.False(manager.TryAddQueue(new DataEntityPair<QueueEntry>("q1", entry), out _, out exists));
                Assert.True(exists);
                manager.Save();

                var reloaded = new QueueManager(file, false);
                Assert.Equal(new[] { "default", "local", "q1" }, reloaded.GetAllQueues().Select(q => q.Key).OrderBy(k => k));
                Assert.True(reloaded.TryGetAllQueuesList(out string list));
                // Active or Closed by the time of day (the window is 01:00 to 20:00).
                Assert.Contains("q1/\\/\\/" + entry.Status + "/\\/\\/5/\\/\\/01:00:00/\\/\\/20:00:00/\\/\\/3/\\/\\/node1/\\/\\/alice", list);

                Assert.True(reloaded.TryRemoveQueue("q1", out _));
                Assert.DoesNotContain(reloaded.GetAllQueues(), q => q.Key == "q1");
            }
            finally
            {
                File.Delete(file);
                File.Delete(file + ".bak");
            }
        }
    }
}
