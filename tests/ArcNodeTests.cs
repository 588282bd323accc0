/*
 * Exercises the execution node's request handler over real loopback sockets, with no master
 * involved. WithNode runs the handler on a background thread over fresh file stores and a free
 * port, then passes the port and stores to the test body. Afterwards it checks that the handler
 * never signalled a crash. Send plays the master, retrying until the handler answers and handing
 * each reply to a check callback. The last test starts the node service executable itself on
 * patched settings and talks to it the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Arc.Node;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Xunit;
using ArcUtilities = Melmedex.Rsm.Arc.Core.Utilities;
using MessageIntent = Melmedex.Rsm.Arc.Core.MessageIntent;
using Databases = System.Tuple<Melmedex.Rsm.Arc.Core.Managers.IExtendedJobDatabaseInteractor, Melmedex.Rsm.Arc.Core.Managers.IExtendedLoadDatabaseInteractor, Melmedex.Rsm.Arc.Core.Managers.IQueueDatabaseInteractor>;

namespace Melmedex.Rsm.Tests
{
    // The execution node's handler behind its socket, as NodeManager runs it, asked by a master-like client on 127.0.0.1.
    public class ArcNodeTests
    {
        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the handler to bind next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        private static void WithNode(Action<int, JobManager, LoadManager> body)
        {
            string dir = Path.Combine(Path.GetTempPath(), "arcnode" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var jobs = new JobManager(Path.Combine(dir, "jobs.xml"), true);
            var load = new LoadManager(Path.Combine(dir, "load.xml"), true);
            var config = new SlaveConfigDatabaseInteractor(Path.Combine(dir, "config.xml"), true);
            int port = FreePort();
            // stop ends the handler loop once the body is done, and crashed is set by the watcher
            // if the handler thread fails.
            ManualResetEvent stop = new ManualResetEvent(false), crashed = new ManualResetEvent(false);
            // No queue store is passed. The handler serves the port from its own thread until stop
            // is set.
            var thread = new Thread(() => new SocketPortWatcher<Databases>().OperationHandlerThread(
                new Databases(jobs, load, null), new NodeHandler(port, config), stop, crashed, true));
            thread.Start();
            try
            {
                body(port, jobs, load);
                // Checked with a zero timeout after the body, so a handler failure during the
                // exchanges fails the test even when every reply looked right.
                Assert.False(crashed.WaitOne(0));
            }
            finally
            {
                stop.Set();
                // Waits up to 10 seconds for the handler to leave before its files are deleted.
                thread.Join(10000);
                Directory.Delete(dir, true);
            }
        }

        private static bool Send<T, TReturn>(int port, T data, MessageIntent intent, MessageIntent reply, Func<TReturn, string, bool> check)
            where T : ITransferrableData<T>, new() where TReturn : ITransferrableData<TReturn>, new()
        {
            // The reply callback forwards the returned object and status text to check and passes
            // back its result; the error callback does nothing.
            var communicator = new Communicator<T, TReturn>((sent, returned, status) => check(returned, status), (a, b, c, d, e) => { });
            // Up to 50 attempts 100 ms apart give the handler about 5 seconds to start listening;
            // false means no attempt succeeded.
            for (int i = 0; i < 50; i++)
            {
                if (communicator.SendObjectToRemoteMachine("127.0.0.1", port, data, (byte)intent, (byte)reply, "test", "node test")) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        // The master reads the node's settings, sets a new master on it, and reads that back.
        [Fact]
        public void NodeGivesAndStoresItsMasterSettings()
        {
            WithNode((port, jobs, load) =>
            {
                SlaveNodeConfigInfo info = null;
                Assert.True(Send<ConvertibleString, SlaveNodeConfigInfo>(port, new ConvertibleString("node"), MessageIntent.GetSlaveInfoToSlave,
                    MessageIntent.GetSlaveInfoFromSlave, (r, s) => { info = r; return true; }));
                // Before any update, the node names its own host as master.
                Assert.Equal(ArcUtilities.GetHostName(), info.MasterMachineName);

                string answer = null;
                // Keeps the node's base resources and changes only the master name and port.
                var update = new SlaveNodeConfigInfo("master1", 9152, info.BaseResources);
                Assert.True(Send<SlaveNodeConfigInfo, ConvertibleString>(port, update, MessageIntent.SetSlaveInfoToSlave,
                    MessageIntent.SetSlaveInfoFromSlave, (r, s) => { answer = (string)r; return true; }));
                // The set reply carries the node's host name, not the new master's.
                Assert.Equal(ArcUtilities.GetHostName(), answer);
                Assert.True(Send<ConvertibleString, SlaveNodeConfigInfo>(port, new ConvertibleString("node"), MessageIntent.GetSlaveInfoToSlave,
                    MessageIntent.GetSlaveInfoFromSlave, (r, s) => { info = r; return true; }));
                Assert.Equal("master1", info.MasterMachineName);
            });
        }

        // A job whose master is another node: its cores are held here, a request beyond the free cores is refused,
        // unloading frees them once, and a second unload is answered as already done.
        [Fact]
        public void NodeHoldsAndFreesCoresOfALoadedJob()
        {
            WithNode((port, jobs, load) =>
            {
                string host = ArcUtilities.GetHostName();
                // This node starts with 4 free cores.
                load.UpdateClusterLoad(new DataEntityPair<MachineResources>(host, new MachineResources(ExecutionUnits.Cores, 4, DataUnits.Byte, -1, DataUnits.Byte, -1, false)));
                // Builds a job that asks for the given number of cores on this host; only the
                // number and the assigned resources are set.
                JobEntry Job(int number, int cores) => new JobEntry(number)
                {
                    AssignedResources = new List<DataEntityPair<MachineResources>> {
                        new DataEntityPair<MachineResources>(host, new MachineResources(ExecutionUnits.Cores, cores, DataUnits.Byte, -1, DataUnits.Byte, -1, false)) }.AsReadOnly()
                };
                string text = null, status = null;
                // Every reply stores its text and status, so each step asserts on the latest
                // answer.
                Func<ConvertibleString, string, bool> keep = (r, s) => { text = (string)r; status = s; return true; };

                // Holding 3 of 4 cores answers with the job number, leaves 1 core free and marks
                // the job ResourcesHeld.
                Assert.True(Send(port, Job(7, 3), MessageIntent.SubmitResourceRequestToSlave, MessageIntent.SubmittedResourceRequestFromSlave, keep));
                Assert.Equal("7", text);
                Assert.Equal(1, load.GetSlaveLoad().Data.ExecutionUnitCount);
                Assert.True(jobs.TryGetJobStatus(7, out var held) && held == JobStatus.ResourcesHeld);

                // Asking for 2 cores with 1 free is refused with host_too_busy.
                Assert.True(Send(port, Job(8, 2), MessageIntent.SubmitResourceRequestToSlave, MessageIntent.SubmittedResourceRequestFromSlave, keep));
                Assert.Equal("host_too_busy", text);

                // Unloading job 7 returns its 3 cores, bringing the count back to 4.
                Assert.True(Send(port, Job(7, 3), MessageIntent.SubmitResourceUnloadToSlave, MessageIntent.SubmittedResourceUnloadFromSlave, keep));
                Assert.Equal("success", status);
                Assert.Equal(4, load.GetSlaveLoad().Data.ExecutionUnitCount);
                // The repeated unload is recognised, and the count stays 4 instead of rising to 7.
                Assert.True(Send(port, Job(7, 3), MessageIntent.SubmitResourceUnloadToSlave, MessageIntent.SubmittedResourceUnloadFromSlave, keep));
                Assert.Equal("operation_already_completed", status);
                Assert.Equal(4, load.GetSlaveLoad().Data.ExecutionUnitCount);
            });
        }
        // ArcNodeService.exe started from the console (any argument; -clean starts with fresh databases) listens on
        // the settings' MasterCommunicationPort and answers the master there with its settings.
        [Fact]
        public void NodeServiceStartsInConsoleModeAndAnswersTheMaster()
        {
            string root = Path.Combine(Path.GetTempPath(), "arcnodeservice" + Guid.NewGuid().ToString("N"));
            // Settings go in root/v<version>, the folder the location override below makes the
            // service read.
            string dir = Directory.CreateDirectory(Path.Combine(root, "v" + new VersionInfo().VersionString)).FullName;
            int port = FreePort(), masterPort = FreePort();
            string from = AppDomain.CurrentDomain.BaseDirectory;
            // The replacements need the exact attribute text of the file; where it differs, that
            // port keeps its value from the file. The service then listens on port, which the test
            // sends to.
            File.WriteAllText(Path.Combine(dir, ApplicationSettingsConfiguration.RsmAppSettingsConfigFileName),
                File.ReadAllText(Path.Combine(from, "..", "..", "Config", ApplicationSettingsConfiguration.RsmAppSettingsConfigFileName))
                    .Replace("\"MasterCommunicationPort\" value=\"9151\"", "\"MasterCommunicationPort\" value=\"" + port + "\"")
                    .Replace("\"NodeCommunicationPort\" value=\"9152\"", "\"NodeCommunicationPort\" value=\"" + masterPort + "\""));
            // Output is not redirected, so the service writes to the test runner's console and no
            // pipe needs draining.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(from, "ArcNodeService.exe") + "\" -clean") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Setting HOME to root keeps the node's databases inside the test folder, where the
            // final assertion looks for the config database.
            info.EnvironmentVariables["HOME"] = root;
            info.EnvironmentVariables[ApplicationSettingsConfiguration.LocationOverrideVariableName] = root;
            using (var process = Process.Start(info))
            {
                try
                {
                    SlaveNodeConfigInfo config = null;
                    Assert.True(Send<ConvertibleString, SlaveNodeConfigInfo>(port, new ConvertibleString("node"), MessageIntent.GetSlaveInfoToSlave,
                        MessageIntent.GetSlaveInfoFromSlave, (r, s) => { config = r; return true; }));
                    Assert.Equal(ArcUtilities.GetHostName(), config.MasterMachineName);
                    // The service must still be running after answering, which shows it did not
                    // exit after start-up.
                    Assert.False(process.HasExited);
                    Assert.True(File.Exists(Path.Combine(root, ".melmedex", "v" + new VersionInfo().VersionString, "ARC",
                        ApplicationConfiguration.GetMachineSpecificArcDatabaseName("NodeConfigDatabase.xml", new VersionInfo().VersionString))));
                }
                finally
                {
                    // The service is killed and awaited before its folder is removed.
                    process.Kill();
                    process.WaitForExit();
                    Directory.Delete(root, true);
                }
            }
        }
    }
}
