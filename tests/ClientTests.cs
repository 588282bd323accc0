/*
 * Integration tests that drive jobs through the client library's factories. Each test instance
 * points the AWP root variable at a shared install, registers a uniquely named local queue through
 * JobManagementTests.AddLocalQueue, and fills a temporary client directory with a job template and
 * two input files. Dispose removes the queue, its configuration and the directory. Submit wires
 * event handlers that append to _events, submits a /bin/sh command and waits for the submission.
 * The tests then wait on the returned job and check its status, the recorded events, its log and
 * the files it left. The shared "ClusterIntegration" collection keeps xUnit from running these
 * tests in parallel with JobManagementTests, which uses the same helpers and the same process-wide
 * variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // Jobs go through the client's factories (native architecture, in-process job manager) to a queue of
    // the shipped local cluster type, set up as JobManagementTests and ClusterOperationsTests do.
    [Collection("ClusterIntegration")]
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Static, so every test instance in this class shares one install folder, and each
        /// constructor points the variable at it again.
        /// </summary>
        private static readonly string Install = ClusterOperationsTests.CreateInstall();
        /// <summary>
        /// The GUID suffix gives each test its own queue and configuration name, so a queue left
        /// over from an earlier run cannot clash.
        /// </summary>
        private readonly string _queue = "cl004q_" + Guid.NewGuid().ToString("N");
        private readonly ClusterConfiguration _config;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cl004_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Event names are appended in the order the handlers fire, for example "submitted" then
        /// "finished" for a successful job.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        public ClientTests()
        {
            Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName, Install);
            _config = JobManagementTests.AddLocalQueue(_queue);
            Directory.CreateDirectory(_dir);
            // The job template (default GenericJob.xml, found first in the client directory) names the job's files.
            File.WriteAllText(Path.Combine(_dir, "GenericJob.xml"),
                "<jobTemplate><inputs><file>a.txt</file><file>b.txt</file></inputs><outputs><file>out.txt</file></outputs></jobTemplate>");
            // These match the template's inputs; the first test concatenates them, so out.txt must
            // read "one\ntwo\n".
            File.WriteAllText(Path.Combine(_dir, "a.txt"), "one\n");
            File.WriteAllText(Path.Combine(_dir, "b.txt"), "two\n");
        }

        public void Dispose()
        {
            // Undoes the constructor: first the queue and its configuration, then the directory
            // with everything the jobs wrote.
            JobManagementTests.RemoveLocalQueue(_queue, _config);
            Directory.Delete(_dir, true);
        }

        private ClientJobEvents Events()
        {
            var events = new ClientJobEvents();
            events.JobSubmissionComplete += (s, e) => _events.Add(e.Successful ? "submitted" : "not submitted");
            // A completion that is not successful is recorded as "ended"; the refused-commands
            // test expects this as the last entry.
            events.JobComplete += (s, e) => _events.Add(e.Status.Successful ? "finished" : "ended");
            return events;
        }

        // The commands file (commands.xml) is written by the client's CommandsXml from the command.
        private IInteractionClientAdvanced Submit(string command)
        {
            // The command is wrapped in -c "…", so a double quote inside it would end the argument
            // early; the commands used here contain none.
            ISubmissionClient client = SubmissionFactory.CreateAuto(Requirements.CreateRsm()).CreateSubmissionClient(Events());
            return (IInteractionClientAdvanced)client.SubmitAndWait(new JobDestinationDefinition(_queue), new JobDataDefinition("solve", "generic", _dir),
                new JobFileHandlingDefinition(false, false), new CommandDefinition("solve", "cmd.exe", "/bin/sh", "-c \"" + command + "\""));
        }

        /// <summary>
        /// Used as the assertion message, so a failing wait shows the job's own log.
        /// </summary>
        private static string Log(ILogAccessClientAdvanced job)
        {
            return string.Join("\n", job.GetLog().Messages.Select(m => ((ILogMessage)m.RealObject).Message));
        }

        [Fact]
        public void JobWithTwoInputsRunsFinishesAndFinalizeDownloadsItsOutput()
        {
            // The one-second sleep keeps the job active long enough for WaitForRunning to report
            // it as active.
            IInteractionClientAdvanced job = Submit("sleep 1; cat a.txt b.txt > out.txt");
            Assert.StartsWith("Native@", job.PersistableId.ToPersistableFormat());
            Assert.True(job.WaitForRunning().IsActive, Log(job));
            Assert.True(job.WaitForCompletion().Successful, Log(job));
            Assert.Equal(new[] { "submitted", "finished" }, _events);
            // Once the job has completed, no submission for its id may still be marked as pending.
            Assert.False(PendingSubmitTracker.IsSubmissionPendingInExternalProcess(job.PersistableId));
            Assert.Contains("<command name=\"solve\">", File.ReadAllText(Path.Combine(_dir, "commands.xml")));

            // Finalization is resumed from the id's string form through a new factory, with no
            // reference to the submitting client.
            IFinalizationClient finalized = InteractionFactory.CreateAuto(Requirements.CreateRsm()).ResumeFinalize(job.PersistableId.ToPersistableFormat());
            Assert.True(finalized.FinalStatus.Successful);
            Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(_dir, "out.txt")));
        }

        [Fact]
        public void RunningJobIsAbortedAndAnotherIsInterruptedGracefully()
        {
            // The 60-second sleep keeps the job running while it is aborted; the missing out.txt
            // shows that the command never reached its echo.
            IInteractionClientAdvanced aborted = Submit("sleep 60; echo late > out.txt");
            Assert.True(aborted.WaitForRunning().IsActive);
            IJobStatus status = aborted.AbortAndWaitForCompletion();
            Assert.True(status.IsTerminal && !status.Successful);
            Assert.False(File.Exists(Path.Combine(_dir, "out.txt")));

            // The generic job type interrupts by leaving the solver an interrupt file; the job is then recorded as aborted.
            IInteractionClientAdvanced interrupted = Submit("while [ ! -f sec.interrupt ]; do sleep 0.2; done; echo stopped > out.txt");
            Assert.True(interrupted.WaitForRunning().IsActive);
            // The script loops until sec.interrupt appears, so it can only end because the
            // interrupt created that file.
            interrupted.InterruptAndWait();
            Assert.True(interrupted.WaitForCompletion().Aborted, Log(interrupted));
            // The interrupt file is still in the client directory after the job has ended.
            Assert.True(File.Exists(Path.Combine(_dir, "sec.interrupt")));
        }

        [Fact]
        public void ConfigurationServicesListConfigurationsAndQueuesAndANewConfiguration()
        {
            IConfigurationServices services = ConfigurationServices.CreateAuto(Requirements.CreateRsm());
            Assert.Contains(_queue, services.GetAllClusterConfigurations(false));
            // AddQueue(queue, queue, "local") makes the configuration carry one queue, with the
            // configuration's own name, that maps to the cluster queue "local".
            Assert.Equal(new[] { _queue }, services.GetQueues(_queue).Select(q => q.Name));
            IConfiguredQueue queue = services.GetConfiguredQueues(false).Single(q => q.Name == _queue);
            Assert.Equal("local", queue.QueueName);
            Assert.Equal(_queue, queue.ClusterConfigurationName);
            // The queue import of the configuration window: the cluster's queues through its getAllQueues command.
            Assert.Equal(new[] { "local" }, services.GetClusterQueues(_queue));

            // The services add configurations (XML-RPC, portal) but no queues.
            string name = "cl004x_" + Guid.NewGuid().ToString("N");
            // The added configuration is looked up by its ending, because the listed name need not
            // equal the given one.
            services.CreateXmlRpcConfiguration(name, "http://127.0.0.1:9285/");
            string added = services.GetAllClusterConfigurations(false).Single(c => c.EndsWith(name));
            // A fresh services instance is used so the check shows the configuration was stored,
            // not only held by this instance.
            Assert.Contains(added, ConfigurationServices.CreateAuto(Requirements.CreateRsm()).GetAllClusterConfigurations(false));
            services.DeleteClusterConfiguration(added);
            Assert.DoesNotContain(added, ConfigurationServices.CreateAuto(Requirements.CreateRsm()).GetAllClusterConfigurations(false));
        }

        [Fact]
        public void LogAndReportAreFetchedAndInquireReturnsTheNamedFile()
        {
            IInteractionClientAdvanced job = Submit("echo partial > progress.txt; cat a.txt > out.txt");
            Assert.True(job.WaitForCompletion().Successful);
            Assert.Contains("Executing command: /bin/sh", Log(job));
            string report = Path.Combine(_dir, "report.txt");
            // Writes the job's text report to report.txt, which is then expected to contain the
            // job name "solve".
            job.SaveTextLog(report, false, false, false);
            Assert.Contains("Job Name: solve", File.ReadAllText(report));

            // The job manager inquires finished (or other terminal, unreleased) jobs only; with no file transfer
            // the named file stays in the client directory.
            Assert.True(job.InquireByNameAndWait("progress.txt").Successful, Log(job));
            // progress.txt is read in place, because the job ran in the client directory.
            Assert.Equal("partial\n", File.ReadAllText(Path.Combine(_dir, "progress.txt")));
        }

        [Fact]
        public void CommandsFileWithoutCommandIsRefused()
        {
            // This commands file has a cores element but no command element.
            File.WriteAllText(Path.Combine(_dir, "commands.xml"), "<jobCommands version=\"2\" name=\"job\"><cores>1</cores></jobCommands>");
            ICommandsXmlBasedSubmissionClient client = SubmissionFactory.CreateAuto(Requirements.CreateRsm()).CreateCommandsXmlBasedSubmissionClient(Events());
            var job = (IInteractionClientAdvanced)client.SubmitAndWait(_queue, new JobDataDefinition("solve", "generic", _dir));

            // Submission still returns a job; the refusal only shows as a failed completion.
            Assert.True(job.WaitForCompletion().Failed);
            Assert.Contains("No commands defined.", Log(job));
            // Only the last event is checked, because that is the completion event.
            Assert.Equal("ended", _events.Last());
        }
    }
}
