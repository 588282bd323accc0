/*
 * Modal dialog that collects a report file path and three include options, plus static entry
 * points that show it and then write a job log through the interaction client. After the dialog
 * closes with OK, PromptSaveReport checks the path, asks before overwriting an existing file, and
 * saves HTML or text depending on the path's extension. The constructor seeds the path from the
 * shared settings. Pressing Save normalises the path and writes it back to those settings. Column
 * widths and row height start at fixed minimums and grow to fit the measured localized strings,
 * and AdjustDialogSize derives the window size from them.
 */
using System;

using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.Utilities.Logging;

using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Common
{
  public class SaveJobReportDialog : RsmDialog
  {
    #region Fields
    /// <summary>
    /// Padding is the width of the outer margin columns and rows, and it is added around measured
    /// text when sizing columns and rows.
    /// </summary>
    private const int Padding = 8;
    /// <summary>
    /// At most one of the two parent fields is set, depending on which constructor ran; both are
    /// null when the Window overload gets no parent.
    /// </summary>
    private readonly Window _parentWindow;
    private readonly Dialog _parentDialog;
    private Button _logFileBrowseButton;
    private TextBox _logFilePathTextBox;
    private Label _logFilePathLabel;
    private CheckBox _includeDebugCheckbox;
    private CheckBox _includeTimeStampCheckbox;
    private CheckBox _includeLineNumberCheckbox;
    private Button _saveButton;
    private Button _cancelButton;
    private TableLayoutPanel _tableLayout;
    #endregion

    #region Static methods

    /// <summary>
    /// Prompt the user for a save report location.
    /// </summary>
    /// <param name="interactionClient"></param>
    /// <param name="parent"></param>
    public static void PromptSaveReport(
      IInteractionClientAdvanced interactionClient,
      Window parent = null)
    {
      // The Window overload is the one callers use without a parent.
      PromptSaveReport(interactionClient, new SaveJobReportDialog(parent));
    }

    /// <summary>
    /// Prompt the user for a save report location.
    /// </summary>
    /// <param name="interactionClient"></param>
    /// <param name="parent"></param>
    public static void PromptSaveReport(
      IInteractionClientAdvanced interactionClient,
      Dialog parent)
    {
      PromptSaveReport(interactionClient, new SaveJobReportDialog(parent));
    }

    private static void PromptSaveReport(
      IInteractionClientAdvanced interactionClient,
      SaveJobReportDialog saveAsDialog)
    {
      // All validation happens after the dialog has closed; on any problem the method shows a
      // message and returns without reopening the dialog.
      var result = saveAsDialog.ShowDialogParented();
      if (result != DialogResult.OK)
      {
        return;
      }

      // When Save was used, UpdateLogFilePath has already normalised this path; an empty text box
      // yields "".
      var logFilePath = saveAsDialog.LogFilePath;
      if (string.IsNullOrEmpty(logFilePath))
      {
        var message = Message.Format("Report file path must be specified");
        var title = Message.Format("Save RSM job report error");
        saveAsDialog.ShowMessageBox(
          message,
          title,
          MessageBoxType.Error,
          MessageBoxButtons.OK);
        return;
      }

      // Only an explicit No cancels; Yes continues and the existing file is handed to the save
      // call.
      if (System.IO.File.Exists(logFilePath))
      {
        result = saveAsDialog.ShowMessageBox(
          Message.Format("File already exists, do you want to overwrite it?"),
          Message.Format("Warning"),
          MessageBoxType.Warning,
          MessageBoxButtons.YesNo);

        if (result == DialogResult.No)
        {
          return;
        }
      }

      if (interactionClient == null)
      {
        var message = Message.Format(
          "Only one job can be saved to report at a time, please make sure there is only one item selected from Job ListView");
        var title = Message.Format("Save RSM job report error");
        saveAsDialog.ShowMessageBox(
          message, title, MessageBoxType.Error, MessageBoxButtons.OK);
        return;
      }

      var includeDebug = saveAsDialog.IncludeDebugMessages;
      var includeTimestamp = saveAsDialog.IncludeTimeStamp;
      var includeLineNumber = saveAsDialog.IncludeLineNumber;
      // The format follows the extension: "job.HTM" or "job.html" gives Html, "job.txt" gives
      // Text.
      var reportType = (saveAsDialog.ReportFormat == ReportFormat.Text)
        ? JobReportType.Text
        : JobReportType.Html;
      string errorMessage = null;
      // The wait cursor is restored in finally before any error box is shown. A
      // NotImplementedException from the save is reported as "no report available"; any other
      // exception is shown with its message.
      try
      {
        Cursor.Current = Cursors.Wait;
        SaveJobReport(interactionClient, logFilePath, includeDebug,
                      includeTimestamp, includeLineNumber, reportType);
      }
      catch (NotImplementedException)
      {
        errorMessage = Message.Format("No RSM job report is available to save at this time.");
      }
      catch (Exception ex)
      {
        errorMessage = Message.Format("Error generating RSM job report: {0}", ex.Message);
      }
      finally
      {
        Cursor.Current = Cursors.Default;
        if (errorMessage != null)
        {
          string title = Message.Format("Save RSM job report error");
          saveAsDialog.ShowMessageBox(
            errorMessage, title, MessageBoxType.Error, MessageBoxButtons.OK);
        }
      }
    }
    /// <summary>
    /// Message boxes use the parent dialog when there is one, otherwise the parent window.
    /// </summary>
    private DialogResult ShowMessageBox(
      string msg, string title, MessageBoxType type, MessageBoxButtons btns)
    {
      if (_parentDialog == null)
      {
        return MessageBox.Show(_parentWindow, msg, title, type, btns);
      }
      else
      {
        return MessageBox.Show(_parentDialog, msg, title, type, btns);
      }
    }
    private DialogResult ShowDialogParented()
    {
      if (_parentDialog == null)
      {
        return this.ShowDialog(_parentWindow);
      }
      else
      {
        return this.ShowDialog(_parentDialog);
      }
    }
    #endregion

    #region Static private methods
    /// <summary>
    /// A null client throws JobClientException, which PromptSaveReport's general catch turns into
    /// an error message.
    /// </summary>
    private static void SaveJobReport(ILogAccessClientAdvanced interactionClient,
                                     string logFilePath, bool includeDebug,
                                     bool includeTimestamp, bool includeLineNumber,
                                     JobReportType reportType)
    {
      if (interactionClient == null)
      {
        throw new Client.Core.JobClientException(
          Message.Format("Interaction with the job failed. The report will not be saved."));
      }

      if (reportType == JobReportType.Html)
      {
        interactionClient.SaveHtmlLog(logFilePath,
                                      includeDebug,
                                      includeTimestamp,
                                      includeLineNumber);
      }
      else
      {
        interactionClient.SaveTextLog(logFilePath,
                                      includeDebug,
                                      includeTimestamp,
                                      includeLineNumber);
      }
    }
    #endregion

    /// <summary>
    /// These are minimums; the Initialize methods only ever raise them to fit the measured text.
    /// Field initializers run before the constructor body, so the values are in place when
    /// InitializeComponent measures.
    /// </summary>
    private int _labelColumnWidth = 100;
    private int _fieldColumnWidth = 200;
    private int _buttonColumnWidth = 70;
    private int _rowHeight = 20;

    #region Constructors
    /// <summary>
    /// LogFilePath must be set before InitializeComponent, because InitializeLogInformation seeds
    /// the text box from it.
    /// </summary>
    private SaveJobReportDialog()
    {
      LogFilePath = SingleInstance.Settings.SaveJobReportPath;
      InitializeComponent();
      Shown += new EventDelegate(SaveJobReportDialog_Shown);
    }

    /// <summary>
    /// this() runs first, so the controls exist before the parent is stored.
    /// </summary>
    private SaveJobReportDialog(Window parent)
      : this()
    {
      _parentWindow = parent;
    }

    private SaveJobReportDialog(Dialog parent)
      : this()
    {
      _parentDialog = parent;
    }

    #endregion

    /// <summary>
    /// Initialize any control values for when dialog becomes visible
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    private void SaveJobReportDialog_Shown(object sender, EventArgs args)
    {
      // Selecting all the text lets typing replace the remembered path at once.
      _logFilePathTextBox.SelectAll();
      _logFilePathTextBox.Focus();
    }

    #region InitializeComponent
    /// <summary>
    /// Order matters: buttons and fields are measured first, because InitializeLayout and
    /// AdjustDialogSize read the widths and row height they set.
    /// </summary>
    private void InitializeComponent()
    {
      Text = Message.Format("Save Job Report ...");

      MinimizeBox = false;
      MaximizeBox = false;

      InitializeButtons();

      InitializeLogInformation();

      InitializeLayout();

      AdjustDialogSize();
    }

    private void InitializeButtons()
    {
      // init text
      string[] buttonStrings = new string[]
      {
        Message.Format("Browse..."),
        Message.Format("Save"),
        Message.Format("Cancel")
      };
      // Only the string chosen by IndexToLongest is measured with the cancel button's font, and
      // the result sets the width shared by all button columns.
      int i = UiHelper.IndexToLongest(buttonStrings);

      // create controls
      _logFileBrowseButton = new Button(buttonStrings[0]);
      _logFileBrowseButton.Click += logFileBrowseButton_Click;

      _saveButton = new Button(buttonStrings[1]);
      _saveButton.Click += saveButton_Click;

      _cancelButton = new Button(buttonStrings[2]);
      _cancelButton.Click += cancelButton_Click;

      //button measurements
      SizeF textSize = Graphics.MeasureStringWithNonspecificGraphics(
        buttonStrings[i], _cancelButton.Font);
      // Example: a measured width of 52.7 becomes 52 + 16 = 68, which stays below the default 70;
      // a width of 80 raises the column to 96.
      int width = (int)textSize.Width + 2 * Padding;
      if (_buttonColumnWidth < width)
      {
        _buttonColumnWidth = width;
      }

      // Height adds a single Padding, while width adds two.
      int height = (int)textSize.Height + Padding;
      if (_rowHeight < height)
      {
        _rowHeight = height;
      }

    }

    private void InitializeLogInformation()
    {
      // init text
      string[] labelStrings = new string[]
      {
        Message.Format("File Name")
      };
      _logFilePathLabel = new Label(labelStrings[0])
      {
        Alignment = Alignment.CenterLeft
      };

      // The text box starts with the remembered path; each edit copies the raw text into
      // LogFilePath without normalising it.
      _logFilePathTextBox = new TextBox(LogFilePath);
      _logFilePathTextBox.TextChanged += this.logFilePathTextBox_TextChanged;

      SizeF textSize = Graphics.MeasureStringWithNonspecificGraphics(
        labelStrings[0], _logFilePathLabel.Font);
      var width = (int)textSize.Width + 2 * Padding;
      if (_labelColumnWidth < width)
      {
        _labelColumnWidth = width;
      }

      var height = (int)textSize.Height + Padding;
      if (_rowHeight < height)
      {
        _rowHeight = height;
      }

      // init text
      string[] checkBoxStrings = new string[]
      {
        Message.Format("Include Debug Messages"),
        Message.Format("Include Log Time Stamp"),
        Message.Format("Include Line Numbering")
      };

      // All three options start checked.
      _includeDebugCheckbox = new CheckBox(checkBoxStrings[0])
      {
        IsChecked = true
      };

      _includeTimeStampCheckbox = new CheckBox(checkBoxStrings[1])
      {
        IsChecked = true
      };

      _includeLineNumberCheckbox = new CheckBox(checkBoxStrings[2])
      {
        IsChecked = true
      };

      var checkboxIndx = UiHelper.IndexToLongest(checkBoxStrings);

      textSize = Graphics.MeasureStringWithNonspecificGraphics(
        checkBoxStrings[checkboxIndx], _includeDebugCheckbox.Font);
      width = (int)textSize.Width + 2 * Padding;
      if (_fieldColumnWidth < width)
      {
        _fieldColumnWidth = width;
      }
      // The field column is kept at least as wide as a button column.
      if (_fieldColumnWidth < _buttonColumnWidth)
      {
        _fieldColumnWidth = _buttonColumnWidth;
      }

      height = (int)textSize.Height + Padding;
      if (_rowHeight < height)
      {
        _rowHeight = height;
      }
    }
    #endregion

    /// <summary>
    /// With centered true, the grid has six columns (margin, label, weighted, two button columns,
    /// margin) and eight rows (margin, four fixed rows, a weighted filler, a fixed row, margin).
    /// Controls are therefore placed from column 1 and row 1.
    /// </summary>
    private void InitializeLayout()
    {
      //true: leftmost and rightmost margins are added,
      //false; all controls are adjacent to the dialog edge
      // Center controls horizontally
      bool centered = true;

      _tableLayout = new TableLayoutPanel();

      _tableLayout.SuspendLayout();

      // column widths
      if (centered)
      {
        _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, Padding);
      }

      _tableLayout.Columns.Add(TableLayoutSizeType.Fixed, _labelColumnWidth);
      _tableLayout.Columns.Add(TableLayoutSizeType.Weighted, 100);
      _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);
      _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);

      if (centered)
      {
        _tableLayout.Columns.Add(TableLayoutSizeType.Absolute, Padding);
      }

      // row heights
      if (centered)
      {
        _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, Padding); //Top Margin
      }

      _tableLayout.Rows.Add(TableLayoutSizeType.Fixed, _rowHeight);
      _tableLayout.Rows.Add(TableLayoutSizeType.Fixed, _rowHeight);
      _tableLayout.Rows.Add(TableLayoutSizeType.Fixed, _rowHeight);
      _tableLayout.Rows.Add(TableLayoutSizeType.Fixed, _rowHeight);
      _tableLayout.Rows.Add(TableLayoutSizeType.Weighted, 100);
      _tableLayout.Rows.Add(TableLayoutSizeType.Fixed, _rowHeight);
      if (centered)
      {
        _tableLayout.Rows.Add(TableLayoutSizeType.Absolute, Padding);
      }
      // Center controls horizontally
      var left = centered ? 1 : 0;

      // Center controls horizontally
      int index = left;
      var top = centered ? 1 : 0;

      // The label, text box and browse button share the first content column, and the text box
      // starts one row below the label.
      _tableLayout.Controls.Add(_logFilePathLabel, index, top + 0);
      _tableLayout.Controls.Add(_logFilePathTextBox, index, top + 1, 1, 2);
      _tableLayout.Controls.Add(_logFileBrowseButton, index, top + 3);

      // Each checkbox goes one column further right; the index then jumps by two for the save and
      // cancel buttons.
      index++;
      _tableLayout.Controls.Add(_includeDebugCheckbox, index, top + 1, 1, 2);

      index++;
      _tableLayout.Controls.Add(_includeTimeStampCheckbox, index, top + 1, 1, 2);

      index++;
      _tableLayout.Controls.Add(_includeLineNumberCheckbox, index, top + 1, 1, 2);

      index += 2;
      _tableLayout.Controls.Add(_saveButton, index, top + 2);
      _tableLayout.Controls.Add(_cancelButton, index, top + 3);

      SetControl(_tableLayout);
      _tableLayout.ResumeLayout();
    }

    /// <summary>
    /// Example with the default sizes: width 100 + 200 + 70 + 16 = 386 and height 16 + 6 * 20 + 24
    /// = 160. Both stay above the floors of 100 and 130.
    /// </summary>
    private void AdjustDialogSize()
    {
      var width = _labelColumnWidth + _fieldColumnWidth + _buttonColumnWidth + 2 * Padding;
      if (width < 100)
      {
        width = 100;
      }

      var height = 16 + 6 * _rowHeight + 24;  //returned dialog height is 16 higher, don't know why
      if (height < 130)
      {
        height = 130;
      }

      Width = width;
      Height = height;  //through various tweaking
    }

    /// <summary>
    /// The raw text is stored as typed; the extension and rooting are added only when Save runs
    /// UpdateLogFilePath.
    /// </summary>
    private void logFilePathTextBox_TextChanged(object sender, TextBoxTextChangedEventArgs args)
    {
      LogFilePath = args.Text;
    }

    #region Public Properties
    public string LogFilePath { get; private set; }

    public bool IncludeDebugMessages { get { return _includeDebugCheckbox.IsChecked; } }

    public bool IncludeTimeStamp { get { return _includeTimeStampCheckbox.IsChecked; } }

    public bool IncludeLineNumber { get { return _includeLineNumberCheckbox.IsChecked; } }

    /// <summary>
    /// The extension check ignores case; a null, empty or non-HTML path gives Text. After
    /// normalisation a path without an extension has already gained ".html", so it reports Html.
    /// </summary>
    public ReportFormat ReportFormat
    {
      get
      {
        if (!string.IsNullOrEmpty(LogFilePath))
        {
          if (LogFilePath.EndsWith(".html",
                                   StringComparison.InvariantCultureIgnoreCase) ||
              LogFilePath.EndsWith(".htm",
                                   StringComparison.InvariantCultureIgnoreCase))
          {
            return ReportFormat.Html;
          }
        }
        return ReportFormat.Text;
      }
    }
    #endregion

    #region overriden Keydown for return
    /// <summary>
    /// Return goes through the same path as the Save button, and the base handler still runs
    /// afterwards.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      var key = e.KeyCode;
      if (key == Keys.Return)
      {
        // user pressed return => select and close
        saveButton_Click(null, new EventArgs());
      }

      base.OnKeyDown(e);
    }
    #endregion

    #region Private implementation
    /// <summary>
    /// The empty check reads the text box while the rest works on LogFilePath; TextChanged and the
    /// browse handler keep the two in step. Example: "report" becomes "report.html" and is then
    /// combined with the Personal folder. The result is saved to settings only when it is not
    /// empty.
    /// </summary>
    private void UpdateLogFilePath()
    {
      if (string.IsNullOrEmpty(_logFilePathTextBox.Text))
      {
        LogFilePath = "";
        return;
      }

      // An extension is added only when there is none, so "job.txt" stays a text report.
      if (string.IsNullOrEmpty(System.IO.Path.GetExtension(LogFilePath)))
      {
        LogFilePath += ".html";
      }

      if (!System.IO.Path.IsPathRooted(LogFilePath))
      {
        LogFilePath = System.IO.Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.Personal),
          LogFilePath);
      }

      SingleInstance.Settings.SaveJobReportPath = LogFilePath;
    }
    #endregion

    #region Event Handlers

    /// <summary>
    /// The browse dialog opens in the folder of the current path, resolved to a full path first, or
    /// in the Personal folder when the path is empty. The HTML filter is listed before the text
    /// filter.
    /// </summary>
    private void logFileBrowseButton_Click(object sender, EventArgs e)
    {
      var initialDirectory = (!string.IsNullOrEmpty(LogFilePath))
        ? System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(LogFilePath))
        : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

      string selectedPath;
      int filterIndex;
      var result = FileDialog.ShowSaveDialog(null,
                                             initialDirectory,
                                             "Html files (*.html;*.htm)|*.html;*.htm" +
                                             "|Text files (*.txt)|*.txt",
                                             0,
                                             out selectedPath,
                                             null,
                                             "RSMJob",
                                             false,
                                             out filterIndex);
      if (result != DialogResult.OK)
      {
        return;
      }

      // The chosen path is written to both the text box and LogFilePath; it is normalised only
      // later, when Save is pressed.
      _logFilePathTextBox.Text = selectedPath;
      LogFilePath = selectedPath;
    }

    private void saveButton_Click(object sender, EventArgs args)
    {
      UpdateLogFilePath();
      // PromptSaveReport proceeds only when ShowDialogParented returns DialogResult.OK.
      DialogResult = DialogResult.OK;
    }

    private void cancelButton_Click(object sender, EventArgs args)
    {
      DialogResult = DialogResult.Cancel;
    }

    #endregion
  }
}
