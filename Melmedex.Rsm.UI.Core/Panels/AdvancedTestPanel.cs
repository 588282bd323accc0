using System;
using System.Collections.Generic;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Core.Panels
{
    /// <summary>
    /// Panel for defining a test job. The owner reads TestType, ClientDirectory and
    /// CleanClientDirectory once the completion callback reports true; false means the user
    /// cancelled.
    /// </summary>
    public class AdvancedTestPanel : TableLayoutPanel
    {
        private const int Padding = 8;
        private readonly Action<bool> _testDefinitionComplete;
        private readonly Action<string> _showErrorMessage;
        private TableLayoutPanel _testTypePanel;
        private TableLayoutPanel _checkBoxPanel;
        private TableLayoutPanel _clientDirectoryPanel;
        private ComboBox _clientDirectoryComboBox;
        private Button _testButton;
        private Button _cancelButton;
        private readonly Dictionary<int, AdvancedTestType> _comboBoxIndexToTestTypeMap = new Dictionary<int, AdvancedTestType>();
        // The TableLayout row heights, and panel widths are based on these values
        private int _minPanelWidth = 192;
        private int _buttonColumnWidth = 48;
        private int _rowHeight = 28;

        #region Public

        public AdvancedTestPanel(Action<bool> testDefinitionComplete, Action<string> showErrorMessage)
        {
            _testDefinitionComplete = testDefinitionComplete;
            _showErrorMessage = showErrorMessage;

            TestType = AdvancedTestType.Basic;
            CleanClientDirectory = true;
            ClientDirectory = null;

            InitializePanel();
        }

        // Use to determine the Test type selected to run.
        public AdvancedTestType TestType { get; private set; }

        // To determine the client directory
        public string ClientDirectory { get; private set; }

        // To determine whether the client directory needs to be cleaned
        public bool CleanClientDirectory { get; private set; }

        // The height and width to use for this panel
        public Size PreferredPanelSize { get; private set; }

        #endregion

        #region Panel Initialization.

        // Initialize the panel, specifically the height and width
        // which will need to accommodate the label text, and combobox values.
        private void InitializePanel()
        {
            // Buttons are measured first because they may raise _rowHeight, which every later
            // panel uses for its own row heights.
            InitializeButtons();

            var layoutHeight = InitializeLayout();

            // A row height and a padding are added to the layoutHeight
            // to set the minimum height required to display all rows in the panel.
            var minHeight = layoutHeight + _rowHeight + Padding;

            PreferredPanelSize = new Size(_minPanelWidth, minHeight);
        }

        #endregion


        #region Client Directory

        // Initialize the Client Directory Panel by creating and adding a new _clientDirectoryPanel with
        // a combo box to _clientDirectory panel.
        // Return the vertical height of client directory panel.
        private int InitializeTestClientDirectoryPanel()
        {
            var testClientDirectoryText = new Label(Message.Format("Client Directory")) { Alignment = Alignment.Center };
            var textSize = testClientDirectoryText.Text.TextSize(testClientDirectoryText.Font);

            // The label width is at least 20.
            var labelWidth = 20;
            if (labelWidth < textSize.Width)
                labelWidth = (int)textSize.Width;

            // Set _minPanelWidth according to label width.
            if (_minPanelWidth < labelWidth)
                _minPanelWidth = labelWidth;

            // Grow the row height to fit the label text.
            if (_rowHeight < textSize.Height)
                _rowHeight = (int)textSize.Height;

            var textBox = new ComboBox { IsTextEditable = true };
            _clientDirectoryComboBox = textBox;
            var dirSize = PopulateTestClientDirectories(textBox);

            if (_minPanelWidth < dirSize.Width)
                _minPanelWidth = dirSize.Width;
                
            textBox.SelectionChanged += testClientDirectory_SelectionChanged;
            textBox.EditTextFinalized += testClientDirectory_EditTextFinalized;

            var panel = new TableLayoutPanel();
            panel.Columns.Add(TableLayoutSizeType.Relative, 100);
            panel.Rows.Add(TableLayoutSizeType.AutoSize, _rowHeight);
            panel.Controls.Add(testClientDirectoryText, 0, 0);
            panel.Rows.Add(TableLayoutSizeType.AutoSize, dirSize.Height);
            panel.Controls.Add(textBox, 1, 0);
            panel.Rows.Add(TableLayoutSizeType.Absolute, Padding); // add a padding row

            _clientDirectoryPanel = panel;
            return _rowHeight + dirSize.Height + Padding;
        }

        // Record the client directory whenever it changes
        private void testClientDirectory_SelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
            ClientDirectory = _clientDirectoryComboBox.SelectedText;
            AddClientDirectory(ClientDirectory);
        }

        // Record the client directory when it's edited
        private void testClientDirectory_EditTextFinalized(object sender, TextBoxTextFinalizedEventArgs args)
        {
            // Whitespace-only input clears ClientDirectory, which makes Submit fail validation;
            // such text is never added to the list.
            var directory = args.Text.Trim();
            if (string.IsNullOrEmpty(directory))
                ClientDirectory = null;
            else
            {
                ClientDirectory = directory;
                AddClientDirectory(directory);
            }
        }

        // Add the client directory to the application directory list.
        private void AddClientDirectory(string clientDir)
        {
            // First we remove the clientDir from the list so that
            // it appear at the top of the combobox list if it's already in the list
            // otherwise we need to add the clientDir to the combobox.
            if (TestClientDirectoryList.Contains(clientDir))
            {
                TestClientDirectoryList.Remove(clientDir);
            }
            else
            {
                // A new directory goes to the end of the combo items, so its index is the number of
                // items already in the combo. The selection handler is detached so that selecting it
                // does not call back into this method.
                var itemPos = _clientDirectoryComboBox.Count;
                _clientDirectoryComboBox.SelectionChanged -= testClientDirectory_SelectionChanged;
                _clientDirectoryComboBox.AddItem(clientDir);
                _clientDirectoryComboBox.SelectedIndex = itemPos;
                _clientDirectoryComboBox.SelectionChanged += testClientDirectory_SelectionChanged;
            }

            // The list is kept oldest first, so appending makes clientDir the most recent entry.
            TestClientDirectoryList.Add(clientDir);

            // Maintain the list of application directories up to the max setting
            if (TestClientDirectoryList.Count <= SingleInstance.ConfigSettings.MaxNumberOfTestClientDirectories)
                return;

            // Remove items from the list at the beginning
            var removeCount = TestClientDirectoryList.Count - SingleInstance.ConfigSettings.MaxNumberOfTestClientDirectories;
            // Trims the oldest entries from the front. For example, with a maximum of 10 and 12
            // entries, the first 2 are dropped.
            TestClientDirectoryList.RemoveRange(0, removeCount);
        }

        // Populate the client directory text box ensuring that the list is not empty
        // and returning the widest text size.
        private Size PopulateTestClientDirectories(ComboBox comboBox)
        {
            // Ensure the list is not empty
            InitializeTestClientDirectoryList();

            var dirSize = new Size(0, _rowHeight);

            var font = comboBox.Font;
            var lastIndex = TestClientDirectoryList.Count - 1;

            // Add the client directory items latest first because
            // that's how they are conveniently stored in the config
            for (var i = lastIndex; i >= 0; i--)
            {
                var clientDir = TestClientDirectoryList[i];
                comboBox.AddItem(clientDir);

                // Check for a wider item string
                var textSize = clientDir.TextSize(font);
                if (dirSize.Width < textSize.Width)
                    dirSize = textSize;
            }

            if (lastIndex >= 0)
            {
                // Set the selected index and record the client directory
                comboBox.SelectedIndex = 0;
                // Item 0 in the combo is the last list entry, so both describe the same directory.
                ClientDirectory = TestClientDirectoryList[lastIndex];
            }

            return dirSize;
        }

        // Initialize the list of client directories, adding a default value if none exist
        private void InitializeTestClientDirectoryList()
        {
            // This writes the default into the shared config list itself, so it persists alongside
            // the user's entries.
            if (TestClientDirectoryList.Count == 0)
                TestClientDirectoryList.Add("%TEMP%");
        }

        // Shortcut access to the configured list of all application directories
        private static List<string> TestClientDirectoryList => SingleInstance.ConfigSettings.TestClientDirectories;

        #endregion Client Directory

        #region TestType

        // Initialize the Test Type Panel by creating a combobox and add it to _testTypePanel.
        // The Panel height and row heights are also set.
        private int InitializeTestTypePanel()
        {
            var shouldShowBigFileTest = Environment.GetEnvironmentVariable("RSMUI_SHOWBIGFILETEST");
            // The test type choice is only offered when this environment variable is set to any
            // non-empty value; otherwise TestType stays Basic.
            if (string.IsNullOrEmpty(shouldShowBigFileTest))
            {
                return 0;
            }
            var testTypeLabel = new Label(Message.Format("Test Type")) { Alignment = Alignment.Center };
            var textSize = testTypeLabel.Text.TextSize(testTypeLabel.Font);
            var labelWidth = (int)(textSize.Width);

            if (_rowHeight < textSize.Height)
                _rowHeight = (int)textSize.Height;

            var comboBox = new ComboBox();
            var comboBoxSize = PopulateTestTypes(comboBox);
            var panelWidth = labelWidth + comboBoxSize.Width + _rowHeight + 16;
            if (_minPanelWidth < panelWidth)
                _minPanelWidth = panelWidth;

            comboBox.SelectionChanged += testTypeComboBox_SelectionChanged;

            // Setting the index after attaching the handler records the first offered type in
            // TestType.
            comboBox.SelectedIndex = 0;

            var panel = new TableLayoutPanel();
            panel.Columns.Add(TableLayoutSizeType.Absolute, labelWidth);
            panel.Columns.Add(TableLayoutSizeType.Relative, 100);

            panel.Rows.Add(TableLayoutSizeType.AutoSize, _rowHeight);
            panel.Controls.Add(testTypeLabel, 0, 0);
            panel.Controls.Add(comboBox, 0, 1);
            panel.Rows.Add(TableLayoutSizeType.Absolute, Padding); // add a padding row

            _testTypePanel = panel;
            return _rowHeight + Padding;
        }

        // Record the test type whenever it changes
        private void testTypeComboBox_SelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
            TestType = _comboBoxIndexToTestTypeMap[args.Index];
        }

        // Populate the test type combobox, and return the widest string size
        private Size PopulateTestTypes(ComboBox comboBox)
        {
            // Populate the test types the user can select
            var types = Enum.GetValues(typeof(AdvancedTestType));
            var cbSize = new Size(0, _rowHeight);
            var index = -1;
            var font = comboBox.Font;
            foreach (AdvancedTestType testType in types)
            {
                var item = GetLocalizedTestType(testType);
                if (item != null)
                {
                    // Combo indexes are contiguous over the offered types only, so enum values
                    // that have no display text leave no gaps in the index.
                    _comboBoxIndexToTestTypeMap[++index] = testType;
                    comboBox.AddItem(item);
                    var itemSize = item.TextSize(font);
                    if (cbSize.Width < itemSize.Width)
                        cbSize = itemSize;
                }
            }
            return cbSize;
        }

        // Return the localized display text of a test type, or null if it is not offered
        private static string GetLocalizedTestType(AdvancedTestType type)
        {
            switch (type)
            {
                case AdvancedTestType.Basic:
                    return Message.Format("Basic");
                case AdvancedTestType.FileTransfer:
                    return Message.Format("Big File Transfer");
                default:
                    return null;
            }
        }

        #endregion

        #region CheckBox
        
        // Initialize the CheckboxPanel by adding a check box.
        private int InitializeCheckBoxPanel()
        {
            var checkBox1 = new CheckBox(Message.Format("Cleanup Client Directory"));
            var textSize = checkBox1.Text.TextSize(checkBox1.Font);
            var labelWidth = (int)textSize.Width;

            // Grow the row height to fit the check box text.
            if (_rowHeight < textSize.Height)
                _rowHeight = (int)textSize.Height;

            // Set _minPanelWidth according to label width.
            if (_minPanelWidth < labelWidth + _rowHeight + 16)
                _minPanelWidth = labelWidth + _rowHeight + 16;

            checkBox1.IsChecked = CleanClientDirectory;
            checkBox1.CheckStateChanged += checkBox_CheckStateChanged;

            var panel = new TableLayoutPanel();
            panel.Columns.Add(TableLayoutSizeType.Relative, 100);
            panel.Rows.Add(TableLayoutSizeType.AutoSize, _rowHeight);

            panel.Controls.Add(checkBox1, 0, 0);
            panel.Rows.Add(TableLayoutSizeType.Absolute, Padding); // add a padding row

            _checkBoxPanel = panel;
            return _rowHeight + Padding;
        }

        private void checkBox_CheckStateChanged(object sender, EventArgs e)
        {
            CleanClientDirectory = (sender as CheckBox).IsChecked;
        }

        #endregion CheckBox

        #region ButtonPanel

        private void InitializeButtons()
        {
            _testButton = new Button(Message.Format("Submit"));
            var testSize = _testButton.Text.TextSize(_testButton.Font);
            _testButton.Click += testButton_Click;

            _cancelButton = new Button(Message.Format("Cancel"));
            var cancelSize = _cancelButton.Text.TextSize(_cancelButton.Font);
            _cancelButton.Click += cancelButton_Click;

            var size = testSize.Width > cancelSize.Width ? testSize.Width : cancelSize.Width;

            if (_buttonColumnWidth < size)
                _buttonColumnWidth = (int)size;

            // The button text height plus half a padding (4 pixels) can raise the shared row
            // height before any of the other panels are measured.
            if (_rowHeight < testSize.Height + Padding / 2)
                _rowHeight = (int)testSize.Height + Padding / 2;
        }

        #endregion ButtonPanel

        #region Layout

        // Initialize the Panel's top level layout by combining it with 
        // test client directory, checkbox, and test type panels;
        // return the total height of all the panels.
        private int InitializeLayout()
        {
            // Order matters: each panel may grow _rowHeight and _minPanelWidth, so panels built
            // later see the larger values, and the button columns below use the final
            // _buttonColumnWidth.
            var clientDirectorySize = InitializeTestClientDirectoryPanel();
            var checkBoxSize = InitializeCheckBoxPanel();
            var testTypeSize = InitializeTestTypePanel();

            SuspendLayout();
            Columns.Add(TableLayoutSizeType.Absolute, Padding);
            Columns.Add(TableLayoutSizeType.Relative, 100);
            Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);
            Columns.Add(TableLayoutSizeType.Absolute, _buttonColumnWidth);
            Columns.Add(TableLayoutSizeType.Absolute, Padding);

            var row = 0;

            Rows.Add(TableLayoutSizeType.Absolute, Padding);
            Rows.Add(TableLayoutSizeType.Absolute, clientDirectorySize);
            Controls.Add(_clientDirectoryPanel, ++row, 1, 1, 3); // controls that use non-static columns use Column 1

            if (checkBoxSize > 0)
            {
                Rows.Add(TableLayoutSizeType.Absolute, checkBoxSize);
                Controls.Add(_checkBoxPanel, ++row, 1, 1, 3);
            }
            // _testTypePanel stays null when the test type panel returns 0, so no row is added for
            // it.
            if (_testTypePanel != null)  // Initialized if Environment variable RSMUI_SHOWBIGFILETEST is set.
            {
                Rows.Add(TableLayoutSizeType.Absolute, testTypeSize);
                Controls.Add(_testTypePanel, ++row, 1, 1, 3);
            }

            Rows.Add(TableLayoutSizeType.Relative, 100);

            // Skips the Relative filler row so the buttons land on the row after it, pinned to the
            // bottom of the panel.
            row += 2;

            Rows.Add(TableLayoutSizeType.AutoSize, _rowHeight);
            Controls.Add(_testButton, row, 2);

            Controls.Add(_cancelButton, row, 3);
            Rows.Add(TableLayoutSizeType.Absolute, Padding);
            ResumeLayout();

            return clientDirectorySize + testTypeSize + checkBoxSize + _rowHeight + 2 * Padding;
        }

        #endregion Layout

        #region Event Handlers

        // Validate the client directory because it's required to run the tests
        private bool ValidateClientDirectory()
        {
            // A null or empty directory blocks Submit; the error is shown and focus moves back to
            // the directory combo.
            if (!string.IsNullOrEmpty(ClientDirectory))
                return true;

            _showErrorMessage(Message.Format("Invalid Client Directory. It cannot be blank."));
            _clientDirectoryComboBox.Focus();
            return false;
        }

        // Tell the caller the test definition is complete if it's valid
        private void testButton_Click(object sender, EventArgs args)
        {
            if (ValidateClientDirectory())
                _testDefinitionComplete(true);
        }

        // Tell the caller the test definition is cancelled
        private void cancelButton_Click(object sender, EventArgs args)
        {
            _testDefinitionComplete(false);
        }

        #endregion
    }
}
