/*
 * Hosts a FilteredJobView in a dialog, with an optional filter panel above it and a row of buttons
 * below it. The constructor links the view to the dialog through ParentDialog and builds the
 * layout. The view is started only on the first OnShown, and in OnBeforeClose the link is cleared
 * and the view is stopped. Size and location are kept in static fields while the window is in the
 * normal state, so the next dialog opens where the last one was left.
 */
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Size = Melmedex.UI.Toolkit.Drawing.Size;
using SizeF = Melmedex.UI.Toolkit.Drawing.SizeF;
using Point = Melmedex.UI.Toolkit.Drawing.Point;
using Icon = Melmedex.UI.Toolkit.Drawing.Icon;
using Graphics = Melmedex.UI.Toolkit.Drawing.Graphics;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	public class JobViewDialog : Dialog
	{
		#region Private Members
		private const int Padding = 8;

		/// <summary>
		/// Shared by every instance: the resize and move handlers write back here, so each new
		/// dialog opens at the last normal-state size and position.
		/// </summary>
		private static Size _dialogSize = new Size(720, 600);
		private static Point _dialogLocation = new Point(10, 10);

		private readonly FilteredJobView _filteredJobView;
		private TableLayoutPanel _buttonsPanel;
		private Button _saveLogButton;
		private Button _closeButton;
		#endregion

		public static JobViewDialog CreateInstance(FilteredJobView jobView, string title, Icon icon)
		{
			return new JobViewDialog(jobView, title, icon);
		}

		public static JobViewDialog CreateInstance(FilteredJobView jobView, string title)
		{
			return CreateInstance(jobView, title, null);
		}

		public static JobViewDialog CreateInstance(FilteredJobView jobView)
		{
			return CreateInstance(jobView, SingleInstance.AppTitle);
		}

		public static Image GetStatusIconImage()
		{
		    return SingleInstance.GetImage("RSM-JobMonitor-16x16");
		}

		public static Image GetStatusIconImage(int numJobs, int numFailedJobs)
		{
			return GetStatusIconImage();
		}

		#region Private Members
		/// <summary>
		/// Lower bounds only; InitializeButtonsPanel raises them when the measured button text or
		/// the help icon needs more room.
		/// </summary>
		private int _buttonColumnWidth = 70, _rowHeight = 20;
		/// <summary>
		/// Makes OnShown start the job view once, so later OnShown calls do not start it again.
		/// </summary>
		private bool _neverShown = true; 
		#endregion

		#region Constructor/Destructor
		internal JobViewDialog(FilteredJobView filteredJobView, string title, Icon icon)
		{
			_filteredJobView = filteredJobView;
			_filteredJobView.ParentDialog = this;
			InitializeComponent(title, icon);
		}

		private JobViewDialog()
		{
		}
		#endregion

		/// <summary>
		/// The main table has a padding column on each side and a stretching middle column. Its
		/// rows are top padding, then the filter panel and more padding when a filter panel exists,
		/// then the stretching job view row and the fixed buttons row. The view therefore lands in
		/// row 1, or row 3 when there is a filter panel.
		/// </summary>
		private void InitializeComponent(string title, Icon icon)
		{
			Icon = icon ?? SingleInstance.GetAppIcon();
			Text = title;

			int heightOfButtonsPanel = InitializeButtonsPanel();
			Size filterPanelSize = _filteredJobView.InitializeComponent();

			// Main layout panel
			TableLayoutPanel table = new TableLayoutPanel();
			table.Columns.Add(TableLayoutSizeType.Absolute, Padding);
			table.Columns.Add(TableLayoutSizeType.Relative, 100);
			table.Columns.Add(TableLayoutSizeType.Absolute, Padding);
			table.Rows.Add(TableLayoutSizeType.Absolute, Padding);
			int mainLayoutRow = 1;

			if (_filteredJobView.FilterPanel != null)
			{
				// Insert filter panel in main layout panel
				table.Rows.Add(TableLayoutSizeType.Absolute, filterPanelSize.Height);
				table.Controls.Add(_filteredJobView.FilterPanel, mainLayoutRow, 1);
				table.Rows.Add(TableLayoutSizeType.Absolute, Padding);
				mainLayoutRow += 2;
			}

			table.Rows.Add(TableLayoutSizeType.Relative, 100);
			table.Rows.Add(TableLayoutSizeType.Absolute, heightOfButtonsPanel);
			table.Controls.Add(_filteredJobView, mainLayoutRow++, 1);
			table.Controls.Add(_buttonsPanel, mainLayoutRow, 1);

			SetControl(table);

			Location = _dialogLocation;
			Size = _dialogSize;

			LocationChanged += jobView_LocationChanged;
			SizeChanged += jobView_SizeChanged;
		}

		protected override void OnBeforeClose(WindowCloseEventArgs args)
		{
			_filteredJobView.ParentDialog = null;
			// This is done to manage the changes in this.Owner, which now point to a reusable control. Wpf doesn't
			// allow a window belonging to one control to be transfered to another.
			if (_filteredJobView.IsReusable)
			{
				SetControl(new UserControl());
			}
			_filteredJobView.Stop();
			base.OnBeforeClose(args);
		}

		protected override void OnShown(EventArgs args)
		{
			base.OnShown(args);
			if (_neverShown)
			{
				_neverShown = false;          
				_filteredJobView.Start();
			}
		}

		/// <summary>
		/// Each button asks for its measured text size plus a margin. For example, a Close label
		/// measuring 40 by 14 asks for width 56 and height 22, so the column width stays 70 and the
		/// row height grows to 22. The return value is the row height plus Padding, 30 here, which
		/// sizes the dialog's buttons row.
		/// </summary>
		private int InitializeButtonsPanel()
		{
			_closeButton = new Button(Message.Format("&Close"));
			_closeButton.Click += closeButton_Click;
			SizeF textSize = Graphics.MeasureStringWithNonspecificGraphics(_closeButton.Text, _closeButton.Font);
			int desiredButtonColumWidth = (int)textSize.Width + 16;
			if (_buttonColumnWidth < desiredButtonColumWidth)
			{
				_buttonColumnWidth = desiredButtonColumWidth;
			}
			int desiredRowHeight = (int)textSize.Height + 8;
			if (_rowHeight < desiredRowHeight)
			{
				_rowHeight = desiredRowHeight;
			}

			QuickHelpIcon quickHelpIcon = null;
			int quickHelpIconSide = 0;
			_saveLogButton = _filteredJobView.SaveLogButton;
			if (_saveLogButton != null)
			{
				textSize = Graphics.MeasureStringWithNonspecificGraphics(_saveLogButton.Text, _saveLogButton.Font);
				desiredButtonColumWidth = (int)textSize.Width + 16;
				if (_buttonColumnWidth < desiredButtonColumWidth)
				{
					_buttonColumnWidth = desiredButtonColumWidth;
				}
				desiredRowHeight = (int)textSize.Height + 8;
				if (_rowHeight < desiredRowHeight)
				{
					_rowHeight = desiredRowHeight;
				}
				quickHelpIcon = new QuickHelpIcon(QuickHelp.GetQuickHelpMessage("rsm_saveout"));
				quickHelpIcon.SetAnchoringParent(_filteredJobView);
				quickHelpIconSide = quickHelpIcon.GetSide();
				if (_rowHeight < quickHelpIconSide)
				{
					_rowHeight = quickHelpIconSide;
				}
			}

			_buttonsPanel = new TableLayoutPanel();
			// Equal relative rows above and below the fixed row centre the buttons vertically, and
			// the stretching first column pushes them to the right edge.
			_buttonsPanel.Rows.Add(TableLayoutSizeType.Relative, 50);
			_buttonsPanel.Rows.Add(TableLayoutSizeType.Fixed, _rowHeight);
			_buttonsPanel.Rows.Add(TableLayoutSizeType.Relative, 50);
			_buttonsPanel.Columns.Add(TableLayoutSizeType.Relative, 100);
			if (_saveLogButton != null)
			{
				_buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, quickHelpIconSide + 2);
				// The help icon sits in column 1 and spans all three rows, to the left of the save
				// and close buttons.
				_buttonsPanel.Controls.Add(quickHelpIcon.Control, 0, 1, 3, 1);
				_buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);
				_buttonsPanel.Controls.Add(_saveLogButton, 1, 2);
				_buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);
				_buttonsPanel.Controls.Add(_closeButton, 1, 3);
			}
			else
			{
				_buttonsPanel.Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);
				_buttonsPanel.Controls.Add(_closeButton, 1, 1);
			}
			return _rowHeight + Padding;
		}

		private void closeButton_Click(object sender, EventArgs args)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		#region Handling resizing and repositioning
		/// <summary>
		/// Maximized or minimized sizes are not kept, so the next dialog does not reopen at those
		/// sizes.
		/// </summary>
		private void jobView_SizeChanged(object sender, SizeChangedEventArgs args)
		{
			if (WindowState == WindowState.Normal)
			{
				_dialogSize = Size;
			}
		}

		private void jobView_LocationChanged(object sender, LocationChangedEventArgs args)
		{
			if (WindowState == WindowState.Normal)
			{
				_dialogLocation = Location;
			}
		}
		#endregion
	}
}
