using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Common.JobMonitor;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.UI.Toolkit;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class UICommonTests
    {
        // Quick help read from the shipped Config/Language/en-us/rsm_quickhelp.xml: a help id gives its
        // section's text, an unknown id the "no help" section with the id, plain text stays as it is.
        [Fact]
        public void QuickHelpLooksUpSectionsOfTheShippedHelpFile()
        {
            QuickHelp.Load();
            Assert.Contains("Save Job Report", QuickHelp.GetHelpText(QuickHelp.FormHelpId("rsm_saveout")));
            string missing = QuickHelp.GetHelpText("qh:no_such_section");
            Assert.Contains("Help not available", missing);
            Assert.Contains("[ no_such_section ]", missing);
            Assert.Equal("plain words", QuickHelp.GetHelpText("plain words", false));
            Assert.Null(QuickHelp.GetHelpText("plain words"));
            Assert.Equal(QuickHelp.HelpNotAvailable, QuickHelp.GetHelpText(QuickHelp.UnknownSection));
        }

        // An entry typed (real mouse and keyboard, xdotool) into the new-entry row of an inline edit grid, the edit ended by a
        // click on the row header, reaches its callback, and the grid ends the edit without a fault. Its window closed, a
        // hidden main window (as in the tray) stays open.
        [Fact]
        public void TypedEntryOfAnInlineEditGridReachesItsCallback()
        {
            Application.Initialize();
            string typed = null, error = null;
            UnhandledExceptionHandler onError = ex => error = ex.Message;
            Application.UnhandledException += onError;
            var grid = new InlineEditGridView("Path", (text, row) => typed = text);
            grid.Initialize();
            var main = UICoreTests.ConfigWindow;
            main.Hide();
            var window = new Window { Text = "inline edit", Size = new Melmedex.UI.Toolkit.Drawing.Size(400, 300) };
            window.SetControl(grid);
            window.Show();
            Application.ProcessEvents();
            var cell = ((System.Windows.Forms.DataGridView)UICoreTests.Field(grid, "Native")).GetCellDisplayRectangle(0, 0, false);
            UICoreTests.XDo(UICoreTests.At(grid, cell.X + 5, cell.Y + 5) + " click --repeat 2 1");
            UICoreTests.XDo("type typedpath");
            UICoreTests.XDo("key Return " + UICoreTests.At(grid, 10, cell.Y + 5) + " click 1");
            window.Close();
            Application.UnhandledException -= onError;
            Assert.True(typed == "typedpath" && error == null, typed + " / " + error);
            Assert.False(((System.Windows.Forms.Form)UICoreTests.Field(main, "Form")).IsDisposed);
        }

        // Single instance: with the marker of a running monitor (a process named as the monitor's
        // program) written, a second monitor start asks it to relaunch (a request file that the running
        // one deletes); unanswered, it is refused; once that process is gone the start is free.
        [Fact]
        public void SecondMonitorStartAsksTheRunningOneToRelaunch()
        {
            // A monitor window that another test made in this process would take the request itself and,
            // half a second later, come forward over the next test's window: its request watcher stops.
            RsmRequestWatcher.Stop();
            string program = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "MisaLix.JobMonitor");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            File.Copy("/bin/sleep", program, true);
            var monitor = Process.Start(program, "60");
            RsmAppHelper.CreateRsmUiMutex(monitor.Id, new[] { "-monitor" }, false);
            try
            {
                string request = RsmAppHelper.GetMarkerFilePath("relaunch", false);
                var running = new Thread(() =>
                {
                    for (int i = 0; i < 40 && !File.Exists(request); i++) Thread.Sleep(100);
                    File.Delete(request);
                });
                running.Start();
                Assert.Equal(string.Empty, RsmAppHelper.IsRsmApplicationRunning(UiAppMode.RsmMonitor, false));
                running.Join();
                Assert.False(File.Exists(request));

                Environment.SetEnvironmentVariable("MISALIX_DISABLERELAUNCH", "1");
                Assert.Contains("already running", RsmAppHelper.IsRsmApplicationRunning(UiAppMode.RsmMonitor, false));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MISALIX_DISABLERELAUNCH", null);
                monitor.Kill();
                monitor.WaitForExit();
            }
            Assert.Null(RsmAppHelper.IsRsmApplicationRunning(UiAppMode.RsmMonitor, false));
            Assert.False(File.Exists(RsmAppHelper.GetMarkerFilePath("pid", false)));
        }

        // The status bar shows the newest message, falls back to the one below when it is disposed,
        // and calls back on the first message and when the last one goes.
        [Fact]
        public void StatusBarStacksMessages()
        {
            Application.Initialize();
            var window = new Window();
            int added = 0, cleared = 0;
            StatusBarManager.InitializeStatusBar(window, () => added++, () => cleared++);
            // The one label sits in the first owner's status bar (another test's window may own it).
            var label = (StatusBarLabel)typeof(StatusBarManager).GetField("_statusBarLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

            var refreshing = StatusBarManager.AddMessage("list", "Refreshing job list...");
            var querying = StatusBarManager.AddMessage("queue", "Querying queue properties...");
            Assert.Equal("Querying queue properties...", label.Text);
            querying.Dispose();
            Assert.Equal("Refreshing job list...", label.Text);
            refreshing.Dispose();
            Assert.Equal(1, added);
            Assert.Equal(1, cleared);
            Assert.NotEqual("Refreshing job list...", label.Text);
            window.Close();
        }

        // The job log cache keeps one job's messages: appends for another job are dropped, the
        // server-count form adds the new count, the plain form recounts.
        [Fact]
        public void JobLogCacheKeepsOneJobsMessages()
        {
            ILogMessage[] Messages(int n) => Enumerable.Range(0, n).Select(i => (ILogMessage)new LogMessage(LogMessageType.Normal, LogMessageSource.Job, i, DateTime.Now, "m" + i)).ToArray();
            var cache = new JobLogCache();
            cache.SetLogMessages(new ReadOnlyCollection<ILogMessage>(Messages(3)), "job1");
            cache.AppendLogMessages(new ReadOnlyCollection<ILogMessage>(Messages(2)), "job2");
            Assert.Equal(3, cache.LogCount);
            cache.AppendLogMessages(new ReadOnlyCollection<ILogMessage>(Messages(2)), "job1");
            Assert.Equal(5, cache.LogCount);
            Assert.Equal(new[] { "m0", "m1", "m2", "m0", "m1" }, cache.LogMessages.Select(m => m.Message));
        }

        // With dispatcher information, another user's job can be neither removed nor cancelled; the
        // user's own running job can be cancelled.
        [Fact]
        public void OnlyTheOwnerMayRemoveOrCancelAJob()
        {
            var job = (JobViewItemTag)FormatterServices.GetUninitializedObject(typeof(JobViewItemTag));
            job.Owner = "someoneelse";
            job.Status = JobState.Finished;
            var dispatcher = new DispatcherInformation("cluster");
            Assert.False(JobMonitorHelper.CanDeleteJob(job, dispatcher));
            job.Status = JobState.Running;
            string message;
            Assert.False(JobMonitorHelper.CanCancelJob(job, out message, dispatcher));
            Assert.Equal("Job can only be cancelled by its owner.", message);
            job.Owner = Environment.UserName;
            Assert.True(JobMonitorHelper.CanCancelJob(job, out message, dispatcher));
        }

        // A new attention button, enabled from the start, shows the attention colours once enabled.
        [Fact]
        public void EnabledAttentionButtonShowsTheAttentionColours()
        {
            Application.Initialize();
            var button = new AttentionButton("Apply");
            button.SetEnabled(true);
            Assert.Equal(new[] { 0, 0, 255 }, new[] { button.BackColor.Red, button.BackColor.Green, button.BackColor.Blue });
        }

        // A configuration of a type the proxy's list leaves out (None, TORQUE) keeps its type when the
        // proxy commits it.
        [Theory]
        [InlineData(ClusterType.None)]
        [InlineData(ClusterType.TORQUE)]
        [InlineData(ClusterType.ARC)]
        public void ProxyCommitKeepsTheClusterType(ClusterType type)
        {
            var config = new ClusterConfiguration("proxytype") { SubmitHost = "localhost", ClusterType = type };
            var proxy = new ClusterConfigurationProxy(new ClusterConfigurationInformation(config));
            proxy.CommitToClusterConfig();
            Assert.Equal(type, proxy.ClusterType);
        }

        // A stored External transfer without the external protocol shows as RSM transfer; commit keeps it so, with its
        // staging directory.
        [Fact]
        public void ProxyCommitStoresTheShownFileTransferOption()
        {
            var config = new ClusterConfiguration("proxytransfer") { SubmitHost = "127.0.0.1", FileTransferOption = FileTransferOption.External, StagingDirectory = "/stage" };
            var proxy = new ClusterConfigurationProxy(new ClusterConfigurationInformation(config));
            Assert.Equal(FileTransferOption.NativeRsm, proxy.FileTransferOption);
            proxy.CommitToClusterConfig();
            config = proxy.ClusterConfigurationInfo.ClusterConfiguration;
            Assert.Equal(FileTransferOption.NativeRsm, config.FileTransferOption);
            Assert.Equal("/stage", config.StagingDirectory);
        }

        // A destination ticked for an account that the credential cache cannot update shows unticked again,
        // as the cache holds it.
        [Fact]
        public void DestinationTickThatTheCacheRefusesIsUndone()
        {
            UICoreTests.ConfigWindow.Hide();
            var panel = new DestinationCheckedListPanel();
            var list = (CheckedListBox)UICoreTests.Field(panel, "_destinationCheckedListBox");
            Assert.NotEqual(0, list.Items.Count);
            var window = new Window { Text = "destinations", Size = new Melmedex.UI.Toolkit.Drawing.Size(300, 300) };
            window.SetControl(panel.Panel);
            window.Show();
            Application.ProcessEvents();
            panel.SetSelectedAccount(Guid.NewGuid(), "nobody");
            list.SetItemCheckState(0, CheckState.Checked);
            for (int i = 0; i < 10; i++) { Application.ProcessEvents(); Thread.Sleep(50); }
            CheckState shown = list.GetItemCheckedState(0);
            window.Close();
            Assert.Equal(CheckState.Unchecked, shown);
        }
    }
}
