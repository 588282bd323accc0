/*
 * Drives whole jobs through a real master and node that the Cluster fixture starts once for the
 * class, then runs the command-line tools against them as child Mono processes. Run starts a tool
 * in the work folder and returns its exit code with stdout and stderr joined. Submit, Status and
 * WaitFor build on Run by reading the job number and status out of tool output. xUnit shares one
 * Cluster across the class and runs its tests one after another, so jobs from earlier tests stay
 * in the same databases. Each test therefore works only with the numbers its own submissions
 * return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Rsm.Utilities;
using Xunit;
using ArcUtilities = Melmedex.Rsm.Arc.Core.Utilities;

namespace Melmedex.Rsm.Tests
{
    // Jobs on the built-in cluster of this machine: console master and node services and the arc tools
    // all run as one non-root account (as root: "nobody"), as RSM starts them for a user; the tools
    // submit as the cluster integration does, with RSM_HPC_VERSION set.
    public class ArcJobsTests : IClassFixture<ArcJobsTests.Cluster>
    {
        /// <summary>
        /// Started once before the first test of the class and disposed after the last. The master
        /// must listen before the node starts, and StartMaster ensures this by returning only once
        /// its command port answers.
        /// </summary>
        public class Cluster : IDisposable
        {
            public readonly string Root = Path.Combine(Path.GetTempPath(), "arcjobs" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// True when the tests run as root; services and tools are then started through setpriv
            /// as the unprivileged account, and the root refusal in
            /// SubmitRefusesRootAndScriptsOutsideRsm can also be checked.
            /// </summary>
            public readonly bool AsNobody = Environment.UserName == "root";
            private readonly Process _master, _node;

            public Cluster()
            {
                foreach (string dir in new[] { "db", "home", "work" }) Directory.CreateDirectory(Path.Combine(Root, dir));
                // Made world-writable so the account the services run as can write databases, home
                // files and job output into folders the test account created.
                Process.Start("chmod", "-R 777 " + Root).WaitForExit();
                _master = ArcMasterTests.StartMaster(Root, out _, AsNobody);
                _node = Process.Start(ArcMasterTests.Mono(Root, "ArcNodeService.exe", "-clean", AsNobody));
                // Starting asynchronous reads drains the redirected pipes, so the long-running
                // services never block on a full output buffer.
                foreach (var process in new[] { _master, _node }) { process.BeginOutputReadLine(); process.BeginErrorReadLine(); }
            }

            public void Dispose()
            {
                // The node is stopped before the master; a folder that cannot be deleted is left
                // behind instead of failing the run.
                foreach (var process in new[] { _node, _master }) { process.Kill(); process.WaitForExit(); process.Dispose(); }
                try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private readonly Cluster _cluster;
        private string Work => Path.Combine(_cluster.Root, "work");

        public ArcJobsTests(Cluster cluster) { _cluster = cluster; }

        private (int code, string output) Run(string tool, string args, bool asUser = true, bool underRsm = true)
        {
            var info = ArcMasterTests.Mono(_cluster.Root, tool + ".exe", args, asUser && _cluster.AsNobody);
            info.WorkingDirectory = Work;
            // Without RSM_HPC_VERSION arcsubmit refuses with exit code 3; passing underRsm false
            // leaves it unset.
            if (underRsm) info.EnvironmentVariables["RSM_HPC_VERSION"] = new VersionInfo().VersionString;
            using (var process = Process.Start(info))
            {
                // Stderr is read in the background while stdout is read to the end, so a child
                // that fills its stderr pipe cannot stall while the test waits on stdout. The
                // result is stdout followed by stderr.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        private string Submit(string script, string body, int cores = 1)
        {
            File.WriteAllText(Path.Combine(Work, script), body);
            var (code, output) = Run("arcsubmit", "-numberExecUnits " + cores + " " + script);
            Assert.True(code == 0, output);
            // An empty string comes back when the message is missing; output "Job was successfully
            // submitted as <12>" yields "12".
            return Regex.Match(output, "Job was successfully submitted as <(\\d+)>").Groups[1].Value;
        }

        private string Status(string job) => Regex.Match(Run("arcstatus", job).output, "Status of Job <\\d+> is <(\\w+)>").Groups[1].Value;

        private string WaitFor(string job, string status)
        {
            string now = null;
            // Polls every half second for up to 60 seconds and returns the last status seen
            // instead of failing, so the caller's assertion shows where the job stopped. The first
            // poll happens at once, since the clock starts at zero.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60) && (now = Status(job)) != status; Thread.Sleep(500)) { }
            return now;
        }

        [Fact]
        public void NodeRegistersWithTheMasterAndNodesListsItsCores()
        {
            string line = null;
            for (var watch = Stopwatch.StartNew(); line == null && watch.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(1000))
            {
                // Searches arcnodes output line by line for this host with True in the third
                // column and captures the last three fields listed. Until the node registers no
                // line matches, and the loop retries every second.
                Match match = Regex.Match(Run("arcnodes", "").output, "^\\s*" + ArcUtilities.GetHostName() + "\\s+\\S+\\s+True\\s+\\d+\\s+(\\d+)\\s+(\\S+)\\s+(\\S+).*$", RegexOptions.Multiline);
                if (match.Success) line = match.Groups[1].Value + " " + match.Groups[2].Value + " " + match.Groups[3].Value;
            }
            // Cores as the machine has them; memory "*": no limit set up, any request is accepted.
            Assert.Equal(Environment.ProcessorCount + " * *", line);
        }

        [Fact]
        public void SubmittedJobsQueueRunAndFinishWritingTheirOutput()
        {
            // A trivial job finishing first proves the node is registered before any timing
            // matters.
            Assert.Equal("Finished", WaitFor(Submit("warm.sh", "true\n"), "Finished"));  // the node has registered
            // Requesting every core and sleeping 5 seconds keeps the first job holding the whole
            // machine long enough for the second job to be seen queued.
            string first = Submit("first.sh", "sleep 5\necho first done > first.txt\necho first output\n", Environment.ProcessorCount);
            string second = Submit("second.sh", "echo second output\n");
            Assert.Equal("Running", WaitFor(first, "Running"));
            Assert.Equal("Queued", Status(second));  // all cores are the first job's
            Assert.Equal("Finished", WaitFor(first, "Finished"));
            Assert.Equal("Finished", WaitFor(second, "Finished"));
            Assert.Equal("first done\n", File.ReadAllText(Path.Combine(Work, "first.txt")));
            // Each job's standard output lands in the work folder as <job number>.Output.
            Assert.Equal("first output\n", File.ReadAllText(Path.Combine(Work, first + ".Output")));
            Assert.Equal("second output\n", File.ReadAllText(Path.Combine(Work, second + ".Output")));
        }

        [Fact]
        public void KillCancelsARunningJob()
        {
            string job = Submit("long.sh", "sleep 60\necho late > late.txt\n");
            Assert.Equal("Running", WaitFor(job, "Running"));
            var (code, output) = Run("arckill", job);
            Assert.Equal((0, "Successfully killed job #" + job), (code, output.Trim()));
            Assert.Equal("Cancelled", WaitFor(job, "Cancelled"));
            // late.txt would only appear if the script went on past its sleep after the cancel.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(Work, "late.txt")));
        }

        [Fact]
        public void SubmitRefusesRootAndScriptsOutsideRsm()
        {
            File.WriteAllText(Path.Combine(Work, "plain.sh"), "true\n");
            var outside = Run("arcsubmit", "plain.sh", underRsm: false);
            Assert.Equal((3, true), (outside.code, outside.output.Contains("Melmedex RSM Cluster (ARC) is not a standalone product.")));
            if (_cluster.AsNobody)
            {
                // asUser false starts the tool as the test's own root account, which arcsubmit
                // answers with exit code 1.
                var root = Run("arcsubmit", "plain.sh", asUser: false);
                Assert.Equal((1, true), (root.code, root.output.Contains("System Admin accounts are not allowed to run jobs.")));
            }
        }
    }
}
