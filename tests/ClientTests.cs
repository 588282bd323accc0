using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // Jobs go through the client's factories (native architecture, in-process job manager) to a queue of
    // the shipped local cluster type, set up as JobManagementTests and ClusterOperationsTests do.
    [Collection("ClusterIntegration")]
    public class ClientTests : IDisposable
    {
        private static readonly string Install = ClusterOperationsTests.CreateInstall();
        private readonly string _queue = "cl004q_" + Guid.NewGuid().ToString("N");
        private readonly ClusterConfiguration _config;
        private readonly List<string> _events = new List<string>();

        public ClientTests()
        {
            Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName, Install);
            _config = JobManagementTests.AddLocalQueue(_queue);
        }

        public void Dispose()
        {
            JobManagementTests.RemoveLocalQueue(_queue, _config);
        }

        private static string NewClientDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cl004_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private IInteractionClient Submit(string dir, string command, params string[] inputs)
        {
            var events = new ClientJobEvents();
            events.JobSubmissionComplete += (s, e) => _events.Add("submitted");
            events.JobComplete += (s, e) => _events.Add("complete " + (e.Status.Successful ? "finished" : "failed"));
            ISubmissionClient client = SubmissionFactory.CreateAuto(Requirements.CreateRsm()).CreateSubmissionClient(events);
            // The job template (default GenericJob.xml, found first in the client directory) names the job's files.
            File.WriteAllText(Path.Combine(dir, "GenericJob.xml"), "<jobTemplate><inputs><file>" + string.Join("</file><file>", inputs) +
                "</file></inputs><outputs><file>out.txt</file></outputs></jobTemplate>");
            return client.SubmitAndWait(new JobDestinationDefinition(_queue), new JobDataDefinition("solve", "generic", dir), new JobFileHandlingDefinition(false, false),
                new CommandDefinition("solve", "cmd.exe", "/bin/sh", "-c \"" + command + "\""));
        }

        private static string Dump(IInteractionClient job, string dir)
        {
            var id = Melmedex.Rsm.ManagementUtilities.Id.CreateFromPersistedId(job.PersistableId.ToPersistableFormat().Substring(7));
            var h = new Melmedex.Rsm.ManagementUtilities.History.JobHistoryManager();
            string dump = h.GetPersistedStatus(id).JobStatus + "\n";
            foreach (var m in h.GetLog(id, new Melmedex.Rsm.ManagementUtilities.Log.LogState()).Messages) dump += m.Message + "\n";
            return dump + string.Join(",", Directory.GetFiles(dir));
        }

        [Fact]
        public void JobWithTwoInputsRunsFinishesAndFinalizeDownloadsItsOutput()
        {
            string dir = NewClientDirectory();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "one\n");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "two\n");

            IInteractionClient job = Submit(dir, "cat a.txt b.txt > out.txt", "a.txt", "b.txt");
            Assert.StartsWith("Native@", job.PersistableId.ToPersistableFormat());
            IJobStatus status = job.WaitForCompletion();
            Assert.True(status.Successful, Dump(job, dir));

            IFinalizationClient finalized = InteractionFactory.CreateAuto(Requirements.CreateRsm()).ResumeFinalize(job.PersistableId);
            Assert.True(finalized.FinalStatus.Successful);
            Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(dir, "out.txt")));
            Assert.Equal(new[] { "submitted", "complete finished" }, _events);
        }
    }
}
