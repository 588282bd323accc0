/*
 * Shows and edits the job-history cleanup periods for the Finished, Failed and Cancelled job
 * states, plus an optional file-transfer compression threshold. JobManagementSettings builds the
 * panel's controls, and JobManagementSettingsProxy holds the loaded and edited values in parallel
 * lists that share one index per job state. Each keystroke only stores raw text in the proxy and
 * marks the panel dirty. On Save, the panel validates every field through the proxy, which parses
 * the text into typed values, and only then calls SaveChanges to write them to GlobalProperties.
 */
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Core.Panels;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.UI.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using static Melmedex.Rsm.Utilities.Locale.Message;


namespace Melmedex.Rsm.UI.Core.Settings
{
	/// <summary>
	/// Settings category page whose text boxes write into the proxy; the proxy is created once and
	/// owns all the values shown.
	/// </summary>
	internal class JobManagementSettings : SettingsPanel.SettingsCategoryPanel
	{
		private TableLayoutPanel _panel;
		private GroupBox _cleanupPeriodGroupBox;
		private Dictionary<string, TextBoxPanel> _cleanupPeriodTextBoxPanels;
		private TextBoxPanel _thresholdTextBoxPanel;
		
		private readonly JobManagementSettingsProxy _settingsProxy;

		public JobManagementSettings(SettingsPanel owner)
			: base(owner)
		{
			// The status message is scoped by the using block, so it covers the proxy constructor,
			// which reads the global properties and cluster configuration, and the control
			// building that reads from it.
			using (StatusBarManager.AddMessage(nameof(JobManagementSettings), Format("Querying Job Management Settings..."), true))
			{
				_settingsProxy = new JobManagementSettingsProxy();
				Header = Format("Job Management Settings");
				Dirty = false;
				InitializeComponent();
			}
		}

		/// <summary>
		/// Builds the sections first, so their heights are known before the outer table's rows are
		/// sized. The outer table has 8-pixel side columns around a scaling middle column, a
		/// 16-pixel top row, the cleanup group box row and an 8-pixel gap. The threshold row is
		/// added only when that panel exists, and a final scaling row takes the leftover space.
		/// </summary>
		private void InitializeComponent()
		{
			int cleanupPeriodGroupBoxHeight = InitializeCleanupPeriodGroupBox();
			int thresholdControlHeight = InitializeThresholdPanel();

			int offset = 8;
			_panel = new TableLayoutPanel();
			_panel.Columns.Add(TableLayoutSizeType.Absolute, offset);
			_panel.Columns.Add(TableLayoutSizeType.ScaleWithRemainder, 100);
			_panel.Columns.Add(TableLayoutSizeType.Absolute, offset);

			_panel.Rows.Add(TableLayoutSizeType.Absolute, 2 * offset);
			_panel.Rows.Add(TableLayoutSizeType.Absolute, cleanupPeriodGroupBoxHeight);
			_panel.Controls.Add(_cleanupPeriodGroupBox, 1, 1);

			_panel.Rows.Add(TableLayoutSizeType.Absolute, offset);
			if (_thresholdTextBoxPanel != null)
			{
				_panel.Rows.Add(TableLayoutSizeType.Absolute, thresholdControlHeight);
				_panel.Controls.Add(_thresholdTextBoxPanel.Panel, 3, 1);
			}

			_panel.Rows.Add(TableLayoutSizeType.ScaleWithRemainder, 100);
			Control = _panel;
		}

		/// <summary>
		/// Returns the group box height as the title's measured height, with a 16-pixel minimum,
		/// plus the height of the text-box panels plus 4.
		/// </summary>
		private int InitializeCleanupPeriodGroupBox()
		{
			string text = Format("Job History Cleanup Period");
			_cleanupPeriodGroupBox = new GroupBox(text);

			Melmedex.UI.Toolkit.Drawing.Size groupBoxTextSize = GetTextSize(text, _cleanupPeriodGroupBox.Font, 16);

			// This also fills _cleanupPeriodTextBoxPanels, which the loop below reads.
			int textBoxPanelHeight = InitializeCleanupPeriodPanels();

			int horizontalOffset = 12;
			var groupBoxTable = new TableLayoutPanel();
			groupBoxTable.Columns.Add(TableLayoutSizeType.Absolute, horizontalOffset);
			groupBoxTable.Columns.Add(TableLayoutSizeType.ScaleWithRemainder, 100);

			// offset the contained text boxes so that they fit inside of the group box
			int groupBoxIndex = 0;
			groupBoxTable.Rows.Add(TableLayoutSizeType.Absolute, 4);
			foreach (var textBoxPanel in _cleanupPeriodTextBoxPanels.Values)
			{
				groupBoxTable.Rows.Add(TableLayoutSizeType.ScaleWithRemainder, 100);
				groupBoxTable.Controls.Add(textBoxPanel.Panel, ++groupBoxIndex, 1);
			}
			_cleanupPeriodGroupBox.SetControl(groupBoxTable);

			return groupBoxTextSize.Height + textBoxPanelHeight + 4;
		}

