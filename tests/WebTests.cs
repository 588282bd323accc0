/*
 * Runs a launcher process and a user proxy host against a temp install, settings, configuration
 * and job history that WebFixture creates once and shares with every test in WebTests. The tests
 * call the proxy's XML-RPC API to add a cluster configuration, a queue and cached credentials,
 * check what the launcher lists, and run a job through create, submit, status polling, log,
 * finalize and release. When run as root, they also start a proxy for a new account and run its
 * job. The other tests check the failure results for bad tokens, unknown or malformed job ids and
 * a launch request for root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CookComputing.XmlRpc;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Remoting;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.XmlRpc;
using Xunit;
using FileSearchDefinition = Melmedex.Rsm.Web.Data.Inputs.FileSearchDefinition;
using JobStatus = Melmedex.Rsm.Web.Data.Results.JobStatus;

namespace Melmedex.Rsm.Tests
{
    /// <summary>The launcher (-console, of a v182 install made as the README makes one) and a user proxy host (started by its
    /// script) sharing temp settings, configuration, job history and that install; the proxy's token comes from its port file's host.</summary>
    public sealed class WebFixture : IDisposable
    {
        /// <summary>
        /// The same name is given to the proxy launcher and to the host started by its script.
        /// </summary>
        private const string Primary = "webtest";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "web011_" + Guid.NewGuid().ToString("N"));
        public readonly ILauncherXmlRpcClient Launcher;
        public readonly IProxyXmlRpcClient Proxy;
        public readonly string Token, Install;
        private readonly int _port;
        private readonly Process _launcher, _host;
        /// <summary>
        /// The ProxyLauncher belongs to the current identity; it yields the primary proxy's token
        /// and shuts that proxy down in Dispose.
        /// </summary>
        private readonly ProxyLauncher _proxyLauncher = new ProxyLauncher(Primary, IdentityHelper.CurrentIdentity);

        public WebFixture()
        {
            Directory.CreateDirectory(Root);
            Install = TestingClientTests.CreateInstall(Root);
            // Three ports are used: the launcher's remoting port, which Dispose uses to stop it,
            // and one XML-RPC port each for the launcher and the proxy.
            _port = LauncherTests.FreePort();
            int launcherXmlRpc = LauncherTests.FreePort(), proxyXmlRpc = LauncherTests.FreePort();
            string configRoot = Path.Combine(Root, "config");
            // Both child processes get this environment, so they read the same settings,
            // configuration, history and install.
            var environment = new Dictionary<string, string>
            {
                ["MELMEDEX_RSM_APPSETTINGS_DIR"] = LauncherTests.WriteSettings(Root, ("LauncherService", "Port", _port),
                    ("LauncherService", "LauncherXmlRpcPort", launcherXmlRpc), ("LauncherService", "ServiceLogDirectory", Root),
                    ("UserProxy", "ServiceLogDirectory", Root), ("JobManagement", "ClientPasswordCachingDirectory", Path.Combine(Root, "passwords"))),
                [AppSettingsConstants.ConfigurationDirectoryOverrideVariable] = configRoot,
                [AppSettingsConstants.JobHistoryDirectoryOverrideVariable] = Path.Combine(Root, "history"),
                [ApplicationConfiguration.AwpRootEnvironmentVariableName] = Install,
            };
            // The local configuration is written into the versioned configuration folder before
            // either process starts.
            AddLocalConfiguration(AppSettingsConstants.GetConfigurationDirectoryByVersion(configRoot, new VersionInfo().VersionString));

            _launcher = LauncherTests.StartLauncher(_port, launcherXmlRpc, environment, Path.Combine(Install, "RSM", "bin"));
            _host = UPHostTests.StartHost(Primary, proxyXmlRpc, environment);
            // Item1 of the launch result is the security token that the proxy expects on job
            // calls.
            Token = _proxyLauncher.LaunchProxyProcess(proxyXmlRpc).Item1;
            Launcher = LauncherTests.LauncherClient(launcherXmlRpc);
            Proxy = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
            // The client talks to the host over loopback on the proxy's XML-RPC port and encodes
            // with UTF-8.
            Proxy.Url = ProxyXmlRpc.FormatServiceAddress("127.0.0.1", proxyXmlRpc, false);
            Proxy.XmlEncoding = Encoding.UTF8;
        }

        // The local cluster type (CUSTOM, keyword LOCALHOST) as "local" in a configuration folder: the web configuration
        // carries no keyword to make one with.
        internal static void AddLocalConfiguration(string directory)
        {
            var configs = new ConfigurationManager(directory);
            var local = ConfigurationTools.CreateBasicLocalhostClusterConfiguration("local", ClusterType.CUSTOM, null);
            // The custom keyword is set after creation because the factory call is not given one.
            local.CustomKeyword = "LOCALHOST";
            configs.AddConfiguration(local);
            configs.Save();
        }

        public void Dispose()
        {
            // Each shutdown step swallows its exception so that the remaining cleanup still runs
            // when a service has already gone.
            try { RemotingUtilities.StopLauncher("localhost:" + _port); } catch (Exception) { }
            try { _proxyLauncher.ShutdownProxy(); } catch (Exception) { }
            _proxyLauncher.Dispose();
            foreach (var process in new[] { _launcher, _host })
            {
                // Each process gets 30 seconds to exit before it is killed.
                if (!process.WaitForExit(30000)) process.Kill();
                process.Dispose();
            }
            // An IOException while deleting the temp tree is ignored.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public class WebTests : IClassFixture<WebFixture>
    {
        private readonly WebFixture _f;

        public WebTests(WebFixture fixture) { _f = fixture; }

        /// <summary>
        /// Outcome parses a web result string and keeps only its outcome.
        /// </summary>
        private static ServiceCallOutcome Outcome(string result) => Serializer.DeserializeWebResult(result).Outcome;

        [Fact]
        public void ProxyApiConfiguresQueueAndRunsJobWhoseOutputComesBack()
        {
            var proxy = _f.Proxy;
            // A configuration, a queue and credentials set through the proxy's API: the launcher then lists them.
            var web = Serializer.DeserializeWebResult<WebClusterConfiguration>(proxy.GetClusterConfiguration("local")).Data;
            web.Name = "web";
            web.ClusterType = "SGE";
            web.NativeSettings = new[] { "opts=-l h_vmem=4G" };
            Assert.Equal(ServiceCallOutcome.Success, Outcome(proxy.AddOrUpdateClusterConfiguration(web.Serialize())));
            Assert.Equal(ServiceCallOutcome.Success, Outcome(proxy.AddOrUpdateConfiguredQueue("lq", "local", "local")));
            // The destination list is passed as a JSON array and names the new "web"
            // configuration.
            Assert.Equal(ServiceCallOutcome.Success, Outcome(proxy.CacheCredentials("webuser", "secret", new JavaScriptSerializer().Serialize(new[] { "web" }))));
            // The launcher lists the configuration made through the proxy because both processes
            // use the same configuration directory.
            Assert.Contains("web", Serializer.DeserializeWebResult<List<string>>(_f.Launcher.GetClusterConfigurations()).Data);
            Assert.Contains("opts=-l h_vmem=4G", Serializer.DeserializeWebResult<WebClusterConfiguration>(proxy.GetClusterConfiguration("web")).Data.NativeSettings);
            // An update replaces the directory mappings: one removed from the web list is gone.
            web.DirectoryMappings = new[] { "/old", "/kept" };
            Assert.Equal(ServiceCallOutcome.Success, Outcome(proxy.AddOrUpdateClusterConfiguration(web.Serialize())));
            web.DirectoryMappings = new[] { "/kept" };
            Assert.Equal(ServiceCallOutcome.Success, Outcome(proxy.AddOrUpdateClusterConfiguration(web.Serialize())));
            Assert.Equal(new[] { "/kept" }, Serializer.DeserializeWebResult<WebClusterConfiguration>(proxy.GetClusterConfiguration("web")).Data.DirectoryMappings);
            Assert.Equal("lq", Serializer.DeserializeWebResult<List<QueueInformation>>(_f.Launcher.GetQueues("local")).Data.Single().Name);
            var accounts = Serializer.DeserializeWebResult<GetCachedAccountsResult>(proxy.GetCachedAccounts()).Data.Accounts;
            Assert.Contains("web", accounts.Single(account => account.Name == "webuser").Destinations);

            RunJob(proxy, _f.Token, Path.Combine(_f.Root, "job"));

            // As root, the launcher hands a proxy (started by the install's script through sudo and su) to an ordinary account
            // with a password: a local configuration of the account's and a queue added through that proxy run its job.
            if (Environment.UserName != "root") return;
            // A random suffix keeps the new account name from clashing with an existing one.
            string user = "web" + Guid.NewGuid().ToString("N").Substring(0, 8), home = "/home/" + user;
            ArcCredentialsTests.Run("useradd", "-m -s /bin/bash " + user, null);
            try
            {
                ArcCredentialsTests.Run("chpasswd", "", user + ":Web-pw-1");
                // The configuration is created in the account's home before chown, so that the
                // account owns all of it.
                WebFixture.AddLocalConfiguration(Path.Combine(home, ".melmedex", "v" + new VersionInfo().VersionString, "RSM"));
                ArcCredentialsTests.Run("chown", "-R " + user + " " + home, null);
                var launch = Serializer.DeserializeWebResult<ProxyLaunchResult>(_f.Launcher.LaunchProxy(new ProxyLaunchData(user, "Web-pw-1", null).Serialize()));
                Assert.True(launch.Outcome == ServiceCallOutcome.Success, launch.FailureMessage);
                var account = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
                // The new proxy's port is taken from the URL in the launch result.
                account.Url = ProxyXmlRpc.FormatServiceAddress("127.0.0.1", new Uri(launch.Data.ProxyUrl).Port, false);
                account.XmlEncoding = Encoding.UTF8;
                string added = account.AddOrUpdateConfiguredQueue("lq", "local", "local");
                Assert.True(Outcome(added) == ServiceCallOutcome.Success, added);
                RunJob(account, launch.Data.Token, Path.Combine(_f.Root, "accountjob"));
                // The output file's owner must be the new account, which shows that the job ran as
                // that account.
                using (var owner = Process.Start(new ProcessStartInfo("stat", "-c %U " + Path.Combine(_f.Root, "accountjob", "out.txt")) { UseShellExecute = false, RedirectStandardOutput = true }))
                    Assert.Equal(user, owner.StandardOutput.ReadToEnd().Trim());
            }
            finally
            {
                // The account's processes are killed before userdel removes it and its home.
                ArcCredentialsTests.Run("pkill", "-u " + user, null);
                ArcCredentialsTests.Run("userdel", "-r -f " + user, null);
            }
        }

        // A job with one input and one output on the queue lq of the proxy: created, submitted, finished, finalized, released.
        private void RunJob(IProxyXmlRpcClient proxy, string token, string dir)
        {
            Directory.CreateDirectory(dir);
            // The folder is made writable by anyone so that a job running as another account can
            // write its output there.
            ArcCredentialsTests.Run("chmod", "a+rwx " + dir, null);
            // The command uppercases in.txt into out.txt, so "hello\n" is expected back as
            // "HELLO\n".
            JobManagementTests.WriteCommands(dir, "tr a-z A-Z < in.txt > out.txt");
            File.WriteAllText(Path.Combine(dir, "in.txt"), "hello\n");
            var submitData = new RsmSubmitData { ClientDirectory = dir, DisplayName = "web", JobName = "web", JobType = "generic",
                CommandsXmlFileName = "commands.xml", ConfiguredQueue = "lq" };
            submitData.Inputs.Add(new FileSearchDefinition("in.txt"));
            submitData.Outputs.Add(new FileSearchDefinition("out.txt"));
            string submit = submitData.Serialize();
            var created = Serializer.DeserializeWebResult<string>(proxy.CreateJob(token, submit));
            Assert.Equal(ServiceCallOutcome.Success, created.Outcome);
            string jobId = created.Data;
            // Each call after CreateJob passes a freshly made GUID string as its second argument.
            Assert.Equal(ServiceCallOutcome.Success, Outcome(proxy.SubmitJob(token, Guid.NewGuid().ToString(), jobId, submit)));
            var watch = Stopwatch.StartNew();
            JobState state;
            // The loop polls every 300 ms for up to 60 seconds while the status orders below
            // Finished. The assertion after it then demands Finished exactly, not a later status.
            while ((state = Serializer.DeserializeWebResult<JobState>(proxy.GetJobStatus(token, Guid.NewGuid().ToString(), jobId)).Data).JobStatus < JobStatus.Finished
                   && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(300);
            }
            Assert.Equal(JobStatus.Finished, state.JobStatus);
            string log = proxy.GetJobLog(token, Guid.NewGuid().ToString(), jobId, new GetJobLogData().Serialize());
            Assert.Equal(ServiceCallOutcome.Success, Outcome(log));
            Assert.Contains("running: /bin/sh -c", log);

            var finalized = Serializer.DeserializeWebResult<FinalizeResult>(proxy.FinalizeJob(token, Guid.NewGuid().ToString(), jobId, new FinalizeData(JobStatus.Finished).Serialize()));
            Assert.Equal(ServiceCallOutcome.Success, finalized.Outcome);
            // The uppercased output is checked only after the job has been finalized.
            Assert.Equal("HELLO\n", File.ReadAllText(Path.Combine(dir, "out.txt")));
            Assert.Equal(ServiceCallOutcome.Success, Outcome(proxy.ReleaseJob(token, Guid.NewGuid().ToString(), jobId, new ReleaseData(true, true).Serialize())));
        }

        [Fact]
        public void WrongCredentialsAndUnknownJobGetTheCodesFailureResults()
        {
            // The submit data holds nothing but a queue name, because the token is rejected before
            // the contents are used.
            var submit = new RsmSubmitData { ConfiguredQueue = "none" }.Serialize();
            var refused = Serializer.DeserializeWebResult<string>(_f.Proxy.CreateJob("not-the-token", submit));
            Assert.Equal(ServiceCallOutcome.SecurityException, refused.Outcome);
            Assert.Contains("Security token is invalid", refused.FailureMessage);
            // An empty token gets its own message, distinct from an invalid one.
            Assert.Contains("Security token is empty", Serializer.DeserializeWebResult(_f.Proxy.GetJobs("")).FailureMessage);

            // A well-formed id of no job, and a malformed one.
            var unknown = Serializer.DeserializeWebResult(_f.Proxy.GetJobInformation(_f.Token, new Id(Guid.NewGuid().ToString("N")).PersistableId));
            Assert.Equal(ServiceCallOutcome.Failure, unknown.Outcome);
            Assert.Equal("Job was not found", unknown.FailureMessage);
            var malformed = Serializer.DeserializeWebResult(_f.Proxy.GetJobLog(_f.Token, Guid.NewGuid().ToString(), "no-such-job", new GetJobLogData().Serialize()));
            // A malformed id returns an Exception outcome rather than Failure.
            Assert.Equal(ServiceCallOutcome.Exception, malformed.Outcome);

            // The launcher refuses to start a proxy as root; with one already running for root (port files are machine-wide)
            // it checks the password instead, and that fails too.
            bool rootProxyRunning = MemoryMappedFileWrapper.GetPortAndPid(UserProxyHelper.MakePortFileName("root", "root")).Item1 != 0;
            var launch = Serializer.DeserializeWebResult<ProxyLaunchResult>(_f.Launcher.LaunchProxy(new ProxyLaunchData("root", "wrong", null).Serialize()));
            Assert.NotEqual(ServiceCallOutcome.Success, launch.Outcome);
            if (!rootProxyRunning) Assert.Contains("UserProxy cannot run as root", launch.FailureMessage);
        }

        [Fact]
        public void StatusOfAnUnknownJobIsNotFound()
        {
            // Asking for the status of an unknown job succeeds with status NotFound, whereas
            // GetJobInformation returns Failure for such an id.
            var status = Serializer.DeserializeWebResult<JobState>(_f.Proxy.GetJobStatus(_f.Token, Guid.NewGuid().ToString(), new Id(Guid.NewGuid().ToString("N")).PersistableId));
            Assert.Equal(ServiceCallOutcome.Success, status.Outcome);
            Assert.Equal(JobStatus.NotFound, status.Data.JobStatus);
        }
    }
}
