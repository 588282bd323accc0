/*
 * Runs the command-line tools as child Mono processes against one console master, which the Master
 * fixture starts for the whole class and kills afterwards, and checks exit codes and messages. Run
 * joins each tool's stdout and stderr. Check reduces a run to its exit code and whether the output
 * holds a given text. Here the tools run as the test's own account.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // The arc tools as started from bin/, against one console master (ArcMasterTests.StartMaster).
    public class ArcToolsTests : IClassFixture<ArcToolsTests.Master>
    {
        public class Master : IDisposable
        {
            public readonly string Root = Path.Combine(Path.GetTempPath(), "arctools" + Guid.NewGuid().ToString("N"));
            private readonly Process _process;

            /// <summary>
            /// StartMaster creates the folder and settings, and returns only once the command port
            /// listens.
            /// </summary>
            public Master() { _process = ArcMasterTests.StartMaster(Root, out _); }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
                try { Directory.Delete(Root, true); } catch (IOException) { }
            }
        }

        private readonly string _root;

        public ArcToolsTests(Master master) { _root = master.Root; }

        private (int code, string output) Run(string tool, string args = "")
        {
            using (var process = Process.Start(ArcMasterTests.Mono(_root, tool + ".exe", args)))
            {
                // Stderr is drained in the background while stdout is read, so neither pipe can
                // stall the tool.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        [Fact]
        public void QueuesListsTheDefaultQueue()
        {
            var (code, output) = Run("arcqueues");
            Assert.Equal(0, code);
            Assert.Contains(" default ", output);
        }

        [Fact]
        public void ConfigAddsAQueueThatQueuesShowsAndRefusesItTwice()
        {
            // arcconfig needs an administrator (root) or a member of rsmadmins.
            Assert.Equal(0, Run("arcconfig", "queue add night").code);
            Assert.Contains(" night ", Run("arcqueues").output);
            // The night queue stays in the shared master, so the second add finds it and fails
            // with exit code 2.
            var again = Run("arcconfig", "queue add night");
            Assert.Equal(2, again.code);
            Assert.Contains("The queue name already exists.", again.output);
        }

        [Fact]
        public void StatusAndKillOfNoOrUnknownJobsFail()
        {
            // With no jobs submitted to this master, the listing and the lookups of job 42 all
            // fail with exit code 2.
            Assert.Equal((2, true), Check(Run("arcstatus"), "No jobs to display"));
            Assert.Equal((2, true), Check(Run("arcstatus", "42"), "Job Not Status'd."));
            Assert.Equal((2, true), Check(Run("arckill", "42"), "Job: 42 was not found in the master database."));
        }

        [Fact]
        public void MissingArgumentsPrintUsageAndJobRunnerRefusesLinux()
        {
            // Missing arguments and the Linux refusal all exit with code 1.
            Assert.Equal((1, true), Check(Run("arckill"), "Not enough arguments."));
            Assert.Equal((1, true), Check(Run("arcsubmit"), "A required argument was not defined: Script_Name"));
            Assert.Equal((1, true), Check(Run("arclaunch"), "Not enough arguments were provided."));
            Assert.Equal((1, true), Check(Run("ArcJobRunner"), "This wrapper can not be used on Linux platforms."));
        }

        private static (int, bool) Check((int code, string output) run, string text) => (run.code, run.output.Contains(text));
    }
}