		/// <summary>
		/// Uses two passes. The first creates one panel per job state and finds the widest label.
		/// The second initializes every panel with that width, so all the text boxes line up. The
		/// returned height is the sum of the label heights plus 8.
		/// </summary>
		private int InitializeCleanupPeriodPanels()
		{
			var originalCleanupPeriods = _settingsProxy.GetOriginalCleanupPeriods();
			_cleanupPeriodTextBoxPanels = new Dictionary<string, TextBoxPanel>();

			int maxLabelWidth = 0;
			int height = 0;
			foreach(var cleanupPeriod in originalCleanupPeriods)
			{
				string jobState = cleanupPeriod.Item1;
				var jobStateImage = _settingsProxy.GetJobStateImage(jobState);

				var jobStateLabel = new Tuple<string, Image>(jobState, jobStateImage);
				var cleanupPeriodPanel = new TextBoxPanel(jobStateLabel, null, CleanupPeriodPanelTextChanged, false);

				string originalCleanupPeriod = cleanupPeriod.Item2;
				cleanupPeriodPanel.SetTextBoxText(originalCleanupPeriod);
				cleanupPeriodPanel.PanelTextBox.ToolTipText = JobManagementSettingsProxy.TimeSpanAsLocalizedString(originalCleanupPeriod);
				// The tag carries the job state name, so the text-changed handler and validation
				// can find the matching proxy entry.
				cleanupPeriodPanel.PanelTextBox.Tag = jobState;
				// Editing is disabled when the cluster configuration is read-only.
				cleanupPeriodPanel.PanelTextBox.Enabled = !_settingsProxy.ReadOnly;

				var labelSize = cleanupPeriodPanel.LabelSize;
				if (maxLabelWidth < labelSize.Width)
				{
					maxLabelWidth = labelSize.Width;
				}
				height += labelSize.Height;

				// Dictionary.Add throws if two job states have the same localized name.
				_cleanupPeriodTextBoxPanels.Add(jobState, cleanupPeriodPanel);
			}

			foreach (var textBoxPanel in _cleanupPeriodTextBoxPanels.Values)
			{
				textBoxPanel.InitializePanel(maxLabelWidth);
			}

			return height + 8;
		}

		/// <summary>
		/// Stores the unparsed text only. Parsing and range checks wait until Save, so invalid text
		/// can sit in the proxy until then.
		/// </summary>
		private string CleanupPeriodPanelTextChanged(TextBoxPanel sender)
		{
			var textBox = sender.PanelTextBox;
			string jobState = textBox.Tag as string;
			string text = textBox.Text;
			_settingsProxy.SetCleanupPeriod(jobState, text);
			SetDirty(true);
			return text;
		}

		/// <summary>
		/// When the threshold settings are hidden, the field stays null; InitializeComponent and
		/// ValidateThreshold check for that.
		/// </summary>
		private int InitializeThresholdPanel()
		{
			if (!RsmAppHelper.ShouldShowCompressionThresholdSettings())
			{
				_thresholdTextBoxPanel = null;
				return 0;
			}

			_thresholdTextBoxPanel = new TextBoxPanel(Format("RSM internal file transfer compression threshold (MB)"),
			                                          null, ThresholdTextChanged, true)
			{
				PanelTextBox =
				{
					Enabled = !_settingsProxy.ReadOnly
				},
				PanelLabel =
				{
					ToolTipText = Format("The threshold (in MB) at which files are compressed prior to transfer.")
				}
			};
			_thresholdTextBoxPanel.SetTextBoxText(_settingsProxy.OriginalThreshold);
			return _thresholdTextBoxPanel.LabelSize.Width;
		}

