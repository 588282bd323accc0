/*
 * Shows the queues of one cluster configuration in an editable grid. Each row has an Enabled check
 * box, the RSM queue name, the cluster queue name, a zero-width divider, a test button, a status
 * icon and a log button, and each cell's Tag holds the row's ConfiguredQueueInformation.
 * Construction first fills process-wide static captions and column indices, then builds the action
 * button strip, the grid and its context menu, and lays them out in the page's table panel. In
 * import mode a refresh both adds queues found on the cluster and deletes rows that are no longer
 * there; otherwise queues can also be added by hand and their cluster queue names edited. Edits
 * write straight into the tagged queue objects and then either mark the proxy changed or save it.
 * Test buttons start or stop queue tests through ConfigurationTestManager, and
 * RefreshFields/UpdateFields poll the testers to refresh the status cells, which are blanked while
 * the proxy is dirty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.Rsm.UI.Core.Panels;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Utilities;
using ContextMenu = Melmedex.UI.Toolkit.ContextMenu;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;
using Point = Melmedex.UI.Toolkit.Drawing.Point;
using Size = Melmedex.UI.Toolkit.Drawing.Size;
using Window = Melmedex.UI.Toolkit.Window;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
    /// <summary>
    /// Used in Import Queues panel (Server Options) and Display Queues panel (Cluster Configuration)
    /// </summary>
    internal class ClusterConfigurationQueuesPage : ClusterConfigurationPropertiesPage
    {
        #region Fields

        // queue grid view column info
        private static readonly List<Tuple<string, string>> GridColumnHeaders = new List<Tuple<string, string>>();
        /// <summary>
        /// Scales the grid's base point size to get the grid's own font, and scales the measuring
        /// font used to pad the test-button captions.
        /// </summary>
        private const float HeaderHeightFactor = 1.25f; // depends on how we mimic QT's header
        private const int Padding = 8;
        /// <summary>
        /// Number of real queue rows. Zero means the grid holds one placeholder row from
        /// AddEmptyGridViewRow, so RowCount is 1 while this is 0.
        /// </summary>
        private int _numQueuesShown;
        /// <summary>
        /// Decides which action buttons exist, whether cluster-queue cells can be edited, and
        /// whether a refresh also removes rows whose cluster queue is gone.
        /// </summary>
        private readonly bool _importMode;

        // test action info
        private enum TestAction
        {
            /// <summary>
            /// None has the same caption as Submit, but it makes the button read-only.
            /// testActionButton_Click tells Submit from Abort by caption alone.
            /// </summary>
            None = -1,
            Submit,
            Abort
        }

        /// <summary>
        /// Captions keyed by action, padded by InitializeTestActionNames so they render at a common
        /// width. They are filled once per process and shared by every page instance.
        /// </summary>
        private static readonly Dictionary<TestAction, string> TestActionNames = new Dictionary<TestAction, string>();
        /// <summary>
        /// These localized strings are written only by InitializeStatics. Because they are static,
        /// the first page built in the process decides them for every later page.
        /// </summary>
        private static string _viewLogButtonText = "";
        private static string _startButtonText = "";
        private static string _stopButtonText = "";
        private static string _abandonButtonText = "";
        private static string _waitRunningText = "";
        private static string _waitStoppingText = "";

        // status info
        private static string _testReadyText = "";
        private static string _testNoneText = "";
        private static string _testSucceededText = "";
        private static string _testFailedText = "";
        private static string _testCancelledText = "";
        private static string _testInProgressText = "";
        private static string _testRunningText = "";
        private static string _testPendingText = "";
        private static string _testQueuedText = "";
        private static string _testNewText = "";

        // UI
        private Melmedex.UI.Toolkit.TableLayoutPanel _pagePanel;
        /// <summary>
        /// Created only when the RSMUI_SHOWSTARTTESTBUTTON environment variable is set and
        /// non-empty. Otherwise it stays null and no layout column is reserved for it.
        /// </summary>
        private Button _testButton;
        /// <summary>
        /// Created only when the owner allows launching the job monitor. Otherwise it stays null.
        /// </summary>
        private Button _monitorButton;
        
        // queues list grid view
        private Control _gridViewControl;
        /// <summary>
        /// Exactly one of _gridViewHeader and _gridViewBox is created, depending on
        /// UseRadioGroupBox. UpdateFields writes the header text to whichever one exists.
        /// </summary>
        private LabeledSeparatorPanel _gridViewHeader;
        /// <summary>
        /// Group box that wraps the grid panel when UseRadioGroupBox is set. Its Text carries the
        /// header that otherwise goes to _gridViewHeader.
        /// </summary>
        private GroupBox _gridViewBox;
        /// <summary>
        /// Grid holding one row per queue. Every cell's Tag refers to the row's queue object, so
        /// the handlers and loops find the model through the cell.
        /// </summary>
        private RowSelectableGridView _gridView;
        /// <summary>
        /// Plain-style copy of the grid's original font. Cells use it, while the grid itself is
        /// given a font enlarged by HeaderHeightFactor.
        /// </summary>
        private Font _gridViewBaseFont;

        // right-click menu
        private ContextMenu _gridViewContextMenu;
        /// <summary>
        /// The single context-menu entry. ShowContextMenu enables it only when at least one
        /// selected row can be deleted.
        /// </summary>
        private MenuItem _deleteMenuItem;
        /// <summary>
        /// Row indices of the selected, non-reserved queues, in ascending order. The list is static
        /// and shared, so UpdateDeletableRows rebuilds it right before each use.
        /// </summary>
        private static readonly List<int> DeletableRows = new List<int>();

        /// <summary>
        /// Caption of the monitor button, built with a trailing ellipsis in InitializeStatics.
        /// </summary>
        private static string _monitorViaRsmAdminText = "";

        // action buttons - used when "importMode == false"
        private ActionButtonsPanel _actionButtonsPanel;
        /// <summary>
        /// Table that holds the action button strip, the import hint (import mode only) and the
        /// optional monitor and test buttons. It sits in row 1 of the page panel.
        /// </summary>
        private TableLayoutPanel _queueActionsPanel;

        // progress message - used when "importMode == false"
        private TableLayoutPanel _actionPanel;
        /// <summary>
        /// Built only when InitializeComponent is called with addActionProgress set. It starts with
        /// the "Ready for Test" text.
        /// </summary>
        private Label _actionLabel;
        /// <summary>
        /// Image label that sits to the left of _actionLabel inside _actionPanel.
        /// </summary>
        private Label _actionImageLabel;

        // quick help - used when "importMode == false"
        private static string _queuesQuickHelpText;

        // action button (queues grid view button commands)
        private static string _actionImageSuffix;
        /// <summary>
        /// These localized names are also the keys of the strip buttons. InvokeActionByName
        /// compares the clicked name against them ordinally.
        /// </summary>
        private static string _addQueueActionName;
        /// <summary>
        /// Name of the import/refresh button. It is the first entry in the strip on both pages.
        /// </summary>
        private static string _refreshQueuesActionName;
        /// <summary>
        /// Name of the delete button and of the context-menu entry, so both routes reach
        /// DeleteSelectedRows.
        /// </summary>
        private static string _deleteQueuesActionName;

        // test status/log
        private static string _submittingStatusMessage = "";

        // status column header/control indices
        private static int _enabledIdx;
        /// <summary>
        /// Column indices are assigned in InitializeStatics in this order: Enabled 0, RSM queue 1,
        /// cluster queue 2, divider 3, test 4, status 5, log 6.
        /// </summary>
        private static int _clusterQueueIdx;
        private static int _displayNameIdx;
        private static int _dividerColumnIdx;
        private static int _testActionIdx;
        private static int _testStatusIdx;
        private static int _viewLogIdx;
        /// <summary>
        /// Guards InitializeStatics so the header list and static captions are filled only on the
        /// first call.
        /// </summary>
        private static bool _areStaticsInitialized = false;
        /// <summary>
        /// Set when the native job monitor is enabled. It hides the status and report columns,
        /// empties their header texts, and switches the start caption to "Submit Test".
        /// </summary>
        private static bool _hideTestStatusColumns = false;
        /// <summary>
        /// Copy of Application.IsUsingQt, taken on the first initialization. ShowContextMenu uses
        /// it to decide whether the next focus loss may repaint selected rows.
        /// </summary>
        private static bool _usingQt = false;
        /// <summary>
        /// Cleared when the context menu opens on a non-Qt toolkit, so the focus loss caused by the
        /// menu does not repaint the selection. gridView_GotFocus sets it again.
        /// </summary>
        private bool _lostFocusEnabled = true;

        // status view log dialog
        private static Size _logDialogOffset = new Size(32, 32);

        /// <summary>
        /// Cached result of AreFieldsAccessible. SetFieldsAccessibility reapplies button and cell
        /// states only when this value changes.
        /// </summary>
        private bool _fieldsAccessible;
        /// <summary>
        /// True while the proxy is dirty and the status cells have been blanked. When dirtiness
        /// clears, UpdateStatusCells resets it and forces one full status refresh.
        /// </summary>
        private bool _statusDisabled;

        /// <summary>
        /// Flags can be combined. SetCellBackColor maps Normal, ReadOnly, Highlight and
        /// Highlight|ReadOnly to four distinct colors.
        /// </summary>
        [Flags]
        private enum GridViewCellState
        {
            Normal = 0x00,
            ReadOnly = 0x01,
            Highlight = 0x02
        }

        /// <summary>
        /// Default button color, read from a sample button cell. It is reused whenever a test
        /// button is restyled so every button keeps the same base color.
        /// </summary>
        private static Color _submitTestButtonColor;

        #endregion

        #region Constructor

        // constructor called by ImportQueuesPage and DisplayQueuesPage
        public ClusterConfigurationQueuesPage(ClusterConfigurationPropertiesPanel owner, bool importMode = true)
            : base(owner)
        {
            // Must be assigned before InitializeComponent, which reads it to pick the button set
            // and the header text.
            _importMode = importMode;
            InitializeComponent();
        }

        #endregion

        #region Initializer

        /// <summary>
        /// Statics come first because the grid's column headers and indices come from them, and
        /// _fieldsAccessible is read before the grid because new rows use it for read-only state.
        /// The page table has three columns (16 px indent, fill, 16 px indent). Its rows are 16 px
        /// top, the action row at row 1, a 32 px spacer at row 2, the grid filling row 3, the
        /// optional progress panel, then 16 px bottom. Controls are added as (control, row,
        /// column), with ++row giving each next row. For example, a 32 px action row gives a height
        /// of 32 + 0 + 200 = 232.
        /// </summary>
        private void InitializeComponent(bool addActionProgress = false)
        {
            Header = "Queues";
            HelpId = "WB2:wb_rsm_csp_cls";

            InitializeStatics(_importMode);
            _fieldsAccessible = AreFieldsAccessible();
            InitializeGridViewControl();
            InitializeContextMenu();


            // fill out page panel
            int outerIndent = 16;
            int panelHeight = InitializeQueueActionButtonsPanel();
            int actionHeight = addActionProgress ? InitializeActionPanel() : 0;

            _pagePanel = PagePanel;
            _pagePanel.Columns.Add(TableLayoutSizeType.Absolute, outerIndent);
            _pagePanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            _pagePanel.Columns.Add(TableLayoutSizeType.Absolute, outerIndent);

            int row = 0;
            _pagePanel.Rows.Add(TableLayoutSizeType.Absolute, outerIndent);
            // row = 1
            _pagePanel.Rows.Add(TableLayoutSizeType.Absolute, panelHeight);
            _pagePanel.Controls.Add(_queueActionsPanel, ++row, 1);

            bool exTestbutton = true;
            if (exTestbutton)
            {
                _pagePanel.Rows.Add(TableLayoutSizeType.Absolute, outerIndent * 2);
                ++row; // row = 2
            }

            _pagePanel.Rows.Add(TableLayoutSizeType.Percent, 100);         
            _pagePanel.Controls.Add(_gridViewControl, ++row, 1);

            if (addActionProgress)
            {
                _pagePanel.Rows.Add(TableLayoutSizeType.Absolute, actionHeight);
                _pagePanel.Controls.Add(_actionPanel, ++row, 1);
            }

            _pagePanel.Rows.Add(TableLayoutSizeType.Absolute, outerIndent);
            Height = panelHeight + actionHeight + 200;

            SetAccessibilityOfQueueActionButtons();
            SetAccesibilityOfGridViewCells();
        }

        #region Init Statics

        /// <summary>
        /// Runs only once per process, so the importMode of the first page built fixes the
        /// quick-help text for all pages built later. Each header is appended in turn and idx is
        /// pre-incremented, so each stored index matches that header's position in
        /// GridColumnHeaders.
        /// </summary>
        private static void InitializeStatics(bool importMode)
        {
            // Later pages return here at once and reuse the existing headers and indices.
            if (_areStaticsInitialized)
                return;
            _areStaticsInitialized = true;
            // Read once, so a later change to the native monitor setting does not reach pages
            // built afterwards.
            _hideTestStatusColumns = RsmAppHelper.IsNativeJobMonitorEnabled(true);
            _usingQt = Application.IsUsingQt;
            // Suffix appended to the action image names in the Get...ActionNameAndImagePair
            // helpers.
            _actionImageSuffix = SingleInstance.ActionImageSuffix;

            // Starts at -1 so the first ++idx yields 0 for the Enabled column.
            int idx = -1;
            string text = Locale.Message.Format("Enabled");
            string toolTipText = text;
            GridColumnHeaders.Add(new Tuple<string, string>(text, toolTipText));
            _enabledIdx = ++idx;

            toolTipText = Locale.Message.Format("RSM Queue");
            text = toolTipText;
            GridColumnHeaders.Add(new Tuple<string, string>(text, toolTipText));
            _displayNameIdx = ++idx;

            toolTipText = Locale.Message.Format("Cluster Queue");
            text = toolTipText;
            GridColumnHeaders.Add(new Tuple<string, string>(text, toolTipText));
            _clusterQueueIdx = ++idx;

            // The divider column has no header text or tooltip. AdjustGridViewColumnsAutoSize
            // later fixes its width at 0.
            GridColumnHeaders.Add(new Tuple<string, string>("", ""));
            _dividerColumnIdx = ++idx;

            toolTipText = Locale.Message.Format("Test action");
            text = Locale.Message.Format("Test");
            // The short header text is passed in so the button captions are padded to at least its
            // scaled width.
            InitializeTestActionNames(text);
            GridColumnHeaders.Add(new Tuple<string, string>(text, toolTipText));
            _testActionIdx = ++idx;

            // With status columns hidden, the status header keeps its text but loses its tooltip.
            // The report header below does the reverse.
            toolTipText = _hideTestStatusColumns ? "" : Locale.Message.Format("Test Status");
            text = Locale.Message.Format("Status");
            GridColumnHeaders.Add(new Tuple<string, string>(text, toolTipText));
            _testStatusIdx = ++idx;

            toolTipText = Locale.Message.Format("Show Test Report");
            // Empty report header when hidden, while the tooltip is still set.
            text = _hideTestStatusColumns ? "" : Locale.Message.Format("Report");
            GridColumnHeaders.Add(new Tuple<string, string>(text, toolTipText));
            _viewLogIdx = ++idx;

            // action button names
            _addQueueActionName = Locale.Message.Format("Add RSM Queue") + "...";
            // The ellipsis is part of the name, so the lookup in InvokeActionByName must use
            // exactly this string.
            _refreshQueuesActionName = Locale.Message.Format("Import/Refresh Cluster Queues") + "...";
            // The same string labels the delete strip button and the context-menu entry.
            _deleteQueuesActionName = Locale.Message.Format("Delete Selected RSM Queue(s)") + "...";

            // view/stop log button
            _viewLogButtonText = Locale.Message.Format("View Log");

            // start/stop test (i.e., submit/abort test) button definitions
            _startButtonText = _hideTestStatusColumns ? Locale.Message.Format("Submit Test") : Locale.Message.Format("Start Test");
            // The abort, abandon and wait captions also feed the width calculations in
            // InitializeTestButton and InitializeActionPanel.
            _stopButtonText = Locale.Message.Format("Abort Test");
            _abandonButtonText = Locale.Message.Format("Abandon Test");
            _waitRunningText = Locale.Message.Format("Test in progress...");
            _waitStoppingText = Locale.Message.Format("Interrupting test...");

            // status cell action name definitions
            _testReadyText = Locale.Message.Format("Ready for Test");
            _testNoneText = Locale.Message.Format("Not Tested");
            _testSucceededText = Locale.Message.Format("Test Succeeded");
            _testFailedText = Locale.Message.Format("Test Failed");
            _testCancelledText = Locale.Message.Format("Test Cancelled");
            _testInProgressText = Locale.Message.Format("Test in Progress");

            // The four captions below describe a test still in progress. GetStatusTextAndImageName
            // returns them for queued, pending, new and running jobs.
            _testRunningText = Locale.Message.Format("Test is Running");
            _testPendingText = Locale.Message.Format("Test is Uploading Files");
            _testQueuedText = Locale.Message.Format("Test in Queued");
            _testNewText = Locale.Message.Format("Test is Submitting");
            _testInProgressText = Locale.Message.Format("Test in Running");

            // Caption of the monitor button built in InitializeMonitorButton.
            _monitorViaRsmAdminText = Locale.Message.Format("Open Job Monitor") + "...";
            // InitializeStatics shows this text while credentials are checked in StartTest, with "
            // ..." appended there.
            _submittingStatusMessage = Locale.Message.Format("Test is being submitted. Please wait. Validating credentials");

            // status quick help text
            string hdr = importMode ?
                Locale.Message.Format("For each <b>Cluster Queue</b> that you have imported from the submit host:") :
                Locale.Message.Format("For each <b>Cluster Queue</b> that you have imported from the submit host or added explicitly:");
            // Builds the three quick-help bullet points as an HTML list, which is joined after the
            // header sentence.
            string list = QuickHelp.CreateHtmlList(new[]
            {
                Locale.Message.Format("Specify an <b>RSM Queue</b> name that will appear in client applications when users choose to submit jobs to RSM."),
                Locale.Message.Format("Use the <b>Enabled</b> check box to specify whether or not the RSM Queue will be available to users."),
                Locale.Message.Format("Click <b>Submit</b> to submit a test job to the Cluster Queue via the RSM Queue.")
            }, false);
            // Quick help is the header sentence, then the list, then a closing sentence that
            // mentions cluster-queue editing only outside import mode.
            _queuesQuickHelpText = hdr + list + (importMode ? 
                Locale.Message.Format("You can double-click table cell to edit RSM Queue.") :
                Locale.Message.Format("You can double-click table cell to edit RSM Queue and Cluster Queue."));
        }

        /// <summary>
        /// Makes the Submit and Abort captions render at a common pixel width so the test column
        /// does not jump when a caption changes. The first pass picks a reference string and a
        /// scale factor; the second pass pads each caption until it measures at least that width.
        /// </summary>
        private static void InitializeTestActionNames(string headerText)
        {
            Array actions = Enum.GetValues(typeof(TestAction));
            // A null header is treated as empty, which makes charWidth 0, so the first caption
            // becomes the reference.
            string longestHeader = headerText ?? "";
            bool usingQt = Application.IsUsingQt;
            // The factor is 1.25 on Qt and 1.375 otherwise. For a 4-character header, charWidth is
            // (int)(4 × 1.25) = 5 on Qt and (int)(4 × 1.375) = 5 otherwise.
            float adjustFactor = (HeaderHeightFactor * (usingQt ? 1f : 1.10f));
            int charWidth = (int) (longestHeader.Length * adjustFactor);

            // The enum order is None, Submit, Abort. None and Submit get the same caption.
            foreach (TestAction action in actions)
            {
                switch (action)
                {
                    case TestAction.None:
                    case TestAction.Submit:
                        TestActionNames[action] = Locale.Message.Format("Submit");
                        break;

                    case TestAction.Abort:
                        TestActionNames[action] = Locale.Message.Format("Abort");
                        break;
                }

                // A caption with more characters than charWidth replaces the header as the
                // reference, and the factor drops to 1 so the reference is later measured in the
                // unscaled button font.
                if (charWidth < TestActionNames[action].Length)
                {
                    longestHeader = TestActionNames[action];
                    charWidth = longestHeader.Length;
                    adjustFactor = 1f;
                }
            }

            // courier new is not proportional font - therefore needs to adjust using spaces to perfectly center text
            GridViewButtonCell cell = new GridViewButtonCell(null, longestHeader);
            // A throwaway button cell supplies the default button font and color. The color is
            // kept for restyling buttons later.
            GridViewButton button = cell.Buttons[0];
            _submitTestButtonColor = button.Color;
            Font testbuttonFont = button.Font;
            // The reference is measured in a font enlarged by the factor, unless a caption became
            // the reference and the factor is 1.
            Font font = (adjustFactor == 1f) ? testbuttonFont : new Font(testbuttonFont.FamilyName, testbuttonFont.PointSize * adjustFactor);

            // Target pixel width that every padded caption must reach in the normal button font.
            Size size = UiHelper.DetermineTextSize(longestHeader, font);
            int width = size.Width;

            // On Qt, padding is a space added on alternating sides, so the caption stays centered.
            // Otherwise a dash is appended for measuring only, while the stored caption gets a
            // trailing space per step.
            string extraSpaceChar = usingQt ? " " : "-";
            string text2Char = usingQt ? " " : "";

            foreach (TestAction action in actions)
            {
                string currTest = TestActionNames[action];
                bool testSubmitSwitch = true;
                string diffText = "";
                string text2 = "";
                string extraEndSpaces = "";

                // Stops as soon as the measured text reaches the target width. A caption already
                // that wide gets no padding.
                while (UiHelper.DetermineTextSize(text2 + currTest + diffText, testbuttonFont).Width < width)
                {
                    // On Qt, odd steps pad the right and even steps pad the left. Without Qt,
                    // every step pads the right.
                    if (!usingQt || testSubmitSwitch)
                    {
                        diffText += extraSpaceChar;
                        extraEndSpaces += " ";
                    }
                    else
                    {
                        text2 += text2Char;
                    }

                    testSubmitSwitch = !testSubmitSwitch;
                }

                // Stores the caption as left padding, the original text, then trailing spaces.
                // text2 stays empty without Qt.
                TestActionNames[action] = text2 + TestActionNames[action] + extraEndSpaces;
            }
        }

        #endregion

        #region Init Td Queues Monitor

        /// <summary>
        /// The button size is the larger of 80×28 and the widest caption plus 32 by its height plus
        /// 16. For example, a caption measuring 90×15 gives 122×31. Returning Size.Empty lets the
        /// layout code fall back to the strip's own height.
        /// </summary>
        private Size InitializeTestButton()
        {

            {
                # region monitor
                // The test button appears only when this environment variable is set to a
                // non-empty value.
                string showStartTestButton = Environment.GetEnvironmentVariable("RSMUI_SHOWSTARTTESTBUTTON");
                if (string.IsNullOrEmpty(showStartTestButton))
                {
                    return Size.Empty;
                }
                _testButton = new Button(_startButtonText);
                _testButton.Click += new EventDelegate(testButton_Click);
                // Picks the caption with the most characters, not the widest one in pixels, and
                // measures only that caption.
                string longestButtonText = _stopButtonText;
                if (longestButtonText.Length < _startButtonText.Length)
                {
                    longestButtonText = _startButtonText;
                }
                if (longestButtonText.Length < _abandonButtonText.Length)
                {
                    longestButtonText = _abandonButtonText;
                }
                SizeF testButtonTextSize = Graphics.MeasureStringWithNonspecificGraphics(longestButtonText, _testButton.Font);
                Size size = new Size(80, 28);
                int _testbuttonWidth = (int)testButtonTextSize.Width + 32;
                if (size.Width < _testbuttonWidth)
                {
                    size.Width = _testbuttonWidth;
                }
                int _testbuttonHeight = (int)testButtonTextSize.Height + 16;
                if (size.Height < _testbuttonHeight)
                {
                    size.Height = _testbuttonHeight;
                }
                return size;
            }
            #endregion
        }

        private void testButton_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Sized like the test button: at least 80×28, or the caption plus 32 horizontally and 16
        /// vertically. It returns Size.Empty and leaves _monitorButton null when launching is not
        /// allowed.
        /// </summary>
        private Size InitializeMonitorButton()
        {
            if (!AllowRsmAdminLaunch())
            {
                return Size.Empty;
            }
            _monitorButton = new Button(_monitorViaRsmAdminText);
            _monitorButton.Click += new EventDelegate(monitorButtonForRsmAdmin_Click);
            SizeF monitorButtonTextSize = Graphics.MeasureStringWithNonspecificGraphics(_monitorButton.Text, _monitorButton.Font);
            Size size = new Size(80, 28);
            int _monitorbuttonWidth = (int)monitorButtonTextSize.Width + 32;
            if (size.Width < _monitorbuttonWidth)
            {
                size.Width = _monitorbuttonWidth;
            }
            int _monitorbuttonHeight = (int)monitorButtonTextSize.Height + 16;
            if (size.Height < _monitorbuttonHeight)
            {
                size.Height = _monitorbuttonHeight;
            }
            return size;
        }

        /// <summary>
        /// StartNativeJobMonitor hands back a failure as an exception object instead of throwing
        /// it, so its message is shown here.
        /// </summary>
        private void monitorButtonForRsmAdmin_Click(object sender, EventArgs e)
        {
            Exception exception = RsmAppHelper.StartNativeJobMonitor();
            if (exception != null)
            {
                ShowLocalizedErrorMessage(exception.Message);
            }
        }
        #endregion
        #endregion

        #region UpdateField

        /// <summary>
        /// Re-reads the header text so it follows the proxy's current display name, then runs a
        /// forced status refresh of every row.
        /// </summary>
        public override void UpdateFields()
        {
            string headerText = GetGridViewHeaderText();
            if (_gridViewHeader != null)
            {
                // Only one of the two header holders exists (see InitializeGridViewControl), so
                // the other branch writes to the group box.
                _gridViewHeader.InfoText = headerText;
            }
            else
            {
                _gridViewBox.Text = headerText;
            }

            UpdateStatusCells(true);
        }

        /// <summary>
        /// callMeBackArg comes from ValidateFields on apply and names the RSM queue whose cluster
        /// queue is blank, so that cell is focused and opened for editing.
        /// </summary>
        internal override void InvokeAfterFieldsValidation(string callMeBackArg)
        {
            FocusOnClusterQueueCell(callMeBackArg);
        }

        /// <summary>
        /// Checks the proxy's queue list, not the grid rows. Every queue needs a non-blank RSM name
        /// and a non-blank cluster queue name.
        /// </summary>
        protected override System.Collections.Generic.List<string> ValidateFields(out string callMeBackArg, bool onApply = false, bool exitOnFirstInvalid = true)
        {
            callMeBackArg = null;
            List<string> errorMsgs = new List<string>();
            foreach (ConfiguredQueueInformation queue in Owner.ClusterProxy.GetQueues())
            {
                string rsmQueueName = queue.ConfigurationQueue.Name;
                // A blank RSM name is reported without a callback argument, so nothing gets
                // focused for it.
                if (string.IsNullOrWhiteSpace(rsmQueueName))
                {
                    errorMsgs.Add(Locale.Message.Format("Invalid RSM Queue. It cannot be blank."));
                    if (exitOnFirstInvalid) return errorMsgs;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(queue.ConfigurationQueue.ClusterQueueName))
                {
                    errorMsgs.Add(Locale.Message.Format("Invalid Cluster Queue for RSM Queue '{0}'. It cannot be blank.", rsmQueueName));
                    // On apply, the first blank cluster queue stops validation regardless of
                    // exitOnFirstInvalid and records the queue so InvokeAfterFieldsValidation can
                    // focus it.
                    if (onApply)
                    {
                        callMeBackArg = rsmQueueName;
                        return errorMsgs;
                    }
                    if (exitOnFirstInvalid) return errorMsgs;
                }
            }
            return errorMsgs;
        }
        #endregion

        #region Refresh Fields

        /// <summary>
        /// forceRefresh decides whether rows are re-polled when no test is running (see
        /// UpdateStatusCells).
        /// </summary>
        public override void RefreshFields(bool forceRefresh)
        {
            UpdateStatusCells(forceRefresh);
        }

        /// <summary>
        /// Only RsmTestDefinition requests are acted on. Anything else is ignored.
        /// </summary>
        public override void InvokeAction(object actionDefinition)
        {
            RsmTestDefinition testDefinition = actionDefinition as RsmTestDefinition;
            if (testDefinition == null)
                return;

            StartTest(testDefinition);
        }

        /// <summary>
        /// Does nothing when accessibility is unchanged, which avoids recoloring every cell on each
        /// call.
        /// </summary>
        public override void SetFieldsAccessibility()
        {
            bool fieldsAccessible = AreFieldsAccessible();
            if (_fieldsAccessible == fieldsAccessible) return;
            _fieldsAccessible = fieldsAccessible;
            SetAccessibilityOfQueueActionButtons();
            SetAccesibilityOfGridViewCells();
        }
        #endregion

        #region Action Panel Buttons

        /// <summary>
        /// Refresh exists in both modes, delete depends on the selection, and add exists only
        /// outside import mode, hence the early return.
        /// </summary>
        private void SetAccessibilityOfQueueActionButtons()
        {
            _actionButtonsPanel.EnableActionButtonByName(_refreshQueuesActionName, _fieldsAccessible);
            SetAccessibilityOfDeleteQueuesActionButtons();
            if (_importMode)
                return;

            _actionButtonsPanel.EnableActionButtonByName(_addQueueActionName, _fieldsAccessible);
        }

        /// <summary>
        /// A null check comes first because UpdateStatusCells can run before the strip exists.
        /// Delete is enabled only when fields are accessible and at least one selected row is
        /// deletable.
        /// </summary>
        private void SetAccessibilityOfDeleteQueuesActionButtons()
        {
            if (_actionButtonsPanel == null)
                return;

            bool enabled = _fieldsAccessible;
            if (enabled)
            {
                UpdateDeletableRows();
                enabled = DeletableRows.Count > 0;
            }
            _actionButtonsPanel.EnableActionButtonByName(_deleteQueuesActionName, enabled);
        }

        /// <summary>
        /// With no queues, the list is left empty because the placeholder row has no queue tag.
        /// Rows are added in ascending order, which DeleteSelectedRows relies on when it walks
        /// backwards.
        /// </summary>
        private void UpdateDeletableRows()
        {
            DeletableRows.Clear();
            if (_numQueuesShown == 0)
                return;

            for (int row = 0; row < _gridView.RowCount; row++)
            {
                if (!_gridView.Rows[row].Selected)
                    continue;

                // The Enabled cell's Tag is used as the row's queue, and reserved queues cannot be
                // deleted.
                ConfiguredQueueInformation queue = _gridView.Cells[row, _enabledIdx].Tag as ConfiguredQueueInformation;
                if (queue != null && !queue.IsReserved)
                {
                    DeletableRows.Add(row);
                }
            }
        }

        private int InitializeQueueActionButtonsPanel()
        {
            // Display mode gets the strip with Add; import mode gets the strip with the import
            // hint message.
            return !_importMode ? InitializeAddQueueActionButtonsPanel() : InitializeImportQueueActionButtonsPanel();
        }

        /// <summary>
        /// Columns are the button strip, the hint text, a filler, then the optional monitor and
        /// test buttons. Rows are 50%, an auto-sized action row, and 50%, which centers the buttons
        /// vertically.
        /// </summary>
        private int InitializeImportQueueActionButtonsPanel()
        {
            _actionButtonsPanel = new ActionButtonsPanel(GetActionNameAndImagePairs(true), InvokeActionByName, true);
            if (!_fieldsAccessible)
            {
                _actionButtonsPanel.EnableActionButtonByName(_refreshQueuesActionName, false);
            }

            Size testButtonSize = InitializeTestButton();
            Size monitorButtonSize = InitializeMonitorButton();
            int messageWidth;
            TableLayoutPanel messagePanel = GetImportQueuesMessagePanel(out messageWidth);

            _queueActionsPanel = new TableLayoutPanel();
            _queueActionsPanel.Columns.Add(TableLayoutSizeType.Absolute, _actionButtonsPanel.PanelSize.Width);
            _queueActionsPanel.Columns.Add(TableLayoutSizeType.Absolute, messageWidth);
            _queueActionsPanel.Columns.Add(TableLayoutSizeType.Percent, 100);

            // Column 3 is the first column after the filler. If the monitor button is added it
            // takes column 3 and the test button moves to 4; with no monitor, the test button
            // takes column 3.
            int monitorcolumnIndex = 3; // one off bc of message column
            if (_monitorButton != null)
            {
                _queueActionsPanel.Columns.Add(TableLayoutSizeType.Absolute, monitorButtonSize.Width);
                monitorcolumnIndex++;
            }
            if (_testButton != null)
            {
                _queueActionsPanel.Columns.Add(TableLayoutSizeType.Absolute, testButtonSize.Width);
            }
            // The action row is as tall as the tallest of the strip, the monitor button and the
            // test button.
            int actionRowHeight = _actionButtonsPanel.PanelSize.Height;
            if (actionRowHeight < monitorButtonSize.Height)
            {
                actionRowHeight = monitorButtonSize.Height;
            }
            if (actionRowHeight < testButtonSize.Height)
            {
                actionRowHeight = testButtonSize.Height;
            }
            _queueActionsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _queueActionsPanel.Rows.Add(TableLayoutSizeType.AutoSize, actionRowHeight);
            if (_monitorButton != null)
            {
                // Placed at row 1, the middle row, so the 50% rows above and below center it.
                _queueActionsPanel.Controls.Add(_monitorButton, 1, monitorcolumnIndex - 1);
            }
            if (_testButton != null)
            {
                _queueActionsPanel.Controls.Add(_testButton, 1, monitorcolumnIndex);
            }

            _queueActionsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            // The strip sits in column 0 and the hint in column 1, each spanning all three rows.
            _queueActionsPanel.Controls.Add(_actionButtonsPanel.Panel, 0, 0, 3, 1);
            _queueActionsPanel.Controls.Add(messagePanel, 0, 1, 3, 1);

            return actionRowHeight + 4; // for top and bottom padding
        }

        /// <summary>
        /// Columns are the button strip, a filler, then the optional monitor and test buttons. With
        /// no monitor, monitorcolumnIndex stays 2 and the test button lands in column 2; with a
        /// monitor, the buttons take columns 2 and 3.
        /// </summary>
        private int InitializeAddQueueActionButtonsPanel()
        {
            _actionButtonsPanel = new ActionButtonsPanel(GetActionNameAndImagePairs(false), InvokeActionByName, true);

            if (!_fieldsAccessible)
            {
                _actionButtonsPanel.EnableActionButtonByName(_addQueueActionName, false);
            }

            Size testButtonSize = InitializeTestButton();
            Size monitorButtonSize = InitializeMonitorButton();

            _queueActionsPanel = new TableLayoutPanel();
            _queueActionsPanel.Columns.Add(TableLayoutSizeType.Absolute, _actionButtonsPanel.PanelSize.Width);
            _queueActionsPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            int monitorcolumnIndex = 2;
            if (_monitorButton != null)
            {
                _queueActionsPanel.Columns.Add(TableLayoutSizeType.Absolute, monitorButtonSize.Width);
                monitorcolumnIndex++;
            }
            if (_testButton != null)
            {
                _queueActionsPanel.Columns.Add(TableLayoutSizeType.Absolute, testButtonSize.Width);
            }
            // The returned height is the larger of the strip and test-button heights, plus 4.
            int actionRowHeight = _actionButtonsPanel.PanelSize.Height;
            if (actionRowHeight < testButtonSize.Height)
            {
                actionRowHeight = testButtonSize.Height;
            }
            _queueActionsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            _queueActionsPanel.Rows.Add(TableLayoutSizeType.AutoSize, testButtonSize.Height);
            if (_monitorButton != null)
            {
                _queueActionsPanel.Controls.Add(_monitorButton, 1, monitorcolumnIndex - 1);
            }
            if (_testButton != null)
            {
                _queueActionsPanel.Controls.Add(_testButton, 1, monitorcolumnIndex);
            }

            _queueActionsPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            // The strip spans all three rows in column 0. There is no hint text in this mode.
            _queueActionsPanel.Controls.Add(_actionButtonsPanel.Panel, 0, 0, 3, 1);

            return actionRowHeight + 4; // for top and bottom padding
        }

        /// <summary>
        /// The list order is the button order in the strip: refresh, then add (display mode only),
        /// then delete.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> GetActionNameAndImagePairs(bool importMode)
        {
            List<Tuple<string, string>> actionNameAndImagePairs = new List<Tuple<string, string>>
                { GetRefreshQueuesActionNameAndImagePair()};
            if (!importMode) actionNameAndImagePairs.Add(GetAddQueueActionNameAndImagePair());
            actionNameAndImagePairs.Add(GetDeleteQueuesActionNameAndImagePair());
            return actionNameAndImagePairs;
        }

        private static Tuple<string, string> GetAddQueueActionNameAndImagePair()
        {
            // Each image name is a fixed base name plus the toolkit-specific suffix read in
            // InitializeStatics.
            return new Tuple<string, string>(_addQueueActionName, "RSM-AddQueue" + _actionImageSuffix);
        }

        private static Tuple<string, string> GetRefreshQueuesActionNameAndImagePair()
        {
            return new Tuple<string, string>(_refreshQueuesActionName, "RSM-RefreshQueues" + _actionImageSuffix);
        }

        private static Tuple<string, string> GetDeleteQueuesActionNameAndImagePair()
        {
            return new Tuple<string, string>(_deleteQueuesActionName, "RSM-DeleteQueue" + _actionImageSuffix);
        }

        // action button callback
        private void InvokeActionByName(string actionName)
        {
            // Every strip action is refused while any test on this cluster configuration is
            // running, and a hint is shown instead.
            if (Owner.ClusterProxy.HasRunningTests)
            {
                ShowGenericQuickHelp(Locale.Message.Format("Test is in progress. Please wait to completion or Abort it before trying again."));
                return;
            }
            // Ordinal comparison against the localized names, which are also the captions the
            // strip was created with.
            if (_refreshQueuesActionName.Equals(actionName, StringComparison.Ordinal))
            {
                RefreshClusterQueues();
            }
            else if (_addQueueActionName.Equals(actionName, StringComparison.Ordinal))
            {
                InvokeAddModeActionByName();
            }
            else if (_deleteQueuesActionName.Equals(actionName, StringComparison.Ordinal))
            {
                DeleteSelectedRows();
            }
        }

        /// <summary>
        /// The new row index is the old queue count. For example, with 2 queues the row is 2 and
        /// the count becomes 3. The grid is rebuilt when only the placeholder row is shown.
        /// </summary>
        private void InvokeAddModeActionByName()
        {
            _gridView.BeginUpdate();
            bool firstRowAutoSize = _numQueuesShown == 0;
            if (firstRowAutoSize)
            {
                // Drops the placeholder row and its header before real rows are added.
                _gridView.ClearViewer(false);
                AddGridViewColumnHeaders();
            }
            // The dirty state is captured before the queue is added, so the form is refreshed only
            // if adding it changed that state.
            bool refreshConfigFormIfNeeded = Owner.ClusterProxy.Dirty;
            int row = _numQueuesShown++;
            AddNewQueueGridViewRow(row);

            if (firstRowAutoSize)
            {
                AdjustGridViewColumnsAutoSize();
            }
            _gridView.Focus();
            _gridView.UnselectAll();
            _gridView.SetRowSelected(row, true);
            // The RSM-name cell of the new row gets focus, and editing starts once the grid has
            // been redrawn.
            GridViewCell cell = _gridView.Cells[row, _displayNameIdx]; // row displayName cell
            _gridView.FocusedCell = cell;
            _gridView.EndUpdate();
            _gridView.Refresh();
            if (refreshConfigFormIfNeeded != Owner.ClusterProxy.Dirty)
            {
                Owner.Parent.RefreshForm(RefreshFormOption.OnConfigurationChange);
            }
            if (cell is GridViewTextCell) (cell as GridViewTextCell).BeginEdit();
        }

        /// <summary>
        /// Removes the selected non-reserved rows, bottom row first, so earlier indices stay valid.
        /// For example, rows 1 and 3 are removed as 3 then 1. Each removed queue is unlinked with
        /// IsAssociated = false. Removing the active queue forces a form refresh, and an emptied
        /// grid gets the placeholder row back.
        /// </summary>
        private void DeleteSelectedRows()
        {
            UpdateDeletableRows();
            if (DeletableRows.Count == 0)
                return;

            bool forceClosing = false;

            _gridView.BeginUpdate();
            // Selection callbacks are suspended while rows go, so delete-button updates and
            // recoloring do not run on a half-removed grid.
            _gridView.DisableSelectedCellsChanged();
            for (int i = DeletableRows.Count - 1; 0 <= i; i--)
            {
                int row = DeletableRows[i];
                ConfiguredQueueInformation configQueue = _gridView.Cells[row, _enabledIdx].Tag as ConfiguredQueueInformation;
                _gridView.RemoveRowAt(DeletableRows[i]);
                --_numQueuesShown;
                if (configQueue != null)
                {
                    configQueue.IsAssociated = false;
                    if (configQueue == Owner.ClusterProxy.ActiveConfiguredQueue)
                    {
                        forceClosing = true;
                    }
                }
            }
            _gridView.EnableSelectedCellsChanged();
            if (_numQueuesShown == 0)
            {
                AddEmptyGridViewRow(0);
            }
            AdjustGridViewColumnsAutoSize();
            _gridView.EndUpdate();
            _gridView.Refresh();

            // forceClosing is passed as forceRefresh, so the whole form is refreshed only when the
            // active queue was deleted.
            MarkDirtyOrAutoSaveIfEmployed(forceClosing);
            SetAccessibilityOfDeleteQueuesActionButtons();
        }
        #endregion

        #region Queues list methods
        #region Update

        /// <summary>
        /// Fetches the cluster's queue names, sorts them, and compares them with the distinct
        /// sorted cluster-queue names already in the grid. Display mode only adds the missing
        /// names. Import mode also removes rows whose cluster queue is no longer reported.
        /// </summary>
        private void RefreshClusterQueues()
        {
            if (Owner.ClusterProxy == null)
                return;

            ClusterConfiguration clusterConfig = Owner.ClusterProxy.ClusterConfigurationInfo.ClusterConfiguration;
            string errMsg = null;
            // A null list means the credential prompt was declined or the query failed. Only a
            // failure sets errMsg.
            List<string> clusterQueues = ImportClusterQueues(clusterConfig, out errMsg);
            if (clusterQueues == null)
            {
                if (errMsg != null)
                {
                    ShowLocalizedErrorMessage(errMsg);
                }
                return;
            }

            // Sorted so SequenceEqual can compare it with the already sorted grid names.
            clusterQueues.Sort();

            Dictionary<int, string> duplicateQueues = new Dictionary<int, string>();
            // duplicateQueues receives the row indices of repeated cluster-queue names. Those rows
            // are not part of the returned list.
            List<string> existingQueueNames = GetClusterQueueNames(ref duplicateQueues);

            // nothing is changed
            if (clusterQueues.SequenceEqual(existingQueueNames)) 
            {
                // Identical lists end the refresh, except in import mode when the grid holds
                // duplicate cluster-queue rows.
                if (!duplicateQueues.Any() || !_importMode)
                {
                    return;
                }
            }
            
            // For example, cluster [a, b, c] against grid [a, d] gives queuesToAdd [b, c]. In
            // import mode queuesToDel becomes [d].
            List<string> queuesToAdd = clusterQueues.Where(clusterQueue => !existingQueueNames.Contains(clusterQueue)).ToList();
            // Display mode keeps rows that the cluster no longer reports, including queues that
            // were added by hand.
            if (!_importMode)
            {
                UpdateImportedClusterQueues(queuesToAdd);
                return;
            }

            List<string> queuesToDel = existingQueueNames.Where(existingQueueName => !clusterQueues.Contains(existingQueueName)).ToList();
            
            // nothing to be deleted
            if (!queuesToDel.Any())
            {
                UpdateImportedClusterQueues(queuesToAdd);
                return;
            }

            // Both lists are applied in one grid update: removals first, then additions.
            UpdateImportedClusterQueues(queuesToAdd, queuesToDel);
        }

        /// <summary>
        /// Removes the rows whose cluster queue is in queuesToDel, then appends one imported row
        /// per name in queuesToAdd. Both lists empty means no work and no save.
        /// </summary>
        private void UpdateImportedClusterQueues(List<string> queuesToAdd, List<string> queuesToDel = null)
        {
            // queuesToDel may be null because _importMode is false
            if ((queuesToAdd == null || !queuesToAdd.Any()) && (queuesToDel == null || !queuesToDel.Any()))
            {
                return;
            }

            bool forceClosing = false;

            _gridView.BeginUpdate();
            // Clears the placeholder row so new rows start at index 0.
            if (_numQueuesShown == 0)
            {
                _gridView.ClearViewer(false);
                AddGridViewColumnHeaders();
            }

            // remove any unlisted queues
            int row = _gridView.RowCount;
            if (queuesToDel != null && queuesToDel.Any())
            {
                _gridView.DisableSelectedCellsChanged();
                // Walks from the last row up, so removing a row never shifts a row that is still
                // to be checked.
                while (--row >= 0)
                {
                    GridViewTextCell cell = _gridView.Cells[row, _clusterQueueIdx] as GridViewTextCell;
                    if (cell != null && queuesToDel.Contains(cell.Text))
                    {
                        // The queue comes from the cluster-queue cell's Tag. It is unlinked from
                        // the configuration, and removing the active queue forces a refresh.
                        ConfiguredQueueInformation configQueue = cell.Tag as ConfiguredQueueInformation;
                        _gridView.RemoveRowAt(row);
                        --_numQueuesShown;
                        if (configQueue != null)
                        {
                            configQueue.IsAssociated = false;
                            if (configQueue == Owner.ClusterProxy.ActiveConfiguredQueue)
                            {
                                forceClosing = true;
                            }
                        }
                    }
                }
                _gridView.EnableSelectedCellsChanged();
            }

            // Notifies the base page that the queue set changed, before any rows are added.
            OnConfiguredQueueChanged();

            // add new imported queue
            if (queuesToAdd != null)
            {
                // Starting at RowCount - 1 with pre-increment appends after the last row. For
                // example, 3 rows give new rows 3 and 4.
                row = _gridView.RowCount - 1;
                foreach (string clusterQueue in queuesToAdd)
                {
                    ++_numQueuesShown;
                    AddImportedQueueGridViewRow(clusterQueue, ++row);   
                }
            }

            if (_numQueuesShown == 0)
            {
                AddEmptyGridViewRow(0);
            }
            AdjustGridViewColumnsAutoSize();

            _gridView.EndUpdate();
            _gridView.Refresh();

            // markDirty is false, so with auto-save off nothing more happens here beyond the
            // earlier change notification.
            MarkDirtyOrAutoSaveIfEmployed(forceClosing, false);
        }

        /// <summary>
        /// Returns the cluster's queue names, or null with errMsg set on failure. It also returns
        /// null with errMsg still null when credentials are not supplied. A configuration without a
        /// cluster type yields a fixed single queue with no remote call.
        /// </summary>
        private List<string> ImportClusterQueues(ClusterConfiguration clusterConfig, out string errMsg)
        {
            errMsg = null;
            if (clusterConfig.ClusterType == ClusterType.None)
            {
                // "default" is a hardcoded and reserved cluster queue in the back-end
                return new List<string> { "default" };
            }

            // A declined or failed credential check returns null with no message, so the caller
            // stays silent.
            if (!ConfigurationTree.ValidateAndPromptForCredentialsIfNeeded(clusterConfig.Name, Owner, "ImportQueuesPage-"))
            {
                return null;
            }

            #region get cluster queues

            string text = Locale.Message.Format("Querying cluster queues...");
            // The status bar message lasts only for the using block, so it disappears on success
            // and on failure.
            using (StatusBarManager.AddMessage("QueuesPage_RefreshClusterQueues", text, true))
            {
                // get clusterQueues name and displayName
                try
                {
                    // A new configuration-services instance is created for each query.
                    IConfigurationServices configurationServices =
                        ConfigurationServices.CreateAuto(RequirementsAdvanced.CreateNative());
                    return
                        new List<string>(
                            configurationServices.GetClusterQueues(clusterConfig.Name));
                }
                catch (ClusterOperationClientException cocex)
                {
                    // The client exception and its error log lines are written to the console,
                    // while the user sees only the innermost exception's message.
                    Console.WriteLine(@"***");
                    Console.WriteLine(cocex.Message);
                    ReadOnlyCollection<ILogMessage> lmsgs = cocex.ErrorLogMessages;
                    if (lmsgs != null && lmsgs.Count > 0)
                    {
                        Console.WriteLine(@"- Error Log Messages:");
                        foreach (ILogMessage lmsg in lmsgs)
                        {
                            Console.WriteLine(lmsg.Message);
                        }
                    }
                    Console.WriteLine(@"***");

                    // Falls back to the exception itself when it has no inner one, then descends
                    // to the deepest inner exception.
                    Exception innerEx = cocex.InnerException ?? cocex;
                    while (innerEx.InnerException != null)
                    {
                        innerEx = innerEx.InnerException;
                    }
                    errMsg = Locale.Message.Format("Querying cluster queues failed: {0}", innerEx.Message);
                }
                catch (Exception ex)
                {
                    // Same innermost-message rule for any other exception type.
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                    errMsg = Locale.Message.Format("Querying cluster queues failed: {0}", ex.Message);
                }
            }
            return null;
            #endregion
        }

        #endregion

        #region Context Menu

        /// <summary>
        /// The monitor button exists only when the owner allows launching.
        /// </summary>
        private bool AllowRsmAdminLaunch()
        {
            return Owner.MonitorLaunchEnabled;
        }
        
        /// <summary>
        /// Recomputes the deletable rows so the menu item reflects the current selection. On Qt,
        /// the focus loss caused by the menu is told not to repaint the selected rows.
        /// </summary>
        private void ShowContextMenu(Point globalLocation)
        {
            if (_gridViewContextMenu == null)
                return;

            UpdateDeletableRows();

            _deleteMenuItem.Enabled = DeletableRows.Count > 0;
            _lostFocusEnabled = !_usingQt;
            _gridViewContextMenu.Show(globalLocation);
        }

        /// <summary>
        /// The menu item shares its caption with the delete strip button and leads to the same
        /// DeleteSelectedRows.
        /// </summary>
        private void InitializeContextMenu()
        {
            _gridViewContextMenu = new ContextMenu();
            _deleteMenuItem = new MenuItem(_deleteQueuesActionName);
            _gridViewContextMenu.Items.Add(_deleteMenuItem);

            _deleteMenuItem.Clicked += delete_MenuItemClick;
        }
        #endregion

        #region GridView

        /// <summary>
        /// Columns are an indent (RadioIndent, plus Padding when a separator header exists), a
        /// fill, and Padding. With a header, row 0 holds it across all three columns and the grid
        /// goes into the fill row at index 2; without one, the grid sits at row 1.
        /// </summary>
        private TableLayoutPanel InitializeGridViewPanel()
        {
            InitializeGridView();
            int _indent = RadioButtonPanel.RadioIndent;
            if (_gridViewHeader != null)
            {
                _indent += Padding;
            }

            int row = 1;
            TableLayoutPanel panel = new TableLayoutPanel();

            panel.Columns.Add(TableLayoutSizeType.Absolute, _indent);
            panel.Columns.Add(TableLayoutSizeType.Percent, 100);
            panel.Columns.Add(TableLayoutSizeType.Absolute, Padding);

            if (_gridViewHeader != null)
            {
                panel.Rows.Add(TableLayoutSizeType.Absolute, _gridViewHeader.PanelSize.Height);
                panel.Controls.Add(_gridViewHeader, 0, 0, 1, 3);
                row = 2;
            }

            panel.Rows.Add(TableLayoutSizeType.Absolute, RadioButtonPanel.RadioIndent);
            panel.Rows.Add(TableLayoutSizeType.Percent, 100);
            panel.Rows.Add(TableLayoutSizeType.Absolute, Padding);
            panel.Controls.Add(_gridView, row, 1);
            return panel;
        }

        /// <summary>
        /// Either wraps the grid panel in a titled group box, or puts a separator header carrying
        /// the quick-help text above the grid. This choice decides which header field UpdateFields
        /// writes to.
        /// </summary>
        private void InitializeGridViewControl()
        {
            if (ClusterConfigurationPropertiesPanel.UseRadioGroupBox)
            {
                
                _gridViewBox = new GroupBox(GetGridViewHeaderText());
                _gridViewBox.SetControl(InitializeGridViewPanel());
                _gridViewControl = _gridViewBox;
            }
            else
            {
                _gridViewHeader = new LabeledSeparatorPanel(GetGridViewHeaderText(), _queuesQuickHelpText);
                _gridViewControl = InitializeGridViewPanel();
            }
        }

        /// <summary>
        /// The proxy's display name is inserted into either mode's header text.
        /// </summary>
        private string GetGridViewHeaderText()
        {
            return !_importMode
                ? Locale.Message.Format("Queues of the cluster '{0}'", Owner.ClusterProxy.DisplayName)
                : Locale.Message.Format("Imported queues for Cluster Configuration '{0}'", Owner.ClusterProxy.DisplayName);
        }
        #endregion

        #region Import Queues Message panel
        private string GetImportQueuesMessage()
        {
            return Locale.Message.Format("Click to import or refresh queues from this cluster");
        }

        /// <summary>
        /// The hint label is one point larger than the default font. The width passed out is the
        /// measured text width plus 4 and sets the hint column in the import layout. The
        /// 50%/auto/50% rows center the label vertically.
        /// </summary>
        private TableLayoutPanel GetImportQueuesMessagePanel(out int width)
        {
            Label messageLabel = new Label(GetImportQueuesMessage());
            Font originalFont = messageLabel.Font;
            messageLabel.Font = new Font(originalFont.FamilyName, originalFont.PointSize + 1);
            Size textSize = UiHelper.TextSize(messageLabel.Text, messageLabel.Font, 4);
            width = textSize.Width + 4;

            TableLayoutPanel outerPanel = new TableLayoutPanel();
            int column = 0;
            outerPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            outerPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            outerPanel.Rows.Add(TableLayoutSizeType.AutoSize, textSize.Height);
            // Added at row 1, column 0, the auto-sized middle row.
            outerPanel.Controls.Add(messageLabel, 1, column);
            outerPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            return outerPanel;
        }

        #endregion

        #region Grid View Control

        /// <summary>
        /// Row selection, double-click editing, edit commits and the right-click menu are wired
        /// here. Filling the grid needs the static headers and indices to be ready.
        /// </summary>
        private void InitializeGridView()
        {
            // set up a grid view that is 3+ columns wide (ENABLE, structured name(s), INFO
            _gridView = new RowSelectableGridView
            {
                NavigateOnEditing = false,
                SelectionChangedCallback = OnSelectionChangedBackColor,
                ShowContextCallback = ShowContextMenu,
                AllowDrop = false,
                NoWrapOnEditing = false
            };
            _gridViewBaseFont = new Font(_gridView.Font, FontStyle.Plain);
            // For example, an 8-point base font gives a 10-point grid font, while cells keep the
            // 8-point base font.
            float height = _gridViewBaseFont.PointSize * HeaderHeightFactor;
            _gridView.Font = new Font(_gridViewBaseFont.FamilyName, height);

            _gridView.CellMouseDoubleClick += gridView_CellMouseDoubleClick;
            _gridView.AfterCellEdit += gridView_AfterCellEdit;

            // Focus-driven recoloring is used only when the toolkit highlights the focused grid.
            // Otherwise OnSelectionChangedBackColor does the coloring.
            if (UiHelper.UseFocusedGridViewHighlight)
            {
                _gridView.GotFocus += gridView_GotFocus;
                _gridView.LostFocus += gridView_LostFocus;
            }

            PopulateGridView();
        }

        private void PopulateGridView()
        {
            AddGridViewColumnHeaders();
            AddGridViewRows();
            AdjustGridViewColumnsAutoSize();
        }

        /// <summary>
        /// Setting ColumnCount rebuilds the columns, so the centered header texts and tooltips are
        /// reapplied from GridColumnHeaders every time.
        /// </summary>
        private void AddGridViewColumnHeaders()
        {
            int count = GridColumnHeaders.Count;
            _gridView.ColumnCount = count;
            _gridView.RowHeadersVisible = false;
            _gridView.ColumnHeadersVisible = true;

            for (int column = 0; column < count; column++)
            {
                GridViewColumn col = _gridView.Columns[column];

                Tuple<string, string> header = GridColumnHeaders[column];
                col.Text = header.Item1;
                col.ToolTipText = header.Item2;

                col.TextAlignment = Alignment.Center;
            }

            // The status and report columns are hidden when the native job monitor is enabled.
            if (_hideTestStatusColumns)
            {
                _gridView.Columns[_viewLogIdx].Hidden = true;
                _gridView.Columns[_testStatusIdx].Hidden = true;
            }
        }

        /// <summary>
        /// Columns before the divider fill, with the RSM-name column sized to its displayed cells.
        /// The divider is fixed at zero width. With status columns hidden, the test column fills
        /// and later columns are fixed at zero; otherwise the test and status columns fill, and the
        /// log column keeps the Fill mode set in AddGridViewStatusCells.
        /// </summary>
        private void AdjustGridViewColumnsAutoSize()
        {
            int resizableIdx = GridColumnHeaders.Count - 1;

            for (int x = 0; x < _dividerColumnIdx; x++)
            {
                _gridView.Columns[x].AutoSizeMode = GridViewAutoSizeMode.Fill;
            }

            _gridView.Columns[_displayNameIdx].AutoSizeMode = GridViewAutoSizeMode.FillToDisplayedCells;
            _gridView.Columns[_dividerColumnIdx].AutoSizeMode = GridViewAutoSizeMode.None;
            _gridView.Columns[_dividerColumnIdx].Width = 0;
            _gridView.Columns[_dividerColumnIdx].Resizable = false;

            if (_hideTestStatusColumns)
            {
                _gridView.Columns[_testActionIdx].AutoSizeMode = GridViewAutoSizeMode.Fill;
                for (int x = _testActionIdx + 1; x <= resizableIdx; x++)
                {
                    _gridView.Columns[x].AutoSizeMode = GridViewAutoSizeMode.None;
                    _gridView.Columns[x].Width = 0;
                    _gridView.Columns[x].Resizable = false;
                }
                return;
            }

            //testActionIdx
            for (int x = _dividerColumnIdx + 1; x < resizableIdx; x++)
            {
                _gridView.Columns[x].AutoSizeMode = GridViewAutoSizeMode.Fill;
            }
        }

        private void AddGridViewRows()
        {
            // The proxy's queue list gives the row order and count. An empty list shows the
            // placeholder row instead.
            ReadOnlyCollection<ConfiguredQueueInformation> queues = Owner.ClusterProxy.GetQueues();
            _numQueuesShown = queues.Count;
            if (_numQueuesShown == 0)
            {
                AddEmptyGridViewRow(0);
                return;
            }

            ClusterConfigurationProxy owner = Owner.ClusterProxy;
            // Testers are keyed by queue original name and are needed to restore each row's last
            // test status.
            Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, ConfigurationTester> configurationTesters = ConfigurationTestManager.Instance.GetConfigurationTesters(owner);

            for (int row = 0; row < _numQueuesShown; row++)
            {
                ConfiguredQueueInformation configQueue = queues[row];
                JobState status = JobState.Unknown;
                bool viewLogEnabled = false;

                ConfigurationTester configurationTester;
                // A status is shown only when a tester exists and its destination still matches
                // this queue and submit host. Otherwise the row shows Unknown with no log.
                if (configurationTesters.TryGetValue(configQueue.OriginalName, out configurationTester))
                {
                    ConfigurationTester.DestinationInfo destinationInfo = new ConfigurationTester.DestinationInfo(configQueue, owner.SubmitHost);
                    if (configurationTester.Destination.IsMatching(destinationInfo))
                    {
                        status = configurationTester.GetTestStatus(out viewLogEnabled);
                    }
                }

                AddGridViewRow(row, configQueue, status, viewLogEnabled);
            }
        }

        // this queue grid view row is pre-populated with the specified status
        private void AddGridViewRow(int row, ConfiguredQueueInformation queue, JobState status = JobState.Unknown, bool viewLogEnabled = false)
        {
            // The whole row is read-only when page fields are inaccessible or the queue's
            // configuration is marked read-only.
            bool queueIsReadOnly = !_fieldsAccessible || queue.ConfigurationQueue.ReadOnly;
            bool enabled = queue.ConfigurationQueue.Enabled;
            bool isReservedQueue = queue.IsReserved; // the display name of reserved queue is not editable

            // The active queue's row is drawn highlighted and selected.
            bool highlight = queue == Owner.ClusterProxy.ActiveConfiguredQueue;
            GridViewCellState cellState = highlight ? GridViewCellState.Highlight : GridViewCellState.Normal;

            _gridView.AddRow(false);
            _gridView.Cells.SetCell(row, _enabledIdx, CreateGridViewCheckBoxCell(queue, enabled, queueIsReadOnly, cellState));
            _gridView.Cells.SetCell(row, _displayNameIdx, CreateGridViewTextCell(queue, queue.ConfigurationQueue.Name, queueIsReadOnly || isReservedQueue, highlight));
            // The cluster-queue cell can be edited only in display mode, and only for queues that
            // are writable, not reserved and not imported.
            _gridView.Cells.SetCell(row, _clusterQueueIdx, CreateGridViewTextCell(queue, queue.ConfigurationQueue.ClusterQueueName, _importMode || queueIsReadOnly || isReservedQueue || queue.Imported, highlight));

            AddDividerGridViewCell(row, highlight);

            // For example, an enabled queue on a clean proxy with a Running status gets Abort. A
            // disabled queue, or any queue while the proxy is dirty, gets the read-only None.
            TestAction action = TestAction.Submit;
            if (!enabled || Owner.ClusterProxy.Dirty)
            {
                action = TestAction.None;
            }
            else if (IsAbortable(status))
            {
                action = TestAction.Abort;
            }
            AddGridViewTestCell(row, queue, action, cellState);
            AddGridViewStatusCells(row, queue, status, viewLogEnabled, highlight);
            // Rows keep a fixed height.
            _gridView.Rows[row].Resizable = false;

            if (queue == Owner.ClusterProxy.ActiveConfiguredQueue)
            {
                _gridView.SetRowSelected(row, true);
            }
        }

        /// <summary>
        /// Creates the configuration queue for a cluster queue and shows it at the given row. Row 0
        /// is flagged as the default queue. The RSM name starts as the capitalized cluster-queue
        /// name.
        /// </summary>
        private void AddImportedQueueGridViewRow(string clusterQueue, int row)
        {
            ClusterConfigurationInformation holder = Owner.ClusterProxy.ClusterConfigurationInfo;
            string clusterName = holder.ClusterConfiguration.Name;
            bool isDefaultQueue = row == 0; 

            string uniqueName = CapitalizeFirstChar(clusterQueue);
            // DetermineQueueUniqueName returns its input when that name is free.
            string rsmQueueName = Owner.DetermineQueueUniqueName(uniqueName);
                
            // "QueueName" already exists and is renamed as "queueName-1" 
            if (rsmQueueName != uniqueName)
            {
                // check whether "queueName-ClusterName" exists or not
                string extendedName = uniqueName + "-" + clusterName;
                // For example, cluster queue "short" on configuration "Alpha" becomes
                // "Short-Alpha" when "Short" is taken and "Short-Alpha" is free. If both are
                // taken, the renamed value from the first lookup is kept.
                string tmpName = Owner.DetermineQueueUniqueName(extendedName);
                if (tmpName == extendedName) rsmQueueName = tmpName;
            }

            Queue queueKey = new Queue(rsmQueueName, clusterQueue,
                clusterName, holder.ClusterConfiguration.ClusterType, isDefaultQueue);
            // Adding the queue to the configuration holder makes it appear in the proxy's queue
            // list, which ValidateFields checks.
            ConfiguredQueueInformation queue = holder.AddQueue(queueKey);
            queue.IsDuplicating = true;

            AddGridViewRow(row, queue);
        }

        /// <summary>
        /// Uppercases only the first character with char.ToUpper, so "gpu" becomes "Gpu". Null or
        /// empty input is returned unchanged.
        /// </summary>
        private static string CapitalizeFirstChar(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            char[] chars = text.ToCharArray();
            chars[0] = char.ToUpper(chars[0]);
            return new string(chars);
        }

        private void AddDividerGridViewCell(int row, bool highlight = false)
        {
            // The divider is always read-only, so only the highlight changes its color.
            Color backColor = highlight ? UiHelper.GridViewCellHighlightReadOnlyColor : UiHelper.GridViewCellReadOnlyColor;
            GridViewCell dividerCell = new GridViewTextCell { ReadOnly = true, BackColor = backColor };
            _gridView.Cells.SetCell(row, _dividerColumnIdx, dividerCell);
        }

        /// <summary>
        /// Placeholder row of read-only text cells with no queue tag. Every loop that reads a
        /// cell's Tag skips it, and the test, status and log columns hold plain text instead of
        /// buttons.
        /// </summary>
        private void AddEmptyGridViewRow(int row)
        {
            _gridView.AddRow(false);
            _gridView.Cells.SetCell(row, _enabledIdx, CreateGridViewCheckBoxCell(null, false, true));
            _gridView.Cells.SetCell(row, _displayNameIdx, CreateGridViewTextCell(null, "", true));
            _gridView.Cells.SetCell(row, _clusterQueueIdx, CreateGridViewTextCell(null, "", true));
            AddDividerGridViewCell(row);
            _gridView.Cells.SetCell(row, _testActionIdx, CreateGridViewTextCell(null, "", true));
            _gridView.Cells.SetCell(row, _testStatusIdx, CreateGridViewTextCell(null, "", true));
            _gridView.Cells.SetCell(row, _viewLogIdx, CreateGridViewTextCell(null, "", true));
            _gridView.Rows[row].Resizable = false;
        }

        /// <summary>
        /// Adds a queue with a generated unique RSM name and a blank cluster queue name, which
        /// ValidateFields reports until the user fills it in.
        /// </summary>
        private void AddNewQueueGridViewRow(int row)
        {
            ClusterConfigurationInformation holder = Owner.ClusterProxy.ClusterConfigurationInfo;
            Queue queueKey = new Queue(Owner.DetermineQueueUniqueName(null), "",
                holder.ClusterConfiguration.Name, holder.ClusterConfiguration.ClusterType, true);
            ConfiguredQueueInformation queue = holder.AddQueue(queueKey);
            queue.IsDuplicating = true;
            OnConfiguredQueueChanged();
            AddGridViewRow(row, queue);
            // Unlike refresh or delete, adding a queue forces a form refresh when auto-save is on.
            MarkDirtyOrAutoSaveIfEmployed(true, false);
        }

        private GridViewTextCell CreateGridViewTextCell(ConfiguredQueueInformation queue, string text, bool readOnly, bool highlight = false)
        {
            // The queue is stored as the cell's Tag so edit and click handlers can reach it. The
            // cell uses the unenlarged base font.
            GridViewTextCell cell = new GridViewTextCell(text) { Font = _gridViewBaseFont, ReadOnly = readOnly, Tag = queue };
            cell.TextAlignment = Alignment.Center;
            SetCellBackColor(cell, readOnly, highlight);
            return cell;
        }

        private static GridViewCheckBoxCell CreateGridViewCheckBoxCell(ConfiguredQueueInformation queue, bool isChecked, bool readOnly, GridViewCellState cellState = GridViewCellState.Normal)
        {
            // Read-only check boxes also get the read-only color, combined with any highlight
            // passed in.
            GridViewCheckBoxCell cell = new GridViewCheckBoxCell { ReadOnly = readOnly, Tag = queue, Checked = isChecked};
            if (readOnly)
            {
                cellState |= GridViewCellState.ReadOnly;
            }

            SetCellBackColor(cell, cellState);
            return cell;
        }
        #endregion

        #region Deal with actions on the queues grid view

        private void SetActiveQueueCellsBackColor(bool highlight = false)
        {
            if (Owner.ClusterProxy.ActiveConfiguredQueue == null
                || _numQueuesShown == 0)
                return;

            for (int row = 0; row < _gridView.RowCount; row++)
            {
                ConfiguredQueueInformation queue = _gridView.Cells[row, 0].Tag as ConfiguredQueueInformation;
                if (queue != null && queue == Owner.ClusterProxy.ActiveConfiguredQueue)
                {
                    bool isEnabled = queue.ConfigurationQueue.Enabled;
                    SetQueueCellsBackColor(row, queue.OriginalReadOnly,
                        queue.IsReserved, isEnabled, highlight);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs on each selection change. It updates the delete button first; without focus
        /// highlighting it recolors every queue row so selected rows appear highlighted.
        /// </summary>
        private void OnSelectionChangedBackColor()
        {
            SetAccessibilityOfDeleteQueuesActionButtons();
            if (UiHelper.UseFocusedGridViewHighlight)
            {
                return;
            }
            for (int row = 0; row < _gridView.RowCount; row++)
            {
                ConfiguredQueueInformation queue = _gridView.Cells[row, 0].Tag as ConfiguredQueueInformation;
                if (queue != null)
                {
                    bool selected = _gridView.Rows[row].Selected;
                    bool enabled = queue.ConfigurationQueue.Enabled;
                    SetQueueCellsBackColor(row, queue.OriginalReadOnly, queue.IsReserved, enabled, selected);
                }
            }
        }

        /// <summary>
        /// Called with true on focus loss and false on focus gain, so selected rows are painted
        /// with highlight colors only while the grid is unfocused.
        /// </summary>
        private void SetSelectedRowsBackColor(bool mimicHighlight)
        {
            // Nothing to do with only the placeholder row or with no selection.
            if (_numQueuesShown == 0 || _gridView.SelectedCells.Count == 0)
                return;

            for (int row = 0; row < _gridView.RowCount; row++)
            {
                if (_gridView.Rows[row].Selected)
                {
                    ConfiguredQueueInformation queue = _gridView.Cells[row, _enabledIdx].Tag as ConfiguredQueueInformation;
                    if (queue != null)
                    {
                        bool isEnabled = queue.ConfigurationQueue.Enabled;
                        SetQueueCellsBackColor(row, queue.OriginalReadOnly,
                            queue.IsReserved, isEnabled, mimicHighlight);
                    }
                }
            }
        }

        /// <summary>
        /// The read-only state builds up from left to right. The Enabled cell is read-only if the
        /// queue is read-only or tests are running, the RSM name also for reserved queues, and the
        /// cluster queue also in import mode. For example, a highlighted reserved queue in import
        /// mode gives Highlight for Enabled and Highlight|ReadOnly for both names.
        /// </summary>
        private void SetQueueCellsBackColor(int row, bool readOnly, bool reserved, bool enabled, bool highlight)
        {
            GridViewCellState baseState = highlight ? GridViewCellState.Highlight : GridViewCellState.Normal;

            GridViewCellState cellState = baseState;
            if (readOnly || Owner.ClusterProxy.HasRunningTests)
            {
                cellState |= GridViewCellState.ReadOnly;
            }
            SetCellBackColor(_gridView.Cells[row, _enabledIdx], cellState);

            if (reserved)
            {
                cellState |= GridViewCellState.ReadOnly;
            }
            SetCellBackColor(_gridView.Cells[row, _displayNameIdx], cellState);

            if (_importMode)
            {
                cellState |= GridViewCellState.ReadOnly;
            }
            SetCellBackColor(_gridView.Cells[row, _clusterQueueIdx], cellState);

            // The divider stays read-only and follows only the highlight.
            SetCellBackColor(_gridView.Cells[row, _dividerColumnIdx], baseState | GridViewCellState.ReadOnly);

            GridViewButtonCell buttonCell = _gridView.Cells[row, _testActionIdx] as GridViewButtonCell;
            if (buttonCell != null)
            {
                SetCellBackColor(buttonCell, baseState);
                GridViewButton button = buttonCell.Buttons[0];
                // The test button looks disabled when the queue is disabled or the proxy is dirty.
                UiHelper.SetGridViewButton(button, _submitTestButtonColor, buttonCell.BackColor, 
                    !enabled || Owner.ClusterProxy.Dirty);
            }

            GridViewCell cell = _gridView.Cells[row, _testStatusIdx];
            SetCellBackColor(cell, baseState); 
            // The status and log cells take the row color, then their buttons' own background is
            // reset.
            UiHelper.ResetButtonBackColor(cell);

            cell = _gridView.Cells[row, _viewLogIdx];
            SetCellBackColor(cell, baseState); 
            UiHelper.ResetButtonBackColor(cell);
        }

        /// <summary>
        /// The switch sees the combined flags, so Highlight|ReadOnly falls to the default branch
        /// and its own color.
        /// </summary>
        private static void SetCellBackColor(GridViewCell cell, GridViewCellState cellState)
        {
            switch (cellState)
            {
                case GridViewCellState.Normal:
                    cell.BackColor = UiHelper.GridViewCellDefaultColor;
                    break;
                case GridViewCellState.ReadOnly:
                    cell.BackColor = UiHelper.GridViewCellReadOnlyColor;
                    break;
                case GridViewCellState.Highlight:
                    cell.BackColor = UiHelper.GridViewCellHighlightColor;
                    break;
                default: //highlightReadOnly
                    cell.BackColor = UiHelper.GridViewCellHighlightReadOnlyColor;
                    break;
            }
        }

        /// <summary>
        /// Turns the two booleans into flags. For example, readOnly plus highlight gives
        /// Highlight|ReadOnly.
        /// </summary>
        private static void SetCellBackColor(GridViewCell cell, bool readOnly, bool highlight)
        {
            GridViewCellState cellState = GridViewCellState.Normal;
            if (readOnly)
            {
                cellState |= GridViewCellState.ReadOnly;
            }
            if (highlight)
            {
                cellState |= GridViewCellState.Highlight;
            }

            SetCellBackColor(cell, cellState);
        }

        /// <summary>
        /// The status text goes into the tooltip of the second button when the cell has two,
        /// otherwise of the first. The icon always goes on the first button.
        /// </summary>
        private void SetGridViewStatusCells(int row, JobState status, bool viewLogEnabled)
        {
            string imageName;
            string text = GetStatusTextAndImageName(status, out imageName);

            GridViewButtonCell statusCell = _gridView.Cells[row, _testStatusIdx] as GridViewButtonCell;
            if (statusCell != null)
            {
                // testStatusButton_Click reads the popup text from this same button.
                int buttonIdx = statusCell.Buttons.Count > 1 ? 1 : 0;
                statusCell.Buttons[buttonIdx].ToolTipText = text;
                statusCell.Buttons[0].Image = SingleInstance.GetImage(imageName);
            }
            SetGridViewLogCell(row, viewLogEnabled);
        }

        private void SetGridViewLogCell(int row, bool viewLogEnabled)
        {
            GridViewButtonCell logCell = _gridView.Cells[row, _viewLogIdx] as GridViewButtonCell;
            if (logCell == null) return;

            // The log button's visibility is set only when it differs.
            if (logCell.Buttons[0].Visible != viewLogEnabled)
                logCell.Buttons[0].Visible = viewLogEnabled;
        }

        /// <summary>
        /// Sets the caption for the given action. The button is restyled only when its enabled
        /// state has to flip, and the test column is set back to Fill because the caption width can
        /// change.
        /// </summary>
        private void SetGridViewTestCell(int row, TestAction testAction, bool forceRefresh = false)
        {
            GridViewButtonCell testCell = _gridView.Cells[row, _testActionIdx] as GridViewButtonCell;
            if (testCell == null) 
                return;

            // The None action makes the button read-only. Callers pass None for disabled queues
            // and dirty configurations.
            bool readOnly = testAction == TestAction.None;
            // The padded caption from TestActionNames. None shares Submit's text.
            string text = TestActionNames[testAction];

            GridViewButton testButton = testCell.Buttons[0];
            // If the text already matches and the button is already enabled or read-only as
            // requested, the cell is left untouched.
            if (testButton.Enabled != readOnly && testButton.Text == text)
            {
                return;
            }

            testButton.Text = text;
            // Enabled equal to readOnly means the button's current state is the opposite of the
            // requested one.
            if (testButton.Enabled == readOnly)
            {
                UiHelper.SetGridViewButton(testButton, _submitTestButtonColor, testCell.BackColor, readOnly);
            }

            _gridView.Columns[_testActionIdx].AutoSizeMode = GridViewAutoSizeMode.Fill;

            if (forceRefresh)
            {
                _gridView.Refresh();
            }
        }

        /// <summary>
        /// Builds the test button cell with the padded caption and the queue tag. Its background
        /// follows the row state, and the button is styled read-only for the None action.
        /// </summary>
        private void AddGridViewTestCell(int row, ConfiguredQueueInformation queue, TestAction testAction = TestAction.Submit, GridViewCellState cellState = GridViewCellState.Normal)
        {
            GridViewButtonCell testCell = new GridViewButtonCell(null, TestActionNames[testAction]) { Font = _gridViewBaseFont, Tag = queue };
            GridViewButton button = testCell.Buttons[0];
            bool readOnly = testAction == TestAction.None;

            SetCellBackColor(testCell, cellState);
            UiHelper.SetGridViewButton(button, _submitTestButtonColor, testCell.BackColor, readOnly);
            button.Click += testActionButton_Click;
            _gridView.Cells.SetCell(row, _testActionIdx, testCell);
        }

        /// <summary>
        /// Submit and Abort are told apart by the padded caption. The Submit caption starts a test
        /// for the tagged queue's original name. Any other caption stops that queue's tester, but
        /// only if the proxy still lists the queue as running.
        /// </summary>
        private void testActionButton_Click(object sender, EventArgs args)
        {
            GridViewButton button = sender as GridViewButton;
            if (button == null)
                return;

            GridViewCell cell = button.ParentGridViewCell;
            ConfiguredQueueInformation queue = cell != null ? cell.Tag as ConfiguredQueueInformation : null;
            if (queue == null)
                return;

            if (button.Text == TestActionNames[TestAction.Submit])
            {
                // The test is keyed by the original name because the test manager registers
                // testers under it.
                RsmTestDefinition testDefinition = new RsmTestDefinition(queue.OriginalName);
                StartTest(testDefinition);
                return;
            }

            if (!Owner.ClusterProxy.HasTestRunningQueue(queue.OriginalName))
            {
                return;
            }

            ConfigurationTester configurationTester = ConfigurationTestManager.Instance.GetConfigurationTester(queue);
            if (configurationTester != null)
            {
                configurationTester.StopTest();
            }
        }

        /// <summary>
        /// The status icon shows the state and explains it in a tooltip. The log button is created
        /// hidden until a log exists. Both cells are tagged with the queue and sized to their
        /// column's current width.
        /// </summary>
        private void AddGridViewStatusCells(int row, ConfiguredQueueInformation queue, 
            JobState status, bool viewLogEnabled, bool highlight = false)
        {
            string imageName;
            string text = GetStatusTextAndImageName(status, out imageName);

            int width = UiHelper.DetermineGridViewColumnWidth(_gridView, _testStatusIdx);
            GridViewButtonCell statusCell = UiHelper.CreateGridViewCenteredButtonCell(imageName, width, highlight);
            statusCell.Tag = queue;
            statusCell.Buttons[0].Click += testStatusButton_Click;

            int buttonIdx = statusCell.Buttons.Count > 1 ? 1 : 0;
            statusCell.Buttons[buttonIdx].ToolTipText = text;
            _gridView.Cells.SetCell(row, _testStatusIdx, statusCell);

            // A fixed 20×20 icon is used for the log button.
            imageName = "RSM-ViewLog-20x20"; // 16x16 is too small
            width = UiHelper.DetermineGridViewColumnWidth(_gridView, _viewLogIdx);
            GridViewButtonCell logCell = UiHelper.CreateGridViewCenteredButtonCell(imageName, width, highlight);
            logCell.Tag = queue;
            logCell.Buttons[0].ToolTipText = Locale.Message.Format("View Log...");
            logCell.Buttons[0].Click += viewLogButton_Click;
            _gridView.Cells.SetCell(row, _viewLogIdx, logCell);

            _gridView.Columns[_viewLogIdx].AutoSizeMode = GridViewAutoSizeMode.Fill;
            _gridView.Rows[row].AutoSizeMode = GridViewAutoSizeMode.Fill;
            logCell.Buttons[0].Visible = viewLogEnabled;
        }

        /// <summary>
        /// Clicking the status icon shows the second button's tooltip text as quick help. Cells
        /// with one button, or with no text, ignore the click.
        /// </summary>
        private void testStatusButton_Click(object sender, EventArgs args)
        {
            GridViewButton button = sender as GridViewButton;
            if (button == null)
                return;

            GridViewButtonCell cell0 = button.ParentGridViewCell as GridViewButtonCell;
            if (cell0 == null || cell0.Buttons.Count <= 1)
                return;

            string popupMsg = cell0.Buttons[1].ToolTipText;
            if (string.IsNullOrEmpty(popupMsg))
                return;

            ShowGenericQuickHelp(popupMsg);
        }

        /// <summary>
        /// Opens the log of the tagged queue's tester. Nothing happens if the queue has no tester.
        /// </summary>
        private void viewLogButton_Click(object sender, EventArgs args)
        {
            GridViewButton button = sender as GridViewButton;
            if (button == null)
                return;

            GridViewCell cell = button.ParentGridViewCell;
            ConfiguredQueueInformation queue = cell != null ? cell.Tag as ConfiguredQueueInformation : null;
            if (queue == null)
                return;

            ConfigurationTester configurationTester = ConfigurationTestManager.Instance.GetConfigurationTester(queue);
            if (configurationTester != null)
            {
                OpenJobLogDialog(configurationTester);
            }
        }
        #region Open log dialog with queue test job info (i.e., test status messages and job output)

        /// <summary>
        /// Opens a modal log viewer for the tester's job. It returns at once when the tester has no
        /// interaction client. The log cacher watches the client only while the dialog is open.
        /// </summary>
        private void OpenJobLogDialog(ConfigurationTester tester)
        {            
            IInteractionClient client = tester.InteractionClient;
            if (client == null) return;

            JobLogSelector logSelector = new JobLogSelector(client, tester.ConfiguredQueue);

            // The selector is seeded with the tester's current status before the view is built.
            logSelector.UpdateJobStatus(tester.TestStatus);


            IJobLogCacher logCacher = tester.LogCacher;
            logCacher.WatchedInteractionClient = client;
            JobLogView logView = new JobLogView(logSelector, logCacher);
            JobLogDialog dialog = JobLogDialog.CreateInstance(logView);
            ApplicationWindow relative = ApplicationWindow.AppWindow;
            // The dialog is placed 32 px right of and below the application window and is 32 px
            // smaller in each dimension. For example, a 1200×800 window at (100, 50) gives a
            // 1168×768 dialog at (132, 82).
            dialog.Location = Point.Offset(relative.Location, _logDialogOffset.Width, _logDialogOffset.Height);
            dialog.Size = relative.Size - _logDialogOffset;
            dialog.ShowDialog(relative);

            logCacher.WatchedInteractionClient = null;
        }

        #endregion
        #endregion

        #region Status cell basics 

        /// <summary>
        /// States that still belong to an active test. Only these turn the row's button into Abort.
        /// </summary>
        private static bool IsAbortable(JobState status)
        {
            switch(status)
            {
                case JobState.Pending:
                case JobState.Queued:
                case JobState.New:
                case JobState.Running:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps a job state to its status text and 16×16 icon name. Unknown means no test has run.
        /// Any state not listed, such as Running, falls through to the running text and icon.
        /// </summary>
        private static string GetStatusTextAndImageName(JobState status, out string imageName)
        {
            if (status == JobState.Unknown)
            {
                imageName = "RSM-JobStatusUnknown-16x16";
                return _testNoneText;
            }
            if (status == JobState.Finished)
            {
                imageName = "RSM-JobStatusFinished-16x16";
                return _testSucceededText;
            }
            if (status == JobState.Failed)
            {
                imageName = "RSM-JobStatusFailed-16x16";
                return _testFailedText;
            }
            if (status == JobState.Cancelled)
            {
                imageName = "RSM-JobStatusCancelled-16x16";
                return _testCancelledText;
            }
            if (status == JobState.Queued)
            {
                imageName = "RSM-JobStatusPending-16x16";
                return _testPendingText;
            }
            if (status == JobState.Pending)
            {
                imageName = "RSM-JobStatusQueued-16x16";
                return _testQueuedText;
            }
            if (status == JobState.New)
            {
                imageName = "RSM-JobStatusPending-16x16";
                return _testPendingText;
            }
            imageName = "RSM-JobStatusRunning-16x16";
            return _testRunningText;
        }

        /// <summary>
        /// Builds the image-plus-text progress row. Its height is the larger of the longer wait
        /// message's text height and the image size, plus Padding and 4. For example, text 15 px
        /// high and image size 28 give 28 + 8 + 4 = 40.
        /// </summary>
        private int InitializeActionPanel()
        {
            int size;
            _actionImageLabel = UiHelper.CreateImageLabel("RSM-Ready-16x16", out size, 28);
            _actionLabel = new Label(_testReadyText) { Alignment = Alignment.Center };

            string longestMsg = _waitRunningText;
            if (longestMsg.Length < _waitStoppingText.Length)
            {
                longestMsg = _waitStoppingText;
            }

            Size textSize = UiHelper.DetermineTextSize(longestMsg, _actionLabel.Font);
            int panelHeight = textSize.Height;
            if (panelHeight < size)
                panelHeight = size;

            _actionPanel = new TableLayoutPanel();
            _actionPanel.Columns.Add(TableLayoutSizeType.Absolute, size);
            _actionPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            _actionPanel.Columns.Add(TableLayoutSizeType.Absolute, Padding);

            _actionPanel.Rows.Add(TableLayoutSizeType.Absolute, panelHeight);
            _actionPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
            _actionPanel.Controls.Add(_actionImageLabel, 0, 0);
            _actionPanel.Controls.Add(_actionLabel, 0, 1);

            return panelHeight + Padding + 4/*padding*/;
        }
        #endregion
        #endregion

        #region Domain : some extension of previous definitions

        private static bool IsNextEnabled()
        {
            return false;
        }

        private void UpdateWizardButtons(bool pageEnabled = true)
        {
            WizardButtons buttons = WizardButtons.None;
            if (pageEnabled)
            {
                buttons =  WizardButtons.Back |  WizardButtons.Exit | WizardButtons.Help;
                if (IsNextEnabled())
                {
                    buttons |= WizardButtons.Next;
                }
            }
            Wizard.SetWizardButtons(buttons);
        }
        #endregion

        #region Queue test use cases - including start/stop tests and updating all status display related things
        
        /// <summary>
        /// Refused while the proxy has unsaved changes. Otherwise it finds the row whose test cell
        /// is tagged with the requested original name, checks credentials, and asks the test
        /// manager to start the test. On success the queue is registered as running, its button
        /// shows Abort, its status becomes New, and its log is hidden.
        /// </summary>
        private void StartTest(RsmTestDefinition testDefinition)
        {
            if (Owner.ClusterProxy.Dirty)
            {
                ShowGenericQuickHelp(Locale.Message.Format("Recent changes have not been saved. Please click 'Apply' before test could be started."));
                return;
            }

            string queue = testDefinition.ConfiguredQueueName;
            // Test cells without a queue tag, such as placeholder text cells, are skipped.
            for (int row = 0; row < _gridView.RowCount; row++)
            {
                GridViewButtonCell testCell = _gridView.Cells[row, _testActionIdx] as GridViewButtonCell;
                ConfiguredQueueInformation configuredQueue = testCell != null ? testCell.Tag as ConfiguredQueueInformation : null;
                if (configuredQueue == null || configuredQueue.OriginalName != queue)
                    continue;

                // configuredQueue.OriginalName should be used to locate the configured queue, as this original name is the one that has been registered
                // in the test manager, this assumption likely doesn't hold if two configurered queue rename themselves to a (same) new name
                ConfigurationTester.DestinationInfo destinationInfo = new ConfigurationTester.DestinationInfo(configuredQueue, Owner.ClusterProxy.SubmitHost);
                if (!ConfigurationTree.ValidateAndPromptForCredentialsIfNeeded(destinationInfo.ClusterConfiguration,
                    Owner, "SubmitQueuesPage-", _submittingStatusMessage + " ..."))
                {
                    // A declined credential prompt ends the attempt without starting anything.
                    return;
                }

                // Captured before starting, to tell whether this is the first running test on the
                // proxy.
                bool queueTestIsInProgress = Owner.ClusterProxy.HasRunningTests;

                // If the manager refuses to start the test, the row is left unchanged.
                if (!ConfigurationTestManager.Instance.StartTest(destinationInfo, testDefinition, Owner.Parent))
                    break;

                Owner.ClusterProxy.AddTestRunningQueue(queue);
                testCell.Buttons[0].Text = TestActionNames[TestAction.Abort];
                SetGridViewStatusCells(row, JobState.New, false);
                if (queueTestIsInProgress)
                    break; // since this method does not change form state, only an update to the queue status is needed
                
                // The first running test makes the owner re-evaluate field accessibility, which
                // locks edits while the test runs.
                Owner.SetFieldsAccessibility(); 
                break;
            }
        }

        /// <summary>
        /// Finds the first row whose RSM-name cell text matches, selects it, and opens its
        /// cluster-queue cell for editing. Nothing happens when no row matches.
        /// </summary>
        private void FocusOnClusterQueueCell(string rsmQueueName)
        {
            for (int row = 0; row < _gridView.RowCount; row++)
            {
                GridViewTextCell cell = _gridView.Cells[row, _displayNameIdx] as GridViewTextCell;
                
                if (cell != null && cell.Text == rsmQueueName)
                {
                    // get focus
                    _gridView.Focus();
                    _gridView.UnselectAll();
                    _gridView.SetRowSelected(row, true);

                    GridViewCell clusterQueueCell = _gridView.Cells[row, _clusterQueueIdx];
                    _gridView.FocusedCell = clusterQueueCell;
                    cell = clusterQueueCell as GridViewTextCell;
                    if (cell == null) break;

                    cell.BeginEdit();
                    break; // loop
                }
            }
        }

        /// <summary>
        /// The cases run in this order. Dirty with status already blanked does nothing. Newly dirty
        /// blanks every row. Newly clean forces a full update. With no running test and no force,
        /// it returns. Otherwise matching rows are polled.
        /// </summary>
        private void UpdateStatusCells(bool forceUpdate = false)
        {
            // The delete button is refreshed on every call, even when the status cells are left
            // alone.
            SetAccessibilityOfDeleteQueuesActionButtons();
            if (Owner.ClusterProxy.Dirty && _statusDisabled)
            {
                return;
            }

            if (Owner.ClusterProxy.Dirty)
            {
                // Blanked once per dirty period; later calls return at the earlier check until the
                // proxy is clean again.
                _statusDisabled = true;
                DisableStatusCells();
                return;
            }

            if (_statusDisabled)
            {
                _statusDisabled = false;
                forceUpdate = true;
            }

            // Polling is skipped when nothing runs and no full refresh was requested.
            if (!Owner.ClusterProxy.HasRunningTests && !forceUpdate)
                return;

            Melmedex.Rsm.Utilities.ReadOnlyDictionary<string, ConfigurationTester> testers = ConfigurationTestManager.Instance.GetConfigurationTesters(Owner.ClusterProxy);

            for (int row = 0; row < _gridView.RowCount; row++)
            {
                GridViewCheckBoxCell enabledCell = _gridView.Cells[row, _enabledIdx] as GridViewCheckBoxCell;
                ConfiguredQueueInformation queue = enabledCell != null ? enabledCell.Tag as ConfiguredQueueInformation : null;

                // Without forcing, only rows whose queue is registered as running are re-polled.
                if (queue == null
                    ||
                    (!Owner.ClusterProxy.HasTestRunningQueue(queue.OriginalName) && !forceUpdate))
                    continue; // queue is not checked or is not running, nothing changes
                
                TestAction action = TestAction.Submit;
                JobState jobStatus = JobState.Unknown;
                bool viewLogEnabled = false;
                // For a checked queue the tester is asked whether the test still runs. A running
                // test only updates the status and log cells, and its Abort button stays.
                if (enabledCell.Checked)
                {
                    bool testIsRunning = false;

                    ConfigurationTester tester;
                    if (testers.TryGetValue(queue.OriginalName, out tester))
                    {
                        jobStatus = tester.GetRunningTestStatus(out viewLogEnabled, out testIsRunning);
                    }

                    if (testIsRunning)
                    {
                        SetGridViewStatusCells(row, jobStatus, viewLogEnabled);
                        continue;
                    }
                }
                else
                {
                    // if an enabled queue is being disabled while test is still running
                    action = TestAction.None;
                }

                // remove it from _testRunningQueues
                Owner.ClusterProxy.RemoveTestRunningQueue(queue.OriginalName);
                // A test that ended, or a queue that was disabled, is unregistered. Its button
                // returns to Submit (or None when disabled) and its status shows the tester's last
                // state, or Unknown when no tester exists.
                SetGridViewTestCell(row, action);
                SetGridViewStatusCells(row, jobStatus, viewLogEnabled);
            }

            // Once nothing runs, or after a forced update, the owner re-evaluates accessibility so
            // edits are allowed again.
            if (!Owner.ClusterProxy.HasRunningTests || forceUpdate)
            {
                // if has no running test - Owner.SetFieldsAccessibility() must be called which will call UpdateGridView()
                Owner.SetFieldsAccessibility();
            }
            
        }

        /// <summary>
        /// Shows every row with the read-only None button, Unknown status and no log, then
        /// reapplies this page's accessibility.
        /// </summary>
        private void DisableStatusCells()
        {
            for (int row = 0; row < _gridView.RowCount; row++)
            {
                SetGridViewTestCell(row, TestAction.None);
                SetGridViewStatusCells(row, JobState.Unknown, false);
            }

            SetFieldsAccessibility();
        }

        /// <summary>
        /// Applies _fieldsAccessible to the editable cells of each writable queue row. The
        /// placeholder row and queues whose configuration is read-only are skipped. Selected rows
        /// get the highlight unless the focused grid does its own highlighting.
        /// </summary>
        private void SetAccesibilityOfGridViewCells()
        {
            for (int row = 0; row < _gridView.RowCount; row++)
            {
                GridViewTextCell displayNameCell = _gridView.Cells[row, _displayNameIdx] as GridViewTextCell;
                ConfiguredQueueInformation queue = displayNameCell != null ? displayNameCell.Tag as ConfiguredQueueInformation : null;
                if (queue == null || queue.ConfigurationQueue.ReadOnly)
                {
                    continue;
                }

                // Accessible rows start from Normal and inaccessible rows from ReadOnly; a
                // selection adds Highlight.
                GridViewCellState baseState = _fieldsAccessible ? GridViewCellState.Normal : GridViewCellState.ReadOnly;
                if (_gridView.Rows[row].Selected && (!UiHelper.UseFocusedGridViewHighlight || !_gridView.Focused))
                {
                    baseState |= GridViewCellState.Highlight;
                }
                // The RSM name of a reserved queue keeps its permanent read-only state and color.
                if (!queue.IsReserved)
                {
                    displayNameCell.ReadOnly = !_fieldsAccessible;
                    SetCellBackColor(displayNameCell, baseState);
                }

                GridViewCheckBoxCell enabledCell = _gridView.Cells[row, _enabledIdx] as GridViewCheckBoxCell;
                if (enabledCell != null)
                {
                    enabledCell.ReadOnly = !_fieldsAccessible;
                    SetCellBackColor(enabledCell, baseState);
                }

                // clusterQueue name is editable only in Display Queues page (not allowed in Import Queues Page)
                if (!_importMode)
                {
                    GridViewTextCell clusterQueueCell = _gridView.Cells[row, _clusterQueueIdx] as GridViewTextCell;
                    if (clusterQueueCell == null)
                        return;

                    // Reserved or imported queues keep their cluster-queue name locked.
                    if (!queue.IsReserved && !queue.Imported)
                    {
                        clusterQueueCell.ReadOnly = !_fieldsAccessible;
                        SetCellBackColor(clusterQueueCell, baseState);
                    }
                }
            }
        }
        #endregion

        #region Methods in last region invoked internally and mainly used for updating queues (these methods are all private)

        /// <summary>
        /// Collects the distinct cluster-queue texts of the grid, sorted. Any later row that
        /// repeats a name is recorded in duplicateQueues under its row index. For example, rows [b,
        /// a, b] give [a, b] and {2: "b"}.
        /// </summary>
        private List<string> GetClusterQueueNames(ref Dictionary<int, string> duplicateQueues)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < _gridView.RowCount; i++)
            {
                GridViewTextCell cell = _gridView.Cells[i, _clusterQueueIdx] as GridViewTextCell;
                if (cell != null)
                {
                    if (names.Contains(cell.Text))
                    {
                        duplicateQueues[i] = cell.Text;
                        continue;
                    }
                    names.Add(cell.Text);
                }
            }
            names.Sort();
            return names;
        }
        #endregion

        #region Queues list handlers (Gridview and Menu)

        /// <summary>
        /// Regaining focus paints selected rows with normal colors and re-enables repainting on
        /// focus loss.
        /// </summary>
        private void gridView_GotFocus(object sender, EventArgs args)
        {
            SetSelectedRowsBackColor(false);
            _lostFocusEnabled = true;
        }

        /// <summary>
        /// Skipped on Qt when the focus was lost to the context menu.
        /// </summary>
        private void gridView_LostFocus(object sender, EventArgs args)
        {
            if (_lostFocusEnabled)
            {
                SetSelectedRowsBackColor(true);
            }
        }

        private void delete_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            DeleteSelectedRows();
        }

        /// <summary>
        /// Double-clicking starts editing only on editable text cells that are not already being
        /// edited.
        /// </summary>
        private void gridView_CellMouseDoubleClick(object sender, GridViewCellMouseClickEventArgs args)
        {
            GridViewTextCell cell = args.Cell as GridViewTextCell;
            if (cell == null || cell.ReadOnly || cell.IsEditing)
            {
                return;
            }
            cell.BeginEdit();
        }

        // queues list change event
        private void gridView_AfterCellEdit(object sender, GridViewCellEditEventArgs args)
        {
            // A null value or an edit already cancelled elsewhere is left as the grid decided.
            if (args.Value == null
                || args.CancelEdit)
            {
                return;
            }
            // A false result cancels the edit, so the cell goes back to its previous text. An
            // unchanged value is cancelled too, which avoids marking the proxy changed.
            args.CancelEdit = !AfterCellEdit(args);
        }

        /// <summary>
        /// Edits to the Enabled check box go to AfterCheckBoxCellEdit. Text edits are accepted only
        /// in the RSM-name and cluster-queue columns, and only for tagged, writable cells. An
        /// accepted edit is written straight into the queue configuration before the change is
        /// recorded.
        /// </summary>
        private bool AfterCellEdit(GridViewCellEditEventArgs args)
        {
            GridViewTextCell textCell = args.Cell as GridViewTextCell;
            if (textCell == null)
            {
                return AfterCheckBoxCellEdit(args.Cell as GridViewCheckBoxCell);
            }

            if (textCell.ReadOnly)
                return false;

            string newValue = args.Value as string;
            if (newValue == null)
                return false;

            ConfiguredQueueInformation queue = textCell.Tag as ConfiguredQueueInformation;
            if (queue == null) 
                return false;

            int startCol = textCell.StartColumnIndex;
            if (startCol == _displayNameIdx)
            {
                if (string.IsNullOrWhiteSpace(newValue))
                {
                    ShowLocalizedErrorMessage(Locale.Message.Format("RSM Queue edit rejected. It cannot be blank."));
                    return false;
                }

                if (newValue.Equals(queue.ConfigurationQueue.Name))
                    return false;

                // The generator returns a different name when the value is already taken, so any
                // difference means a clash.
                if (ConfigurationUniqueNameGenerator.GetUniqueReplacementQueueName(newValue) != newValue)
                {
                    ShowLocalizedErrorMessage(Locale.Message.Format("RSM Queue edit rejected. The name '{0}' already exists.  Please ensure it is unique.", newValue));
                    return false;
                }
            
                queue.ConfigurationQueue.Name = newValue;
                MarkDirtyOrAutoSaveIfEmployed();
                return true;
            }

            // Any other text column refuses the edit.
            if (startCol != _clusterQueueIdx)
                return false;

            if (string.IsNullOrWhiteSpace(newValue))
            {
                ShowLocalizedErrorMessage(Locale.Message.Format("Cluster Queue edit rejected. It cannot be blank."));
                return false;
            }
            if (newValue.Equals(queue.ConfigurationQueue.ClusterQueueName))
                return false;

            queue.ConfigurationQueue.ClusterQueueName = newValue;
            MarkDirtyOrAutoSaveIfEmployed();
            return true;
        }

        /// <summary>
        /// Returns true, keeping the check, for untagged cells and other columns. For the Enabled
        /// column it stores the new state and sets the test button to match.
        /// </summary>
        private bool AfterCheckBoxCellEdit(GridViewCheckBoxCell invokingCell)
        {
            ConfiguredQueueInformation queue = invokingCell != null ? invokingCell.Tag as ConfiguredQueueInformation : null;
            if (queue == null)
            {
                return true;
            }

            if (invokingCell.StartColumnIndex != _enabledIdx)
            {
                return true;
            }

            queue.ConfigurationQueue.Enabled = invokingCell.Checked;
            MarkDirtyOrAutoSaveIfEmployed();

            // set testAction cells enabled or disabled according to queue enabled state
            int row = invokingCell.StartRowIndex;
            // The row comes from the edited cell, and the test button is looked up in that same
            // row.
            GridViewButtonCell buttonCell = invokingCell.ParentGridView.Cells[row, _testActionIdx] as GridViewButtonCell;
            if (buttonCell != null)
            {
                // if dirty badge is true, all actions cell should be disable
                bool enabled = !Owner.ClusterProxy.Dirty && queue.ConfigurationQueue.Enabled;
                // The button becomes Submit only for an enabled queue on a clean proxy; otherwise
                // it becomes None.
                SetGridViewTestCell(row, enabled ? TestAction.Submit : TestAction.None);
            }
            // A non-forced refresh, so a queue disabled mid-test is unregistered and its row
            // reset.
            UpdateStatusCells();
            return true;
        }

        /// <summary>
        /// When auto-save is off, markDirty only raises the change notification. When it is on, the
        /// proxy's queues are flagged, the proxy is saved at once, and the form refreshes if
        /// forceRefresh is set.
        /// </summary>
        private void MarkDirtyOrAutoSaveIfEmployed(bool forceRefresh = true, bool markDirty = true)
        {
            if (IsAutoSaveDisabled())
            {
                if (markDirty)
                    OnConfiguredQueueChanged();
                return;
            }


            Owner.ClusterProxy.DirtyQueue = true;
            ClusterConfigurationPropertiesPanel.SaveClusterProxy(Owner.ClusterProxy, Owner.Parent);
            if (forceRefresh) Owner.Parent.RefreshForm();
        }

        /// <summary>
        /// Cached once per process: null until the first check, then fixed.
        /// </summary>
        private static bool? _noAutoSave = null;

        private bool IsAutoSaveDisabled()
        {
            // Auto-save counts as disabled unless RSMUI_ENABLEAUTOSAVE is set to a non-empty
            // value. The variable is read only on the first call.
            return (_noAutoSave ?? (_noAutoSave = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RSMUI_ENABLEAUTOSAVE"))))??false;
        }
        #endregion

        #region Override methods

        /// <summary>
        /// Offers Apply when the owner reports any navigation headers, otherwise Back and Finish.
        /// </summary>
        protected override WizardButtons GetEnabledButtons()
        {
            return Owner.GetNavigationHeaders().Count > 0 ? WizardButtons.Apply : WizardButtons.Back | WizardButtons.Finish;
        }
        #endregion
    }
}
