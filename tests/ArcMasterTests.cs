/*
 * Tests the master's scheduler and job submitter in-process on file-backed stores, and holds the
 * helpers the other test classes use to start the services. Mono builds start info for any program
 * next to the master assembly, optionally dropping to the unprivileged account. StartMaster copies
 * the shipped settings with the job database moved into the test folder, starts the console master
 * under Mono and waits until its command port accepts connections. Each test instance gets its own
 * temp folder, removed in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Arc.Master;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Xunit;
using MessageIntent = Melmedex.Rsm.Arc.Core.MessageIntent;

namespace Melmedex.Rsm.Tests
{
    public class ArcMasterTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "arcmaster" + Guid.NewGuid().ToString("N"));

        public ArcMasterTests() { Directory.CreateDirectory(_root); }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        /// <summary>
        /// The folder of the built master assembly, where every service and tool executable is
        /// looked up.
        /// </summary>
        private static string Bin => Path.GetDirectoryName(typeof(MasterManager).Assembly.Location);

        private static MachineResources Cores(int count) =>
            new MachineResources(ExecutionUnits.Cores, count, DataUnits.GigaByte, 0, DataUnits.GigaByte, 0, false);

        /// <summary>
        /// Invokes a private static method by name through reflection, so the scheduler and
        /// submitter can each run a single iteration without their service loops. The arguments
        /// must match the method's parameters or Invoke throws.
        /// </summary>
        private static void Run(Type type, string method, params object[] args) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

        // The three master stores on files in the temp folder, one machine "n1" with 4 free cores in
        // the default queue, and one queued job per requested core count.
        private (JobManager jobs, LoadManager load, QueueManager queues) Stores(string machine, params int[] requests)
        {
            // The tests read the queued jobs back by number, the first request as job 1 and the
            // second as job 2.
            var jobs = new JobManager(Path.Combine(_root, "jobs.xml"), true);
            var load = new LoadManager(Path.Combine(_root, "load.xml"), true);
            var queues = new QueueManager(Path.Combine(_root, "queues.xml"), true);
            load.UpdateClusterLoad(new DataEntityPair<MachineResources>(machine, Cores(4)));
            queues.AddMachineToDefaultQueue(machine);
            foreach (var cores in requests)
                jobs.CreateNewJobEntry(QueueManager.DefaultQueueName, "job", "solver", new ConvertibleList(), _root, "out", "err",
                    "user", Cores(cores), DistributionMode.Fill, new PasswordEntry(), new ConvertibleDictionary());
            return (jobs, load, queues);
        }

        // mono <program> in bin/ with the settings of root/settings (see StartMaster); asNobody: as the
        // account "nobody" (uid/gid 65534, through setpriv) with its home in root/home.
        internal static ProcessStartInfo Mono(string root, string program, string args, bool asNobody = false)
        {
            string mono = "mono \"" + Path.Combine(Bin, program) + "\" " + args;
            // Under setpriv the whole "mono ..." command is passed as arguments. Otherwise
            // Substring(5) strips the leading "mono ", so mono "bin/X.exe" -clean becomes the
            // arguments "bin/X.exe" -clean of the mono executable.
            var info = new ProcessStartInfo(asNobody ? "setpriv" : "mono", asNobody ? "--reuid=65534 --regid=65534 --clear-groups " + mono : mono.Substring(5))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (asNobody) info.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // Points the program at root/settings, where StartMaster writes its versioned settings
            // copy.
            info.EnvironmentVariables["MELMEDEX_RSM_APPSETTINGS_DIR"] = Path.Combine(root, "settings");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return info;
        }

        // The console master on the shipped settings with the databases in root/db; the ports stay as
        // shipped. Returns once the command port listens.
        internal static Process StartMaster(string root, out int commandPort, bool asNobody = false)
        {
            string settingsDir = Path.Combine(root, "settings", "v" + new VersionInfo().VersionString);
            Directory.CreateDirectory(settingsDir);
            string shipped = Bin;
            while (!File.Exists(Path.Combine(shipped, "Config", "MisaLix.AppSettings.config"))) shipped = Path.GetDirectoryName(shipped);
            var settings = XDocument.Load(Path.Combine(shipped, "Config", "MisaLix.AppSettings.config"));
            // Single throws unless the file has exactly one appSettings section with this name,
            // and exactly one add entry for each key read or changed below.
            var cluster = settings.Root.Elements("appSettings").Single(x => (string)x.Attribute("name") == "MelmedexRSMCluster");
            string Key(string key) => (string)cluster.Elements("add").Single(x => (string)x.Attribute("key") == key).Attribute("value");
            // Only the job database folder is redirected; ports and other keys keep their shipped
            // values.
            cluster.Elements("add").Single(x => (string)x.Attribute("key") == "JobDatabaseDirectory").SetAttributeValue("value", Path.Combine(root, "db"));
            settings.Save(Path.Combine(settingsDir, "MisaLix.AppSettings.config"));
            commandPort = int.Parse(Key("CommandCommunicationPort"));

            var process = Process.Start(Mono(root, "ArcMasterService.exe", "-console", asNobody));
            var deadline = DateTime.Now.AddSeconds(30);
            while (!Listening(commandPort) && DateTime.Now < deadline && !process.HasExited) Thread.Sleep(200);
            // On failure the master is killed and disposed before the assertion throws, so no
            // stray process holds the port.
            if (!Listening(commandPort)) { if (!process.HasExited) process.Kill(); process.Dispose(); }
            Assert.True(Listening(commandPort), "master does not listen on " + commandPort);
            return process;
        }

        private static bool Listening(int port)
        {
            // Any completed TCP connect to the loopback port counts as listening; a refused
            // connect raises SocketException.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void SchedulerReservesCoresForJobsThatFitAndKeepsOthersQueued()
        {
            var (jobs, load, queues) = Stores("n1", 3, 8);
            // Machine n1 offers 4 cores. The 3-core job fits and leaves 1 core free, while the
            // 8-core job cannot fit and stays queued.
            Run(typeof(Scheduler), "RunSchedulerIteration", jobs, load, queues);

            jobs.TryGetJobByNumber(1, out var placed);
            Assert.Equal(JobStatus.Submitted, placed.Status);
            // The scheduler records the placement as host:cores in the job's ARC_NODES variable.
            Assert.Equal("n1:3", (string)((ConvertibleDictionary<ConvertibleString, ConvertibleString>)placed.Environment).DictionaryData[(ConvertibleString)"ARC_NODES"]);
            Assert.Equal(1, load.GetAllMachines().Single().Data.ExecutionUnitCount);
            jobs.TryGetJobByNumber(2, out var tooBig);
            Assert.Equal(JobStatus.Queued, tooBig.Status);
        }

        [Fact]
        public void SubmitterRequeuesJobAndMarksNodeUnavailableWhenNodeDoesNotAnswer()
        {
            // Nothing listens on the node port of 127.0.0.1 here, so the send fails.
            var (jobs, load, queues) = Stores("127.0.0.1", 2);
            Run(typeof(Scheduler), "RunSchedulerIteration", jobs, load, queues);
            Run(typeof(JobSubmitter), "RunManagerIteration", jobs, load);

            jobs.TryGetJobByNumber(1, out var job);
            Assert.Equal(JobStatus.Queued, job.Status);
            Assert.Empty(job.AssignedResources);
            Assert.False(load.GetAllMachines().Single().Data.Available);
        }
    }
}
