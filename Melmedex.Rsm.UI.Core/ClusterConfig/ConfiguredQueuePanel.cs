/*
 * Builds a panel for editing one configured queue: a header label naming its cluster
 * configuration, a one-row grid with Enabled, Cluster Queue and Display Name columns, and an Apply
 * button. The constructor loads the queue's ConfiguredQueueInformation from the shared
 * AsyncConfigurationGetter, registers it with the parent window and settles read-only mode before
 * any widget is built. Cell edits write straight into that queue object, mark the panel dirty and
 * call Apply, which saves through the getter and refreshes the parent window; a failed save leaves
 * the panel dirty and shows the returned message. Column headers and their indices are static,
 * filled once per process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.UI.Toolkit.Extensions.Icons;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
  /// <summary>
  /// A configuration window panel for editing a single configured queue
  /// </summary>
  internal class ConfiguredQueuePanel : TableLayoutPanel
  {
    #region Fields

    #region Grid view columns indices

    /// <summary>
    /// Column positions in the grid, assigned in header order by InitializeStrings; they stay 0
    /// until the first panel is built.
    /// </summary>
    static int _enabledIdx;
    static int _clusterQueueIdx;
    static int _displayNameIdx;

    #endregion Grid view columns indices

    #region Member widgets, etc.

    private TableLayoutPanel _headerPanel;
    private GridView _gridView;
    private TableLayoutPanel _buttonPanel;
    private AttentionButton _applyButton;

    /// <summary>
    /// The queue being edited; every grid cell is tagged with it, and accepted edits change its
    /// ConfigurationQueue in place before saving.
    /// </summary>
    private readonly ConfiguredQueueInformation _configQueueInfo;

    #endregion Member widgets, etc.

    #endregion Fields

    #region Constructor

    public ConfiguredQueuePanel(ConfigMainWindow parentForm, string configuredQueueName)
    {
      ParentForm = parentForm;
      Dirty = false;
      HelpId = "WB2:wb_rsm_cqueue";

      var configGetter = AsyncConfigurationGetter.Instance;

      _configQueueInfo = configGetter.GetConfiguredQueueInformation(configuredQueueName);
      ParentForm.ActiveConfiguredQueue = _configQueueInfo;  // Have to set this since ConfigMainWindow.HasInformation() for status bar uses it

      // Read-only when either the whole configuration or this particular queue is read-only; the
      // flag is applied to the Enabled and Display Name cells as they are created.
      ReadOnly = configGetter.IsConfigurationReadOnly() || _configQueueInfo.ConfigurationQueue.ReadOnly;

      InitializeComponent();
    }

    #endregion Constructor

    #region Properties

    /// <summary>
    /// The parent window that owns this panel
    /// </summary>
    public ConfigMainWindow ParentForm { get; private set; }

    /// <summary>
    /// True if the configuration is read-only
    /// </summary>
    /// <remarks>You can't compare this with ClusterConfiguration.ReadOnly, as we support multiple py files</remarks>
    public bool ReadOnly { get; private set; }

    /// <summary>
    /// True if we made changes to the queue that haven't been Save()ed yet
    /// </summary>
    public bool Dirty { get; private set; }

    /// <summary>
    /// The help topic ID of page
    /// </summary>
    public string HelpId { get; private set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Forwards to the parent window and does nothing if none is set.
    /// </summary>
    public void ShowHelp(string helpId)
    {
      if (ParentForm != null)
      {
        ParentForm.ShowHelp(helpId);
      }
    }

    /// <summary>
    /// Uses the localized "Error!" caption; the message passed in is expected to be localized
    /// already.
    /// </summary>
    protected void ShowLocalizedErrorMessage(string localizedMessage)
    {
      ShowLocalizedErrorMessage(localizedMessage, Message.Format("Error!"));
    }

    protected void ShowLocalizedErrorMessage(string localizedMessage, string localizedCaption)
    {
      Melmedex.UI.Toolkit.MessageBox.Show(ParentForm, localizedMessage, localizedCaption, MessageBoxType.Error);
    }

    /// <summary>
    /// Strings must be initialized first, because the grid built inside InitializeMainPanel reads
    /// the static column headers and indices. The panel gets one column and two rows: a stretching
    /// main area and a fixed-height strip sized to the button.
    /// </summary>
    private void InitializeComponent()
    {
      InitializeStrings();

      var buttonPanelHeight = InitializeButtonsPanel();

      Columns.Add(TableLayoutSizeType.Percent, 100);
      Rows.Add(TableLayoutSizeType.Percent, 100);
      Rows.Add(TableLayoutSizeType.Absolute, buttonPanelHeight);

      Controls.Add(InitializeMainPanel(), 0, 0);
      Controls.Add(_buttonPanel, 1, 0);
    }

    /// <summary>
    /// Wraps the header and grid in a bordered panel with 8-pixel margin rows and columns; the
    /// header row takes the height InitializeHeaderPanel reports and the grid row takes the
    /// remaining space.
    /// </summary>
    private TableLayoutPanel InitializeMainPanel()
    {
      var headerPanelHeight = InitializeHeaderPanel();
      InitializeGridView();

      // Main panel and components
      var mainPanel = new TableLayoutPanel
        {
          BorderStyle = BorderStyle.RaisedLine
        };
      mainPanel.Columns.Add(TableLayoutSizeType.Absolute, 8);
      mainPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
      mainPanel.Columns.Add(TableLayoutSizeType.Absolute, 8);
      mainPanel.Rows.Add(TableLayoutSizeType.Absolute, 8);
      mainPanel.Rows.Add(TableLayoutSizeType.Absolute, headerPanelHeight);
      mainPanel.Controls.Add(_headerPanel, 1, 1);
      mainPanel.Rows.Add(TableLayoutSizeType.Absolute, 8);
      mainPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
      mainPanel.Controls.Add(_gridView, 3, 1);
      mainPanel.Rows.Add(TableLayoutSizeType.Absolute, 8);

      return mainPanel;
    }

    /// <summary>
    /// MultiSelect is off because the grid holds a single queue row.
    /// </summary>
    private void InitializeGridView()
    {
      _gridView = new GridView
        {
          MultiSelect = false,
          AllowDrop = false,   // Annoying without this, that window scrolls as you drag config information over it
          NoWrapOnEditing = false, // Don't want the row to shrink / goofy things happen
        };

      // Edited grid view cell has to have "Named" handling for functionality with mouse
      _gridView.CellMouseDoubleClick += gridView_CellMouseDoubleClick;
      _gridView.AfterCellEdit += gridView_AfterCellEdit;

      PopulateGridView();
    }

    /// <summary>
    /// Returns the height the header needs, the label's measured text height plus 8 pixels, which
    /// the main panel uses as a fixed row height.
    /// </summary>
    private int InitializeHeaderPanel()
    {
      var explainText = Message.Format("The selected queue of the cluster configuration '{0}'", this._configQueueInfo.ConfigurationQueue.ClusterConfigurationName);
      var explainLabel = new Label(explainText);
      var labelSize = UiHelper.TextSize(explainLabel.Text, explainLabel.Font);

      _headerPanel = new TableLayoutPanel();
      _headerPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
      _headerPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
      _headerPanel.Rows.Add(TableLayoutSizeType.AutoSize, labelSize.Height);
      _headerPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
      _headerPanel.Controls.Add(explainLabel, 1, 0);

      return labelSize.Height + 8;
    }

    /// <summary>
    /// The Apply button sits in the middle column and middle row between 50% columns and 50% rows,
    /// which centres it; the returned height is the button's text height plus 8.
    /// </summary>
    private int InitializeButtonsPanel(bool includeHelpButton = false)
    {
      // Sizes
      Size applyButtonSize = InitializeApplyButton();

      // Buttons panel
      _buttonPanel = new TableLayoutPanel();
      _buttonPanel.Columns.Add(TableLayoutSizeType.Percent, 50);
      var buttonPanelStartIdx = 1;

      _buttonPanel.Columns.Add(TableLayoutSizeType.Absolute, applyButtonSize.Width);
      _buttonPanel.Columns.Add(TableLayoutSizeType.Percent, 50);
      _buttonPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
      _buttonPanel.Rows.Add(TableLayoutSizeType.AutoSize, applyButtonSize.Height);
      _buttonPanel.Rows.Add(TableLayoutSizeType.Percent, 50);

      _buttonPanel.Controls.Add(_applyButton, 1, buttonPanelStartIdx);

      return applyButtonSize.Height + 8;
    }

    /// <summary>
    /// The button is sized from a measurement of its caption text rather than from its own
    /// preferred size.
    /// </summary>
    private Size InitializeApplyButton()
    {
      _applyButton = new AttentionButton(Message.Format("Apply"));
      _applyButton.Click += applyButton_Click;

      return UiHelper.TextSize(_applyButton.Text, _applyButton.Font);
    }

    /// <summary>
    /// Starts editing only on an editable text cell not already being edited; checkbox cells fail
    /// the cast and are ignored here.
    /// </summary>
    private void gridView_CellMouseDoubleClick(object sender, GridViewCellMouseClickEventArgs args)
    {
      var cell = args.Cell as GridViewTextCell;
      if (cell == null || cell.ReadOnly || cell.IsEditing)
      {
        return;
      }

      cell.BeginEdit();
    }

    /// <summary>
    /// Null values and edits already cancelled pass through untouched; otherwise CancelEdit is set
    /// to the negation of AfterCellEdit's result, so any rejected edit is cancelled.
    /// </summary>
    void gridView_AfterCellEdit(object sender, GridViewCellEditEventArgs args)
    {
      if (args.Value == null)
      {
        return;  // minimum requirement for validation
      }

      if (args.CancelEdit)
      {
        return;
      }

      args.CancelEdit = !AfterCellEdit(args);
    }

    void HelpButtonClick(object sender, EventArgs args)
    {
      ShowHelp(HelpId);
    }

    void applyButton_Click(object sender, EventArgs e)
    {
      Apply();
    }

    /// <summary>
    /// Returns true only when an edit was accepted and applied. A checkbox cell's state is copied
    /// to Enabled; a text cell is accepted only in the Display Name column with a non-blank,
    /// changed name that no other configured queue uses.
    /// </summary>
    private bool AfterCellEdit(GridViewCellEditEventArgs args)
    {
      var textCell = args.Cell as GridViewTextCell;
      if (textCell == null)
      {
        var enabledCell = args.Cell as GridViewCheckBoxCell;
        if (enabledCell == null)
        {
          return false;
        }

        // Each accepted change is saved at once through Apply, so the Apply button stays enabled
        // only after a save has failed.
        _configQueueInfo.ConfigurationQueue.Enabled = enabledCell.Checked;
        SetDirty(true);
        Apply(); // Maintain reasonable expectation that informationpanel represents the window config
        return true;
      }

      if (textCell.ReadOnly)
      {
        return false;
      }

      var newQueueDisplayName = args.Value as string;
      if (newQueueDisplayName == null)
      {
        return false;
      }

      // StartColumnIndex is compared with the static index set by InitializeStrings, so only the
      // Display Name column is handled.
      var colIdx = textCell.StartColumnIndex;
      if (colIdx != _displayNameIdx)
      {
        return false;
      }

      if (string.IsNullOrWhiteSpace(newQueueDisplayName))
      {
        ShowLocalizedErrorMessage(Message.Format("Display Name edit rejected. It cannot be blank."));
        return false;
      }

      // An unchanged name is refused so no needless save happens; string.Equals here is ordinal
      // and case-sensitive.
      if (newQueueDisplayName.Equals(_configQueueInfo.ConfigurationQueue.Name))
      {
        return false;
      }

      // The generator returns its input unchanged only when no known configured queue has that
      // name, so any difference means a clash; because no proxy is passed, only names the getter
      // knows are checked.
      if (ConfigurationUniqueNameGenerator.GetUniqueReplacementQueueName(newQueueDisplayName) != newQueueDisplayName)
      {
        ShowLocalizedErrorMessage(Message.Format("Display Name edit rejected. The name '{0}' already exists.  Please ensure it is unique.", newQueueDisplayName));
        return false;
      }

      _configQueueInfo.ConfigurationQueue.Name = newQueueDisplayName;
      SetDirty(true);
      Apply(); // Maintain reasonable expectation that informationpanel represents the window config
      return true;
    }

    /// <summary>
    /// Save returns null on success or when nothing is dirty; any other value is a localized error
    /// shown to the user, and the panel stays dirty so Apply can be retried.
    /// </summary>
    private void Apply()
    {
      var msg = this.Save();
      if (msg != null)
      {
        // Bail on Problem
        ShowLocalizedErrorMessage(msg);
        return;
      }

      SetDirty(false);
      ParentForm.RefreshForm();
    }

    /// <summary>
    /// Keeps the Apply button's enabled state in step with the dirty flag.
    /// </summary>
    private void SetDirty(bool dirty)
    {
      Dirty = dirty;
      _applyButton.SetEnabled(dirty);
    }

    /// <summary>
    /// Skips saving when clean; otherwise shows a status bar message for the lifetime of the using
    /// block and saves a one-element list holding this panel's queue.
    /// </summary>
    private string Save()
    {
      if (!Dirty)
      {
        return null;
      }

      using (ParentForm.AddStatusBarMessage("ConfiguredQueuePanel", Message.Format("Saving Configured Queue...")))
      {
        var configGetter = AsyncConfigurationGetter.Instance;
        var configQueuesToSave = new List<ConfiguredQueueInformation> { _configQueueInfo };

        return configGetter.SaveCofiguredQueues(configQueuesToSave);  // null means no error
      }
    }

    /// <summary>
    /// Headers come first so the grid has its columns before the single row's cells are set;
    /// autosize modes are applied last.
    /// </summary>
    private void PopulateGridView()
    {
      AddGridViewColumnHeaders();
      AddGridViewRow(_configQueueInfo);
      AdjustGridViewColumnsAutoSize();
    }

    /// <summary>
    /// Each header tuple supplies the column caption (Item1) and its tooltip (Item2), which here
    /// are the same localized text.
    /// </summary>
    private void AddGridViewColumnHeaders()
    {
      var numCols = GridColumnHeaders.Count;

      _gridView.ColumnCount = numCols;
      _gridView.RowHeadersVisible = false;
      _gridView.ColumnHeadersVisible = true;

      for (var colIdx = 0; colIdx < numCols; ++colIdx)
      {
        var gridCol = _gridView.Columns[colIdx];
        var kvPair = GridColumnHeaders[colIdx];

        gridCol.Text = kvPair.Item1;
        gridCol.ToolTipText = kvPair.Item2;
        gridCol.TextAlignment = Alignment.MiddleLeft;
      }
    }

    /// <summary>
    /// The two narrow columns size to their header text, and the Display Name column fills the
    /// remaining width.
    /// </summary>
    private void AdjustGridViewColumnsAutoSize()
    {
      _gridView.Columns[_enabledIdx].AutoSizeMode = GridViewAutoSizeMode.ColumnHeader;
      _gridView.Columns[_clusterQueueIdx].AutoSizeMode = GridViewAutoSizeMode.ColumnHeader;
      _gridView.Columns[_displayNameIdx].AutoSizeMode = GridViewAutoSizeMode.Fill;
    }

    /// <summary>
    /// The Cluster Queue cell is always read-only, while the other two follow the panel's ReadOnly
    /// flag; row 0 is the default because the grid shows one queue.
    /// </summary>
    private void AddGridViewRow(ConfiguredQueueInformation queue, int row = 0)
    {
      var enabledCell = CreateGridViewCheckBoxCell(queue, queue.ConfigurationQueue.Enabled, ReadOnly);
      _gridView.Cells.SetCell(row, _enabledIdx, enabledCell);

      var clusterQueueCell = CreateGridViewTextCell(queue, queue.ConfigurationQueue.ClusterQueueName, readOnly: true);
      _gridView.Cells.SetCell(row, _clusterQueueIdx, clusterQueueCell);

      var queueDisplayNameCell = CreateGridViewTextCell(queue, queue.ConfigurationQueue.Name, ReadOnly);
      _gridView.Cells.SetCell(row, _displayNameIdx, queueDisplayNameCell);

      _gridView.Rows[row].Resizable = false;      
    }

    private static GridViewTextCell CreateGridViewTextCell(ConfiguredQueueInformation queue, string text, bool readOnly = false)
    {
      return new GridViewTextCell(text)
      {
        ReadOnly = readOnly,
        Tag = queue,
        TextAlignment = Alignment.MiddleLeft
      };
    }

    private static GridViewCheckBoxCell CreateGridViewCheckBoxCell(ConfiguredQueueInformation queue, bool isChecked, bool readOnly = false)
    {
      return new GridViewCheckBoxCell
        {
          ReadOnly = readOnly,
          Tag = queue,
          Checked = isChecked
        };
    }

    /// <summary>
    /// Runs once per process: the static flag makes later panels skip it, so headers and indices
    /// are shared by all panels and the localized text is fixed at first use.
    /// </summary>
    private static void InitializeStrings()
    {
      if (_areStringsLocalized)
      {
        return;
      }

      _areStringsLocalized = true;

      // cnt starts at -1 so the first pre-increment yields 0; the indices end up 0, 1 and 2,
      // matching the order the headers are added.
      var cnt = -1;

      var enabledTxt = Message.Format("Enabled");
      var enabledTtt = enabledTxt;
      GridColumnHeaders.Add(new Tuple<string, string>(enabledTxt, enabledTtt));
      _enabledIdx = ++cnt;

      var clusterQueueTxt = Message.Format("Cluster Queue");
      var clusterQueueTtt = clusterQueueTxt;
      GridColumnHeaders.Add(new Tuple<string, string>(clusterQueueTxt, clusterQueueTtt));
      _clusterQueueIdx = ++cnt;

      var queueDisplayNameTxt = Message.Format("RSM Queue Display Name");
      var queueDisplayNameTtt = queueDisplayNameTxt;
      GridColumnHeaders.Add(new Tuple<string, string>(queueDisplayNameTxt, queueDisplayNameTtt));
      _displayNameIdx = ++cnt;      
    }

    #endregion Methods

    #region Fields

    /// <summary>
    /// Its order defines the column indices recorded by InitializeStrings.
    /// </summary>
    private static readonly List<Tuple<string, string>> GridColumnHeaders = new List<Tuple<string, string>>();
    private static bool _areStringsLocalized = false;

    #endregion Fields
  }
}