		private string ThresholdTextChanged(string text)
		{
			_settingsProxy.Threshold = text;
			SetDirty(true);
			return text;
		}
		/// <summary>
		/// Pads the measured text by 16 horizontally and 8 vertically. For example, a 100.7 x 13.2
		/// measurement gives 116 x 21, and a measured height of 6 gives 14, which is raised to
		/// minHeight 16.
		/// </summary>
		private Melmedex.UI.Toolkit.Drawing.Size GetTextSize(string text, Melmedex.UI.Toolkit.Drawing.Font font, int minHeight)
		{
			var textSize = Melmedex.UI.Toolkit.Drawing.Graphics.MeasureStringWithNonspecificGraphics(text, font);
			int width = (int)textSize.Width + 16;
			int height = (int)textSize.Height + 8;
			if (height < minHeight)
			{
				height = minHeight;
			}

			return new Melmedex.UI.Toolkit.Drawing.Size(width, height);
		}

		/// <summary>
		/// Update the cached items and save to disk.
		/// </summary>
		/// <returns>Null if no changes were made, otherwise the error message if any of the fields are invalid.</returns>
		protected override string Save()
		{
			// Validation must come first: it is what copies the parsed values into the proxy's
			// typed fields, which SaveChanges then writes.
			string errMessage = ValidateChanges();
			if (errMessage != null)
			{
				return errMessage;
			}

			_settingsProxy.SaveChanges();

			return null;
		}

		private string ValidateChanges()
		{
			// cycle through in reverse order so that the first text box is focused if there are errors
			var cleanupPeriods = _settingsProxy.GetOriginalCleanupPeriods();
			string errMessage = null;
			// Every field is checked, and errMessage is overwritten each time, so the message
			// returned belongs to the lowest-index invalid state.
			for (int i = cleanupPeriods.Count - 1; i >= 0; i--)
			{
				string cpErrMessage = ValidateCleanupPeriod(_cleanupPeriodTextBoxPanels[cleanupPeriods[i].Item1]);
				if (cpErrMessage != null)
				{
					errMessage = cpErrMessage;
				}
			}

			if (errMessage != null)
			{
				return errMessage;
			}

			return ValidateThreshold();
		}

		/// <summary>
		/// If the proxy accepts the text, the box is rewritten with the proxy's value and its
		/// tooltip refreshed. If it rejects the text, the box and proxy are both reverted to the
		/// original period and the box takes focus.
		/// </summary>
		private string ValidateCleanupPeriod(TextBoxPanel textBoxPanel)
		{
			var textBox = textBoxPanel.PanelTextBox;
			string jobState = textBox.Tag as string;
			string errMessage = _settingsProxy.ValidateCleanupPeriod(jobState);
			if (errMessage == null)
			{
				textBox.Text = _settingsProxy.GetCleanupPeriod(jobState);
				textBox.ToolTipText = JobManagementSettingsProxy.TimeSpanAsLocalizedString(textBox.Text);
				return null;
			}

			textBoxPanel.SetTextBoxText(_settingsProxy.ResetToAndGetOriginalCleanupPeriod(jobState));
			textBox.Focus();
			return errMessage;
		}

		private string ValidateThreshold()
		{
			if (_thresholdTextBoxPanel == null)
			{
				return null;
			}

			// If validation fails, the threshold text reverts to the original value and the box
			// takes focus, as with the cleanup periods.
			string errMessage = _settingsProxy.ValidateThreshold();
			if (errMessage == null)
			{
				return null;
			}

			_thresholdTextBoxPanel.SetTextBoxText(_settingsProxy.ResetToAndGetOriginalThreshold());
			_thresholdTextBoxPanel.PanelTextBox.Focus();
			return errMessage;
		}
	}

	/// <summary>
	/// Holds parallel lists indexed by job state position: localized names, images, original and
	/// edited text, and original and parsed time spans. The text lists change while the user types,
	/// but the time-span list and _threshold change only during validation.
	/// </summary>
	internal class JobManagementSettingsProxy
	{
		/// <summary>
		/// LoadSettings handles all three of these states, so its default branch never runs for
		/// them. Index i in every list therefore matches ApplicableJobStates[i], which SaveChanges
		/// relies on.
		/// </summary>
		private static readonly List<JobState> ApplicableJobStates = new List<JobState>{ JobState.Finished, JobState.Failed, JobState.Cancelled};
		private readonly List<string> _applicableJobStates = new List<string>();
		private readonly List<Image> _applicableJobStateImages = new List<Image>();

