/*
 * Hosts the job monitor window: a split view with a destination tree on the left, which starts
 * collapsed, and a job properties control holding the job list and a progress pane on the right,
 * under a toolbar of destination and status filter dropdowns and toggle buttons. The controls must
 * exist before anything else: InitializeComponents builds the split view and the info getter, and
 * AddMenusAndToolbars builds the toolbar that InitializeLocalizedStrings and LoadComponents then
 * use. LoadComponents fills the tree and the destination list from copies of dispatcher
 * information, and only then attaches the dropdown handlers. Refresh requests are handled by
 * PreprocessRefresh and ProcessRefresh, which rebuild the tree and the job list. The toolbar
 * toggles write to the shared Settings, and CleanupBeforeExit saves the splitter position and
 * disposes the getter.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.JobMonitor;
using Melmedex.Rsm.Utilities;
using Locale = Melmedex.Rsm.Utilities.Locale.Message;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Core.JobMonitor
{
	using Settings = Melmedex.Rsm.UI.Common.SingleInstance;

	internal class MonitorMainWindow : MainWindow
	{
		/// <summary>
		/// Set by the constructor, so each new window replaces the previous one here; nothing in
		/// this class clears it on exit.
		/// </summary>
		static MonitorMainWindow _instance;

		/// <summary>
		/// Created in InitializeComponents and read by LoadComponents and ProcessRefresh, so it
		/// must not be used before InitializeComponents or after CleanupBeforeExit disposes it.
		/// </summary>
		AsyncInfoGetter _asyncInformationGetter;

		/// <summary>
		/// Mirrors the filter dropdown's selected index, which is cast to and from JobStatusFilter,
		/// so the dropdown's item order must match that enum's numeric values.
		/// </summary>
		int _filterIndex = 0;

		VSplitContainer _verticalSplitContainer;
		DispatcherTree _dispatcherTree;
		JobPropertiesControl _jobPropertiesControl1;

		ToolBarComboBox _jobDestinationComboBox;
		ToolBarComboBox _jobFilterComboBox;
		ToolBarButton _removeButton;
		ToolBarButton _progressPaneButton;
		ToolBarButton _useLiveJobInfoButton;

		#region static methods

        /// <summary>
        /// Reloads settings before the window is built, because LoadComponents and the toolbar read
        /// them during startup.
        /// </summary>
        public static void CreateMainWindow(bool trayMode = false)
        {
			Settings.LoadSettings(false);  // reload so that changes made to the configuration elsewhere are visible
			MonitorMainWindow window = new MonitorMainWindow();
            InitializeAndStart(window,trayMode);
        }

		#endregion

        protected override void InitializeComponents()
        {
            //init controls
            _verticalSplitContainer = new VSplitContainer();

            _dispatcherTree = new DispatcherTree();
            _verticalSplitContainer.SetPanel1(_dispatcherTree, false);

            _jobPropertiesControl1 = new JobPropertiesControl();
            _verticalSplitContainer.SetPanel2(_jobPropertiesControl1, false);

            Add(_verticalSplitContainer);

            // The tree starts hidden but is still populated and still receives selections from the
            // destination dropdown.
            _verticalSplitContainer.Panel1Collapsed = true;
            
            _asyncInformationGetter = new AsyncInfoGetter(AsyncGetterMode.NativeOnly);

            _dispatcherTree.ParentForm = this;
        }

        protected override void AddMenusAndToolbars()
        {
            ToolBar toolBar = CreateToolBar();

            _jobDestinationComboBox = new ToolBarComboBox();
            _jobDestinationComboBox.ToolTipText = Locale.Format("Show jobs submitted to the selected destination");
            toolBar.Items.Add(_jobDestinationComboBox);

			// The position of each item is the filter value that is stored; for example, index 2
			// ("Running") is saved as (JobStatusFilter)2.
			_jobFilterComboBox = new ToolBarComboBox();
			_jobFilterComboBox.AddItem(Locale.Format("All Jobs"));
			_jobFilterComboBox.AddItem(Locale.Format("Finished"));
			_jobFilterComboBox.AddItem(Locale.Format("Running"));
			_jobFilterComboBox.AddItem(Locale.Format("Queued"));
			_jobFilterComboBox.AddItem(Locale.Format("Failed"));
			_jobFilterComboBox.AddItem(Locale.Format("Cancelled"));
			_jobFilterComboBox.ToolTipText = Locale.Format("Fliter jobs with the selected Status");
			toolBar.Items.Add(_jobFilterComboBox);

            toolBar.Items.Add(new ToolBarSeparator());

            _removeButton = new ToolBarButton("Remove");
            _removeButton.ToolTipText = Locale.Format("Delete selected jobs");
            _removeButton.Image = SingleInstance.GetImageBySymbolName("Remove");
            // If no image is found, the button keeps its default style and shows its text label.
            if (_removeButton.Image != null)
            {
                _removeButton.ButtonStyle = ToolBarButtonStyle.ImageOnly;
            }
            _removeButton.ToolBarButtonClick += removeButton_ToolBarButtonClick;
            toolBar.Items.Add(_removeButton);

			_useLiveJobInfoButton = new ToolBarButton(Locale.Format("Live / Cached job information"));
			// The image and the checked state both follow the current live setting;
			// UseLiveJobInfo_Click updates both together when the setting is toggled.
			_useLiveJobInfoButton.Image = Settings.UseLiveJobInformation ? SingleInstance.GetImage("RSM-LiveRefresh-16x16") : SingleInstance.GetImage("RSM-CacheRefresh-16x16");
			_useLiveJobInfoButton.IsCheckable = true;
			_useLiveJobInfoButton.IsChecked = Settings.UseLiveJobInformation;
			_useLiveJobInfoButton.ToolTipText = Locale.Format("Enable/disable real-time refresh mode");
			if (_useLiveJobInfoButton.Image != null)
			{
				_useLiveJobInfoButton.ButtonStyle = ToolBarButtonStyle.ImageOnly;
			}
			_useLiveJobInfoButton.ToolBarButtonClick += UseLiveJobInfo_Click;
			toolBar.Items.Add(_useLiveJobInfoButton);
            
            // The checked state is not set here; ApplyOptionsToFormControls sets it from the saved
            // setting during LoadComponents.
            _progressPaneButton = new ToolBarButton("Progress Pane");
            _progressPaneButton.IsCheckable = true;
            Image progImage = SingleInstance.GetImageBySymbolName("ProgressPane");
            if (progImage != null)
            {
                _progressPaneButton.Image = progImage;
                _progressPaneButton.ButtonStyle = ToolBarButtonStyle.ImageOnly;
            }
            _progressPaneButton.ToolBarButtonClick += ProgressPaneOption_Click;
            toolBar.Items.Add(_progressPaneButton);

            toolBar.Items.Add(new ToolBarSeparator());

            ToolBarButton helpButton = new ToolBarButton("Help");
            helpButton.ToolTipText = Locale.Format("RSM Remote Solve Manager Help");
			helpButton.Image = SingleInstance.GetImageBySymbolName("RSM-Help-16x16");
			if (helpButton.Image != null)
            {
                helpButton.ButtonStyle = ToolBarButtonStyle.ImageOnly;
            }
            helpButton.ToolBarButtonClick += HelpButton_ToolBarButtonClick;
            toolBar.Items.Add(helpButton);

            ToolBarButton aboutButton = new ToolBarButton("About");
            aboutButton.ToolTipText = Locale.Format("About RSM Job Monitoring ...");
			aboutButton.Image = SingleInstance.GetImageBySymbolName("RSM-Tip-16x16");
			if (aboutButton.Image != null)
            {
                aboutButton.ButtonStyle = ToolBarButtonStyle.ImageOnly;
            }
            aboutButton.ToolBarButtonClick += AboutButton_ToolBarButtonClick;
            toolBar.Items.Add(aboutButton);

        }

        protected override void SetDefaultLocationAndSize()
        {
            Location = new Point(28, 28);
            Size = new Size(640, 480);
        }

        protected override void InitializeLocalizedStrings()
        {
            // Needs the toolbar to be built already, otherwise _progressPaneButton is null.
            _progressPaneButton.Text = Locale.Format("Show/hide job log view");

            if (RsmAppHelper.ShowMenuBar == true)
			{
                InitLocalizedMenuStrings();
            }
        }

        void InitLocalizedMenuStrings()
        {
        }

        protected override void LoadComponents()
        {
            // Load options
			_jobPropertiesControl1.SplitPercent = Settings.MonitorSettings.HorizontalSplitterPercent;
			// The split percent is applied before visibility, so the pane opens at the saved
			// proportion when it is shown.
			_jobPropertiesControl1.ProgressPaneVisible = Settings.MonitorSettings.ShowProgressPane;
            
            List<DispatcherInformation> dispatcherInfos = _asyncInformationGetter.GetDispatcherInfoCopies();
            ApplyOptionsToFormControls(dispatcherInfos);
            _dispatcherTree.PopulateTreeFromDispatcherInfos(dispatcherInfos);
            // Points the job list at the dispatcher currently being watched;
            // ReinitializeOnManagerChange repeats this step when that dispatcher changes.
            _jobPropertiesControl1.JobListView.UpdateViewDestination(AsyncJobWatcher.WatchingDispatcher);
        }

        void ApplyOptionsToFormControls(IEnumerable<DispatcherInformation> dis)
        {
            _progressPaneButton.IsChecked = Settings.MonitorSettings.ShowProgressPane;

            foreach(DispatcherInformation df in dis)
            {
                // Items are added in the order returned by the info getter, so index 0 is the
                // first destination in that list.
                _jobDestinationComboBox.AddItem(df.DispatcherName);
            }
            // SelectedIndex 0 is set before the handler is attached, so the initial selection does
            // not trigger a tree selection. With no destinations the list is empty and nothing is
            // selected.
            if (_jobDestinationComboBox.Count > 0)
                _jobDestinationComboBox.SelectedIndex = 0;
            _jobDestinationComboBox.SelectionChanged += jobDestinationComboBox_CurrentSelectionChanged;

            // Setup the job filter dropdown
			_filterIndex = (int)Settings.MonitorSettings.JobStatusFilter;
			// Set before the handler is attached, so restoring the saved filter does not trigger a
			// job list rebuild or rewrite the setting.
			_jobFilterComboBox.SelectedIndex = _filterIndex;
			_jobFilterComboBox.SelectionChanged += jobFilterComboBox_CurrentSelectionChanged;
        }

        /// <summary>
        /// Clears the progress pane and the job list before retargeting the list, so jobs from the
        /// previous destination are not shown.
        /// </summary>
        private void ReinitializeOnManagerChange()
        {
            _jobPropertiesControl1.ClearProgress();
            _jobPropertiesControl1.JobListView.ClearJobs();
            _jobPropertiesControl1.JobListView.UpdateViewDestination(AsyncJobWatcher.WatchingDispatcher);
        }

        /// <summary>
        /// The splitter position is captured only while the pane is visible. A value of 60 saved
        /// when hiding survives until exit, because CleanupBeforeExit skips saving while the pane
        /// is hidden.
        /// </summary>
        private void ProgressPaneOption_Click(Object sender, EventArgs e)
        {
			if (Settings.MonitorSettings.ShowProgressPane)
            {
				Settings.MonitorSettings.HorizontalSplitterPercent = _jobPropertiesControl1.SplitPercent;
            }
			Settings.MonitorSettings.ShowProgressPane = !Settings.MonitorSettings.ShowProgressPane;
			_progressPaneButton.IsChecked = Settings.MonitorSettings.ShowProgressPane;
			_jobPropertiesControl1.ProgressPaneVisible = Settings.MonitorSettings.ShowProgressPane;
        }

		private void UseLiveJobInfo_Click(Object sender, EventArgs e)
		{
			// Only flips the shared setting and the button state; this handler starts no refresh
			// itself.
			Settings.UseLiveJobInformation = !Settings.UseLiveJobInformation;
			_useLiveJobInfoButton.IsChecked = Settings.UseLiveJobInformation;
			_useLiveJobInfoButton.Image = Settings.UseLiveJobInformation ? SingleInstance.GetImage("RSM-LiveRefresh-16x16") : SingleInstance.GetImage("RSM-CacheRefresh-16x16");
		}

        private void AboutButton_ToolBarButtonClick(object sender, EventArgs e)
        {
            // Forwards to the menu handler, passing null event args.
            helpAboutRsmMenuItem_MenuItemClick(sender,null);
        }

        private void HelpButton_ToolBarButtonClick( Object sender, EventArgs e )
        {
            ShowHelp( "WB2:wb_rsm" );
        }

        internal DispatcherTree Tree { get { return _dispatcherTree; }}

		internal int FilterIndex
		{
			get { return _filterIndex; }
		}

        internal void EnableOrDisableRemoveButtons()
        {
            // Called at the end of each ProcessRefresh, so the button state follows the current
            // selection after every refresh.
            _removeButton.Enabled = _jobPropertiesControl1.JobListView.CanDeleteSelectedJobs;
        }

		protected override bool CanExit(bool forceExit)
		{
			// Exit is allowed no matter what forceExit is.
			return true;
		}

        protected override void ProcessRefresh(RefreshFormOption refreshOption)
        {
            //periodic refresh is silent
            bool refreshMessage = refreshOption != RefreshFormOption.OnTimer;
            string statMessage =  refreshMessage ? Locale.Format("Refreshing configuration...")
                : Locale.Format("Refreshing...");
            // The status message lasts as long as this using block and is disposed when the
            // refresh finishes.
            using (StatusBarMessage message = AddStatusBarMessage("RefreshForm", statMessage))
            {
                if (refreshOption == RefreshFormOption.OnDispatcherChange)
                {
                    ReinitializeOnManagerChange();
                }

                // The tree is repopulated on every refresh, so newly configured or removed
                // dispatchers appear without restarting.
                List<DispatcherInformation> dis = _asyncInformationGetter.GetDispatcherInfoCopies();
                _dispatcherTree.PopulateTreeFromDispatcherInfos(dis);

                if (refreshMessage) message.UpdateMessage(Locale.Format("Refreshing job list..."));
                // Updates the cached job items and drops old ones before the selected job's
                // progress is shown, so the progress pane reads the updated list.
                _jobPropertiesControl1.PopulateItemsToCacheAndRemoveOldItems();
                if (refreshMessage) message.UpdateMessage(Locale.Format("Refreshing job log..."));
                _jobPropertiesControl1.JobListView.ShowProgressForSelectedItem();

                EnableOrDisableRemoveButtons();
            }
        }

        void removeButton_ToolBarButtonClick(object sender, ToolBarButtonClickEventArgs args)
        {
            _jobPropertiesControl1.JobListView.RemoveSelectedJobs(true);
        }

        void jobDestinationComboBox_CurrentSelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
            // Selects the tree node whose text matches the chosen destination name.
            _dispatcherTree.SetSelectedNode(_jobDestinationComboBox.SelectedText);
        }

        void jobFilterComboBox_CurrentSelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
			_filterIndex = _jobFilterComboBox.SelectedIndex;
			// The filter is saved immediately, and SomethingChanged is set so the rebuild below
			// treats the job data as changed.
			Settings.MonitorSettings.JobStatusFilter = (JobStatusFilter)_filterIndex;
            JobViewHelper.SomethingChanged = true;
            using (AddStatusBarMessage("jobFilterChanged", Locale.Format("Refreshing job list...")))
            {
                _jobPropertiesControl1.JobListView.UpdateListViewFromJobs();
            }
        }

        /// <summary>
        /// Sorts refresh requests: OnRefreshNow sets SomethingChanged and returns false; any
        /// request while the refresh rate is not Paused returns false. While paused, a dispatcher
        /// change clears and retargets the job list and returns true; other requests return true
        /// with no further work.
        /// </summary>
        protected override bool PreprocessRefresh(RefreshFormOption refreshOption)
        {
            if (refreshOption == RefreshFormOption.OnRefreshNow)
            {    // Force a job list update on next timed update.
                JobViewHelper.SomethingChanged = true;
                return false;
            }

            if (Settings.Settings.RefreshRate != RefreshRate.Paused)
                return false;
            if (refreshOption != RefreshFormOption.OnDispatcherChange)
                return true;
            using(AddStatusBarMessage("RefreshForm", Locale.Format("Refreshing job list...")))
                ReinitializeOnManagerChange(); 
            return true;
        }

        internal JobPropertiesControl JobProperties { get { return _jobPropertiesControl1; } }

        /// <summary>
        /// Private, so CreateMainWindow is the only way to create a window; Instance is set here,
        /// during construction.
        /// </summary>
        private MonitorMainWindow()
            : base(false)
        {
            _instance = this;
        }

        public static MonitorMainWindow Instance {
            get { return _instance; }
        }

        protected override void CleanupBeforeExit()
        {
			// The same guard as ProgressPaneOption_Click: the splitter is saved only while the
			// pane is visible, so a hidden pane keeps the value saved when it was hidden.
			if (Settings.MonitorSettings.ShowProgressPane)
            {
				Settings.MonitorSettings.HorizontalSplitterPercent = _jobPropertiesControl1.SplitPercent;
            }
            // Disposed last, after the splitter value has been read from the still-live control.
            _asyncInformationGetter.Dispose();
        }
    }
}
