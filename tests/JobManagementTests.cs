/*
 * Integration tests that run jobs through the job manager's submit, runtime and finalize clients
 * against a local cluster configuration. The constructor creates a temporary root, builds a fake
 * install in it, points the AWP root variable at that install, registers a uniquely named queue
 * and opens a job history under the root. Each test creates a job with CreateJob, which writes
 * commands.xml and the file patterns and returns an Id, and submits it with Submit. It then polls
 * with WaitWhileActive and checks the status, the log, the outputs or the history. The static
 * helpers are also used by ClientTests. Dispose removes the queue and the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // Jobs go through the job manager's clients to the shipped local cluster type (keyword LOCALHOST),
    // with no file transfer: the job runs in its client directory.
    [Collection("ClusterIntegration")]
    public class JobManagementTests : IDisposable
    {
        /// <summary>
        /// Every file the tests create (install, jobs, history, staging, settings) lives under this
        /// root, so Dispose deletes all of them at once.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "jm033_" + Guid.NewGuid().ToString("N"));
        private readonly string _queue = "jm033q_" + Guid.NewGuid().ToString("N");
        private readonly ClusterConfiguration _config;
        /// <summary>
        /// One history is shared by every client the tests create, so definitions, statuses and
        /// logs recorded by one client can be read through it later.
        /// </summary>
        private readonly JobHistoryManager _history;

        public JobManagementTests()
        {
            Directory.CreateDirectory(_root);
            // The install has to exist before the variable points at it, and both come before the
            // queue is added.
            Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName, CreateLocalInstall(_root));

            _config = AddLocalQueue(_queue);
            _history = new JobHistoryManager(Path.Combine(_root, "history"));
        }

        // A local cluster configuration (CUSTOM, keyword LOCALHOST) named as its queue, with that queue.
        internal static ClusterConfiguration AddLocalQueue(string queue)
        {
            // The configuration gets the queue's own name, so the queue and the configuration can
            // be removed by that name later.
            ClusterConfiguration config = ConfigurationTools.CreateBasicLocalhostClusterConfiguration(queue, ClusterType.CUSTOM, null);
            config.CustomKeyword = "LOCALHOST";
            var manager = new ConfigurationManager();
            manager.AddConfiguration(config, true);
            // The arguments are the queue name, the configuration it belongs to and the
            // cluster-side queue name "local".
            manager.AddQueue(queue, queue, "local");
            // Saving writes the change out, so ConfigurationManager and services instances created
            // later see it.
            manager.Save();
            return config;
        }

        internal static void RemoveLocalQueue(string queue, ClusterConfiguration config)
        {
            var manager = new ConfigurationManager();
            // The queue is removed and saved before its configuration is deleted.
            manager.RemoveQueue(queue);
            manager.Save();
            ConfigurationManager.DeleteConfiguration(config);
        }

        public void Dispose()
        {
            RemoveLocalQueue(_queue, _config);
            Directory.Delete(_root, true);
        }

        /// <summary>An install folder (for the AWP root variable) whose python runs python3, with the shipped ClusterJobs.py.</summary>
        internal static string CreateLocalInstall(string root)
        {
            string install = Path.Combine(root, "install");
            // The CPython path for Linux x86_64 under the install; the script written there
            // replaces itself with python3 and passes on all of its arguments.
            string python = Path.Combine(install, PathHelper.GetCPythonPathUnderAwpRoot(CommandPlatform.Linux_x86_64));
            Directory.CreateDirectory(Path.GetDirectoryName(python));
            File.WriteAllText(python, "#!/bin/sh\nexec python3 \"$@\"\n");
            // The wait makes sure the script is executable before the install is used.
            Process.Start("chmod", "+x " + python).WaitForExit();
            Directory.CreateDirectory(Path.Combine(install, "RSM", "Config", "scripts"));
            // Copies the shipped ClusterJobs.py into the install's RSM/Config/scripts folder.
            File.Copy(Path.Combine(ApplicationConfiguration.RsmScriptsDirectoryPath, "ClusterJobs.py"), Path.Combine(install, "RSM", "Config", "scripts", "ClusterJobs.py"));
            return install;
        }

        /// <summary>A commands.xml in dir that runs the shell command given.</summary>
        internal static void WriteCommands(string dir, string command)
        {
            // SecurityElement.Escape keeps the XML valid: "cat a.txt > out.txt" is written as "cat
            // a.txt &gt; out.txt". A double quote in the command would come back as a quote after
            // parsing and end the -c argument early.
            File.WriteAllText(Path.Combine(dir, "commands.xml"),
                "<commands version=\"2\" name=\"job\"><command name=\"solve\"><application><app>/bin/sh</app></application>" +
                "<arguments><arg>-c \"" + SecurityElement.Escape(command) + "\"</arg></arguments></command></commands>");
        }

        private Id CreateJob(string command, params string[] inputs)
        {
            // Each job gets a fresh client directory, so jobs in one test do not see each other's
            // files.
            string dir = Path.Combine(_root, "job_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            WriteCommands(dir, command);
            var files = new FileHandlingDefinition();
            // For example, CreateJob("cat a.txt b.txt > out.txt", "a.txt", "b.txt") uploads
            // commands.xml, a.txt and b.txt and downloads out.txt.
            files.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Upload, "commands.xml");
            foreach (string input in inputs)
            {
                files.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Upload, input);
            }
            files.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Download, "out.txt");
            // This creates and records the job but does not submit it; the queue object is fetched
            // by name through a second client.
            var client = new JobSubmitClient { JobHistoryManager = _history };
            return client.CreateJob(new JobDefinition { JobName = "solve", DisplayName = "solve", JobType = "generic", ClientDirectory = dir, CommandsXmlFileName = "commands.xml",
                Queue = new JobSubmitClient().GetQueue(_queue), FileHandlingDefinition = files });
        }

        private ISubmitResult Submit(Id jobId)
        {
            // The async result is disposed once WaitUntilDone has returned.
            using (ISubmitAsyncResult submit = new JobSubmitClient { JobHistoryManager = _history }.SubmitJobAsync(jobId))
            {
                return submit.WaitUntilDone();
            }
        }

        private IStatusResult WaitWhileActive(JobRuntimeClient runtime, Id jobId)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                IStatusResult status = runtime.GetStatusAsync(jobId).WaitUntilDone();
                // && binds tighter than ||: the loop returns the first status that is neither
                // Running nor Queued, or whatever status it sees after 60 seconds. The caller's
                // assertion then reports the timeout as a wrong status.
                if (status.JobStatus != JobStatus.Running && status.JobStatus != JobStatus.Queued || watch.Elapsed > TimeSpan.FromSeconds(60))
                {
                    return status;
                }
                // The loop polls about three times a second.
                Thread.Sleep(300);
            }
        }

        [Fact]
        public void JobWithTwoInputsRunsFinishesAndItsOutputAndHistoryComeBack()
        {
            Id jobId = CreateJob("cat a.txt b.txt > out.txt", "a.txt", "b.txt");
            // CreateJob returns only the Id, so the client directory is read back from the
            // history.
            string dir = _history.GetJobDefinition(jobId).ClientDirectory;
            // The inputs are written after CreateJob; that works because files are matched by
            // pattern at submit time.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "one\n");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "two\n");

            ISubmitResult submitted = Submit(jobId);
            Assert.True(submitted.Success);
            var runtime = new JobRuntimeClient { JobHistoryManager = _history };
            IStatusResult status = WaitWhileActive(runtime, jobId);
            Assert.Equal(JobStatus.Finished, status.JobStatus);

            // Finalization is given the terminal status found by polling.
            IFinalizeResult finalized = new JobFinalizeClient { JobHistoryManager = _history }.FinalizeAsync(jobId, status).WaitUntilDone();
            Assert.True(finalized.Success);
            Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(dir, "out.txt")));
            // A second history manager on the same folder shows that the finished job was written
            // to disk.
            Assert.Contains(jobId, new JobHistoryManager(Path.Combine(_root, "history")).FinishedJobs);
            Assert.True(_history.IsJobFinalized(jobId));
        }

        // Shared-folder copy (NativeOS): inputs are copied to a unique directory under the staging directory.
        private void UseNativeOSTransfer()
        {
            // The staging folder is under the root, so Dispose removes it.
            _config.FileTransferOption = FileTransferOption.NativeOS;
            _config.NetworkStagingDirectory = Path.Combine(_root, "staging");
            Directory.CreateDirectory(_config.NetworkStagingDirectory);
            var manager = new ConfigurationManager();
            // The changed configuration is added and saved again so the job manager uses the new
            // transfer settings.
            manager.AddConfiguration(_config, true);
            manager.Save();
        }

        // The upload matches the input list as search patterns, so a missing input is simply not
        // copied: the submit succeeds and the job fails when it runs, reported through ClusterJobs.
        [Fact]
        public void JobWithMissingInputIsNotUploadedAndFailsWithItsExitCodeInTheLog()
        {
            UseNativeOSTransfer();
            // a.txt is never written, so cat fails with exit code 1.
            Id jobId = CreateJob("cat a.txt > out.txt", "a.txt");

            ISubmitResult submitted = Submit(jobId);
            Assert.True(submitted.Success);
            // Only commands.xml matched a file, so it is the only file transferred.
            Assert.Equal(new[] { "commands.xml" }, submitted.FilesTransferred.Select(Path.GetFileName));
            Assert.Equal(JobStatus.Failed, WaitWhileActive(new JobRuntimeClient { JobHistoryManager = _history }, jobId).JobStatus);
            string log = string.Join("\n", _history.GetLog(jobId, new Melmedex.Rsm.ManagementUtilities.Log.LogState()).Messages.Select(m => m.Message));
            Assert.Contains("Command Exit Code: 1", log);
            Assert.Contains("a.txt: No such file", log);
        }

        [Fact]
        public void ForceRemotingMakesTheLocalHostNeedCredentials()
        {
            // With remoting not forced, an empty user name and a null password are accepted for
            // localhost.
            Assert.True(new DefaultCredentialValidator().ValidateCredentials("", null, _queue, "localhost"));
            ForceRemoting(true);
            try
            {
                Assert.False(new DefaultCredentialValidator().ValidateCredentials("", null, _queue, "localhost"));
            }
            finally
            {
                // The setting is merged into process-wide settings, so it has to be switched off
                // again or later tests would run with forced remoting.
                ForceRemoting(false);
            }
        }

        // The JobManagement setting ForceRemoting, merged over the loaded settings.
        private void ForceRemoting(bool on)
        {
            // Rewritten on every call and deleted together with the root.
            string file = Path.Combine(_root, "force.AppSettings.config");
            File.WriteAllText(file, "<configuration><appSettings name=\"JobManagement\"><add key=\"ForceRemoting\" value=\"" + (on ? "true" : "false") + "\" /></appSettings></configuration>");
            ApplicationConfiguration.AppSettingsConfiguration.Combine(new ApplicationSettingsConfiguration(file));
        }

        [Fact]
        public void RunningJobIsCancelled()
        {
            // The sleep keeps the job active, so the abort reaches a queued or running job.
            Id jobId = CreateJob("sleep 60; echo late > out.txt");
            Assert.True(Submit(jobId).Success);
            var runtime = new JobRuntimeClient { JobHistoryManager = _history };

            // The abort is sent right after the submit, without waiting for the job to start.
            ITerminateResult terminated = runtime.AbortAsync(jobId).WaitUntilDone();

            Assert.True(terminated.Success);
            Assert.True(terminated.Aborted);
            // The terminate operation records an abort (as opposed to an interrupt) as Failed.
            Assert.Equal(JobStatus.Failed, _history.GetPersistedStatus(jobId).JobStatus);
        }
    }
}