		private readonly List<string> _originalCleanupPeriods = new List<string>();
		private readonly List<string> _cleanupPeriods = new List<string>();
		private readonly List<TimeSpan> _originalTimeSpans = new List<TimeSpan>();
		private readonly List<TimeSpan> _timeSpans = new List<TimeSpan>();
		private long _threshold;
		private long _originalThreshold;

		/// <summary>
		/// Time format such as '00:30:00' is 30 minutes, '01:30:00' is 1 hour 30 minutes, '00:00:00.100' is 100ms,
		/// '1.00:00:00' is 1 day.
		/// </summary>
		public static string TimeSpanAsLocalizedString(TimeSpan timeSpan)
		{
			// The length of time (D.HH:MM:SS) to wait before cleaning up jobs in this state.
			return Format("{0} days, {1} hours, {2} minutes, {3} seconds", timeSpan.Days.ToString("d"), // format of 'd' is '7' instead of '07'
																		timeSpan.Hours.ToString("d"),
																		timeSpan.Minutes.ToString("d"),
																		timeSpan.Seconds.ToString("d"));
		}

		/// <summary>
		/// Returns null for unparsable or negative text. For example, "1.12:00:00" gives 1 day 12
		/// hours, and "-01:00:00" gives null.
		/// </summary>
		public static string TimeSpanAsLocalizedString(string timeOption)
		{
			TimeSpan timeSpan;
			if (TimeSpan.TryParse(timeOption, out timeSpan) && timeSpan >= TimeSpan.Zero)
			{
				return TimeSpanAsLocalizedString(timeSpan);
			}
			return null;
		}

		public string Threshold { get; set; }

		public string OriginalThreshold { get; private set; }

		public bool ReadOnly { get; private set; }

		public JobManagementSettingsProxy()
		{
			LoadSettings();
		}

		public List<Tuple<string, string>> GetOriginalCleanupPeriods()
		{
			return _applicableJobStates.Select((t, i) => new Tuple<string, string>(t, _cleanupPeriods[i])).ToList();
		}

		/// <summary>
		/// Lookups go by localized state name; a name not in the list returns null.
		/// </summary>
		public Image GetJobStateImage(string jobState)
		{
			int index = _applicableJobStates.IndexOf(jobState);
			if (index < 0)
			{
				return null;
			}

			return _applicableJobStateImages[index];
		}

		public string GetCleanupPeriod(string jobState)
		{
			int index = _applicableJobStates.IndexOf(jobState);
			if (index < 0)
			{
				return null;
			}

			return _cleanupPeriods[index];
		}

		public void SetCleanupPeriod(string jobState, string value)
		{
			int index = _applicableJobStates.IndexOf(jobState);
			if (index >= 0)
			{
				_cleanupPeriods[index] = value;
			}
		}

		public string ResetToAndGetOriginalCleanupPeriod(string jobState)
		{
			int index = _applicableJobStates.IndexOf(jobState);
			if (index < 0)
			{
				return null;
			}

			// Reverts only the text. The time span was not overwritten, because a failed
			// validation returns before assigning it.
			_cleanupPeriods[index] = _originalCleanupPeriods[index];
			return _cleanupPeriods[index];
		}

		public string ResetToAndGetOriginalThreshold()
		{
			Threshold = OriginalThreshold;
			return Threshold;
		}

		public bool NeedsSaving
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Validates and saves only when validation passes. The private ValidateChanges stops at
		/// the first invalid job state.
		/// </summary>
		public string SaveIfNeeded()
		{
			string errMessage = ValidateChanges();
			if (errMessage == null)
			{
				SaveChanges();
			}

			return errMessage;
		}

		/// <summary>
		/// Writes the parsed time spans and threshold, not the text, so ValidateChanges or the
		/// per-field validators must have run first.
		/// </summary>
		public void SaveChanges()
		{
			for (int i = 0; i < ApplicableJobStates.Count; i++)
			{
				switch (ApplicableJobStates[i])
				{
					case JobState.Finished:
						GlobalProperties.FinishedJobCleanupTimeSpan = _timeSpans[i];
						break;
					case JobState.Failed:
						GlobalProperties.FailedJobCleanupTimeSpan = _timeSpans[i];
						break;
					case JobState.Cancelled:
						GlobalProperties.CancelledJobCleanupTimeSpan = _timeSpans[i];
						break;
				}
			}

			GlobalProperties.CompressionThreshold = _threshold;
			GlobalProperties.Save();

			// reset the cached values
			_originalTimeSpans.Clear();
			_originalTimeSpans.AddRange(_timeSpans);
			_originalCleanupPeriods.Clear();
			_originalCleanupPeriods.AddRange(_cleanupPeriods);

			_originalThreshold = _threshold;
			OriginalThreshold = Threshold;
		}

