using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CookComputing.XmlRpc;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Launcher;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Remoting;
using Melmedex.Rsm.Web.XmlRpc;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // The portal tool (bin/Melmedex.Rsm.PortalHpc.exe) over XML-RPC: the launcher (042) answers at -url, hands out the
    // user proxy host (037, started through Config/tools/linux/rsmuserproxy for the current account) whose XML-RPC API
    // runs the jobs on the shipped local cluster type (LOCALHOST). Settings, configurations, password cache and job
    // history are the test's own. Running as root, the launcher could only check the account's password by logging
    // on (sudo su), so the launcher's own switch TokenVerification is off here.
    public class PortalHpcTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh class instance under xUnit, so every test has its own root;
        /// Dispose removes it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "portalhpc" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The three ports are picked once per instance so that user.config, the submit URLs and
        /// the proxy's launch arguments all name the same ports.
        /// </summary>
        private readonly int _port = FreePort(), _launcherXmlRpcPort = FreePort(), _proxyXmlRpcPort = FreePort();

        public PortalHpcTests()
        {
            Directory.CreateDirectory(_root);
            // Start points the AWP root at _root/install, so this is where the tools look for
            // CPython; the file is a wrapper that runs python3 with every argument passed through.
            string python = Path.Combine(_root, "install", PathHelper.GetCPythonPathUnderAwpRoot(CommandPlatform.Linux_x86_64));
            Directory.CreateDirectory(Path.GetDirectoryName(python));
            File.WriteAllText(python, "#!/bin/sh\nexec python3 \"$@\"\n");
            // WaitForExit makes sure the execute bit is set before any child process can run the
            // file.
            Process.Start("chmod", "+x " + python).WaitForExit();
            Directory.CreateDirectory(Path.Combine(_root, "install", "RSM", "Config", "scripts"));
            File.Copy(Path.Combine(ApplicationConfiguration.RsmScriptsDirectoryPath, "ClusterJobs.py"), Path.Combine(_root, "install", "RSM", "Config", "scripts", "ClusterJobs.py"));
            // The launcher's remoting port, its XML-RPC port, the log folders and the password
            // cache all point into _root. Children read this file through
            // MELMEDEX_RSM_APPSETTINGS_USERFILE, which Start sets.
            File.WriteAllText(Path.Combine(_root, "user.config"), "<configuration>"
                + "<appSettings name=\"LauncherService\"><add key=\"Port\" value=\"" + _port + "\" /><add key=\"LauncherXmlRpcPort\" value=\"" + _launcherXmlRpcPort
                + "\" /><add key=\"TokenVerification\" value=\"false\" /><add key=\"ServiceLogDirectory\" value=\"" + _root + "\" /></appSettings>"
                + "<appSettings name=\"UserProxy\"><add key=\"ServiceLogDirectory\" value=\"" + _root + "\" /></appSettings>"
                + "<appSettings name=\"JobManagement\"><add key=\"ClientPasswordCachingDirectory\" value=\"" + Path.Combine(_root, "creds") + "\" /></appSettings></configuration>");
            // A CUSTOM cluster type with keyword LOCALHOST selects the shipped local cluster type
            // named in the class comment.
            var config = ConfigurationTools.CreateBasicLocalhostClusterConfiguration("portalq", ClusterType.CUSTOM, null);
            config.CustomKeyword = "LOCALHOST";
            // This must resolve to the same versioned folder that children find through
            // ConfigurationDirectoryOverrideVariable, which Start sets to _root/config.
            var configs = new ConfigurationManager(AppSettingsConstants.GetConfigurationDirectoryByVersion(Path.Combine(_root, "config"), new VersionInfo().VersionString));
            configs.AddConfiguration(config, true);
            configs.AddQueue("portalq", "portalq", "local");
            configs.Save();
        }

        public void Dispose()
        {
            // An IOException is ignored so a file still held by a child process does not fail a
            // test whose asserts already passed.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static string Bin => Path.GetDirectoryName(typeof(HostController).Assembly.Location);

        /// <summary>
        /// Every child gets the same overrides, so it sees only this test's settings,
        /// configurations, history and install. With capture set, the caller has to read standard
        /// output.
        /// </summary>
        private Process Start(string program, string args, bool capture = false)
        {
            var info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = capture, WorkingDirectory = _root };
            // MONO_IOMAP=all lets Mono resolve paths with mismatched case or backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MELMEDEX_RSM_APPSETTINGS_USERFILE"] = Path.Combine(_root, "user.config");
            info.EnvironmentVariables[AppSettingsConstants.ConfigurationDirectoryOverrideVariable] = Path.Combine(_root, "config");
            info.EnvironmentVariables[AppSettingsConstants.JobHistoryDirectoryOverrideVariable] = Path.Combine(_root, "history");
            info.EnvironmentVariables[ApplicationConfiguration.AwpRootEnvironmentVariableName] = Path.Combine(_root, "install");
            return Process.Start(info);
        }

        private Tuple<int, string> Tool(params string[] args) => Run("Melmedex.Rsm.PortalHpc.exe", args);

        private Tuple<int, string> Run(string program, params string[] args)
        {
            // Each argument is quoted and its inner quotes are escaped, so a path with spaces
            // stays one argument; for example a"b becomes "a\"b".
            var quoted = Array.ConvertAll(args, a => "\"" + a.Replace("\"", "\\\"") + "\"");
            using (var process = Start("mono", "\"" + Path.Combine(Bin, program) + "\" " + string.Join(" ", quoted), true))
            {
                // Output is read to the end before waiting; a child blocked on a full pipe would
                // otherwise never exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        // Exit codes of a tool that did its work: 0, or 134 where Mono aborted in its thread shutdown afterwards.
        private static readonly int[] Done = { 0, 134 };

        /// <summary>
        /// The command goes inside a double-quoted -c argument in XML, so it must not contain
        /// double quotes, '&lt;' or '&amp;'.
        /// </summary>
        private string Submit(string dir, string command)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "commands.xml"), "<commands version=\"2\" name=\"job\"><command name=\"solve\"><application><app>/bin/sh</app></application>"
                + "<arguments><arg>-c \"" + command + "\"</arg></arguments></command></commands>");
            var submitted = Tool("submit", "-xmlrpc", "-url", "http://127.0.0.1:" + _launcherXmlRpcPort, "-dir", dir, "-queue", "portalq", "-rq", "portalq", "-jobname", "solve");
            Assert.True(Array.IndexOf(Done, submitted.Item1) >= 0 && submitted.Item2.Contains("RSM_HPC_JOBID="), submitted.Item2);
            // Multiline lets ^ and $ match each line. $ matches before \n, so a CRLF line keeps
            // its \r until TrimEnd removes it.
            return Regex.Match(submitted.Item2, "^RSM_HPC_JOBID=(.*)$", RegexOptions.Multiline).Groups[1].Value.TrimEnd('\r');
        }

        /// <summary>
        /// Only the output is returned; the exit code of a status call is never checked.
        /// </summary>
        private string Status(string id) => Tool("status", "-xmlrpc", "-url", "http://127.0.0.1:" + _launcherXmlRpcPort, "-id", id, "-rq", "portalq").Item2;

        [Fact]
        public void JobIsSubmittedFollowedReleasedAndCancelledAndQueuesListed()
        {
            string primary = IdentityHelper.CurrentIdentity;
            using (var launcher = Start("mono", "\"" + Path.Combine(Bin, "MisaLix.Launcher.exe") + "\" -console"))
            using (var proxy = Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Config", "tools", "linux", "rsmuserproxy"), UserProxyHelper.FormatUserProxyLaunchArgs(0, primary, _proxyXmlRpcPort)))
            {
                try
                {
                    string portFile = UserProxyHelper.MakePortFileName(primary, primary);
                    // Waits up to 100 × 300 ms = 30 s for both ports and for a nonzero port in the
                    // proxy's port file. The loop does not assert, so a timeout only shows up in
                    // the later calls.
                    for (int i = 0; i < 100 && !(Listening(_launcherXmlRpcPort) && Listening(_proxyXmlRpcPort) && MemoryMappedFileWrapper.GetPortAndPid(portFile).Item1 != 0); i++) Thread.Sleep(300);
                    // The tool reads the account for the RSM queue's configuration from the password cache.
                    var api = XmlRpcProxyGen.Create<IProxyXmlRpcClient>();
                    api.Url = ProxyXmlRpc.FormatServiceAddress("127.0.0.1", _proxyXmlRpcPort, false);
                    api.XmlEncoding = Encoding.UTF8;
                    // The proxy answers with JSON; "Data":true means the password was cached for
                    // portalq.
                    Assert.Contains("\"Data\":true", api.CacheCredentials(primary, "secret", "[\"portalq\"]"));

                    var queues = Tool("queues", "-xmlrpc", "-url", "http://127.0.0.1:" + _launcherXmlRpcPort);
                    Assert.Equal(0, queues.Item1);
                    Assert.Matches("======\\s+Local\\s+portalq\\s+\\*", queues.Item2);

                    string dir = Path.Combine(_root, "job1");
                    string id = Submit(dir, "echo solved > out.txt");
                    string status = "";
                    // At most 8 polls, with no sleep in between; each poll starts a new mono
                    // process and so takes its own time.
                    for (int i = 0; i < 8 && !status.Contains("<Finished>") && !status.Contains("<Failed>"); i++) status = Status(id);
                    Assert.True(status.Contains("<Finished>"), status);
                    Assert.Equal("solved", File.ReadAllText(Path.Combine(dir, "out.txt")).Trim());
                    Assert.Contains(Tool("release", "-xmlrpc", "-url", "http://127.0.0.1:" + _launcherXmlRpcPort, "-id", id, "-rq", "portalq").Item1, Done);

                    // With sleep 60 the job is still running when cancel arrives; a missing
                    // out.txt shows it was stopped before the echo.
                    id = Submit(Path.Combine(_root, "job2"), "sleep 60; echo late > out.txt");
                    Assert.Contains(Tool("cancel", "-xmlrpc", "-url", "http://127.0.0.1:" + _launcherXmlRpcPort, "-id", id, "-rq", "portalq").Item1, Done);
                    // Checked once, with no polling, so the cancel must have left the job Failed
                    // by the time the tool exits.
                    Assert.Contains("<Failed>", Status(id));
                    Assert.False(File.Exists(Path.Combine(_root, "job2", "out.txt")));

                    // rsm's XML-RPC architecture lists the jobs that the client library put in the proxy, not the portal tool's.
                    string clientDir = Directory.CreateDirectory(Path.Combine(_root, "job3")).FullName;
                    File.WriteAllText(Path.Combine(clientDir, "GenericJob.xml"), "<jobTemplate><outputs><file>out.txt</file></outputs></jobTemplate>");
                    // This job goes in through the launcher's XML-RPC endpoint (/LauncherService/)
                    // as the current account, which is how it ends up in the proxy that rsm.exe
                    // lists.
                    var job = (IInteractionClientAdvanced)SubmissionFactory.CreateAuto(RequirementsAdvanced.CreateXmlRpc("http://127.0.0.1:" + _launcherXmlRpcPort + "/LauncherService/", primary))
                        .CreateSubmissionClient(new ClientJobEvents()).SubmitAndWait(new JobDestinationDefinition("portalq"), new JobDataDefinition("client", "generic", clientDir),
                            new JobFileHandlingDefinition(false, false), new CommandDefinition("solve", "cmd.exe", "/bin/sh", "-c \"echo client > out.txt\""));
                    Assert.True(job.WaitForCompletion().Successful);
                    var listed = Run("rsm.exe", "job", "list", "-arch", "XmlRpc");
                    Assert.True(Array.IndexOf(Done, listed.Item1) >= 0 && listed.Item2.Contains(job.PersistableId.ToPersistableFormat()), listed.Item2);
                    Assert.Contains("Status: Finished", Run("rsm.exe", "job", "status", "-arch", "XmlRpc").Item2);
                    // After deleteAll the list must be empty, so the proxy holds no other jobs.
                    Assert.Contains(Run("rsm.exe", "job", "deleteAll", "-arch", "XmlRpc").Item1, Done);
                    Assert.Contains("No jobs found.", Run("rsm.exe", "job", "list", "-arch", "XmlRpc").Item2);
                }
                finally
                {
                    // The proxy is shut down first, then the launcher through its remoting port
                    // (_port, not the XML-RPC port). Each process gets 30 s to exit before it is
                    // killed.
                    using (var proxyLauncher = new ProxyLauncher(primary, primary)) proxyLauncher.ShutdownProxy();
                    RemotingUtilities.StopLauncher("localhost:" + _port);
                    if (!proxy.WaitForExit(30000)) proxy.Kill();
                    if (!launcher.WaitForExit(30000)) launcher.Kill();
                }
            }
        }

        [Fact]
        public void UnknownRsmQueueAndMissingUrlFail()
        {
            // No launcher is started in this test, so the failure has to come from the queue
            // lookup before any connection is made.
            var unknown = Tool("status", "-xmlrpc", "-url", "http://127.0.0.1:" + _launcherXmlRpcPort, "-id", "job", "-rq", "noqueue");
            Assert.Equal(1, unknown.Item1);
            Assert.Contains("Queue noqueue not found", unknown.Item2);
            // Without -url the tool must fail with exit code 1 before it reaches any host.
            var noUrl = Tool("cancel", "-xmlrpc", "-id", "job", "-rq", "portalq");
            Assert.Equal(1, noUrl.Item1);
            Assert.Contains("URL not defined", noUrl.Item2);
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port. The listener is stopped so a child
        /// process can bind the port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// True as soon as a TCP connection to the port succeeds.
        /// </summary>
        private static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
