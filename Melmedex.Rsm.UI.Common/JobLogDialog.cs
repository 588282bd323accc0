/*
 * Shows the log of the selected job in a dialog and refreshes it every three seconds. The dialog
 * has a header row (a queue label plus Abort and Save buttons), the log view's control, and a
 * Close button row. The constructor links the selector back to this dialog and builds the layout,
 * and the first OnShown calls UpdateView, which starts the timer. OnBeforeClose stops the timer
 * and drops the link. Size and location live in static fields, so each new dialog opens where the
 * last normal-state one was left.
 */
using System;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;
using Graphics = Melmedex.UI.Toolkit.Drawing.Graphics;
using Size = Melmedex.UI.Toolkit.Drawing.Size;
using Icon = Melmedex.UI.Toolkit.Drawing.Icon;
using Point = Melmedex.UI.Toolkit.Drawing.Point;

namespace Melmedex.Rsm.UI.Common
{
    public class JobLogDialog : RsmDialog
    {
        /// <summary>
        /// Pixel margin used around the outer layout and added to measured text when sizing rows
        /// and columns.
        /// </summary>
        private const int Padding = 8;
        private const bool ShowCloseButton = true;

        /// <summary>
        /// Static, so all instances share it: the size and location handlers update it, and
        /// InitializeComponent applies it to each new dialog.
        /// </summary>
        private static Size _dialogSize = new Size(720, 600);
        private static Point _dialogLocation = new Point(10, 10);

        public static JobLogDialog CreateInstance(JobLogView logView, string title = null, Icon icon = null)
        {
            // A null title falls back to the application title.
            return new JobLogDialog(logView, title ?? SingleInstance.AppTitle, icon);
        }

        private readonly JobLogView _logView;
        private readonly IJobLogSelector _logSelector;

        private TableLayoutPanel _headerPanel;
        private TableLayoutPanel _labelPanel;
        private SaveButtonPanel _saveButtonPanel;
        private TableLayoutPanel _abortButtonPanel;
        private Button _abortButton;
        private TableLayoutPanel _buttonsPanel;
        private Button _closeButton;

        private Timer _refreshTimer;

        /// <summary>
        /// Starting minimums that grow to fit measured text; _rowHeight is shared by the label and
        /// Close rows, so a taller label also raises the Close row.
        /// </summary>
        private int _buttonColumnWidth = 70;
        private int _rowHeight = 20;

        /// <summary>
        /// _neverShown limits the initial refresh to the first OnShown; _isRefreshing keeps
        /// UpdateView from re-entering while the log updates.
        /// </summary>
        private bool _neverShown = true;
        private bool _isRefreshing;

        public JobLogDialog(JobLogView logView, string title, Icon icon)
        {
            _logView = logView;
            _logSelector = _logView.LogSelector;
            // Links the selector back to this dialog; OnBeforeClose clears the link again.
            _logSelector.ParentDialog = this;

            InitializeComponent(title, icon);
            // The timer is created here but not started; UpdateView starts it.
            InitializeTimer();
        }

        /// <summary>
        /// The header and button rows are built first because the outer table sizes its rows from
        /// their returned heights, and the abort panel must exist before its visibility check. The
        /// abort panel is hidden when reports should not offer it or when the selected job has
        /// already completed. The outer table has a padding column on each side of a fill column.
        /// Its rows are padding, the header at a fixed height, the log filling the rest, and the
        /// buttons at a fixed height, and every control sits in the middle column (Controls.Add
        /// takes row, then column).
        /// </summary>
        private void InitializeComponent(string title, Icon icon)
        {
            if (icon != null)
                Icon = icon;
            Text = title;

            MinimizeBox = false;

            int headerRowHeight = InitializeHeaderRowPanels();
            int buttonRowHeight = InitializeButtonsPanel();

            if (!RsmAppHelper.ShouldShowAbortButtonInReport() ||
                JobStateHelper.IsCompleted(_logSelector.GetSelectedJobStatus()))
            {
                _abortButtonPanel.Visible = false;
            }

            var layoutPanel = new TableLayoutPanel();
            layoutPanel.Columns.Add(TableLayoutSizeType.Absolute, Padding);
            layoutPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            layoutPanel.Columns.Add(TableLayoutSizeType.Absolute, Padding);

            layoutPanel.Rows.Add(TableLayoutSizeType.Absolute, Padding);

            int currRow = 0;
            layoutPanel.Rows.Add(TableLayoutSizeType.Absolute, headerRowHeight);
            layoutPanel.Controls.Add(_headerPanel, ++currRow, 1);

            layoutPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
            layoutPanel.Controls.Add(_logView.Control, ++currRow, 1);

            if (_buttonsPanel != null)
            {
                layoutPanel.Rows.Add(TableLayoutSizeType.Absolute, buttonRowHeight);
                layoutPanel.Controls.Add(_buttonsPanel, ++currRow, 1);
            }

            SetControl(layoutPanel);

            Location = _dialogLocation;
            Size = _dialogSize;

            LocationChanged += jobView_LocationChanged;
            SizeChanged += jobView_SizeChanged;
        }

