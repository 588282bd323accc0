/*
 * End-to-end test of the launcher service. It writes a copy of the shipped settings with free
 * ports and a temporary log folder, and saves one local cluster configuration with one queue. It
 * starts the launcher under mono in console mode with environment variables pointing at both, then
 * queries it over XML-RPC. Next it opens a connection that sends only part of a request, stops the
 * launcher through remoting, and checks that the process exits with code 0 and the XML-RPC port no
 * longer listens. The helpers for settings, start-up, client, free ports and port probing are
 * static and internal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CookComputing.XmlRpc;
using Melmedex.Rsm.Launcher;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Remoting;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.XmlRpc;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance. Dispose deletes it and ignores an IOException, e.g.
        /// while a file inside is still open.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "launcher" + Guid.NewGuid().ToString("N"));

        public LauncherTests() { Directory.CreateDirectory(_root); }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        /// <summary>
        /// The folder of the built HostController assembly. It is the starting point for finding
        /// the shipped settings and the launcher executable.
        /// </summary>
        internal static string Bin => Path.GetDirectoryName(typeof(HostController).Assembly.Location);

        [Fact]
        public void ConsoleStartAnswersXmlRpcAndStopsThroughHostController()
        {
            // The shipped settings with free ports for remoting and the XML-RPC API, the log in the temp folder.
            int port = FreePort(), xmlRpcPort = FreePort();
            // Port is the remoting port and LauncherXmlRpcPort the XML-RPC port; the service log
            // also goes into the temp folder.
            string settings = WriteSettings(_root, ("LauncherService", "Port", port), ("LauncherService", "LauncherXmlRpcPort", xmlRpcPort),
                ("LauncherService", "ServiceLogDirectory", _root));

            // One cluster configuration with one queue in a configuration folder of its own.
            string configRoot = Path.Combine(_root, "config");
            // The configuration folder is versioned under configRoot, the same root later given to
            // the launcher through the override variable.
            var configs = new ConfigurationManager(AppSettingsConstants.GetConfigurationDirectoryByVersion(configRoot, new VersionInfo().VersionString));
            Assert.True(configs.AddConfiguration(ConfigurationTools.CreateBasicLocalhostClusterConfiguration("cfg1", ClusterType.None, null)));
            configs.AddQueue("q1", "cfg1", "local");
            configs.Save();

            // The launcher learns the settings folder and the configuration root only through
            // these environment variables.
            using (var process = StartLauncher(port, xmlRpcPort, new Dictionary<string, string> {
                ["MELMEDEX_RSM_APPSETTINGS_DIR"] = settings, [AppSettingsConstants.ConfigurationDirectoryOverrideVariable] = configRoot }))
            {
                try
                {
                    // StartLauncher returns at its deadline even if the ports never open, so
                    // listening is asserted here.
                    Assert.True(Listening(xmlRpcPort), "launcher does not listen on " + xmlRpcPort);
                    var client = LauncherClient(xmlRpcPort);
                    Assert.Equal(ServiceCallOutcome.Success, Serializer.DeserializeWebResult(client.GetRsmVersion()).Outcome);
                    // Each call returns serialized text, which Serializer turns into a result with
                    // an outcome and, for the typed calls, data.
                    var names = Serializer.DeserializeWebResult<List<string>>(client.GetClusterConfigurations());
                    Assert.Contains("cfg1", names.Data);
                    var queues = Serializer.DeserializeWebResult<List<QueueInformation>>(client.GetQueues("cfg1"));
                    Assert.Equal("q1", queues.Data.Single().Name);
                    // An unknown configuration comes back as a failure, not a fault.
                    Assert.NotEqual(ServiceCallOutcome.Success, Serializer.DeserializeWebResult(client.GetQueues("none")).Outcome);

                    // Stopped from outside through its HostController: it closes the API and ends, also while a
                    // request is being read (a client has sent part of it).
                    var slow = new TcpClient("127.0.0.1", xmlRpcPort);
                    // Content-Length 200 with only a few body bytes sent leaves the server waiting
                    // for the rest of the request.
                    byte[] part = Encoding.ASCII.GetBytes("POST /LauncherService/ HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 200\r\n\r\n<?xml");
                    slow.GetStream().Write(part, 0, part.Length);
                    // The pause puts the partial request in progress on the server before the stop
                    // is sent.
                    Thread.Sleep(1000);
                    // The host reached on the remoting port must report itself as the launcher,
                    // with the chosen XML-RPC port.
                    var host = RemotingUtilities.GetRemoteHost("localhost", port);
                    Assert.Equal(HostType.RSMLauncher, host.Type);
                    Assert.Equal(xmlRpcPort, host.XmlRpcListenerPort());
                    Assert.Equal(HostStopResult.Success, RemotingUtilities.StopLauncher("localhost:" + port));
                    // Waits up to 30 seconds. A process still running is killed so its output can
                    // be read for the failure message.
                    bool ended = process.WaitForExit(30000);
                    if (!ended) process.Kill();
                    slow.Close();
                    Assert.True(ended && process.ExitCode == 0, (ended ? "" : "launcher did not end: ") + process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd());
                    Assert.False(Listening(xmlRpcPort));
                }
                finally
                {
                    // Kills the launcher when an earlier assertion failed before it was stopped.
                    if (!process.HasExited) process.Kill();
                }
            }
        }

        /// <summary>The shipped settings with the given (section, key, value) changes, saved in a settings folder under root
        /// for MELMEDEX_RSM_APPSETTINGS_DIR, which is returned.</summary>
        internal static string WriteSettings(string root, params (string Section, string Key, object Value)[] values)
        {
            // Settings go in settings/v<version>. The environment variable names the parent
            // settings folder, which is returned.
            string settingsRoot = Path.Combine(root, "settings"), settingsDir = Path.Combine(settingsRoot, "v" + new VersionInfo().VersionString);
            Directory.CreateDirectory(settingsDir);
            string shipped = Bin;
            while (!File.Exists(Path.Combine(shipped, "Config", "MisaLix.AppSettings.config"))) shipped = Path.GetDirectoryName(shipped);
            var settings = XDocument.Load(Path.Combine(shipped, "Config", "MisaLix.AppSettings.config"));
            foreach (var (section, key, value) in values)
            {
                // Single throws on a missing or repeated section or key, so a renamed setting
                // fails the test here.
                settings.Root.Elements("appSettings").Single(x => (string)x.Attribute("name") == section)
                    .Elements("add").Single(x => (string)x.Attribute("key") == key).SetAttributeValue("value", value);
            }
            settings.Save(Path.Combine(settingsDir, "MisaLix.AppSettings.config"));
            return settingsRoot;
        }

        /// <summary>Starts MisaLix.Launcher.exe -console (of the build or of the bin folder given) with the environment given and waits until both its ports listen.</summary>
        internal static Process StartLauncher(int port, int xmlRpcPort, IDictionary<string, string> environment, string bin = null)
        {
            // Both outputs are redirected so a failing test can print them.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(bin ?? Bin, "MisaLix.Launcher.exe") + "\" -console")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var variable in environment) info.EnvironmentVariables[variable.Key] = variable.Value;
            // MONO_IOMAP=all lets mono resolve paths that differ in letter case or use
            // backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            var deadline = DateTime.Now.AddSeconds(30);
            while (!(Listening(port) && Listening(xmlRpcPort)) && DateTime.Now < deadline && !process.HasExited) Thread.Sleep(200);
            return process;
        }

        internal static ILauncherXmlRpcClient LauncherClient(int xmlRpcPort)
        {
            var client = XmlRpcProxyGen.Create<ILauncherXmlRpcClient>();
            client.Url = LauncherXmlRpc.FormatServiceAddress("127.0.0.1", xmlRpcPort, false);
            client.XmlEncoding = Encoding.UTF8;
            return client;
        }

        internal static int FreePort()
        {
            // Binding to port 0 makes the OS pick a free loopback port, which is released again so
            // the launcher can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static bool Listening(int port)
        {
            // A port counts as listening if a TCP connect to loopback succeeds; the connection is
            // closed at once.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
