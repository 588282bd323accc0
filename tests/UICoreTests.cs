using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Core.ClusterConfig;
using Melmedex.Rsm.UI.Core.Settings;
using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Utilities;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    // The window programs (026 cluster configuration, 013 job monitor) over 019's Program.SubMain,
    // each run with its own HOME so its settings and marker file stay in the temp folder.
    public class UICoreTests : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "uicore" + Guid.NewGuid().ToString("N"));
        private readonly string _settings;

        public UICoreTests()
        {
            _settings = Path.Combine(_home, ".melmedex", "v" + new VersionInfo().VersionString);
        }

        public void Dispose() { try { Directory.Delete(_home, true); } catch (IOException) { } }

        private static string Bin => Path.GetDirectoryName(typeof(Melmedex.Rsm.UI.Core.Program).Assembly.Location);

        private Process Start(string program, string args = "")
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + args)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["HOME"] = _home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        // Started, the program writes its marker (pid and command line) and keeps its window up.
        private Process StartUntilMarker(string program, string marker, string args = "")
        {
            var process = Start(program, args);
            string path = Path.Combine(_settings, marker + new VersionInfo().VersionString + ".pid");
            for (int i = 0; i < 300 && !File.Exists(path) && !process.HasExited; i++) Thread.Sleep(100);
            Thread.Sleep(3000);
            if (process.HasExited || !File.Exists(path))
                Assert.Fail(program + " closed or wrote no marker: " + process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd());
            Assert.Contains(process.Id.ToString(), File.ReadAllText(path));
            return process;
        }

        [Theory]
        [InlineData("MisaLix.ClusterConfig.exe", "RsmClusterConfig")]
        [InlineData("MisaLix.JobMonitor.exe", "RsmJobMonitor")]
        [InlineData("MisaLix.ClusterConfig.exe", "RsmClusterConfig", "-tray")]
        public void WindowProgramOpensItsMainWindow(string program, string marker, string args = "")
        {
            using (var process = StartUntilMarker(program, marker, args))
                process.Kill();
        }

        // In this process (its fresh HOME): the window's tree adds a configuration, the queues page adds a
        // queue, Save writes both, and rsm config (same HOME) lists them.
        [Fact]
        public void ConfigWindowAddsAConfigurationWithAQueueThatRsmConfigLists()
        {
            ConfigMainWindow window = ConfigWindow;
            Application.ProcessEvents();
            Invoke(window.CofigurationTree, "AddNewClusterConfig");
            Application.ProcessEvents();
            ClusterConfigurationPropertiesPanel panel = window.GetActiveProxyPanel();
            ClusterConfigurationProxy proxy = panel.ClusterProxy;
            proxy.DisplayName = "uicfg";
            proxy.SubmitHost = "localhost";
            proxy.ClusterIndex = 1;
            object queuesPage = ((System.Collections.IList)Field(panel, "_configurationPages"))[2];
            Invoke(queuesPage, "InvokeActionByName", Field(queuesPage, "_addQueueActionName"));
            var queue = Assert.Single(proxy.GetQueues()).ConfigurationQueue;
            queue.ClusterQueueName = "local";
            proxy.DirtyCluster = true;
            Assert.True(panel.ProcessSave());
            Application.ProcessEvents();
            string list = RunRsm("config list");
            Assert.Contains("uicfg", list);
            Assert.Contains(queue.Name, list);
        }

        // The general page's own messages (shown in the toolkit's MessageBox by AreFieldsValid) for a blank
        // name and for the name of another configuration.
        [Fact]
        public void ConfigWindowRejectsBlankOrDuplicateConfigurationName()
        {
            ConfigMainWindow window = ConfigWindow;
            Invoke(window.CofigurationTree, "AddNewClusterConfig");
            string first = window.GetActiveProxyPanel().ClusterProxy.DisplayName;
            Invoke(window.CofigurationTree, "AddNewClusterConfig");
            ClusterConfigurationPropertiesPanel panel = window.GetActiveProxyPanel();
            object generalPage = ((System.Collections.IList)Field(panel, "_configurationPages"))[0];
            var validate = generalPage.GetType().GetMethod("ValidateFields", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(string).MakeByRefType(), typeof(bool), typeof(bool) }, null);
            panel.ClusterProxy.DisplayName = " ";
            Assert.Equal("Invalid Cluster Configuration Name. It cannot be blank.",
                Assert.Single((System.Collections.Generic.List<string>)validate.Invoke(generalPage, new object[] { null, false, true })));
            panel.ClusterProxy.DisplayName = first;
            Assert.Equal("Cluster Configuration Name '" + first + "' already exists. It has to be unique.",
                Assert.Single((System.Collections.Generic.List<string>)validate.Invoke(generalPage, new object[] { null, false, true })));
        }

        // The Cluster page's Name and Submit host rows get the height the page gives them: their labels show whole;
        // localhost typed (real keys) as Submit host shows the quick help popup with its whole text.
        [Fact]
        public void ConfigWindowClusterPageShowsItsNameAndSubmitHostLabels()
        {
            ConfigMainWindow window = ConfigWindow;
            Invoke(window.CofigurationTree, "AddNewClusterConfig");
            Application.ProcessEvents();
            object generalPage = ((System.Collections.IList)Field(window.GetActiveProxyPanel(), "_configurationPages"))[0];
            foreach (var label in new[] { "_displayNameLabel", "_submitHostLabel" }.Select(n => (System.Windows.Forms.Control)Field(Field(generalPage, n), "Native")))
                Assert.True(label.Height >= label.PreferredSize.Height, label.Text + ": " + label.Height);
            window.Show();
            XDo(At((Control)Field(generalPage, "_submitHostTextBox"), 5, 5) + " click 1 type localhost");
            var popup = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Last(f => f.Controls.OfType<System.Windows.Forms.LinkLabel>().Any());
            var help = popup.Controls.OfType<System.Windows.Forms.LinkLabel>().Single();
            string shown = help.Text + ": " + help.Size + " in " + popup.ClientSize;
            bool whole;
            using (var graphics = help.CreateGraphics())
                whole = graphics.MeasureString(help.Text, help.Font, help.Width).Height <= help.Height && help.Bottom <= popup.ClientSize.Height;
            popup.Close();
            window.ActiveProxy.Dirty = false;  // the typed host stays unapplied: no question when the next test moves on
            window.Hide();
            Assert.True(whole, shown);
        }

        // A second start of a window program has the running one come forward and exits; the marker stays the first one's.
        [Fact]
        public void SecondStartOfAWindowProgramLeavesTheFirstOne()
        {
            using (var first = StartUntilMarker("MisaLix.JobMonitor.exe", "RsmJobMonitor"))
            {
                using (var second = Start("MisaLix.JobMonitor.exe"))
                    Assert.True(second.WaitForExit(30000), "the second start opened another window");
                Assert.Contains(first.Id.ToString(), File.ReadAllText(Path.Combine(_settings, "RsmJobMonitor" + new VersionInfo().VersionString + ".pid")));
                first.Kill();
            }
        }

        // Real input on the test's display (xdotool), then the windows handle their events.
        internal static void XDo(string args)
        {
            using (var process = Process.Start("xdotool", args)) process.WaitForExit();
            for (int i = 0; i < 10; i++) { Application.ProcessEvents(); Thread.Sleep(50); }
        }

        // The xdotool move to a point of a toolkit control.
        internal static string At(Control control, int x, int y)
        {
            var p = ((System.Windows.Forms.Control)Field(control, "Native")).PointToScreen(new System.Drawing.Point(x, y));
            return "mousemove " + p.X + " " + p.Y;
        }

        // One configuration window for this process's tests (the toolkit keeps one application window).
        private static readonly Lazy<ConfigMainWindow> ConfigWindowOnce = new Lazy<ConfigMainWindow>(() =>
        {
            RsmAppHelper.StartApplication(UiAppMode.RsmConfig, UiToolkitMode.AutoDetermine);
            ConfigMainWindow.CreateMainWindow();
            return (ConfigMainWindow)ApplicationWindow.AppWindow;
        });

        // A program has one main window, but a job monitor window made since in this process took the status bar's
        // callbacks: they go back to the configuration window, and a refresh left pending by that is ended.
        internal static ConfigMainWindow ConfigWindow
        {
            get
            {
                ConfigMainWindow window = ConfigWindowOnce.Value;
                StatusBarManager.InitializeStatusBar(window, window.AddStatusBarMessageCallback, window.ClearStatusBarMessageCallback);
                window.ClearStatusBarMessageCallback();
                return window;
            }
        }

        internal static object Invoke(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        internal static object Field(object target, string name)
        {
            for (var type = target.GetType(); ; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target);
            }
        }

        private static string RunRsm(string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "rsm.exe") + "\" " + args)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void CleanupPeriodRendersAndRejectsNegativeOrUnparsedSpans()
        {
            Assert.Equal("1 days, 12 hours, 0 minutes, 0 seconds", JobManagementSettingsProxy.TimeSpanAsLocalizedString("1.12:00:00"));
            Assert.Null(JobManagementSettingsProxy.TimeSpanAsLocalizedString("-01:00:00"));
            Assert.Null(JobManagementSettingsProxy.TimeSpanAsLocalizedString("soon"));
        }

        // A wizard page made with a title and a subtitle shows both in its header.
        [Fact]
        public void WizardPageHeaderShowsItsTitleAndSubtitle()
        {
            Application.Initialize();
            var page = new Melmedex.Rsm.UI.Core.Panels.WizardPage(new Melmedex.Rsm.UI.Core.Panels.WizardPanel(), "Page title", "Page subtitle");
            var header = (System.Windows.Forms.Control)Field(page.PageHeader, "Native");
            Assert.Equal(new[] { "Page title", "Page subtitle" }, header.Controls.Cast<System.Windows.Forms.Control>().Select(c => c.Text).OrderBy(t => t.Length));
        }
    }

    // A finished job of a local queue (set up as ClientTests does) saved through the job report dialog:
    // the dialog, shown modally, gets a path and its Save button is pressed from a toolkit timer.
    [Collection("ClusterIntegration")]
    public class UICoreJobReportTests : IDisposable
    {
        private readonly string _queue = "uirep_" + Guid.NewGuid().ToString("N");
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "uirep_" + Guid.NewGuid().ToString("N"));
        private readonly Melmedex.Rsm.ManagementUtilities.ClusterConfiguration _config;

        public UICoreJobReportTests()
        {
            Environment.SetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName, ClusterOperationsTests.CreateInstall());
            _config = JobManagementTests.AddLocalQueue(_queue);
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "GenericJob.xml"), "<jobTemplate><inputs/><outputs/></jobTemplate>");
        }

        public void Dispose()
        {
            JobManagementTests.RemoveLocalQueue(_queue, _config);
            Directory.Delete(_dir, true);
        }

        private Melmedex.Rsm.Client.Core.Advanced.IInteractionClientAdvanced SubmitFinishedJob(string name)
        {
            var job = SubmitJob(name, "-c \"echo done\"");
            Assert.True(job.WaitForCompletion().Successful);
            return job;
        }

        private Melmedex.Rsm.Client.Core.Advanced.IInteractionClientAdvanced SubmitJob(string name, string arguments)
        {
            var client = Melmedex.Rsm.Client.Core.SubmissionFactory.CreateAuto(Melmedex.Rsm.Client.Core.Requirements.CreateRsm())
                .CreateSubmissionClient(new Melmedex.Rsm.Client.Core.Events.ClientJobEvents());
            var job = (Melmedex.Rsm.Client.Core.Advanced.IInteractionClientAdvanced)client.SubmitAndWait(
                new Melmedex.Rsm.Client.Core.Data.Submission.JobDestinationDefinition(_queue),
                new Melmedex.Rsm.Client.Core.Data.Submission.JobDataDefinition(name, "generic", _dir),
                new Melmedex.Rsm.Client.Core.Data.Submission.JobFileHandlingDefinition(false, false),
                new Melmedex.Rsm.Client.Core.Data.Submission.CommandDefinition("solve", "cmd.exe", "/bin/sh", arguments));
            return job;
        }

        [Fact]
        public void SavingAJobReportWritesTheFile()
        {
            var job = SubmitFinishedJob("uireport");
            Application.Initialize();
            SingleInstance.LoadSettings(false);
            string report = Path.Combine(_dir, "report.txt");
            var dialog = (SaveJobReportDialog)typeof(SaveJobReportDialog).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(Window) }, null).Invoke(new object[] { null });
            var timer = new Melmedex.UI.Toolkit.Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                ((TextBox)UICoreTests.Field(dialog, "_logFilePathTextBox")).Text = report;
                ((Button)UICoreTests.Field(dialog, "_saveButton")).PerformClick();
            };
            timer.Start();
            typeof(SaveJobReportDialog).GetMethod("PromptSaveReport", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { job, dialog });
            timer.Dispose();
            for (int i = 0; i < 100 && !File.Exists(report); i++) Thread.Sleep(200);
            Assert.Contains("Job Name: uireport", File.ReadAllText(report));
        }

        // The job monitor window, refreshed after a finished job of the given name.
        private Melmedex.Rsm.UI.Core.JobMonitor.MonitorMainWindow MonitorAfterFinishedJob(string name)
        {
            SubmitFinishedJob(name);
            Application.Initialize();
            Melmedex.Rsm.UI.Core.JobMonitor.MonitorMainWindow.CreateMainWindow();
            var window = Melmedex.Rsm.UI.Core.JobMonitor.MonitorMainWindow.Instance;
            Application.ProcessEvents();
            window.GetType().GetMethod("ProcessRefresh", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(window, new object[] { Melmedex.Rsm.UI.Core.RefreshFormOption.OnRefreshNow });
            return window;
        }

        // The job monitor window, refreshed, lists the finished job of the job history.
        [Fact]
        public void MonitorWindowListsTheFinishedJob()
        {
            var window = MonitorAfterFinishedJob("uimonitor");
            var items = (System.Collections.Generic.List<Melmedex.Rsm.UI.Common.JobMonitor.JobViewItem>)UICoreTests.Field(UICoreTests.Field(window.JobProperties.JobListView, "_gridView"), "_sortedJobViewItems");
            Assert.Equal(JobState.Finished, Assert.Single(items, i => i.Tag.JobName == "uimonitor").Tag.Status);
        }

        // A job clicked (real mouse) in the job monitor window's list is selected whole and shows its log below.
        [Fact]
        public void MonitorWindowShowsTheLogOfAClickedJob()
        {
            var window = MonitorAfterFinishedJob("uiclick");
            window.Show();
            var grid = (GridView)UICoreTests.Field(window.JobProperties.JobListView, "_gridView");
            int row = grid.Rows.TakeWhile(r => (r.Tag as Melmedex.Rsm.UI.Common.JobMonitor.JobViewItemTag)?.JobName != "uiclick").Count();
            var cell = ((System.Windows.Forms.DataGridView)UICoreTests.Field(grid, "Native")).GetCellDisplayRectangle(0, row, false);
            UICoreTests.XDo(UICoreTests.At(grid, cell.X + 5, cell.Y + 5) + " click 1");
            Assert.Equal("uiclick", window.JobProperties.JobListView.SingleSelectedJobTag()?.JobName);
            Assert.NotEqual(0, ((GridView)UICoreTests.Field(window.JobProperties.JobLogView, "_gridView")).Rows.Count);
        }

        // A running job selected in the job monitor window shows its log below the list, and the list's
        // Abort menu item stops it.
        [Fact]
        public void MonitorWindowShowsARunningJobsLogAndAbortsIt()
        {
            var job = SubmitJob("uiabort", "-c \"echo started; sleep 120\"");
            Application.Initialize();
            Melmedex.Rsm.UI.Core.JobMonitor.MonitorMainWindow.CreateMainWindow();
            var window = Melmedex.Rsm.UI.Core.JobMonitor.MonitorMainWindow.Instance;
            var list = window.JobProperties.JobListView;
            var grid = (GridView)UICoreTests.Field(list, "_gridView");
            Func<Melmedex.Rsm.UI.Common.JobMonitor.JobViewItemTag> tag = () =>
            {
                window.GetType().GetMethod("ProcessRefresh", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(window, new object[] { Melmedex.Rsm.UI.Core.RefreshFormOption.OnRefreshNow });
                Application.ProcessEvents();
                return grid.Rows.Select(r => r.Tag).OfType<Melmedex.Rsm.UI.Common.JobMonitor.JobViewItemTag>().SingleOrDefault(t => t.JobName == "uiabort");
            };
            for (int i = 0; i < 60 && tag()?.Status != JobState.Running; i++) Thread.Sleep(500);
            var running = tag();
            grid.GetType().GetMethod("SetRowSelected", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { grid.Rows.TakeWhile(r => r.Tag != running).Count(), true });
            Application.ProcessEvents();
            Assert.Equal("uiabort", list.SingleSelectedJobTag()?.JobName);
            Assert.NotEqual(0, ((GridView)UICoreTests.Field(window.JobProperties.JobLogView, "_gridView")).Rows.Count);
            list.GetType().BaseType.GetMethod("item_MenuItemClick_Cancel", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(list, new[] { UICoreTests.Field(list, "_immediateCancelMenuItem"), null });
            Assert.False(job.WaitForCompletion().Successful);
            // The job manager records an abort (as opposed to an interrupt) as Failed.
            for (int i = 0; i < 60 && tag().Status != JobState.Failed; i++) Thread.Sleep(500);
            Assert.Equal(JobState.Failed, tag().Status);
        }

        // The configuration window's tree: the queue's Advanced Test dialog (a client directory typed and Submit
        // pressed from a toolkit timer) runs the queue's test job, and the queues page's status button shows the result.
        [Fact]
        public void AdvancedTestDialogRunsTheQueuesTestJob()
        {
            ConfigMainWindow window = UICoreTests.ConfigWindow;
            // The job template is looked for under the user's folder first: from tests/bin, the install's
            // Config/xml (the last place, which must exist) is not found.
            string templates = Directory.CreateDirectory(Path.Combine(ApplicationConfiguration.MelmedexApplicationDataDirectoryPath, "RSM", "Templates")).FullName;
            File.WriteAllText(Path.Combine(templates, "SERVERTESTJob.xml"), "<jobTemplate><inputs/><outputs/></jobTemplate>");
            var tree = window.CofigurationTree;
            // The window's configurations, loaded before this test's queue was added, are read again (View > Refresh).
            UICoreTests.Invoke(window, "viewRefreshMenuItem_MenuItemClick", null, null);
            tree.PopulateConfigurationTreeNodes();
            Func<TreeNodeCollection, System.Collections.Generic.IEnumerable<TreeNode>> all = null;
            all = nodes => nodes.SelectMany(n => new[] { n }.Concat(all(n.Nodes)));
            tree.SelectNodes(new[] { all(tree.Nodes).First(n => n.Tag is TreeNodeTag tag && tag.Type == TreeNodeType.ConfiguredQueue && tag.Name == _queue) });
            Application.ProcessEvents();
            var timer = new Melmedex.UI.Toolkit.Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                var dialog = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Select(f => f.Tag).OfType<Melmedex.Rsm.UI.Core.AdvancedTestDialog>().FirstOrDefault();
                if (dialog == null) return;
                timer.Stop();
                object panel = UICoreTests.Field(dialog, "_testPanel"), directories = UICoreTests.Field(panel, "_clientDirectoryComboBox");
                ((System.Windows.Forms.ComboBox)UICoreTests.Field(directories, "NativeCombo")).Text = _dir;
                UICoreTests.Invoke(directories, "RaiseEditFinalized");
                ((Button)UICoreTests.Field(panel, "_testButton")).PerformClick();
            };
            timer.Start();
            UICoreTests.Invoke(tree, "StartSelectedQueueTest", true);
            timer.Dispose();
            object queuesPage = ((System.Collections.IList)UICoreTests.Field(window.GetActiveProxyPanel(), "_configurationPages"))[2];
            var grid = (GridView)UICoreTests.Field(queuesPage, "_gridView");
            Func<string> status = () =>
            {
                ((Melmedex.Rsm.UI.Core.ClusterConfig.ClusterConfigurationPropertiesPage)queuesPage).RefreshFields(false);
                Application.ProcessEvents();
                var buttons = ((GridViewButtonCell)grid.Cells[0, (int)UICoreTests.Field(queuesPage, "_testStatusIdx")]).Buttons;
                return buttons[buttons.Count > 1 ? 1 : 0].ToolTipText;
            };
            for (int i = 0; i < 240 && status() != "Test Succeeded" && status() != "Test Failed"; i++) Thread.Sleep(500);
            Assert.Equal("Test Succeeded", status());
        }
    }
}