        /// <summary>
        /// Stops the timer first so no tick runs UpdateView on a closing dialog, then unlinks the
        /// selector.
        /// </summary>
        protected override void OnBeforeClose(WindowCloseEventArgs args)
        {
            _refreshTimer.Stop();
            _logSelector.ParentDialog = null;
            base.OnBeforeClose(args);
        }

        protected override void OnShown(EventArgs args)
        {
            base.OnShown(args);

            // Later shows do not force a refresh; the timer keeps the log current.
            if (!_neverShown)
                return;

            _neverShown = false;
            // Clears the guard so the first refresh is not skipped.
            _isRefreshing = false;
            UpdateView();
        }

        /// <summary>
        /// The header row is as tall as the tallest of the label, abort and save panels, plus
        /// Padding/2. For a 15-pixel text, the label row is 23 and the label panel 31, and the
        /// abort panel is 19; with a save panel no taller than 31, the header row is 35.
        /// </summary>
        private int InitializeHeaderRowPanels()
        {
            int labelPanelHeight = InitializeLabelPanel();
            Size abortButtonPanelSize = InitializeAbortButtonPanel();
            Size saveButtonPanelSize = InitializeSaveButtonPanel();

            if (labelPanelHeight < abortButtonPanelSize.Height)
                labelPanelHeight = abortButtonPanelSize.Height;
            if (labelPanelHeight < saveButtonPanelSize.Height)
                labelPanelHeight = saveButtonPanelSize.Height;

            _headerPanel = new TableLayoutPanel();
            _headerPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            // The label column takes the remaining width, each button panel gets its reported
            // width, and a Padding margin closes the row.
            _headerPanel.Columns.Add(TableLayoutSizeType.Absolute, abortButtonPanelSize.Width);
            _headerPanel.Columns.Add(TableLayoutSizeType.Absolute, saveButtonPanelSize.Width);
            _headerPanel.Columns.Add(TableLayoutSizeType.Absolute, Padding);

            _headerPanel.Rows.Add(TableLayoutSizeType.Absolute, labelPanelHeight);
            _headerPanel.Controls.Add(_labelPanel, 0, 0);
            _headerPanel.Controls.Add(_abortButtonPanel, 0, 1);
            _headerPanel.Controls.Add(_saveButtonPanel.Panel, 0, 2);

            return labelPanelHeight + (Padding/2);
        }

        private int InitializeLabelPanel()
        {
            // Without a queue name, the label uses a localized "selected" instead.
            var queueName = _logSelector.QueueName ?? Message.Format("selected");
            var labelMsg = Message.Format("Job submitted to Queue \"{0}\"", queueName);

            var label = new Label(labelMsg);
            var textSize = Graphics.MeasureStringWithNonspecificGraphics(label.Text, label.Font);
            // Row height is the text height plus Padding, but never below the current _rowHeight
            // (20 at start).
            var height = (int) textSize.Height + Padding;
            if (_rowHeight < height)
            {
                _rowHeight = height;
            }

            _labelPanel = new TableLayoutPanel();
            // Two 50% rows around a content row center the label vertically; the label goes in row
            // 1.
            _labelPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _labelPanel.Rows.Add(TableLayoutSizeType.Content, _rowHeight);
            _labelPanel.Rows.Add(TableLayoutSizeType.Percent, 50);

            _labelPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            _labelPanel.Controls.Add(label, 1, 0);

            return _rowHeight + Padding;
        }

        private Size InitializeSaveButtonPanel()
        {
            _saveButtonPanel = new SaveButtonPanel(SaveLog, Message.Format("Save Job Report ..."));
            // The caller uses this size for the save column's width and for the header height.
            return _saveButtonPanel.PanelSize;
        }

        private void SaveLog()
        {
            _logSelector.LaunchSaveReport();
        }

