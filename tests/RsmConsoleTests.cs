/*
 * Drives the rsm.exe console end to end by starting it under mono in child processes, then
 * checking exit codes, console text and the files it writes. Each test instance builds a temp root
 * holding a settings folder, and optional fake tools under bin. The settings folder holds a copy
 * of the shipped settings file, redirected to temp configuration and password directories. Rsm
 * points HOME and the settings override variable at that root, so commands see only this state.
 * The job test passes testSettings false, so rsm shares the configurations and job history of the
 * in-process client. Dispose removes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // rsm.exe as started from bin/, with its settings file (MELMEDEX_RSM_APPSETTINGS_DIR/v<version>)
    // a copy of the shipped one whose configuration and password directories are in a temp folder.
    [Collection("ClusterIntegration")]
    public class RsmConsoleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds the class anew for each test, so every test gets its own root and
        /// everything it writes lives under it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "rsmconsole" + Guid.NewGuid().ToString("N"));
        private readonly string _settingsFile;

        public RsmConsoleTests()
        {
            // The folder is named after the running version so rsm.exe finds the file under
            // v<version>; the returned FullName is that version folder.
            string version = Directory.CreateDirectory(Path.Combine(_root, "settings", "v" + new VersionInfo().VersionString)).FullName;
            _settingsFile = Path.Combine(version, "MisaLix.AppSettings.config");
            // Each Replace only takes effect where the shipped file has the key with an empty
            // value; otherwise the copy keeps the shipped directory.
            File.WriteAllText(_settingsFile, ShippedSettings()
                .Replace("key=\"ConfigurationDirectory\" value=\"\"", "key=\"ConfigurationDirectory\" value=\"" + Path.Combine(_root, "cfg") + "\"")
                .Replace("key=\"ClientPasswordCachingDirectory\" value=\"\"", "key=\"ClientPasswordCachingDirectory\" value=\"" + Path.Combine(_root, "pw") + "\""));
        }

        public void Dispose()
        {
            // IOException is swallowed so a file still held by a child process does not fail the
            // test during cleanup.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static string ShippedSettings()
        {
            // The shipped file is taken from a Config folder two levels above the test binaries.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "Config", "MisaLix.AppSettings.config"));
        }

        // Runs rsm.exe; asUser runs it as "nobody" (as root) on a terminal (script), which the password prompt reads.
        // testSettings false keeps this process's settings (and so its configurations and job history).
        private (int code, string output) Rsm(string args, bool asUser = false, string password = null, bool testSettings = true)
        {
            // The whole mono command is wrapped in double quotes so it reaches sh -c or script -c
            // as one argument, with the exe path single-quoted inside it.
            string rsm = "\"mono '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rsm.exe") + "' " + args + "\"";
            // A root caller goes through setpriv with the given --reuid/--regid and no groups
            // before script; others run script directly. script -qec gives the child a terminal,
            // passes back its exit code and discards the transcript to /dev/null.
            ProcessStartInfo info = asUser
                ? new ProcessStartInfo(Environment.UserName == "root" ? "setpriv" : "script",
                    (Environment.UserName == "root" ? "--reuid=65534 --regid=65534 --clear-groups script " : "") + "-qec " + rsm + " /dev/null")
                : new ProcessStartInfo("sh", "-c " + rsm);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = info.RedirectStandardInput = true;
            // MONO_IOMAP=all has Mono tolerate case and separator differences in paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Prepending the root's bin folder lets a test put a script in place of a system tool,
            // as the netsh test does.
            info.EnvironmentVariables["PATH"] = Path.Combine(_root, "bin") + ":" + info.EnvironmentVariables["PATH"];
            if (testSettings)
            {
                // HOME and the override both point into the root, so rsm reads the redirected copy
                // instead of this account's own settings.
                info.EnvironmentVariables["HOME"] = _root;
                info.EnvironmentVariables["MELMEDEX_RSM_APPSETTINGS_DIR"] = Path.Combine(_root, "settings");
            }
            using (var process = Process.Start(info))
            {
                // stderr is drained in the background so the child cannot stall on a full stderr
                // pipe while stdout is read synchronously.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = "";
                if (password != null)
                {
                    string line;
                    // Lines are collected until the prompt appears; the prompt line itself is
                    // dropped. The password then goes in with a carriage return, as Enter on a
                    // terminal. If output ends before any prompt, the password is still written.
                    while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Enter password:"))
                        output += line + "\n";
                    process.StandardInput.Write(password + "\r");
                    process.StandardInput.Flush();
                }
                output += process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // stderr is appended after stdout, so assertions see both streams but not their
                // interleaving.
                return (process.ExitCode, output + error.Result);
            }
        }

        [Fact]
        public void ConfigCreatesAConfigurationWithAQueueListsShowsAndDeletesIt()
        {
            // With -rq, the create also makes a queue named fast; with no -cq the cluster queue
            // shows as local in the "name [configuration, cluster queue]" form.
            var created = Rsm("config create ARC -name mycluster -rq fast -p lin");
            Assert.Equal(0, created.code);
            Assert.Contains("fast [mycluster, local]", created.output);
            Assert.Equal(0, Rsm("config create queue -n slow -cc mycluster -cq night").code);

            var list = Rsm("config list");
            Assert.Contains("slow [mycluster, night]", list.output);
            Assert.Contains("    mycluster", list.output);
            // -cc narrows the listing to one configuration, printed as XML.
            Assert.Contains("<type>ARC</type>", Rsm("config list -cc mycluster").output);

            Assert.Equal(0, Rsm("config delete -rq slow").code);
            Assert.Equal(0, Rsm("config delete -rq fast -cc mycluster").code);
            // After both deletions nothing mentions mycluster, while the default Local queue on
            // localhost remains.
            list = Rsm("config list");
            Assert.DoesNotContain("mycluster", list.output);
            Assert.Contains("Local [localhost, local]", list.output);
            // With no -name, the configuration takes the cluster type's name and leaves localhost as it is.
            Assert.Contains("normal [LSF, normal]", Rsm("config create LSF -cq normal -p lin").output);
            Assert.Contains("Local [localhost, local]", Rsm("config list").output);
        }

        [Fact]
        public void AppSettingsGetsAndSetsASettingInTheFile()
        {
            // Lines are trimmed and compared whole, so 9160 must stand alone on a line of the
            // output.
            Assert.Contains("9160", Rsm("appsettings get LauncherService Port").output.Split('\n').Select(line => line.Trim()));
            Assert.Equal(0, Rsm("appsettings set LauncherService Port 9260").code);
            Assert.Contains("<add key=\"Port\" value=\"9260\" />", File.ReadAllText(_settingsFile));
            // Setting a value leaves a .original copy beside the file.
            Assert.True(File.Exists(_settingsFile + ".original"));

            var unknown = Rsm("appsettings get LauncherService NoSuchSetting");
            Assert.Equal(1, unknown.code);
            Assert.Contains("could not be found", unknown.output);
        }

        [Fact]
        public void CredsCachesAPasswordForAConfigurationListsAndClearsIt()
        {
            // Administrator accounts (root) may not cache passwords: the commands run as nobody.
            Directory.CreateDirectory(Path.Combine(_root, "pw"));
            // The root belongs to the test account; opening it to everyone lets rsm running under
            // the other account read the settings and write the password cache.
            Process.Start("chmod", "-R a+rwX \"" + _root + "\"").WaitForExit();
            // Caching writes exactly one file into the pw folder that the settings copy points to.
            var cached = Rsm("creds cache -rq Local", true, "secret");
            Assert.Equal(0, cached.code);
            Assert.Single(Directory.GetFiles(Path.Combine(_root, "pw")));

            var list = Rsm("creds list", true);
            Assert.Contains("resolve to these destinations:", list.output);
            Assert.Contains("    localhost", list.output);
            // The queue's entry: the password cache keeps it under the queue's cluster configuration.
            var forQueue = Rsm("creds list -rq Local", true);
            Assert.Equal(0, forQueue.code);
            Assert.Contains("Credentials cached for Cluster Configuration localhost as:", forQueue.output);

            // The account to clear is the one the commands ran under: nobody when the tests run as
            // root, otherwise the current user.
            Assert.Equal(0, Rsm("creds clear -a " + (Environment.UserName == "root" ? "nobody" : Environment.UserName), true).code);
            Assert.Contains("No credentials cached.", Rsm("creds list", true).output);
            // -all clears every account's entries.
            Assert.Equal(0, Rsm("creds cache -rq Local", true, "secret").code);
            Assert.Equal(0, Rsm("creds clear -all", true).code);
            Assert.Contains("No credentials cached.", Rsm("creds list", true).output);
        }

        [Fact]
        public void MigrationCopiesChangedSettingsFromTheOlderSettingsFile()
        {
            // Version 180 keeps its settings file in the override folder itself, not in v180/.
            File.WriteAllText(Path.Combine(_root, "settings", "MisaLix.AppSettings.config"), File.ReadAllText(_settingsFile)
                .Replace("key=\"Port\" value=\"9160\"", "key=\"Port\" value=\"9460\""));
            // -v180 picks the older file in the override root, where only Port differs (9460). The
            // one changed value is counted and written into the current version's file.
            var migrated = Rsm("migration settings -v180 -silent");
            Assert.Equal(0, migrated.code);
            Assert.Contains("1 settings to migrate.", migrated.output);
            Assert.Contains("<add key=\"Port\" value=\"9460\" />", File.ReadAllText(_settingsFile));
        }

        [Fact]
        public void BadArgumentsPrintTheReasonAndUsageAndReturnOne()
        {
            // A parse failure prints the reason and the usage and returns 1.
            var unknown = Rsm("-bogus");
            Assert.Equal(1, unknown.code);
            Assert.Contains("Usage: rsm.exe xmlrpc|config|appsettings|creds|migration", unknown.output);

            // Without -cq the LSF create is refused with exit code 1.
            var noQueue = Rsm("config create LSF -name lsf -p lin");
            Assert.Equal(1, noQueue.code);
            Assert.Contains("Cluster Queue not provided", noQueue.output);

            // Only the message is checked here, not the exit code.
            Assert.Contains("Version option must be specified.", Rsm("migration settings").output);
        }

        [Fact]
        public void JobStatusFollowsAClientSubmittedJobToItsEndReportsItAndCancelAbortsAnother()
        {
            // rsm job has no submit: jobs go in through the client (native, in-process job manager) to a local queue,
            // and rsm reads the same configurations and job history (this process's settings).
            Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName, ClusterOperationsTests.CreateInstall());
            // A unique queue name avoids clashes in the shared configuration store; AddLocalQueue
            // returns the configuration that RemoveLocalQueue needs later.
            string queue = "rsm029q_" + Guid.NewGuid().ToString("N");
            ClusterConfiguration config = JobManagementTests.AddLocalQueue(queue);
            // Submit writes a job folder whose template names a.txt and b.txt as inputs and
            // out.txt as output. It submits the shell command through the client to the local
            // queue. It then saves the persistable id in <name>.jobId for the -file options of
            // report and cancel.
            string Submit(string name, string command)
            {
                string dir = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
                File.WriteAllText(Path.Combine(dir, "GenericJob.xml"),
                    "<jobTemplate><inputs><file>a.txt</file><file>b.txt</file></inputs><outputs><file>out.txt</file></outputs></jobTemplate>");
                File.WriteAllText(Path.Combine(dir, "a.txt"), "one\n");
                File.WriteAllText(Path.Combine(dir, "b.txt"), "two\n");
                IInteractionClient job = SubmissionFactory.CreateAuto(Requirements.CreateRsm()).CreateSubmissionClient(new ClientJobEvents())
                    .SubmitAndWait(new JobDestinationDefinition(queue), new JobDataDefinition(name, "generic", dir),
                        new JobFileHandlingDefinition(false, false), new CommandDefinition("solve", "cmd.exe", "/bin/sh", "-c \"" + command + "\""));
                File.WriteAllText(Path.Combine(_root, name + ".jobId"), job.PersistableId.ToPersistableFormat());
                return job.PersistableId.ToPersistableFormat();
            }
            // Status finds the trimmed line equal to the id and returns the next line, which the
            // asserts expect to read "Status: ...". If the id is absent, IndexOf gives -1 and the
            // first line comes back.
            string Status(string id)
            {
                string[] lines = Rsm("job status", testSettings: false).output.Split('\n').Select(line => line.Trim()).ToArray();
                return lines[Array.IndexOf(lines, id) + 1];
            }
            try
            {
                // This job sleeps 2 seconds and joins its inputs; the other sleeps 60 seconds, so
                // it is still running when cancelled.
                string finished = Submit("finished", "sleep 2; cat a.txt b.txt > out.txt");
                string cancelled = Submit("cancelled", "sleep 60; echo late > out.txt");
                // The job history reaches the file rsm reads a little after the submit.
                var deadline = DateTime.Now.AddSeconds(60);
                while (!Rsm("job list", testSettings: false).output.Contains(finished) && DateTime.Now < deadline) Thread.Sleep(500);
                // The list poll and the status poll share one 60-second deadline before their
                // asserts.
                Assert.Contains(finished, Rsm("job list", testSettings: false).output);
                while (Status(finished) != "Status: Finished" && DateTime.Now < deadline) Thread.Sleep(500);
                Assert.Equal("Status: Finished", Status(finished));
                // out.txt holding both inputs in order shows the command ran in the job folder
                // with its inputs.
                Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(_root, "finished", "out.txt")));

                // The report lands in the -saveTo folder, named after the job with the -format
                // extension.
                var report = Rsm("job report -file " + Path.Combine(_root, "finished.jobId") + " -format txt -saveTo " + Path.Combine(_root, "reports"), testSettings: false);
                Assert.Equal(0, report.code);
                Assert.Contains("Job Name: finished", File.ReadAllText(Path.Combine(_root, "reports", "finished.txt")));

                // -wait holds the command until the cancel completes, up to 60000 ms, so the
                // status can be read straight after.
                var cancel = Rsm("job cancel -file " + Path.Combine(_root, "cancelled.jobId") + " -wait -timeout 60000", testSettings: false);
                Assert.Equal(0, cancel.code);
                // The job manager records an abort (as opposed to an interrupt) as Failed.
                Assert.Equal("Status: Failed", Status(cancelled));
                // The sleep was cut short, so the echo never wrote out.txt.
                Assert.False(File.Exists(Path.Combine(_root, "cancelled", "out.txt")));
            }
            finally
            {
                // The queue is removed even when an assertion fails.
                JobManagementTests.RemoveLocalQueue(queue, config);
            }
        }

        [Fact]
        public void StopLauncherStopsALauncherRunningOnTheConfiguredPort()
        {
            // Two free ports go into the settings copy so this launcher does not collide with
            // anything on the shipped ports.
            int port = LauncherTests.FreePort(), xmlRpcPort = LauncherTests.FreePort();
            File.WriteAllText(_settingsFile, File.ReadAllText(_settingsFile).Replace("key=\"Port\" value=\"9160\"", "key=\"Port\" value=\"" + port + "\"")
                .Replace("key=\"LauncherXmlRpcPort\" value=\"9161\"", "key=\"LauncherXmlRpcPort\" value=\"" + xmlRpcPort + "\""));
            // The launcher runs in console mode with the same HOME and settings override that Rsm
            // sets, so rsm -stop reads the same port.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MisaLix.Launcher.exe") + "\" -console")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["HOME"] = _root;
            info.EnvironmentVariables["MELMEDEX_RSM_APPSETTINGS_DIR"] = Path.Combine(_root, "settings");
            using (var launcher = Process.Start(info))
            {
                try
                {
                    var deadline = DateTime.Now.AddSeconds(30);
                    while (!LauncherTests.Listening(port) && DateTime.Now < deadline && !launcher.HasExited) Thread.Sleep(200);
                    // The wait ends early if the launcher exits or the deadline passes; the stop
                    // is sent either way and the asserts report what happened.
                    var stop = Rsm("-stop launcher");
                    Assert.Contains("Stop request sent to RSM Launcher on localhost:" + port, stop.output);
                    Assert.True(launcher.WaitForExit(30000), "launcher did not end");
                    Assert.Equal(0, launcher.ExitCode);
                    // Once the launcher has exited, nothing listens on the XML-RPC port.
                    Assert.False(LauncherTests.Listening(xmlRpcPort));
                }
                finally
                {
                    // Kills the launcher only when an assertion stopped the test before it exited.
                    if (!launcher.HasExited) launcher.Kill();
                }
            }
            // With the launcher gone, a second stop reports that the host cannot be reached.
            Assert.Contains("ERROR: Host not running, or could not be reached.", Rsm("-stop launcher").output);
        }

        [Fact]
        public void XmlRpcShowsAndAddsUrlReservationsThroughNetsh()
        {
            // netsh is a Windows tool and the command has no other branch: a script in its place prints netsh's listing.
            string netsh = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName, "netsh");
            // The script echoes its own arguments to stderr, which Rsm appends to the output. It
            // prints two reservations on stdout: port 9300 under UserProxy, and port 80 under
            // another path.
            File.WriteAllText(netsh, "#!/bin/sh\necho \"netsh $*\" >&2\ncat <<EOF\n" +
                "    Reserved URL            : http://+:9300/UserProxy/\n        User: Everyone\n\n" +
                "    Reserved URL            : http://+:80/Temporary_Listen_Addresses/\nEOF\n");
            // The script has to be executable to be run from PATH.
            Process.Start("chmod", "+x \"" + netsh + "\"").WaitForExit();

            var ports = Rsm("xmlrpc show -portsOnly");
            Assert.Equal(0, ports.code);
            // [INFO] log lines are skipped; the first other line has to be 9300 alone.
            Assert.Equal("9300", ports.output.Split('\n').First(line => !line.Contains("[INFO]")).Trim());
            var added = Rsm("xmlrpc add -port 9301 -user bob -https");
            // The echoed netsh call shows the https scheme, the port, the UserProxy path and the
            // user as given.
            Assert.Contains("netsh http add urlacl url=\"https://+:9301/UserProxy\" user=\"bob\"", added.output);

            var noPort = Rsm("xmlrpc del");
            Assert.Equal(1, noPort.code);
            // del without -port fails with 1 and names the missing port.
            Assert.Contains("Port number not provided", noPort.output);
        }

        [Fact]
        public void PortalOpenAddsAPortalConfigurationForTheUrlAndRefusesOtherConfigurations()
        {
            Directory.CreateDirectory(Path.Combine(_root, "pw"));
            // Opened to all accounts for the same reason as in the creds test, since this command
            // also runs through the password prompt.
            Process.Start("chmod", "-R a+rwX \"" + _root + "\"").WaitForExit();
            // The configuration is added; opening the connection needs the portal's client library, which is not installed.
            var opened = Rsm("portal open -u http://127.0.0.1:9 -w ws1 -a me", true, "secret");
            // The command returns 1 after the configuration is stored, so the listing shows it as
            // "workspace @ host:port".
            Assert.Equal(1, opened.code);
            Assert.Contains("The expected EKM dll does not exist", opened.output);
            Assert.Contains("    ws1 @ 127.0.0.1:9", Rsm("config list").output);

            var other = Rsm("portal open -cn localhost");
            // localhost is not a portal configuration, so portal open refuses it with 1.
            Assert.Equal(1, other.code);
            Assert.Contains("Configured Queue needs to belong to a portal configuration.", other.output);
        }
    }
}
