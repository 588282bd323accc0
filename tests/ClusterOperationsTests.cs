/*
 * Integration tests that submit, poll, finalize and cancel jobs on the local cluster type through
 * JobBasedClusterOperations, using a throwaway install that holds a python runner script and a
 * copy of ClusterJobs.py. Each job gets a temporary folder with an input file and a commands file
 * whose one command runs under sh -c. A fresh JobBasedClusterOperations is built for every call.
 * What a test passes from one step to the next is the job folder and the job id returned by
 * Submit: it rebuilds the ClusterJobInfo with that id and the same folder before asking for
 * status. Every failing assertion prints the whole operations log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using Melmedex.Rsm.ClusterOperations;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using Melmedex.Rsm.Utilities.Logging;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // Jobs run through the shipped local cluster type (Config/xml/jobConfiguration.xml keyword
    // LOCALHOST) and the shipped Config/scripts/ClusterJobs.py, which the generated clusterjob.sh
    // runs with the install's python ($AWP_ROOT<ver>/commonfiles/CPython/.../runpython, here a
    // temporary install whose runpython starts python3).
    [Collection("ClusterIntegration")]
    public class ClusterOperationsTests
    {
        /// <summary>
        /// Created once, when the type is initialised, and shared by both tests. Its path is also
        /// written into every commands file and job environment.
        /// </summary>
        private static readonly string Install = CreateInstall();

        /// <summary>
        /// Puts the python runner at the path PathHelper gives for Linux under the install root, as
        /// a shell script that execs python3 with all its arguments. It marks the script executable
        /// and copies ClusterJobs.py from the configured scripts directory into RSM/Config/scripts.
        /// </summary>
        internal static string CreateInstall()
        {
            string install = Path.Combine(Path.GetTempPath(), "co_install_" + Guid.NewGuid().ToString("N"));
            string python = Path.Combine(install, PathHelper.GetCPythonPathUnderAwpRoot(CommandPlatform.Linux_x86_64));
            Directory.CreateDirectory(Path.GetDirectoryName(python));
            File.WriteAllText(python, "#!/bin/sh\nexec python3 \"$@\"\n");
            // chmod is waited on so the runner is executable before any job can start it.
            Process.Start("chmod", "+x " + python).WaitForExit();
            string scripts = Path.Combine(install, "RSM", "Config", "scripts");
            Directory.CreateDirectory(scripts);
            File.Copy(Path.Combine(ApplicationConfiguration.RsmScriptsDirectoryPath, "ClusterJobs.py"), Path.Combine(scripts, "ClusterJobs.py"));
            return install;
        }

        // A job folder with the job's commands file (one shell command) and its input file.
        private static ClusterJobInfo CreateJob(string command, string jobId, string workingDirectory = null)
        {
            // When a folder is passed, the existing job folder and its commands file are reused as
            // they are and the command argument is ignored. Callers then pass null.
            if (workingDirectory == null)
            {
                workingDirectory = Path.Combine(Path.GetTempPath(), "co_job_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workingDirectory);
                File.WriteAllText(Path.Combine(workingDirectory, "in.txt"), "hello cluster\n");
                // The command becomes one sh -c argument. SecurityElement.Escape makes it
                // XML-safe, e.g. "< in.txt" becomes "&lt; in.txt". The env entry is the AWP root
                // variable name prefixed with RSM_CLIENT_, pointing at the temporary install.
                File.WriteAllText(Path.Combine(workingDirectory, "commands.xml"),
                    "<commands version=\"2\" name=\"job\"><environment><env name=\"RSM_CLIENT_" + ApplicationConfiguration.AwpRootEnvironmentVariableName +
                    "\">" + Install + "</env></environment><command name=\"solve\"><application><app>/bin/sh</app></application>" +
                    "<arguments><arg>-c \"" + SecurityElement.Escape(command) + "\"</arg></arguments></command></commands>");
            }
            var files = new FileHandlingDefinition();
            // Only in.txt goes up, while every .txt file is fetched back; that download pattern is
            // how out.txt returns at finalize.
            files.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Upload, "in.txt");
            files.AddSearchPattern(FileHandlingDefinition.NormalTag, FileTransferDirection.Download, "*.txt");
            var environment = new Dictionary<string, string> { { ApplicationConfiguration.AwpRootEnvironmentVariableName, Install } };
            // The keyword LOCALHOST selects the shipped local cluster type. jobId is null for a
            // first submission and the scheduler's id afterwards.
            return new ClusterJobInfo(jobId, "commands.xml", workingDirectory, workingDirectory, false, null, null,
                Environment.UserName, "LOCALHOST", "localhost", ClusterType.CUSTOM, environment, new string[0],
                "local", "Local", null, null, true, "generic", false, false, null, files, "test");
        }

        private static string Submit(ClusterJobInfo job, ClusterOperationsLogger logger)
        {
            // The commands are read back from the job folder for the Linux platform and the job's
            // keyword, and handed to Submit together with the job.
            GenericCommands commands = CommandsXmlReader.LoadCommandsFile(Path.Combine(job.WorkingDirectory, "commands.xml"), job.Keyword, CommandPlatform.Linux_x86_64);
            // The handle's event starts unsignalled, and the second out value is discarded.
            var result = new JobBasedClusterOperations(logger, job).Submit(job, logger, new ClusterJobHandle(new ManualResetEvent(false)), commands, out string jobId, out bool _);
            Assert.True(result == ClusterOperationResult.Success, Log(logger));
            return jobId;
        }

        private static ClusterStatus Status(ClusterJobInfo job, ClusterOperationsLogger logger)
        {
            var result = new JobBasedClusterOperations(logger, job).Status(job, logger, new ClusterJobHandle(new ManualResetEvent(false)), true, out ClusterStatus status);
            Assert.True(result == ClusterOperationResult.Success, Log(logger));
            return status;
        }

        private static ClusterStatus WaitWhileActive(ClusterJobInfo job, ClusterOperationsLogger logger)
        {
            ClusterStatus status;
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms while the status is Running or Queued and returns the first other
            // status. A job still active after 60 seconds fails the test instead of hanging it.
            while ((status = Status(job, logger)) == ClusterStatus.Running || status == ClusterStatus.Queued)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), Log(logger));
                Thread.Sleep(200);
            }
            return status;
        }

        private static void AssertStatus(ClusterStatus expected, ClusterStatus status, ClusterOperationsLogger logger)
        {
            Assert.True(expected == status, status + "\n" + Log(logger));
        }

        /// <summary>
        /// Joins the text of every logged message with newlines, for use as an assertion message.
        /// </summary>
        private static string Log(ClusterOperationsLogger logger)
        {
            var lines = new List<string>();
            foreach (ILogMessage message in logger.GetEntireLog)
            {
                lines.Add(message.Message);
            }
            return string.Join("\n", lines);
        }

        [Fact]
        public void LocalJobRunsToTheEndAndItsOutputFileComesBack()
        {
            var logger = new ClusterOperationsLogger(LogMessageType.Debug, LogMessageSource.System, 0);
            // tr maps lowercase to uppercase, so the input "hello cluster\n" should come back as
            // "HELLO CLUSTER\n" in out.txt.
            ClusterJobInfo job = CreateJob("tr a-z A-Z < in.txt > out.txt", null);
            string jobId = Submit(job, logger);

            // Rebuilt with the id from Submit and the same folder; the commands file already there
            // is kept.
            job = CreateJob(null, jobId, job.WorkingDirectory);
            AssertStatus(ClusterStatus.Finished, WaitWhileActive(job, logger), logger);

            // Finalize gets the normal output search patterns, which here are the *.txt download
            // pattern set in CreateJob.
            var result = new JobBasedClusterOperations(logger, job).Finalize(job, logger, new ClusterJobHandle(new ManualResetEvent(false)),
                job.FileDefinition.SearchPatternsForNormalOutputFiles, out JobCommandResults codes);
            Assert.True(result == ClusterOperationResult.Success, Log(logger));
            Assert.Equal("HELLO CLUSTER\n", File.ReadAllText(Path.Combine(job.WorkingDirectory, "out.txt")));
        }

        [Fact]
        public void RunningLocalJobIsCancelled()
        {
            var logger = new ClusterOperationsLogger(LogMessageType.Debug, LogMessageSource.System, 0);
            // The 60-second sleep keeps the job busy long enough to be cancelled before the echo
            // can write out.txt.
            ClusterJobInfo job = CreateJob("sleep 60; echo late > out.txt", null);
            job = CreateJob(null, Submit(job, logger), job.WorkingDirectory);
            // Checked straight after submission, so the job must already be Running rather than
            // Queued.
            AssertStatus(ClusterStatus.Running, Status(job, logger), logger);

            var result = new JobBasedClusterOperations(logger, job).Cancel(job, logger, new ClusterJobHandle(new ManualResetEvent(false)));

            Assert.True(result == ClusterOperationResult.Success, Log(logger));
            // After Cancel the job must settle as Cancelled within the wait's 60 seconds. The
            // absent out.txt shows the echo never ran.
            AssertStatus(ClusterStatus.Cancelled, WaitWhileActive(job, logger), logger);
            Assert.False(File.Exists(Path.Combine(job.WorkingDirectory, "out.txt")));
        }
    }
}