        private Size InitializeAbortButtonPanel()
        {
            _abortButton = new Button(Message.Format("Abort"))
            {
                ToolTipText = Message.Format("Abort Job...")
            };
            _abortButton.Click += abortButton_Click;

            // The text size sets the button's content row and column (text width plus Padding).
            // The returned size adds another Padding of width and half a Padding of height, so a
            // 40×15 text gives a 48-wide column and returns 56×19.
            var textSize = UiHelper.DetermineTextSize(_abortButton.Text, _abortButton.Font);

            _abortButtonPanel = new TableLayoutPanel();
            _abortButtonPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _abortButtonPanel.Rows.Add(TableLayoutSizeType.Content, textSize.Height);
            _abortButtonPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _abortButtonPanel.Columns.Add(TableLayoutSizeType.Absolute, textSize.Width + Padding);
            _abortButtonPanel.Controls.Add(_abortButton, 1, 0);

            return new Size(textSize.Width + 2*Padding, textSize.Height + Padding/2);
        }

        private void abortButton_Click(object sender, EventArgs args)
        {
            try
            {
                // Only exceptions thrown by this call itself are caught and written to the
                // console; the panel is hidden whether or not the call fails, so Abort cannot be
                // pressed again.
                _logView.LogCacher.WatchedInteractionClient.AbortAsync();
            }
            catch (Exception exception)
            {
                Console.WriteLine("Abort attempt failed:\n" + exception.Message);
            }
            _abortButtonPanel.Visible = false;
        }

        private int InitializeButtonsPanel()
        {
            _closeButton = new Button(Message.Format("Close"));
            _closeButton.Click += closeButton_Click;
            var textSize = Graphics.MeasureStringWithNonspecificGraphics(_closeButton.Text, _closeButton.Font);

            // Column width is the text width plus two Paddings, but never narrower than
            // _buttonColumnWidth (70); a 40-wide text gives 56, so the column stays 70.
            var columnWidth = (int) textSize.Width + (2*Padding);
            if (_buttonColumnWidth < columnWidth)
            {
                _buttonColumnWidth = columnWidth;
            }

            var rowHeight = (int) textSize.Height + Padding;
            // This may raise the shared _rowHeight, but the label panel is already built and keeps
            // its size.
            if (_rowHeight < rowHeight)
            {
                _rowHeight = rowHeight;
            }

            _buttonsPanel = new TableLayoutPanel();
            _buttonsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _buttonsPanel.Rows.Add(TableLayoutSizeType.Content, _rowHeight);
            _buttonsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);

            _buttonsPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            _buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);

            // Row 1 is the centered row, and column 1 is the fixed right column, so the button is
            // right-aligned.
            _buttonsPanel.Controls.Add(_closeButton, 1, 1);
            // The returned height adds two Paddings of margin around the button row.
            return _rowHeight + (2*Padding);
        }

        private void closeButton_Click(object sender, EventArgs args)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeTimer()
        {
            _refreshTimer = new Timer();
            _refreshTimer.Tick += refreshTimer_Tick;
            // Three seconds, that is 3000 ms, between refreshes.
            _refreshTimer.Interval = (int) TimeSpan.FromSeconds(3).TotalMilliseconds;
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateView();
        }

        /// <summary>
        /// Nothing happens while a refresh is running or when no job id is selected. The timer is
        /// stopped during UpdateLogMessages so ticks cannot pile up behind a slow update. It is
        /// restarted afterwards, so the next refresh comes three seconds after this one ends. The
        /// first call that finds a job id is the one that starts the timer.
        /// </summary>
        protected void UpdateView()
        {
            if (_isRefreshing)
                return;

            var jobId = _logSelector.GetSelectedJobId();
            if (string.IsNullOrEmpty(jobId))
                return;

            _isRefreshing = true;
            _refreshTimer.Stop();
            _logView.UpdateLogMessages(jobId);
            _isRefreshing = false;
            _refreshTimer.Start();
        }

        private void jobView_SizeChanged(object sender, SizeChangedEventArgs args)
        {
            // Only normal-state bounds are remembered, so a maximized or minimized size is not
            // what the next dialog opens with.
            if (WindowState == WindowState.Normal)
                _dialogSize = Size;
        }

        private void jobView_LocationChanged(object sender, LocationChangedEventArgs args)
        {
            if (WindowState == WindowState.Normal)
                _dialogLocation = Location;
        }
    }
}
