/*
 * Exercises the utilities library against real files, sockets, remoting, child processes and
 * environment variables. The static constructor must run before any test: it copies the installed
 * settings file with two test sections added, points the location override variable at a temp
 * root, and merges those sections into the process-wide configuration that the logging and
 * settings tests then read. The tests cover typed settings reads and write-back, locale and
 * message formatting, service logging with old-log cleanup, job log XML and reports, object
 * exchange over a loopback socket, remoting host control, the password database with backup
 * recovery, a credential tool run through reflection, and Python literal parsing with XML round
 * trips. Tests that change environment variables or static logging state reset them before they
 * return.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Logon;
using Melmedex.Rsm.Utilities.PythonUtils;
using Melmedex.Rsm.Utilities.Remoting;
using Xunit;
using CommUtilities = Melmedex.Rsm.Utilities.Communication.Utilities;

namespace Melmedex.Rsm.Tests
{
    public class UtilitiesTests
    {
        // The settings file (MELMEDEX_RSM_APPSETTINGS_DIR: the shipped Config file plus test sections) lies under a temp root.
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "rsmutil" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The version string chooses both the installed settings path and the versioned folder
        /// that the copied settings file goes into.
        /// </summary>
        private static readonly string Version = new VersionInfo().VersionString;
        /// <summary>
        /// The copied settings start from this file's text, so it must exist for the static
        /// constructor to succeed.
        /// </summary>
        private static readonly string Installed = ApplicationSettingsConfiguration.ApplicationSettingsFilePath(Version, true);
        private static readonly string SettingsFile;

        static UtilitiesTests()
        {
            // When the version string is "180", the file goes straight into Root. Otherwise it
            // goes into Root/v<version>; for example, version "182" gives Root/v182. The first
            // test expects the override lookup to resolve to this layout.
            string dir = Version == "180" ? Root : Path.Combine(Root, "v" + Version);
            Directory.CreateDirectory(dir);
            SettingsFile = Path.Combine(dir, ApplicationSettingsConfiguration.RsmAppSettingsConfigFileName);
            // The closing configuration tag is replaced by the two sections followed by the tag
            // again, so the sections become the last children. UtilitiesTest holds the log
            // settings, a level and a ratio. UtilitiesTestOff disables service logging and has an
            // empty directory.
            File.WriteAllText(SettingsFile, File.ReadAllText(Installed).Replace("</configuration>",
                Section("UtilitiesTest", "ServiceLogEnabled=true", "ServiceLogDirectory=" + Path.Combine(Root, "logs"), "ServiceLogCleanupAgeDays=2",
                    "Level=WARN", "Ratio=1.5") +
                Section("UtilitiesTestOff", "ServiceLogEnabled=false", "ServiceLogDirectory=") + "</configuration>"));
            // SystemConfigSettingsFilePath resolves through this variable, so it must name Root
            // before any test reads settings.
            Environment.SetEnvironmentVariable(ApplicationSettingsConfiguration.LocationOverrideVariableName, Root);
            // Loaded once per process (maybe already from the installed file): the test sections are merged in.
            ApplicationConfiguration.AppSettingsConfiguration.Combine(new ApplicationSettingsConfiguration(SettingsFile));
        }

        /// <summary>
        /// Each "key=value" string is split at its first '=' only. "ServiceLogDirectory=" therefore
        /// gives an empty value, and ("S", "a=b=c") gives &lt;appSettings name="S"&gt;&lt;add
        /// key="a" value="b=c" /&gt;&lt;/appSettings&gt;. Values go into the attribute as they are,
        /// so they must not hold quotes or angle brackets.
        /// </summary>
        private static string Section(string name, params string[] pairs) =>
            "<appSettings name=\"" + name + "\">" + string.Concat(pairs.Select(p => p.Split(new[] { '=' }, 2))
                .Select(kv => "<add key=\"" + kv[0] + "\" value=\"" + kv[1] + "\" />")) + "</appSettings>";

        [Fact]
        public void SettingsFileIsReadTypedAndWrittenBack()
        {
            Assert.Equal(SettingsFile, ApplicationSettingsConfiguration.SystemConfigSettingsFilePath);
            // A directory with no settings file in it makes the lookup fall back to the installed
            // path. The next lines check this and then point the variable back at Root.
            Environment.SetEnvironmentVariable(ApplicationSettingsConfiguration.LocationOverrideVariableName, Path.Combine(Root, "none"));
            Assert.Equal(Installed, ApplicationSettingsConfiguration.SystemConfigSettingsFilePath);
            Environment.SetEnvironmentVariable(ApplicationSettingsConfiguration.LocationOverrideVariableName, Root);

            var settings = ApplicationConfiguration.AppSettingsConfiguration;
            var test = settings["UtilitiesTest"];
            Assert.Equal(9160, ApplicationConfiguration.LauncherPort);
            Assert.Equal(LogLevel.WARN, test.Get<LogLevel>("Level"));
            Assert.Equal(1.5, test.Get<double>("Ratio"));
            // TryGet falls back to its default when the key is missing and also when the stored
            // text does not convert. "Missing" gives 7, and "Level" holds "WARN", which is not an
            // int, so it gives 3; the sum is 10.
            Assert.Equal(7 + 3, test.TryGet("Missing", 7) + test.TryGet("Level", 3));
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => test.Get<int>("Missing"));
            // "1.5" exists but does not parse as an int, so Get throws here, whereas TryGet
            // returns the default.
            Assert.Throws<FormatException>(() => test.Get<int>("Ratio"));
            // GetSection returns null, not an exception, for a name that no section in the file
            // has.
            Assert.Null(settings.GetSection("global"));
            // The application data directory is built from the HOME variable, a dot-folder and "v"
            // plus the version, so this assertion needs HOME to be set.
            Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".melmedex", "v" + Version), ApplicationConfiguration.MelmedexApplicationDataDirectoryPath);

            // A user file named by MELMEDEX_RSM_APPSETTINGS_USERFILE overrides values on first section read.
            string user = Path.Combine(Root, "user.config");
            // The user file repeats the UtilitiesTest section with a changed Level and a key that
            // the settings file lacks.
            File.WriteAllText(user, "<configuration>" + Section("UtilitiesTest", "Level=ERROR", "Extra=x") + "</configuration>");
            Environment.SetEnvironmentVariable("MELMEDEX_RSM_APPSETTINGS_USERFILE", user);
            // A fresh instance is needed because the user file is merged on first section read.
            // Clearing the variable right afterwards keeps later instances from picking it up.
            var merged = new ApplicationSettingsConfiguration(SettingsFile).GetSection("UtilitiesTest");
            Environment.SetEnvironmentVariable("MELMEDEX_RSM_APPSETTINGS_USERFILE", null);
            Assert.Equal(LogLevel.ERROR, merged.Get<LogLevel>("Level"));
            // The merge keeps keys that the user file lacks: Ratio is still "1.5" from the
            // settings file, while Extra comes only from the user file.
            Assert.Equal("x" + "1.5", merged.Get<string>("Extra") + merged["Ratio"]);

            // Writing goes to the same file, keeping .original and .backup copies; an unknown key changes nothing.
            Assert.True(ApplicationSetting.ModifyAppsettingValues(new[] { new ApplicationSetting("utilitiestest", "ratio", "2.5") }, true));
            Assert.True(ApplicationSetting.TryGetAppsettingValue(new ApplicationSetting("UtilitiesTest", "Ratio", null), out string value));
            Assert.Equal("2.5", value);
            // The .original copy keeps the text as it was before the first write, so it still
            // holds 1.5 after the change to 2.5.
            Assert.Contains("value=\"1.5\"", File.ReadAllText(SettingsFile + ".original"));
            Assert.False(ApplicationSetting.ModifyAppsettingValues(new[] { new ApplicationSetting("UtilitiesTest", "Nope", "1") }, false));
            // TryGetAppsettingValue returns false when the section is absent, in the same way it
            // does for a missing key.
            Assert.False(ApplicationSetting.TryGetAppsettingValue(new ApplicationSetting("NoSection", "Ratio", null), out value));
            // A fresh instance reads the file from disk, showing that 2.5 was saved rather than
            // only cached.
            Assert.Equal(2.5, new ApplicationSettingsConfiguration(SettingsFile)["UtilitiesTest"].Get<double>("Ratio"));
        }

        [Fact]
        public void LocaleComesFromUserFileAndMessagesFormat()
        {
            // The locale is read from commonfiles/language/languagesettings.txt under the
            // directory named by the root variable set next.
            string language = Directory.CreateDirectory(Path.Combine(Root, "commonfiles", "language")).FullName;
            File.WriteAllText(Path.Combine(language, "languagesettings.txt"), "locale=ja\n");
            Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName, Root);
            Assert.Equal("ja", ApplicationConfiguration.GetInstalledMelmedexLocale());
            Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName, null);
            // With the root variable cleared, no locale file is found and an empty locale comes
            // back.
            Assert.Equal("", ApplicationConfiguration.GetInstalledMelmedexLocale());
            Assert.Equal("3 of 4", Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("{0} of {1}", 3, 4));
            var utilities = typeof(LogService).Assembly;
            // With marking on, text that has no translation comes back wrapped in '#' after
            // formatting: "Job {0}" with 5 becomes "#Job 5#". Marking is switched off again so
            // that later output, such as the log test's, stays plain.
            Melmedex.Rsm.Utilities.Locale.Message.SetMarkMissingTranslations(true);
            Assert.Equal("#Job 5#", Melmedex.Rsm.Utilities.Locale.Message.Format(utilities, "Job {0}", 5));
            Melmedex.Rsm.Utilities.Locale.Message.SetMarkMissingTranslations(false);
            Assert.Equal("Job 5", Melmedex.Rsm.Utilities.Locale.Message.Format(utilities, "Job {0}", 5));
        }

        [Fact]
        public void ServiceLogGoesToFileByLevelAndOldLogsAreRemoved()
        {
            string logs = Directory.CreateDirectory(Path.Combine(Root, "logs")).FullName;
            // Log file names start with the service name followed by ServiceVersionString, and the
            // cleanup and the file search at the end both depend on that prefix.
            string prefix = "TestSvc" + new VersionInfo().ServiceVersionString;
            string old = Path.Combine(logs, prefix + "-old.log");
            File.WriteAllText(old, "old");
            // An age of three days is more than ServiceLogCleanupAgeDays=2 in UtilitiesTest, so
            // starting that log deletes this file.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
            Melmedex.Rsm.Utilities.Locale.Message.SetMarkMissingTranslations(false);
            // Started is cleared so that StartServiceLog does its work again even if logging was
            // started earlier in the process.
            LogService.Started = false;
            // UtilitiesTestOff sets ServiceLogEnabled=false, so the start returns false and leaves
            // Enabled off.
            Assert.False(ServiceLogHelper.StartServiceLog("UtilitiesTestOff", "TestSvc", null, false, false));
            Assert.False(LogService.Enabled);
            // Enabled is switched back on directly before the start with the enabled section.
            LogService.Enabled = true;
            try
            {
                // The "-x" argument ends up as the file name suffix that the "-*-x.log" pattern
                // below matches.
                Assert.True(ServiceLogHelper.StartServiceLog("UtilitiesTest", "TestSvc", "-x", false, false));
                // At INFO, the Info and Error calls are written and the Debug call is dropped.
                LogService.LogLevel = LogLevel.INFO;
                LogService.Info("started {0}", 1);
                LogService.Debug("hidden");
                // The format uses {1} with only one argument, so the logger writes an error line
                // with the raw format instead of throwing.
                LogService.Error("{1} bad format", 1);
                ((IDisposable)LogService.Logger).Dispose();
            }
            finally
            {
                // Clearing the disposed logger and Started in finally keeps later tests from
                // writing through it.
                LogService.Logger = null;
                LogService.Started = false;
            }
            Assert.False(File.Exists(old));
            // Single demands exactly one match, so the start must have created one new file.
            string log = Directory.GetFiles(logs, prefix + "-*-x.log").Single();
            string[] lines = File.ReadAllLines(log);
            // Each line is a timestamp in "yyyy-MM-dd HH:mm:ss" form, the level in brackets, and
            // then the formatted message.
            Assert.Contains(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[INFO\] started 1$"));
            Assert.DoesNotContain(lines, l => l.Contains("hidden"));
            Assert.Contains(lines, l => l.Contains("[ERROR] Error logging message: {1} bad format"));
        }

        [Fact]
        public void JobLogMessagesRoundTripXmlAndMakeReports()
        {
            // The first message sets type, source, id, a UTC timestamp and text with XML special
            // characters. The second gives only a type and text and is used to test debug
            // filtering.
            var messages = new[]
            {
                new LogMessage(LogMessageType.Error, LogMessageSource.Job, 4, new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc), "failed <x> & y"),
                new LogMessage(LogMessageType.Debug, "debug detail"),
            };
            var sw = new StringWriter();
            // SaveToXml writes child nodes into the MSG element that the caller opens. Disposing
            // the writer before ToString makes sure all of the output is flushed.
            using (var writer = new XmlTextWriter(sw))
            {
                writer.WriteStartElement("MSG");
                messages[0].SaveToXml(writer);
                writer.WriteEndElement();
            }
            var doc = new XmlDocument();
            doc.LoadXml(sw.ToString());
            var back = new LogMessage();
            back.LoadFromXml(doc.DocumentElement);
            Assert.Equal((messages[0].Timestamp, "failed <x> & y", LogMessageType.Error, LogMessageSource.Job, 4),
                (back.Timestamp, back.Message, back.Type, back.Source, back.Id));
            // Without the TYPE child, LoadFromXml throws a SerializationException, so that child
            // is required.
            doc.DocumentElement.RemoveChild(doc.DocumentElement.SelectSingleNode("TYPE"));
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => new LogMessage().LoadFromXml(doc.DocumentElement));

            var data = new JobReportData { JobName = "Job A", Status = "Failed", Submitted = DateTime.Now };
            var report = new JobReport { Type = JobReportType.Text, ShowTimestamp = false, ShowLineNumber = true };
            // ShowDebug is left unset, so the text report leaves out the debug message and shows
            // only the error.
            string text = report.SaveReportAsString(messages, data);
            Assert.Contains("Job A", text);
            // The line number is left-aligned in a nine-character field before '|': "1" followed
            // by eight spaces.
            Assert.Contains("1        |failed <x> & y", text);
            Assert.DoesNotContain("debug detail", text);
            report.Type = JobReportType.Html; report.ShowDebug = true;
            // The extension is added from the report type: the path "report" becomes
            // "report.html", which is returned.
            string file = report.SaveReportToFile(Path.Combine(Root, "report"), messages, data);
            Assert.Equal(Path.Combine(Root, "report.html"), file);
            string html = File.ReadAllText(file);
            // Error messages are rendered red and bold, and their text is HTML-escaped.
            Assert.Contains("<font color=\"#FF0000\"><b>failed &lt;x&gt; &amp; y</b></font>", html);
            Assert.Contains("debug detail", html);
        }

        /// <summary>
        /// The socket watcher calls EchoHandler to decide when the bytes received so far form a
        /// whole packet, and then to answer it with the prefix put in front of the received text.
        /// </summary>
        private sealed class EchoHandler : IPacketDataHandler<string>
        {
            public int Port { get; set; }
            /// <summary>
            /// A packet counts as complete only when its last byte is 21, the finisher value the
            /// client passes below, and VerifyPacketDataFinisher accepts it.
            /// </summary>
            public bool CheckIfDataIsFinishedAndValidated(System.Collections.Generic.IList<byte> data) =>
                data.Count > 0 && data.Last() == 21 && CommUtilities.VerifyPacketDataFinisher<ConvertibleString>(data);

            public void PerformOperationBasedOnStreamData(StreamPacketInfo info, string prefix)
            {
                var received = CommUtilities.ConstructObjectFromRawData<ConvertibleString>(info.Bytes);
                // The reply carries 22 and "success". The client's first send expects 22 and
                // accepts it; the later send expects 23 and rejects it.
                CommUtilities.ReturnMessageToStreamCallingCommand(info.CurrentStream, new ConvertibleString(prefix + received), 22, "success");
            }
        }

        /// <summary>
        /// Listening on port 0 lets the system choose a free port, which is read back before the
        /// listener stops. Another process may take the port before the test binds it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        [Fact]
        public void ObjectsTravelAsXmlOverLoopbackSocketAndAreAnswered()
        {
            var handler = new EchoHandler { Port = FreePort() };
            ManualResetEvent stop = new ManualResetEvent(false), crashed = new ManualResetEvent(false);
            using (var watcher = new SocketPortWatcher<string>())
            {
                // OperationHandlerThread blocks while it listens, so it runs on its own thread;
                // "hello " becomes the handler's prefix.
                var thread = new Thread(() => watcher.OperationHandlerThread("hello ", handler, stop, crashed, false));
                thread.Start();
                try
                {
                    string reply = null, result = null;
                    Exception failure = null;
                    // The first callback records the reply text and status and returns true. The
                    // second records the exception so that a failed assertion can show it.
                    var communicator = new Communicator<ConvertibleString, ConvertibleString>(
                        (sent, returned, status) => { reply = returned.ToString(); result = status; return true; },
                        (sent, e, command, operation, target) => failure = e);
                    bool ok = false;
                    // Up to 50 tries, 100 ms apart (about five seconds), give the listener thread
                    // time to start accepting.
                    for (int i = 0; i < 50 && !ok; i++)
                    {
                        ok = communicator.SendObjectToRemoteMachine("127.0.0.1", handler.Port, new ConvertibleString("node <1>"), 21, 22, "echo", "test");
                        if (!ok) Thread.Sleep(100);
                    }
                    Assert.True(ok, failure?.ToString());
                    // The angle brackets in "node <1>" survive the trip as XML in both directions.
                    Assert.Equal("hello node <1>", reply);
                    Assert.Equal("success", result);
                    // A reply with a different intent is not accepted.
                    Assert.False(communicator.SendObjectToRemoteMachine("127.0.0.1", handler.Port, new ConvertibleString("x"), 21, 23, "echo", "test", 1000));
                    // A crashed signal would mean the watcher loop failed while it handled the two
                    // exchanges.
                    Assert.False(crashed.WaitOne(0));
                }
                finally
                {
                    // Stop is signalled in finally so that the watcher thread ends even when an
                    // assertion fails; Join waits up to ten seconds for it.
                    stop.Set();
                    Assert.True(thread.Join(10000));
                }
            }
            // A stopped watcher no longer listens: a late connection would reach a callback after Dispose.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", handler.Port));
        }

        /// <summary>
        /// Deriving from MarshalByRefObject makes remote callers reach this object through a proxy.
        /// Stops is incremented with Interlocked because remote calls arrive on remoting threads.
        /// </summary>
        public class TestHostController : MarshalByRefObject, IHostController
        {
            public static int Stops;
            public HostType Type => HostType.Console;
            public string Owner => IdentityHelper.CurrentIdentity;
            public VersionInfo Version => new VersionInfo();
            public void Stop() => Interlocked.Increment(ref Stops);
            public string GetLocalPathFromUNC(string uncPath) => uncPath;
            public void StartXmlRpcListener(int port) { }
            public void StopXmlRpcListener() { }
            public int XmlRpcListenerPort() => 0;
            public string Indentifier() => "test host";
        }

        [Fact]
        public void HostControllerPublishedOnLoopbackIsReachedAndStopped()
        {
            // ConfigureRemotingTcp returns the port it actually set up, and that returned value is
            // used for every call below.
            int port = RemotingUtilities.ConfigureRemotingTcp(FreePort(), "UtilitiesTestHost");
            // A singleton registration sends every remote call to one instance, so a Stop arriving
            // through any proxy is counted in Stops.
            RemotingUtilities.RegisterSingletonServiceObject<TestHostController>("HostController");

            IHostController host = RemotingUtilities.GetRemoteHost("localhost", port);
            Assert.NotNull(host);
            Assert.Equal(HostType.Console, host.Type);
            Assert.Equal("test host", host.Indentifier());
            // StopLauncher takes "host:port" as one string and calls Stop on the remote object,
            // which raises the counter to 1.
            Assert.Equal(HostStopResult.Success, RemotingUtilities.StopLauncher("localhost:" + port));
            Assert.Equal(1, TestHostController.Stops);
            // A newly chosen free port has no host behind it, which gives NotRunning rather than
            // an exception.
            Assert.Equal(HostStopResult.NotRunning, RemotingUtilities.StopHost("localhost", FreePort()));
        }

        [Fact]
        public void PasswordDatabaseKeepsEncryptedCredentialsInTempFile()
        {
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "pw")).FullName, "passwords.xml");
            var manager = new PasswordManager(file);
            Assert.Empty(manager.GetAllMachineLevelPasswordEntries());
            // Reading entries from a file that does not exist returns none and does not create the
            // file.
            Assert.False(File.Exists(file));

            var entry = manager.AddPasswordEntry("alice", new byte[] { 1, 2 }, new[] { "nodeA", "nodeB" });
            // Adding an account name a second time throws. AddOrUpdate then replaces that
            // account's destinations with nodeC and nodeA, which is why nodeB is not among them
            // after reloading.
            Assert.Throws<InvalidOperationException>(() => manager.AddPasswordEntry("alice", new byte[] { 3 }, new[] { "nodeC" }));
            manager.AddOrUpdatePasswordEntry("alice", new byte[] { 4 }, new[] { "nodeC", "nodeA" });
            using (var password = new SecureStringWrapper(false).FromChars("s3cret".ToCharArray()))
            {
                // The password is stored encrypted under the entry's AccountId.
                manager.ModifyPassword(entry.AccountId, password);
            }
            manager.AddPasswordEntry("bob", new byte[] { 5 }, new[] { "nodeB" });

            var reloaded = new PasswordManager(file);
            // Destination lookup ignores case: "NODEC" finds the entry saved with "nodeC".
            var alice = reloaded.GetPasswordEntry("NODEC");
            Assert.Equal(entry.AccountId, alice.AccountId);
            Assert.Equal("alice", alice.GetUserNameForThisPlatform());
            Assert.Equal(new[] { "nodeA", "nodeC" }, alice.Destinations.OrderBy(d => d));
            Assert.Equal("bob", reloaded.GetPasswordEntriesForDestination("nodeB").Single().GetUserNameForThisPlatform());
            // The stored password parses into five byte arrays, and the last one, the cipher text,
            // must not be empty.
            Assert.True(CommUtilities.TryGetByteArraysFromEncryptedString(alice.GetEncryptedPasswordForThisPlatform(),
                out _, out _, out _, out _, out byte[] cipher));
            Assert.NotEmpty(cipher);
            Assert.DoesNotContain("s3cret", File.ReadAllText(file));

            // A damaged database file is read from its backup, which holds the state before the last save.
            Assert.True(File.Exists(file + ".bak"));
            // Truncated XML makes the next manager fall back to the .bak copy and write it back as
            // the database file.
            File.WriteAllText(file, "<userDatabase><entry>");
            var restored = new PasswordManager(file);
            Assert.Contains("<userDatabase version=\"1\">", File.ReadAllText(file));
            // The account added by the last save is absent from the restored data.
            Assert.Empty(restored.GetPasswordEntriesForAccount("bob"));
            Assert.Null(restored.GetPasswordEntry("nodeX"));
            restored.RemoveDestinationFromFirstMatch("nodeA", "alice");
            // A new manager reads the file after the removal, which shows that
            // RemoveDestinationFromFirstMatch saved its change.
            Assert.Equal(new[] { "nodeB", "nodeC" }, new PasswordManager(file).GetPasswordEntry("nodeC").Destinations);
        }

        [Fact]
        public void CredentialToolGetsPasswordOnceAfterItsPrompt()
        {
            // The tool prompts, keeps running for several polls, then exits with the number of lines it was sent.
            var setCredentials = typeof(WindowsLogon).GetMethod("SetCredentials", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var password = new SecureStringWrapper(false).FromChars("s3cret".ToCharArray()))
            {
                // SetCredentials takes the program, its argument string, the password and a
                // working directory, and returns the exit code. An exit code of 1 means exactly
                // one line reached the tool's standard input after its prompt.
                object exitCode = setCredentials.Invoke(new WindowsLogon(),
                    new object[] { "/bin/sh", "-c 'echo password:; sleep 2; exit $(timeout 1 cat | wc -l)'", password, Path.GetTempPath() });
                Assert.Equal(1, exitCode);
            }
        }

        [Fact]
        public void PythonDictAndListStringsConvertToXmlAndBack()
        {
            // Single and double quotes are both accepted, an escaped quote is unescaped, and
            // numbers become strings. A None value becomes null, and the entry with a None key is
            // dropped, so 3 entries remain.
            var dict = new PythonDictionary("{'name': 'job\\'s', \"n\": 3, 'skip': None, None: 'x'}");
            Assert.Equal("job's", dict.Dictionary["name"]);
            Assert.Equal("3", dict.Dictionary["n"]);
            Assert.Null(dict.Dictionary["skip"]);
            Assert.Equal(3, dict.Dictionary.Count);
            // The keyword-call form Set(a='1', b=2) also parses into a dictionary.
            Assert.Equal("1", new PythonDictionary("Set(a='1', b=2)").Dictionary["a"]);
            // A comma inside quotes does not split an item, a raw string keeps its backslash, None
            // becomes null, and a nested list is kept as its source text.
            var list = new PythonList("('a, b', r'c\\d', None, [1, 2])");
            Assert.Equal(new[] { "a, b", "c\\d", null, "[1, 2]" }, list.List);
            // An unclosed list, and a list given to the dictionary parser, both throw
            // FormatException.
            Assert.Throws<FormatException>(() => new PythonList("[1, 2"));
            Assert.Throws<FormatException>(() => new PythonDictionary("['a']"));

            var container = new PythonContainer();
            container.Add(new PythonList(new[] { "x", "" }));
            container.Add(new PythonDictionary(new System.Collections.Generic.Dictionary<string, string> { { "k", "v" } }));
            string file = Path.Combine(Root, "outputs.xml");
            // The container is written to a file and read back, and the order and kind of each
            // element survive, including the empty string in the list.
            container.ToXmlFile(file);
            var back = new PythonContainer();
            back.FromXmlFile(file);
            Assert.Equal(2, back.Count());
            Assert.True(back[0].IsPythonList());
            Assert.Equal(new[] { "x", "" }, ((PythonList)back[0]).List);
            Assert.Equal("v", ((PythonDictionary)back[1]).Dictionary["k"]);
            // A data element whose type attribute says dictionary is rejected when it is read into
            // a list.
            Assert.Throws<XmlException>(() => new PythonList().FromXmlString("<data type=\"dictionary\" />"));
        }
    }
}
