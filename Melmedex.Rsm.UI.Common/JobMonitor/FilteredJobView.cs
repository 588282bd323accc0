using System;
using System.Collections.Generic;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Drawing = Melmedex.UI.Toolkit.Drawing;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    /// <summary>
    /// Job panel bound to one destination at a time; the filter decides which rows appear and which
    /// dispatcher is asked, and a four-second timer drives the refresh.
    /// </summary>
    public class FilteredJobView : JobPropertiesView
    {
        private Button _saveIconButton;
        private ComboBox _destinationsComboBox;
        private string _defaultDestination;
        private bool _hasAddedDestinations;
        private JobPropertiesFilter _filter;
        private Timer _refreshTimer;
        /// <summary>
        /// Re-entrancy guard for UpdateView: while set, timer ticks and selection changes return
        /// early instead of starting a second refresh.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// While set, CanAddRow rejects every row and StartTimer does nothing, so a refresh that is
        /// still running cannot restart the timer after Stop.
        /// </summary>
        private bool _isStopping;

        /// <summary>
        /// Empty until InitializeComponent first runs, after which the measured size is cached and
        /// reused.
        /// </summary>
        private Drawing.Size _filterPanelSize = Drawing.Size.Empty;

        // remember the selected destination when showing another JobView (and starting it afterwards)
        private static string _lastSelectedDestination = "";
        // the following list both has destinations as "composed strings" (i.e. "Provider/Destination") and the respective counterparts
        // fetched from the destinations combobox (fetched as "JobView/DisplayName")
        private readonly List<string> _composedDestinations = new List<string>();

        /// <summary>
        /// Stop the information getter, so it does not try to update during close.
        /// </summary>
        public override void Dispose()
        {
            // Stopped before base.Dispose so background getters do not call back into controls
            // that are being torn down.
            _isStopping = true;
            _refreshTimer.Stop();
            _refreshTimer.Tick -= refreshTimer_Tick;
            _filter.StopInformationGetter();
            base.Dispose();
        }

        public bool IsReusable { get; protected set; }

        public TableLayoutPanel FilterPanel { get; protected set; }

        protected TableLayoutPanel DestinationPanel { get; set; }

        private static string DefaultDestination
        {
            get { return JobViewHelper.NativeDestination; }
        }

        internal Button SaveLogButton { get; private set; }

        protected FilteredJobView(JobPropertiesFilter filter)
            : this(filter, false)
        {
        }

        internal FilteredJobView(JobPropertiesFilter filter, bool createSaveLogButton)
            : this(createSaveLogButton)
        {
            _filter = filter;
            // Back-reference lets the filter call SetDestinations and ClearDestinations on this
            // view.
            _filter.FilteredJobView = this;
        }

        private FilteredJobView()
        {
        }

        private FilteredJobView(bool createSaveLogButton)
        {
            // not until the Control is needed
            FilterPanel = null;
            IsReusable = true;

            InitializeTimer();
            if (createSaveLogButton)
            {
                // log button has no parent: it goes to the bottom-right-corner
                SaveLogButton = new Button(Message.Format("Save Job Report ..."))
                {
                    Enabled = false
                };
                SaveLogButton.Click += saveLogButton_Click;

                // Always null here because the icon button is only built later by
                // AddJobLogHeaderRows, so this branch never runs from the constructor.
                if (_saveIconButton != null)
                {
                    // prefer that one...
                    _saveIconButton.Visible = false;
                }
            }
            else
            {
                SaveLogButton = null;
            }
        }

        internal void Initialize(JobPropertiesFilter filter)
        {
            _filter = filter;
            // Replaces the filter and restarts; the filter's back-reference is not set here,
            // unlike the public constructor.
            Start();
        }

        internal Drawing.Size InitializeComponent()
        {
            if (_filterPanelSize.IsEmpty)
            {
                // layout has not yet been created - prepare it as we might need the height
                _filterPanelSize = InitializeFilterPanel();
            }
            return _filterPanelSize;
        }

        internal void Start()
        {
            _isStopping = false;
            _isRefreshing = false;

            // Both flags are reset first so this forced update is not skipped by a state left over
            // from an earlier Stop or refresh.
            _filter.InitializeFiltering();

            UpdateView(true);
        }

        // not writing directly into IsRefreshing because that one is also used to see whether we are in the middle of
        // either "Start" or "UpdateView" -> causing conflicting threads
        internal void Stop()
        {
            // Set before stopping the timer so a refresh already under way neither adds rows nor
            // re-arms the timer.
            _isStopping = true;
            StopTimer();

            // ClearDestinations on the filter may call back into this view's ClearDestinations,
            // which would otherwise leave rows in place while stopping.
            _filter.ClearDestinations();

            // stop view change since we are already stopped (should be set back to false in Start)
            // without this, we have to re-launch the window to have our setting applied
            _isStopping = false;
        }

        internal void StopTimer()
        {
            _refreshTimer.Stop();
        }

        internal void StartTimer()
        {
            if (!_isStopping)
            {
                _refreshTimer.Start();
            }
        }

        /// <summary>
        /// Set the destinations in the combobox. Counts on the caller to provide non-null destinations
        /// </summary>
        /// <param name="destinations">A set of unique "provider/destination" pairs.</param>
        /// <returns>The selected destination</returns>
        internal string SetDestinations(HashSet<string> destinations)
        {
            // nothing to do if the widget hasn't been created (i.e. the dialog hasn't been opened)
            if (_destinationsComboBox == null)
            {
                return null;
            }

            // if the set is empty, clear the combobox and reset to default
            if (destinations == null || destinations.Count == 0)
            {
                ClearDestinations();
                return null;
            }

            // otherwise, clear and re-fill the combobox
            _destinationsComboBox.SelectionChanged -= destinationsComboBox_SelectionChanged;

            // The handler is detached above so clearing and refilling does not fire selection
            // events that would overwrite _lastSelectedDestination.
            _destinationsComboBox.Clear();
            _composedDestinations.Clear();

            // fill the cb and reset the list of destinations
            int index = -1;
            foreach (string destination in destinations)
            {
                // Only an exact match with the composed "provider/destination" string restores the
                // earlier selection; otherwise the first item is taken.
                if (destination == _lastSelectedDestination)
                {
                    // Count before AddItem is the index the new item will get, so combo and
                    // _composedDestinations stay index-aligned.
                    index = _destinationsComboBox.Count;
                }
                _destinationsComboBox.AddItem(JobViewHelper.GetDestinationDisplayName(destination));
                _composedDestinations.Add(destination);
            }
            // Enumeration order of a HashSet is not defined, so without a remembered match which
            // destination comes first is arbitrary.
            _destinationsComboBox.SelectedIndex = (index >= 0) ? index : 0;

            // set the last selected one based on the selected index
            _lastSelectedDestination = _composedDestinations[_destinationsComboBox.SelectedIndex];
            // Must be true before the handler is re-attached, since the handler ignores changes
            // while this flag is false.
            _hasAddedDestinations = true;

            _destinationsComboBox.SelectionChanged += destinationsComboBox_SelectionChanged;

            // make sure we already have the current view of the selected destination
            UpdateViewDestination();

            return _lastSelectedDestination;
        }

        /// <summary>
        /// Clear the combobox and reset it to default.
        /// To be called when the local queue is not available.
        /// </summary>
        internal void ClearDestinations()
        {
            // nothing to do if the widget hasn't been created (i.e. the dialog hasn't been opened)
            // or if we have no added destination (i.e. nothing needs to be changed)
            if (_destinationsComboBox == null || !_hasAddedDestinations)
            {
                return;
            }

            _destinationsComboBox.SelectionChanged -= destinationsComboBox_SelectionChanged;

            _destinationsComboBox.Clear();
            _composedDestinations.Clear();

            // fill the cb and reset the list of destinations
            if (!String.IsNullOrEmpty(_defaultDestination))
            {
                // Default text is added to the combo and the list alike, keeping their indexes
                // aligned; the handler still ignores it because _hasAddedDestinations is false.
                _destinationsComboBox.AddItem(_defaultDestination);
                _destinationsComboBox.SelectedIndex = 0;
                _composedDestinations.Add(_defaultDestination);
            }
            _hasAddedDestinations = false;
            // Reset so that a later SetDestinations does not restore a destination from before the
            // clear.
            _lastSelectedDestination = "";

            _destinationsComboBox.SelectionChanged += destinationsComboBox_SelectionChanged;

            // make sure we have empty everything
            JobListView.ResetViewDestination();
            JobListView.ClearJobs();
            JobLogView.ClearLogMessages();

            // in any case notify that the selected item has changed.
            // this also makes sure that the save button will be disabled and that any log messages are cleared
            NotifySelectionChanged();
        }

        protected internal void UpdateViewDestination()
        {
            JobListView.UpdateViewDestination(_lastSelectedDestination);
        }

        protected internal virtual Drawing.Size InitializeFilterPanel()
        {
            // The ComboBox needs a defined Dish width, which we can only give by providing it with
            // a certain text to display.
            // By setting the Dish width to the default text size, we can be sure that even long
            // destinations to be displayed later on don't alter the layout of the window
            Drawing.Size destinationPanelSize = CreateDestinationPanel(false, Message.Format("My Computer"));

            // Single row sized to the destination panel height; the panel width is stretched
            // relative to the container.
            FilterPanel = new TableLayoutPanel();
            FilterPanel.Columns.Add(TableLayoutSizeType.Relative, 100);
            FilterPanel.Rows.Add(TableLayoutSizeType.Absolute, destinationPanelSize.Height);
            FilterPanel.Controls.Add(DestinationPanel, 0, 0);

            // my width = destination label width + combo width + spacing / my height = combo height
            // (must be a little larger because of Settings layout -
            // otherwise it grows at re-launch)
            return new Drawing.Size(destinationPanelSize.Width + 16, destinationPanelSize.Height);
        }

        internal override void NotifySelectionChanged()
        {
            // Save stays disabled for none or several selected jobs, since a report covers exactly
            // one job.
            bool isSingleJobSelected = JobListView.SingleSelectedJobTag() != null;
            if (_saveIconButton != null)
            {
                _saveIconButton.Enabled = isSingleJobSelected;
            }
            if (SaveLogButton != null)
            {
                SaveLogButton.Enabled = isSingleJobSelected;
            }
        }

        internal override bool CanAddRow(JobViewItemTag itemTag)
        {
            // While stopping, rows are refused even if the filter would accept them.
            if (_isStopping)
            {
                return false;
            }
            return !_filter.IsFilteredOut(itemTag);
        }

        internal override DispatcherInformation GetSelectedNodeTagDispatcherInformation()
        {
            return _filter.GetDispatcherInformation();
        }

        protected override int AddJobListHeaderRows(TableLayoutPanel panel)
        {
            string heading = Message.Format("Jobs");
            Label label = new Label(heading)
            {
                Alignment = Alignment.MiddleLeft
            };

            Drawing.Size textSize = UiHelper.DetermineTextSize(heading, label.Font);
            int height = textSize.Height;

            TableLayoutPanel headingGrid = new TableLayoutPanel();
            headingGrid.Columns.Add(TableLayoutSizeType.AutoSize, textSize.Width);
            headingGrid.Columns.Add(TableLayoutSizeType.Relative, 100);

            headingGrid.Rows.Add(TableLayoutSizeType.Relative, 50);
            headingGrid.Rows.Add(TableLayoutSizeType.AutoSize, height);
            headingGrid.Rows.Add(TableLayoutSizeType.Relative, 50);

            headingGrid.Controls.Add(label, 1, 0);

            // Four pixels of padding above the measured text height keep the heading from being
            // clipped.
            panel.Rows.Add(TableLayoutSizeType.Absolute, height + 4);
            panel.Controls.Add(headingGrid, 0, 0);
            return 1;
        }
        protected override int AddJobLogHeaderRows(TableLayoutPanel panel)
        {
            string heading = Message.Format("Details");
            Label label = new Label(heading)
            {
                Alignment = Alignment.MiddleLeft
            };

            Drawing.Size textSize = UiHelper.DetermineTextSize(heading, label.Font);
            Drawing.Size buttonSize = InitializeSaveIconButton();
            int height = buttonSize.Height;
            // Row height is the largest of button, label and help icon so none of them is cropped.
            if (height < textSize.Height)
            {
                // if label is larger than the button, take the label size, so text has space
                height = textSize.Height;
            }

            QuickHelpIcon help = InitializeSaveQuickHelpIcon();
            int helpSize = 0;
            if (help != null)
            {
                helpSize = help.GetSide();
                if (height < helpSize)
                {
                    height = helpSize;
                }
            }

            TableLayoutPanel headingGrid = new TableLayoutPanel();
            headingGrid.Rows.Add(TableLayoutSizeType.Relative, 50);
            headingGrid.Rows.Add(TableLayoutSizeType.Absolute, height);
            headingGrid.Rows.Add(TableLayoutSizeType.Relative, 50);

            headingGrid.Columns.Add(TableLayoutSizeType.AutoSize, textSize.Width);
            headingGrid.Controls.Add(label, 1, 0);

            headingGrid.Columns.Add(TableLayoutSizeType.Relative, 100);

            headingGrid.Columns.Add(TableLayoutSizeType.Absolute, buttonSize.Width);
            // The icon button is created just above by InitializeSaveIconButton, so it exists by
            // the time it is placed in the grid.
            headingGrid.Controls.Add(_saveIconButton, 1, 2);

            if (help != null)
            {
                headingGrid.Columns.Add(TableLayoutSizeType.Absolute, helpSize + 2);
                headingGrid.Controls.Add(help.Control, 1, 3);
            }
            panel.Rows.Add(TableLayoutSizeType.Absolute, height + 4);
            panel.Controls.Add(headingGrid, 0, 0);
            return 1;
        }

        /// <summary>
        /// refresh the view periodically
        /// </summary>
        protected void UpdateView()
        {
            UpdateView(true);
        }

        protected void UpdateView(bool forceUpdate)
        {
            if (forceUpdate)
            {
                // Set even when the refresh below is skipped, so the change is still seen by the
                // next refresh that gets through.
                JobViewHelper.FilterChanged = true;
            }

            // A tick or selection change that arrives mid-refresh is dropped rather than queued.
            if (_isRefreshing || _isStopping)
            {
                return;
            }
            _isRefreshing = true;
            // Timer is paused during the refresh and restarted afterwards, so the four seconds
            // count from the end of one refresh to the next tick.
            StopTimer();
            

            // Communicate with the destinations to obtain the needed information on them.
            // This process can be rather lengthy and therefore is done in the background
            // by information getting*s.
            _filter.UpdateDispatcherInformation();
           
            PopulateItemsToCacheAndRemoveOldItems();
            JobListView.ShowProgressForSelectedItem();
            _isRefreshing = false;
            StartTimer();
        }

        protected Drawing.Size CreateDestinationPanel()
        {
            return CreateDestinationPanel(true, DefaultDestination);
        }
        protected Drawing.Size CreateDestinationPanel(string defaultDestination)
        {
            return CreateDestinationPanel(true, defaultDestination);
        }

        protected Drawing.Size CreateDestinationPanel(bool verticalLayout, string defaultDestination)
        {
            _defaultDestination = defaultDestination;

            Label locationLabel = CreateLabel(Message.Format("Jobs Submitted To:"));
            Drawing.Size labelSize = GetLabelSize(locationLabel);

            ComboBox locationComboBox = new ComboBox();

            // if there was previously chosen "Local Job Monitor", set combobox to default (to prevent weird fontsize)
            // do not add combobox item for destination if default doesn't exist
            string defaultText;
            if (!String.IsNullOrEmpty(_defaultDestination))
            {
                defaultText = _defaultDestination;
                locationComboBox.AddItem(defaultText);
                locationComboBox.SelectedIndex = 0;
            }
            else
            {
                // With no default, the label text plus a fixed suffix is measured so the combo
                // still gets a non-zero width.
                defaultText = locationLabel.Text + "XXXyyy";
            }
            Drawing.Size comboBoxSize = GetTextSize(defaultText, locationComboBox.Font);
            DestinationPanel = CreateComboBoxPanel(locationLabel, labelSize, locationComboBox, comboBoxSize, verticalLayout);
            _destinationsComboBox = locationComboBox;
            _destinationsComboBox.SelectionChanged += destinationsComboBox_SelectionChanged;

            int destinationPanelWidth = labelSize.Width;
            int destinationPanelHeight = labelSize.Height;

            // add the width of the combobox panel to the calculation
            if (verticalLayout)
            {
                // Vertical layout stacks label over combo: width is the wider of the two and the
                // heights are added.
                if (destinationPanelWidth < comboBoxSize.Width)
                {
                    destinationPanelWidth = comboBoxSize.Width;
                }
                destinationPanelHeight += comboBoxSize.Height;
            }
            else
            {
                // Horizontal layout puts them side by side: widths are added and the height is the
                // taller of the two.
                if (destinationPanelHeight < comboBoxSize.Height)
                {
                    destinationPanelHeight = comboBoxSize.Height;
                }
                destinationPanelWidth += comboBoxSize.Width;
            }
            // For example label 120x20 plus combo 150x24 laid out horizontally gives 302x40.
            return new Drawing.Size(destinationPanelWidth + 32, destinationPanelHeight + 16);
        }

        protected Label CreateLabel(string labelText)
        {
            return new Label(labelText)
            {
                Alignment = Alignment.MiddleLeft
            };
        }

        protected TableLayoutPanel CreateComboBoxPanel(Label label, Drawing.Size labelSize,
                                                       ComboBox comboBox, Drawing.Size comboBoxSize, bool verticalLayout)
        {
            TableLayoutPanel comboBoxPanel = new TableLayoutPanel();
            if (!verticalLayout)
            {
                comboBoxPanel.Columns.Add(TableLayoutSizeType.Absolute, labelSize.Width);
            }
            comboBoxPanel.Columns.Add(TableLayoutSizeType.Relative, 100);
            comboBoxPanel.Columns.Add(TableLayoutSizeType.Absolute, 16);

            comboBoxPanel.Rows.Add(TableLayoutSizeType.AutoSize, labelSize.Height);
            comboBoxPanel.Controls.Add(label, 0, 0);

            if (verticalLayout)
            {
                comboBoxPanel.Rows.Add(TableLayoutSizeType.AutoSize, comboBoxSize.Height);
                comboBoxPanel.Controls.Add(comboBox, 1, 0);
            }
            else
            {
                comboBoxPanel.Controls.Add(comboBox, 0, 1);
            }
            comboBoxPanel.Rows.Add(TableLayoutSizeType.Relative, 100);

            return comboBoxPanel;
        }

        protected Drawing.Size GetLabelSize(Label label)
        {
            return GetTextSize(label.Text, label.Font);
        }
        protected Drawing.Size GetTextSize(string text, Drawing.Font font)
        {
            Drawing.SizeF size = Drawing.Graphics.MeasureStringWithNonspecificGraphics(text, font);
            // Sixteen pixels of width and two of height are added to the measured text, which is
            // truncated to whole pixels.
            return new Drawing.Size((int)size.Width + 16, (int)size.Height + 2);
        }
        private Drawing.Size InitializeSaveIconButton()
        {
            Image icon = SingleInstance.GetImage("RSM-Save-20x20");
            // Without the image, a text button is created instead, so _saveIconButton is set on
            // both paths.
            if (icon == null)
            {
                return InitializeSaveJobReportButton();
            }

            int minimumBackgroundSize = 20;
            Drawing.Size iconSize = icon.Size;
            if (minimumBackgroundSize < iconSize.Width)
            {
                minimumBackgroundSize = iconSize.Width;
            }
            if (minimumBackgroundSize < iconSize.Height)
            {
                minimumBackgroundSize = iconSize.Height;
            }
            // Square side is the larger of 20 and the icon's sides, plus 12; a 20x20 icon gives a
            // 32x32 button.
            minimumBackgroundSize += 12;

            _saveIconButton = new Button(icon)
            {
                Enabled = false
            };
            _saveIconButton.ToolTipText = Message.Format("Save Job Report ...");
            _saveIconButton.Click += saveLogButton_Click;
            return new Drawing.Size(minimumBackgroundSize, minimumBackgroundSize);
        }

        /// <summary>
        /// Text variant of the save button; the size returned is just the measured text, with no
        /// padding added.
        /// </summary>
        private Drawing.Size InitializeSaveJobReportButton()
        {
            string textOnButton = Message.Format("Save Job Report ...");
            _saveIconButton = new Button(textOnButton)
            {
                Enabled = false
            };
            _saveIconButton.Click += saveLogButton_Click;
            return UiHelper.DetermineTextSize(textOnButton, _saveIconButton.Font);
        }

        private QuickHelpIcon InitializeSaveQuickHelpIcon()
        {
            if (!SingleInstance.AddSaveQuickHelp)
            {
                return null;
            }

            QuickHelpIcon help = new QuickHelpIcon(QuickHelp.GetQuickHelpMessage("rsm_saveout"));
            help.SetAnchoringParent(this);
            help.Control.ToolTipText = "About Save";
            return help;
        }

        private void InitializeTimer()
        {
            _refreshTimer = new Timer();
            _refreshTimer.Tick += refreshTimer_Tick;
            _refreshTimer.Interval = (int)(TimeSpan.FromSeconds(4).TotalMilliseconds);
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateView();
        }

        private void destinationsComboBox_SelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
            // Ignores the change events raised while only the default placeholder is shown.
            if (!_hasAddedDestinations)
            {
                return;
            }

            // the selection changed, so our static default destination now corresponds to the selected destination
            // we need to remember this for automatic view identification on the JobManager launcher
            _lastSelectedDestination = _composedDestinations[args.Index];
            
            //after that we simply inform the filter to update selected destination and everything around it
            if (_filter.SelectDestination(_lastSelectedDestination))
            {
                UpdateView(true);
            }
        }

        private void saveLogButton_Click(object sender, EventArgs args)
        {
            PromptSaveReport();
        }
    }
}