		public string ValidateCleanupPeriod(string jobState)
		{
			int index = _applicableJobStates.IndexOf(jobState);
			if (index < 0)
			{
				return null;
			}

			string newCleanupPeriod = _cleanupPeriods[index];
			string originalCleanupPeriod = _originalCleanupPeriods[index];
			// Unchanged text skips parsing and restores the originally loaded time span.
			if (newCleanupPeriod == originalCleanupPeriod)
			{
				_timeSpans[index] = _originalTimeSpans[index];
				return null;
			}

			TimeSpan timeSpan;
			if (!TimeSpan.TryParse(newCleanupPeriod, out timeSpan) || timeSpan < TimeSpan.Zero)
			{
				return Format("Invalid Job Cleanup Period. The length of time (" +
				              "days.hours:minutes:seconds" + ") must be specified in " +
				              "D.HH(0-23):MM(0-59):SS(0-59)" + " format. You may enter only a number of days, only hours:" +
				              "minutes:seconds" + " or both. Examples: " + "01:30:00" + " (1.5 hours), "
				              + "1.00:00:00" + " (1 day), " + "1.12:00:00" + " (1.5 days).");
			}

			_timeSpans[index] = timeSpan;

			return null;
		}

		public string ValidateThreshold()
		{
			// A string comparison; unchanged text keeps the loaded value without parsing.
			if (Threshold == OriginalThreshold)
			{
				_threshold = _originalThreshold;
				return null;
			}

			long threshold;
			// Non-numeric, negative or out-of-range text fails. For example, "-1" fails the range
			// check, and "9223372036854775808" overflows a long and fails TryParse.
			if (long.TryParse(Threshold, out threshold) && threshold >= 0)
			{
				_threshold = threshold;
				return null;
			}

			return Format("Invalid Compression Threshold. Value must be between 0 and 9223372036854775807.");
		}

		private void LoadSettings()
		{
			// The read-only flag from the cluster configuration disables the text boxes built by
			// the panel.
			ReadOnly = Common.ClusterConfig.AsyncConfigurationGetter.Instance.IsConfigurationReadOnly();

			foreach (JobState jobState in ApplicableJobStates)
			{
				TimeSpan timeSpan;
				string jobStateText;
				switch (jobState)
				{
					case JobState.Finished:
						timeSpan = GlobalProperties.FinishedJobCleanupTimeSpan;
						jobStateText = "Finished";
						break;
					case JobState.Failed:
						timeSpan = GlobalProperties.FailedJobCleanupTimeSpan;
						jobStateText = "Failed";
						break;
					case JobState.Cancelled:
						timeSpan = GlobalProperties.CancelledJobCleanupTimeSpan;
						jobStateText = "Cancelled";
						break;
					default:
						continue;
				}

				_applicableJobStates.Add(JobStateHelper.LocalalizeJobState(jobState));

				// The image resource name comes from the state text, for example
				// "RSM-JobStatusFinished-16x16".
				string resourceName = string.Format("RSM-JobStatus{0}-16x16", jobStateText);
				_applicableJobStateImages.Add(SingleInstance.GetImage(resourceName));
				_originalTimeSpans.Add(timeSpan);
				_timeSpans.Add(timeSpan);

				string cleanupPeriod = timeSpan.ToString();
				_originalCleanupPeriods.Add(cleanupPeriod);
				_cleanupPeriods.Add(cleanupPeriod);
			}

			_threshold = _originalThreshold = GlobalProperties.CompressionThreshold;
			Threshold = OriginalThreshold = string.Format("{0}", _originalThreshold);
		}

		private string ValidateChanges()
		{
			// Select is lazy and FirstOrDefault stops at the first error, so job states after an
			// invalid one are not parsed.
			string errMessage = _applicableJobStates.Select(ValidateCleanupPeriod).
				Where(errMsg => errMsg != null).FirstOrDefault();

			if (errMessage != null)
			{
				return errMessage;
			}

			return ValidateThreshold();
		}
	}
}
