/*
 * Builds and drives the general page of a cluster configuration: name, submit host and platform,
 * cluster type, type-specific fields, submission arguments, the Linux MPI SSH option and how the
 * client reaches the cluster. The page's text, check box, radio and platform handlers each raise
 * OnClusterConfigurationChanged and then write into Owner.ClusterProxy, which ValidateFields later
 * checks. A few shared panels (cluster definition, extras and two communication panels) are moved
 * into per-cluster-type ClusterInformationPanel parents by UpdateParentPanel whenever the type or
 * host changes. InitializeComponent must build the definition panel first, because the extras
 * label and the parent panel heights depend on it.
 */
#region Using directives

using System;
using System.Collections.Generic;
using Melmedex.UI.Toolkit;
using Drawing = Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.Client;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.UI.Core.Panels;

#endregion Using directives

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
    /// <summary>
    /// Cluster configuration page where the general definitions for the cluster are specified.
    /// </summary>
    internal class ClusterConfigurationGeneralPage : ClusterConfigurationPropertiesPage
    {
        #region Static

        /// <summary>
        /// Indices of the cluster communication group panels used in this UI panel.
        /// </summary>
        private enum ClusterCommunicationPanelIdx
        {
            /// <summary>
            /// None is skipped by CreateCommunicationGroupPanel and left out of the panel count.
            /// The other values double as array slots and as the radio index that starts checked in
            /// each panel.
            /// </summary>
            None = -1,

            /// <summary>
            /// Index for the cluster communication group panel that supports clusters accessible to RSM through its built-in protocol.
            /// </summary>
            DirectCluster = 0,

            /// <summary>
            /// Index for the cluster communication group panel that supports clusters that must be accessed via an external protocol such as SSH.
            /// </summary>
            SshCluster = 1
        };

        /// <summary>
        /// Position of the Linux 64 entry in the platform combo box. Entry 0 is Select... and
        /// Windows 64 is the literal 2 used throughout, so the AddItem order in
        /// InitializePlatformComboBox must stay as it is.
        /// </summary>
        private const int LinuxPlatformIndex = 1;
        /// <summary>
        /// Pixel margin for the padding rows and columns of this page and of
        /// ClusterInformationPanel; it also enters the extras height formula.
        /// </summary>
        private const int Padding = 8;

        /// <summary>
        /// Horizontal index where the panels start.
        /// </summary>
        private const int InitCol = 1;

        /// <summary>
        /// Maps the index chosen by DetermineSubmitHostPlatform to a CommandPlatform and discards
        /// whether the combo box would be editable. Index 0 (Select...) yields Unknown. Used to
        /// compare the shown platform before and after a host change, and to detect Windows in
        /// UpdateCommunicationGroupPanel.
        /// </summary>
        internal static CommandPlatform ShownSubmitHostPlatform(ClusterConfigurationProxy proxy)
        {
            bool ignore;
            switch (DetermineSubmitHostPlatform(proxy, out ignore))
            {
                case LinuxPlatformIndex:
                    return CommandPlatform.Linux64;

                case 2:
                    return CommandPlatform.Windows64;

                default:
                    return CommandPlatform.Unknown;
            }
        }

        #endregion Static


        /// <summary>
        /// Passing InitCol makes InitializeComponent surround the page content with Padding-wide
        /// margin rows and columns.
        /// </summary>
        public ClusterConfigurationGeneralPage(ClusterConfigurationPropertiesPanel owner)
            : base(owner)
        {
            InitializeComponent(InitCol);
        }

        /// <summary>
        /// Disables the whole page when AreFieldsAccessible is false, then re-seats and refreshes
        /// the panels for the selected cluster type.
        /// </summary>
        private void UpdateFields(bool applyPanelVisibility)
        {
            this._pagePanel.Enabled = this.AreFieldsAccessible();
            UpdateParentPanel(applyPanelVisibility);
        }

        public override void UpdateFields()
        {
            this.UpdateFields(true);
        }

        /// <summary>
        /// Checks the proxy, not the controls, in a fixed order: name, uniqueness after a rename,
        /// submit host, type, account when the external protocol is on, custom keyword, SGE PE
        /// names, platform. With exitOnFirstInvalid the list holds at most the first failure;
        /// otherwise every failing message is collected. An empty list means the page is valid, and
        /// callMeBackArg is always null here.
        /// </summary>
        protected override List<string> ValidateFields(out string callMeBackArg, bool onApply = false, bool exitOnFirstInvalid = true)
        {
            callMeBackArg = null;
            List<string> invalidFields = new List<string>();
            // Trimmed so that a name of only spaces counts as blank, and so that the uniqueness
            // check compares the trimmed name.
            string displayName = this.Owner.ClusterProxy.DisplayName.Trim();
            if (string.IsNullOrEmpty(displayName))
            {
                invalidFields.Add(Message.Format("Invalid Cluster Configuration Name. It cannot be blank."));
                if (exitOnFirstInvalid)
                    return invalidFields;
            }
            // Uniqueness is checked only for renamed configurations.
            if (this.Owner.ClusterProxy.ClusterConfigurationInfo.IsRenamed)
            {
                // If the generator proposes a different name than the one typed, the typed name is
                // treated as already used.
                if (ConfigurationUniqueNameGenerator.GetUniqueReplacementConfigurationName(displayName) != displayName)
                {
                    invalidFields.Add(Message.Format("Cluster Configuration Name '{0}' already exists. It has to be unique.", displayName));
                    if (exitOnFirstInvalid)
                        return invalidFields;
                }
            }
            // A blank host is stored as a single space by ProcessMachineNameChange, and
            // IsNullOrWhiteSpace still rejects it here.
            if (string.IsNullOrWhiteSpace(this.Owner.ClusterProxy.SubmitHost))
            {
                invalidFields.Add(Message.Format("Invalid Submit host. Name cannot be blank."));
                if (exitOnFirstInvalid)
                    return invalidFields;
            }
            // Cluster index 0 means no cluster type has been chosen in the cluster type panel.
            if (this.Owner.ClusterProxy.ClusterIndex == 0)
            {
                invalidFields.Add(Message.Format("Invalid Cluster type. It has not been selected."));
                if (exitOnFirstInvalid)
                    return invalidFields;
            }
            // The account name is required only when the SSH communication option is selected.
            if (this.Owner.ClusterProxy.UseExternalProtocol)
            {
                if (string.IsNullOrWhiteSpace(this.Owner.ClusterProxy.RemoteAccount))
                {
                    invalidFields.Add(Message.Format("Invalid Account name. It cannot be blank."));
                    if (exitOnFirstInvalid)
                        return invalidFields;
                }
            }
            if (this.Owner.ClusterProxy.ClusterIndex == ClusterTypes.CUSTOM)
            {
                if (string.IsNullOrWhiteSpace(this.Owner.ClusterProxy.CustomKeyword))
                {
                    invalidFields.Add(Message.Format("Invalid Custom cluster type. It cannot be blank."));
                    if (exitOnFirstInvalid)
                        return invalidFields;
                }
            }
            // Both SGE parallel environment names are required. When all failures are collected,
            // each one is reported separately.
            if (this.Owner.ClusterProxy.ClusterIndex == ClusterTypes.SGE)
            {
                if (string.IsNullOrWhiteSpace(this.Owner.ClusterProxy.SgeSharedMemoryPe))
                {
                    invalidFields.Add(Message.Format("Invalid Shared memory parallel.  It cannot be blank."));
                    if (exitOnFirstInvalid)
                        return invalidFields;
                }
                if (string.IsNullOrWhiteSpace(this.Owner.ClusterProxy.SgeDistributedPe))
                {
                    invalidFields.Add(Message.Format("Invalid Distributed parallel.  It cannot be blank."));
                    if (exitOnFirstInvalid)
                        return invalidFields;
                }
            }
            bool isEnabled;
            // DetermineSubmitHostPlatform returns 0, 1 or 2, so this catches index 0, the
            // Select... entry. Being the last check, it needs no early return.
            if (DetermineSubmitHostPlatform(this.Owner.ClusterProxy, out isEnabled) < 1)
                invalidFields.Add(Message.Format("Invalid Submit host platform. It has not been selected."));
            return invalidFields;
        }

        /// <summary>
        /// Order matters. InitializeClusterDefinitionPanel creates _clusterTypePanel, which
        /// InitializeSubmissionArgumentsAndExtras reads for the label. The two heights they return
        /// size every parent panel. The communication panels must exist before UpdateFields seats
        /// them, and _pagePanel must be assigned before UpdateFields enables it. With iCol equal to
        /// InitCol the page grid is 3 by 3 with Padding margins, so the content cell is row 1,
        /// column 1, where UpdateParentPanel adds the parent panel.
        /// </summary>
        private void InitializeComponent(int iCol)
        {
            Header = "Cluster";
            HelpId = "WB2:wb_rsm_csp_cls";

            int clusterHalfPanelHeight = InitializeClusterDefinitionPanel();
            int submissionAndExtrasHalfPanelHeight = InitializeSubmissionArgumentsAndExtras();

            InitializeCommunicationGroupPanels();
            CreateParentPanels(clusterHalfPanelHeight, submissionAndExtrasHalfPanelHeight);

            this._pagePanel = PagePanel;

            int padding = iCol == InitCol ? Padding : 0;
            if (iCol == InitCol)
                _pagePanel.Columns.Add(TableLayoutSizeType.Constant, padding);
            _pagePanel.Columns.Add(TableLayoutSizeType.FillSize, 100);
            if (iCol == InitCol)
                _pagePanel.Columns.Add(TableLayoutSizeType.Constant, padding);

            if (iCol == InitCol)
                _pagePanel.Rows.Add(TableLayoutSizeType.Constant, Padding);
            _pagePanel.Rows.Add(TableLayoutSizeType.FillSize, 100);
            if (iCol == InitCol)
                _pagePanel.Rows.Add(TableLayoutSizeType.Constant, Padding);

            UpdateFields();
            SetFieldsAccessibility();
        }

        #region Initialize variables

        /// <summary>
        /// Outer grid of the page. Its cell at row 1, column 1 holds the ClusterInformationPanel of
        /// the selected cluster type.
        /// </summary>
        private TableLayoutPanel _pagePanel;
        /// <summary>
        /// Holds the name, submit host, platform and cluster type rows;
        /// UpdateClusterDefinitionPanel moves it into the selected type's parent.
        /// </summary>
        private TableLayoutPanel _clusterDefinitionPanel;
        private Label _displayNameLabel;
        private Label _submitHostLabel;
        private TextBox _displayNameTextBox;
        private TextBox _submitHostTextBox;
        /// <summary>
        /// Items by index: 0 Select..., 1 Linux 64, 2 Windows 64.
        /// </summary>
        private ComboBox _platformComboBox;
        /// <summary>
        /// Row of the definition grid that holds the submit host label, text box and platform combo
        /// box; the cluster type panel sits two rows below it.
        /// </summary>
        private int _submitHostRow;
        private ClusterTypePanel _clusterTypePanel;
        /// <summary>
        /// Submission arguments field plus the Linux MPI SSH check box. It is moved into the bottom
        /// row of the parent panel, which only non-zero cluster types have.
        /// </summary>
        private TableLayoutPanel _extrasPanel;
        private Label _submissionArgumentsLabel;
        private TextBox _submissionArgumentsTextBox;
        private CheckBox _useSshForLinuxMpiCheckBox;
        /// <summary>
        /// Number of communication panels created, None excluded; it bounds the reset loop in
        /// UpdateCommunicationGroupPanel.
        /// </summary>
        private int _communicationNotNoneIdxCount;
        /// <summary>
        /// Communication panels indexed by ClusterCommunicationPanelIdx value, each wrapped with
        /// the shared quick help.
        /// </summary>
        private TableLayoutPanel[] _clusterCommunicationGroupPanels;
        private RadioButtonPanel[] _clusterCommunicationRadioPanels;
        /// <summary>
        /// For each communication panel, the cluster index whose parent panel currently holds it,
        /// or -1 when none does.
        /// </summary>
        private int[] _clusterCommunicationParent;
        /// <summary>
        /// Quick help shared by both communication panels; it must be set before
        /// CreateCommunicationGroupPanel runs.
        /// </summary>
        private string _clusterCommunicationQuickHelpText;

        /// <summary>
        /// Array of panels indexed by cluster type. Several cluster types share one panel.
        /// Each panel holds the input fields specific to the cluster type together with the panel for communication configuration.
        /// </summary>
        private readonly ClusterInformationPanel[] _parentPanels = new ClusterInformationPanel[10];

        /// <summary>
        /// Per cluster index, the identifier of the parent panel that is shown for it.
        /// </summary>
        private readonly int[] _parentPanelToShow = new int[10];

        /// <summary>
        /// Identifier of the parent panel currently shown; -1 means that no panel is parented.
        /// </summary>
        private int _shownParentPanel = -1;

        /// <summary>
        /// Translated tooltip text for ClusterType.Account.
        /// </summary>
        private readonly string _clusterAccountTooltip = Melmedex.Rsm.Utilities.Locale.Message.Format("User account that will be used to access the cluster node.");

        /// <summary>
        /// Cluster index of the parent panel currently holding the cluster definition panel.
        /// </summary>
        private int _clusterDefinitionPanelParent = -1;

        /// <summary>
        /// Last platform index the user picked. Programmatic selections through
        /// SetPlatformComboBoxSelectedIndex don't update it, and the selection handler ignores
        /// events that repeat it. It starts at -1, so any first pick with a valid index passes that
        /// check.
        /// </summary>
        private int _selectedPlatformIndex = -1;

        /// <summary>
        /// Cluster index of the parent panel currently holding the extras panel.
        /// </summary>
        private int _extrasPanelParent = -1;

        /// <summary>
        /// Label text of the submission arguments field for each cluster index 0 to 9, built from
        /// the type's short display name.
        /// </summary>
        private readonly string[] _submissionArgumentsLabelTexts = new string[10];

        /// <summary>
        /// Starting row height in pixels. The initializers only ever raise it to fit measured text,
        /// never lower it.
        /// </summary>
        private int _rowHeight = 28;

        #endregion Instance Fields

        #region Instance Methods

        #region Initialization

        /// <summary>
        /// Create all UI objects for the configuration definition, arguments, and extras panels.
        /// </summary>
        /// <returns>The height of the top half panel of that panel (or both if they are the same size)</returns>
        private int InitializeClusterDefinitionPanel()
        {
            // Both calls return label text lengths in characters, used only to pick which label to
            // measure in pixels.
            int maxDisplayNameWidth = InitializeDisplayName();
            int maxSubmitHostWidth = InitializeSubmitHost();

            // On equal lengths the submit host label is measured.
            Label maxLabel = maxDisplayNameWidth > maxSubmitHostWidth ? _displayNameLabel : _submitHostLabel;
            Drawing.Size maxLabelSize = UiHelper.TextSize(maxLabel.Text, maxLabel.Font, 4);
            int submitHostLabelWidth = maxLabelSize.Width;
            // Example: a label measured 26 pixels high gives 30, which raises _rowHeight from 28
            // to 30.
            int textPlusMarging = maxLabelSize.Height + 4;
            if (this._rowHeight < textPlusMarging)
                this._rowHeight = textPlusMarging;

            // Runs after the label measurement so the combo box can raise _rowHeight further
            // before any row is added.
            int platformComboBoxWidth = InitializePlatformComboBox();

            // The cluster type panel may widen the label column: its LabelWidth replaces the
            // measured width and becomes column 0 of the grid.
            int panelHeight = InitializeClusterTypePanel(ref submitHostLabelWidth);

            TableLayoutPanel clusterDefinitionPanel = new TableLayoutPanel();
            clusterDefinitionPanel.Columns.Add(TableLayoutSizeType.Constant, submitHostLabelWidth);
            clusterDefinitionPanel.Columns.Add(TableLayoutSizeType.FillSize, 100);
            clusterDefinitionPanel.Columns.Add(TableLayoutSizeType.Constant, platformComboBoxWidth);

            // Starts at -1 so the pre-increments place the name on row 0 and the submit host on
            // row 1.
            int currentRow = -1;

            clusterDefinitionPanel.Rows.Add(TableLayoutSizeType.Percentage, this._rowHeight);
            clusterDefinitionPanel.Controls.Add(this._displayNameLabel, ++currentRow, 0);
            // The name box spans the text and platform columns, because the name row has no combo
            // box.
            clusterDefinitionPanel.Controls.Add(this._displayNameTextBox, currentRow, 1, 1, 2);

            clusterDefinitionPanel.Rows.Add(TableLayoutSizeType.Percentage, this._rowHeight);
            this._submitHostRow = ++currentRow;
            clusterDefinitionPanel.Controls.Add(this._submitHostLabel, this._submitHostRow, 0);
            clusterDefinitionPanel.Controls.Add(this._submitHostTextBox, this._submitHostRow, 1);
            clusterDefinitionPanel.Controls.Add(this._platformComboBox, this._submitHostRow, 2);

            // Row 2 is a 4 pixel gap. Row 3, two below the submit host row, holds the cluster type
            // panel across all three columns.
            clusterDefinitionPanel.Rows.Add(TableLayoutSizeType.Constant, 4);
            clusterDefinitionPanel.Rows.Add(TableLayoutSizeType.Constant, panelHeight);
            clusterDefinitionPanel.Controls.Add(this._clusterTypePanel, this._submitHostRow + 2, 0, 1, 3); // Select... ComboBox selector

            clusterDefinitionPanel.Rows.Add(TableLayoutSizeType.FillSize, 100);

            this._clusterDefinitionPanel = clusterDefinitionPanel;
            // Two text rows plus the type panel plus the 4 pixel gap; with _rowHeight 28 and a 60
            // pixel type panel this gives 2 * 28 + 60 + 4 = 120.
            return (currentRow + 1) * this._rowHeight + panelHeight + 4;
        }

        /// <summary>
        /// The ref parameter passes in the measured label width and returns the width the type
        /// panel settles on, so both share one label column. OnClusterTypeChange is handed over as
        /// the callback for type selection.
        /// </summary>
        private int InitializeClusterTypePanel(ref int minLabelWidth)
        {
            string selectText = Message.Format("Select...");
            this._clusterTypePanel = new Panels.ClusterTypePanel(Owner.ClusterProxy, OnClusterTypeChange, selectText, minLabelWidth);
            minLabelWidth = this._clusterTypePanel.LabelWidth;
            return this._clusterTypePanel.PanelSize.Height;
        }

        private void InitializeCommunicationGroupPanels()
        {
            // Both communication panels share this header, these labels, tooltips and quick help.
            // They differ only in which radio starts checked and whether the account text box is
            // attached.
            string header = Message.Format("How does the client communicate with the cluster?");
            string[] radioLabels = { Message.Format("Able to directly submit and monitor cluster jobs"),
                    Message.Format("Uses non-RSM communication to a remote cluster node (e.g. SSH)") };
            string[] tooltips = { Message.Format("The client will use RSM's built-in protocol to communicate with cluster submission host when it is needed."),
                    Message.Format("The use of an external communication mechanism (e.g. SSH) is needed.") };
            string[] quickHelpParagraphs = { Message.Format(
                "The client will use RSM's built-in protocol to communicate with cluster submission host when it is needed. " +
                "If files need to be transfered, you can choose the options from File Management tab, " +
                "and RSM will attempt to either use OS copy if it can find and access a network share of the Shared Cluster Directory, " +
                "or use internal TCP streaming transfer."),
                Message.Format("When a job from Windows client is submitted to a remote Linux cluster, " +
                "an external communication mechanism (e.g. SSH) is used to communicate with the cluster submission host for job submission and monitoring.") };
            // Must be assigned before the loop below, because CreateCommunicationGroupPanel reads
            // it.
            _clusterCommunicationQuickHelpText = QuickHelp.CreateHelpParagraphs(radioLabels, quickHelpParagraphs, 2);

            Array communicationPanelIndices = Enum.GetValues(typeof(ClusterCommunicationPanelIdx));
            // One communication group panel per index, excluding None.
            int communicationPanelCount = communicationPanelIndices.Length - 1;
            this._clusterCommunicationGroupPanels = new TableLayoutPanel[communicationPanelCount];
            this._clusterCommunicationRadioPanels = new RadioButtonPanel[communicationPanelCount];
            this._clusterCommunicationParent = new int[communicationPanelCount];

            // Iterates all enum values including None, which CreateCommunicationGroupPanel
            // ignores.
            foreach (ClusterCommunicationPanelIdx clusterCommunicationPanelIdx in communicationPanelIndices)
            {
                CreateCommunicationGroupPanel(clusterCommunicationPanelIdx, header, radioLabels, tooltips);
            }
        }

        /// <summary>
        /// Returns the label length in characters, not pixels.
        /// </summary>
        private int InitializeDisplayName()
        {
            this._displayNameLabel = new Label(Message.Format("Name"))
            {
                Alignment = Alignment.MiddleLeft,
                ToolTipText = Message.Format("The unique name for the Cluster shown in the Clusters tree view.")
            };

            // Starts from the stored name. Reserved configurations get a disabled box with no
            // tooltip and no change handler, so their name can't be edited here.
            this._displayNameTextBox = new TextBox(this.Owner.ClusterProxy.DisplayName);
            if (this.Owner.ClusterProxy.ClusterConfigurationInfo.IsReserved)
            {
                // Cannot change name of predefined configs, so skip check for uniqueness
                this._displayNameTextBox.Enabled = false;
            }
            else
            {
                this._displayNameTextBox.ToolTipText = this._displayNameLabel.ToolTipText;
                this._displayNameTextBox.TextChanged += displayNameTextBox_TextChanged;
            }
            return this._displayNameLabel.Text.Length;
        }

        private void displayNameTextBox_TextChanged(object sender, TextBoxTextChangedEventArgs args)
        {
            ProcessDisplayNameChange(args.Text);
        }

        /// <summary>
        /// Stores the raw text; trimming happens only when ValidateFields reads it.
        /// </summary>
        private void ProcessDisplayNameChange(string newName)
        {
            OnClusterConfigurationChanged();
            this.Owner.ClusterProxy.DisplayName = newName;
        }

        /// <summary>
        /// Mirrors InitializeDisplayName: returns the label's character count and leaves reserved
        /// configurations read-only.
        /// </summary>
        private int InitializeSubmitHost()
        {
            _submitHostLabel = new Label(Message.Format("Submit host"))
            {
                Alignment = Alignment.MiddleLeft,
                ToolTipText = Message.Format("Hostname or IP address of the cluster. Examples: comp1, comp1.win.example, 192.168.0.123.")
            };

            this._submitHostTextBox = new TextBox(this.Owner.ClusterProxy.SubmitHost);
            if (this.Owner.ClusterProxy.ClusterConfigurationInfo.IsReserved)
            {
                // Cannot change the submit host of predefined configs
                this._submitHostTextBox.Enabled = false;
            }
            else
            {
                this._submitHostTextBox.ToolTipText = this._submitHostLabel.ToolTipText;
                this._submitHostTextBox.TextChanged += machineNameTextBox_TextChanged;
            }
            return this._submitHostLabel.Text.Length;
        }

        private void machineNameTextBox_TextChanged(object sender, TextBoxTextChangedEventArgs args)
        {
            ProcessMachineNameChange(args.Text);
        }

        /// <summary>
        /// Records the localhost status, the local machine status and the shown platform before the
        /// change, so the communication panel is rebuilt only when one of them differs afterwards.
        /// skipLocalMachineHeavyCheck defaults to true and the text handler passes only the name,
        /// so typed hosts are stored directly.
        /// </summary>
        private void ProcessMachineNameChange(string newName, bool skipLocalMachineHeavyCheck = true)
        {
            OnClusterConfigurationChanged();
            bool wasSubmitHostLocalMachine = this.Owner.ClusterProxy.IsSubmitHostLocalMachine;
            CommandPlatform wasSubmitHostPlatform = ShownSubmitHostPlatform(this.Owner.ClusterProxy);
            // Read from the stored host before it is replaced; a previously blank host is the
            // single space.
            bool wasSubmitHostLocalHost = NetworkUtilities.IsLocalhost(this.Owner.ClusterProxy.SubmitHost);
            bool isLocalHost = false;

            if (string.IsNullOrWhiteSpace(newName))
            {
                // A blank entry is stored as a single space and loses local machine status;
                // ValidateFields still reports it as blank.
                this.Owner.ClusterProxy.SubmitHost = " ";
                this.Owner.ClusterProxy.IsSubmitHostLocalMachine = false;
            }
            else
            {
                newName = newName.Trim();
                isLocalHost = NetworkUtilities.IsLocalhost(newName);
                // A localhost name never counts as the local machine, so
                // DetermineSubmitHostPlatform's OS branch applies only to the machine's real name.
                // Example: localhost gives isLocalHost true and IsSubmitHostLocalMachine false.
                this.Owner.ClusterProxy.IsSubmitHostLocalMachine = !isLocalHost && ClusterConfigurationPropertiesPanel.IsLocalMachine(newName);
                // The proxy's checking setter is used only when the heavy check is requested and
                // the quick test did not already find the local machine.
                if (skipLocalMachineHeavyCheck || this.Owner.ClusterProxy.IsSubmitHostLocalMachine)
                    this.Owner.ClusterProxy.SubmitHost = newName;
                else
                    this.Owner.ClusterProxy.SetSubmitHostWithLocalMachineCheck(newName);
            }
            // Recomputes the shown platform from the new host before the comparison below reads
            // it.
            UpdateSubmitHostPlatform();

            // Example: changing localhost to a remote name flips isLocalHost, so
            // UpdateCommunicationGroupPanel runs and may re-enable the direct panel's second
            // radio.
            if (wasSubmitHostLocalHost != isLocalHost
                    || wasSubmitHostLocalMachine != this.Owner.ClusterProxy.IsSubmitHostLocalMachine
                    || wasSubmitHostPlatform != ClusterConfigurationGeneralPage.ShownSubmitHostPlatform(
                        this.Owner.ClusterProxy))
                UpdateCommunicationGroupPanel(this._clusterTypePanel.SelectedClusterTypeIndex);

            // The localhost quick help is shown only when the new name is localhost.
            if (!isLocalHost)
                return;

            string msg = Message.Format("<b>Information specific to \"localhost\":</b><BR>");
            msg += Message.Format("Entering localhost indicates that the machine on which this configuration resides will be the submit host. " +
                "If the configuration resides on multiple machines, each of those machines will be a submit host.");
            ShowGenericQuickHelp(msg);
        }

        /// <summary>
        /// The entry order fixes the indices used elsewhere. selectText is reused to track the
        /// longest entry by character count, and the combo box width is measured from it.
        /// </summary>
        private int InitializePlatformComboBox()
        {
            this._platformComboBox = new ComboBox();

            string selectText = Message.Format("Select...");
            _platformComboBox.AddItem(selectText);
            string textVersion = Message.Format("Linux 64");
            if (selectText.Length < textVersion.Length)
                selectText = textVersion;
            _platformComboBox.AddItem(textVersion);
            textVersion = Message.Format("Windows 64");
            if (selectText.Length < textVersion.Length)
                selectText = textVersion;
            _platformComboBox.AddItem(textVersion);
            // The initial selection comes from the stored platform; UpdateSubmitHostPlatform
            // replaces it once a non-zero cluster type is handled by UpdateParentPanel.
            _platformComboBox.SelectedIndex = GetSelectedIndexForPlatformBoxFromUiProxy(this.Owner.ClusterProxy);

            // Subscribed after the initial selection, so setting that selection does not mark the
            // configuration changed.
            _platformComboBox.SelectionChanged += this.platformComboBox_SelectionChanged;

            Drawing.SizeF sizeComboBox = Drawing.Graphics.MeasureStringWithNonspecificGraphics(selectText, this._platformComboBox.Font);
            // Example: text measuring 80 by 15 pixels gives width 112 and a row need of 23, which
            // leaves the default row height of 28 unchanged.
            int width = (int)sizeComboBox.Width + 32; // taking out the width of the dropdown arrow: select drop-down combobox
            int textPlusBorder = (int)sizeComboBox.Height + 8; // border around the text
            if (this._rowHeight < textPlusBorder)
                this._rowHeight = textPlusBorder;
            return width;
        }

        private void platformComboBox_SelectionChanged(object sender, ComboBoxSelectionChangedEventArgs args)
        {
            // Ignores events from senders that are not a ComboBox, events whose index no longer
            // matches the current selection, and repeats of the last user pick.
            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null || comboBox.SelectedIndex != args.Index ||
                this._selectedPlatformIndex == args.Index)
                return;

            this._selectedPlatformIndex = args.Index;
            SetRemotePlatformFromSelectedIndex();
        }

        /// <summary>
        /// Extract from a UI proxy which index to hilight in the Remote Platform combo box.
        /// </summary>
        /// <param name="proxy">The UI proxy from the configuration's definition</param>
        /// <returns>0 if unknown or not in standard set</returns>
        private static int GetSelectedIndexForPlatformBoxFromUiProxy(Common.ClusterConfig.ClusterConfigurationProxy proxy)
        {
            // Unlike GetSuggestedPlatformComboBoxSelectedIndex it never returns a negative index,
            // which keeps DetermineSubmitHostPlatform's fallback within the combo box range.
            switch (proxy.SubmitHostPlatform)
            {
                case CommandPlatform.Linux64:
                    return LinuxPlatformIndex;

                case CommandPlatform.Windows64:
                    return 2;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Set the UI proxy for the cluster configuration from the index to hilight in the Remote Platform combo box.
        /// </summary>
        private void SetRemotePlatformFromSelectedIndex()
        {
            // Any entry past Linux is stored as Windows 64 and Select... as Unknown. The
            // communication panel is refreshed because a Windows host forces the direct option.
            OnClusterConfigurationChanged();

            if (this._platformComboBox.SelectedIndex == LinuxPlatformIndex)
                this.Owner.ClusterProxy.SubmitHostPlatform = CommandPlatform.Linux64;
            else if (this._platformComboBox.SelectedIndex > LinuxPlatformIndex)
                this.Owner.ClusterProxy.SubmitHostPlatform = CommandPlatform.Windows64;
            else
                this.Owner.ClusterProxy.SubmitHostPlatform = CommandPlatform.Unknown;

            UpdateCommunicationGroupPanel(this._clusterTypePanel.SelectedClusterTypeIndex);
        }

        private void SetPlatformComboBoxSelectedIndex(int selectedIndex)
        {
            // Detaches the user handler around the assignment so a programmatic change neither
            // marks the configuration changed nor writes the platform back to the proxy.
            this._platformComboBox.SelectionChanged -= platformComboBox_SelectionChanged;
            this._platformComboBox.SelectedIndex = selectedIndex;
            this._platformComboBox.SelectionChanged += platformComboBox_SelectionChanged;
        }

        /// <summary>
        /// Determine the indexed platform option to display based on the type of cluster.
        /// </summary>
        /// <param name="clusterIndex">Cluster type from the cluster configuration the user is editing</param>
        /// <returns>index to display, or negative if unknown</returns>
        private static int GetSuggestedPlatformComboBoxSelectedIndex(int clusterIndex)
        {
            // A negative result means the cluster type has no fixed platform, which
            // DetermineSubmitHostPlatform treats as leaving the choice to the user.
            switch (ClusterConfigurationProxy.SuggestSubmitHostPlatform(clusterIndex))
            {
                case CommandPlatform.Linux64:
                    return LinuxPlatformIndex;

                case CommandPlatform.Windows64:
                    return 2;

                default:
                    return -1;
            }
        }

        /// <summary>
        /// Determine which remote platform option should be shown in the combo box based on the situation.
        /// </summary>
        /// <param name="proxy">configuration definition being edited by the client</param>
        /// <param name="enabled">output: whether the user should be allowed to change the platform selection (their choice)</param>
        /// <returns>platform to display</returns>
        private static int DetermineSubmitHostPlatform(ClusterConfigurationProxy proxy, out bool enabled)
        {
            // Precedence: a submit host named as this machine, but not localhost, follows the
            // running OS; otherwise HPC means Windows, an external protocol means Linux, then
            // comes the cluster type's suggestion. Only when none applies does the stored platform
            // show, with enabled set true. Example: a type with no suggestion and a stored
            // Windows64 platform gives 2 with enabled true.
            enabled = false;
            if (!NetworkUtilities.IsLocalhost(proxy.SubmitHost) && proxy.IsSubmitHostLocalMachine)
            {
                // Environment.OSVersion.Platform is Unix when the client runs on Linux, giving
                // index 1; any other value gives Windows 64.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    return LinuxPlatformIndex;
                else
                    return 2;
            }
            else
            {
                if (proxy.ClusterIndex == ClusterTypes.HPC)
                    return 2;
                else if (proxy.UseExternalProtocol)
                    // an external protocol implies a Linux submit host
                    return LinuxPlatformIndex;
                else
                {
                    // This fallback is the only path that enables the combo box; every fixed case
                    // leaves enabled false.
                    int result = GetSuggestedPlatformComboBoxSelectedIndex(proxy.ClusterIndex);
                    if (result < 0)
                    {
                        result = GetSelectedIndexForPlatformBoxFromUiProxy(proxy);
                        enabled = true;
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Determine which remote platform option should be shown in the combo box.
        /// </summary>
        private void UpdateSubmitHostPlatform()
        {
            // Sets the selection without firing the user handler, so the proxy's stored platform
            // is left as it was while the display follows the derived value.
            bool enabled;
            SetPlatformComboBoxSelectedIndex(ClusterConfigurationGeneralPage.DetermineSubmitHostPlatform(this.Owner.ClusterProxy, out enabled));
            this._platformComboBox.Enabled = enabled;
        }

        /// <summary>
        /// Create one communication group panel for clusters with a specified index.
        /// </summary>
        /// <param name="clusterCommunicationPanelIdx">Index of the panel to create</param>
        /// <param name="header">GroupBox or LabeledSeparatorPanel heading label</param>
        /// <param name="radioLabels">label of the communication option for each radio button</param>
        /// <param name="radioTooltips">tooltip for each communication option</param>
        private void CreateCommunicationGroupPanel(
            ClusterCommunicationPanelIdx clusterCommunicationPanelIdx,
            string header,
            string[] radioLabels,
            string[] radioTooltips)
        {
            // None has no panel.
            if (clusterCommunicationPanelIdx == ClusterCommunicationPanelIdx.None)
                return;

            // The enum value doubles as the slot in the three communication arrays.
            int idx = (int)clusterCommunicationPanelIdx;

            // special behavior for SSH Cluster radio panel
            bool forSsh = clusterCommunicationPanelIdx == ClusterCommunicationPanelIdx.SshCluster;

            // The SSH variant starts with radio 1 checked and carries the account text box; the
            // direct variant starts with radio 0.
            RadioButtonPanel radioButtonPanel = InitializeRadioPanel(header, radioLabels, radioTooltips, forSsh);
            this._clusterCommunicationRadioPanels[idx] = radioButtonPanel;
            // -1 records that no parent panel holds it yet, so the first
            // UpdateCommunicationGroupPanel call that selects it seats it.
            this._clusterCommunicationParent[idx] = -1;
            ++this._communicationNotNoneIdxCount;

            VerticalAlignment quickHelpAlignment = VerticalAlignment.Top;
            // Group box style centers the quick help vertically; separator style aligns it to the
            // top.
            if (ClusterConfigurationPropertiesPanel.UseRadioGroupBox)
            {
                quickHelpAlignment = VerticalAlignment.Middle;
            }
            TableLayoutPanel wrappedRadioGroup = UiHelper.CreateWrappingQuickHelpPanel(radioButtonPanel.RadioControl, radioButtonPanel.RadioPanelSize, _clusterCommunicationQuickHelpText, quickHelpAlignment);

            wrappedRadioGroup.Rows.Add(TableLayoutSizeType.FillSize, 100);

            this._clusterCommunicationGroupPanels[idx] = wrappedRadioGroup;
        }

        /// <summary>
        /// Create pages to be shown, one for each type of cluster. Each consists of outer panel holding the variable part.
        /// </summary>
        /// <param name="topHeight">Height of the top half panel overall</param>
        /// <param name="bottomHeight">Height of the bottom half panel overall</param>
        private void CreateParentPanels(int topHeight, int bottomHeight)
        {
            // Indices 0, SGE and CUSTOM each get their own ClusterInformationPanel with their
            // index as id, because CreateClusterControl lays those types out differently. Every
            // other index up to 9 shares one panel built with type id 2 and recorded as id 2 in
            // _parentPanelToShow, so switching among those types keeps the same panel shown.
            ClusterInformationPanel localpanel = new ClusterInformationPanel(this, 2, topHeight, bottomHeight, this._rowHeight);
            for (int idx = 0; idx < 10; ++idx)
            {
                switch (idx)
                {
                    case 0:
                    case ClusterTypes.SGE:
                    case ClusterTypes.CUSTOM:
                        this._parentPanels[idx] = new ClusterInformationPanel(this, idx, topHeight, bottomHeight, this._rowHeight);
                        this._parentPanelToShow[idx] = idx;
                        break;
                    default:
                        this._parentPanels[idx] = localpanel;
                        this._parentPanelToShow[idx] = 2;
                        break;
                }
            }
        }

        /// <summary>
        /// Must run after InitializeClusterDefinitionPanel, because the label's starting text is
        /// read from _clusterTypePanel.
        /// </summary>
        private int InitializeSubmissionArgumentsAndExtras()
        {
            // The format is only marked here; Message.Format below fills in each type's short
            // name.
            string submissionArgsFormatText = Message.MarkAsTranslatable("{0} Job submission arguments (optional)");
            int longestLabelIdx = 0;
            int longestLabelWidth = 0;

            // Determine the labels for job submission arguments.
            for (int idx = 0; idx < 10; ++idx)
            {
                this._submissionArgumentsLabelTexts[idx] = Message.Format(submissionArgsFormatText,
                    Common.ClusterTypes.ShortDisplayName(idx));
                // The longest text by character count wins, and ties keep the lower index. The
                // label column is sized from that text, so one fixed width serves every cluster
                // type's label.
                int chars = this._submissionArgumentsLabelTexts[idx].Length;
                if (longestLabelWidth < chars)
                {
                    longestLabelWidth = chars;
                    longestLabelIdx = idx;
                }
            }

            _submissionArgumentsLabel = new Label(this._submissionArgumentsLabelTexts[this._clusterTypePanel.SelectedClusterTypeIndex])
            {
                Alignment = Alignment.MiddleLeft,
                ToolTipText = Message.Format("Additional arguments added to the job submission command line. See the documentation for your job scheduler for allowable entries.")
            };
            Drawing.Size labelSize = UiHelper.TextSize(this._submissionArgumentsLabelTexts[longestLabelIdx],
                this._submissionArgumentsLabel.Font, 4);
            // The measured label height may raise _rowHeight after the definition grid already
            // used it.
            if (this._rowHeight < labelSize.Height)
                this._rowHeight = labelSize.Height;

            this._submissionArgumentsTextBox = new TextBox(this.Owner.ClusterProxy.NativeSubmitOptions)
            {
                ToolTipText = this._submissionArgumentsLabel.ToolTipText
            };
            this._submissionArgumentsTextBox.TextChanged += submissionArgumentsTextBox_TextChanged;

            // Creates _useSshForLinuxMpiCheckBox, which the grid below places.
            InitializeUseSshForLinuxMpi();

            this._extrasPanel = new TableLayoutPanel();
            this._extrasPanel.Columns.Add(TableLayoutSizeType.Constant, labelSize.Width);
            this._extrasPanel.Columns.Add(TableLayoutSizeType.FillSize, 100);

            // Rows: 0 holds the arguments label and box, 1 is a 16 pixel gap, 2 holds the SSH
            // check box spanning both columns, then comes a fill row.
            this._extrasPanel.Rows.Add(TableLayoutSizeType.Percentage, this._rowHeight);
            this._extrasPanel.Controls.Add(this._submissionArgumentsLabel, 0, 0);
            this._extrasPanel.Controls.Add(this._submissionArgumentsTextBox, 0, 1);

            this._extrasPanel.Rows.Add(TableLayoutSizeType.Constant, 16);
            this._extrasPanel.Rows.Add(TableLayoutSizeType.Percentage, this._rowHeight);
            this._extrasPanel.Controls.Add(this._useSshForLinuxMpiCheckBox, 2, 0, 1, 2);

            // Example: with _rowHeight 28 the reported height is 2 * (28 + 8) + 8 = 80.
            this._extrasPanel.Rows.Add(TableLayoutSizeType.FillSize, 100);
            // total height of extras panel
            return 2 * (this._rowHeight + Padding) + Padding;
        }

        private void submissionArgumentsTextBox_TextChanged(object sender, TextBoxTextChangedEventArgs args)
        {
            // Stores the text as typed, without trimming or validation.
            OnClusterConfigurationChanged();
            this.Owner.ClusterProxy.NativeSubmitOptions = args.Text;
        }

        /// <summary>
        /// Update the UI that sets up how the client should communicate to the remote cluster submission node.
        /// </summary>
        private void UpdateRadioPanel()
        {
            // Called after UseExternalProtocol flips. If the panel for the new mode already sits
            // in the selected type's parent, only the platform is refreshed. Otherwise the radio
            // whose index equals the enum value is checked, so the incoming panel shows the user's
            // choice, and UpdateFields seats it through UpdateParentPanel.
            ClusterCommunicationPanelIdx communicationPanelIndex = Owner.ClusterProxy.UseExternalProtocol ? ClusterCommunicationPanelIdx.SshCluster : ClusterCommunicationPanelIdx.DirectCluster;
            int tableLayoutIndex = (int)communicationPanelIndex;
            if (this._clusterCommunicationParent[tableLayoutIndex] == this._clusterTypePanel.SelectedClusterTypeIndex)
            {
                UpdateSubmitHostPlatform();
                return;
            }
            this._clusterCommunicationRadioPanels[tableLayoutIndex].SetRadioButtonChecked(tableLayoutIndex);
            UpdateFields();
        }

        /// <summary>
        /// Create one radio button panel showing options.
        /// </summary>
        /// <param name="header">GroupBox or LabeledSeparatorPanel heading label</param>
        /// <param name="radioLabels">label of the communication option for each radio button</param>
        /// <param name="radioTooltips">tooltip for each communication option</param>
        /// <param name="forSsh">Whether this radio button panel should have proxy text box for SSH Account name</param>
        /// <returns></returns>
        private RadioButtonPanel InitializeRadioPanel(string header, string[] radioLabels,
            string[] radioTooltips, bool forSsh = false)
        {
            // For the SSH variant, the account box's label size is passed keyed by radio index 1
            // and the box is attached to that radio after construction. Both variants report
            // toggles to sshRadioPanel_Toggled.
            Dictionary<int, Drawing.Size> additionalControlLabelWidthAndHeights = null;
            TextBoxPanel textBoxPanel = null;
            if (forSsh)
            {
                textBoxPanel = CreateAccountTextBoxPanel();
                additionalControlLabelWidthAndHeights = new Dictionary<int, Drawing.Size>();
                additionalControlLabelWidthAndHeights[1] =
                    textBoxPanel.LabelSize;
            }

            var radioButtonPanel = ClusterConfigurationPropertiesPanel.UseRadioGroupBox ?
                new RadioButtonPanel(new GroupBox(header), radioLabels,
                    this.sshRadioPanel_Toggled, additionalControlLabelWidthAndHeights) :
                new RadioButtonPanel(header, radioLabels, this.sshRadioPanel_Toggled,
                    additionalControlLabelWidthAndHeights);
            // Direct starts with radio 0 and SSH with radio 1, so each panel's checked radio
            // matches the mode it stands for.
            radioButtonPanel.SetRadioButtonChecked(forSsh ? 1 : 0);

            if (radioTooltips != null)
                radioButtonPanel.SetRadioPanelTooltips(radioTooltips);

            if (forSsh)
                radioButtonPanel.SetExtraControl(
                    1, textBoxPanel.Panel);
            return radioButtonPanel;
        }

        private void sshRadioPanel_Toggled(int radioButtonIndex)
        {
            // Radio 1 in either panel means the external protocol. A repeat of the current mode
            // returns without marking a change; a real switch stores it and lets UpdateRadioPanel
            // swap the panels.
            bool useExternalProtocol = radioButtonIndex == 1;
            if (this.Owner.ClusterProxy.UseExternalProtocol == useExternalProtocol)
                return;
            OnClusterConfigurationChanged();
            this.Owner.ClusterProxy.UseExternalProtocol = useExternalProtocol;

            UpdateRadioPanel();
        }

        private TextBoxPanel CreateAccountTextBoxPanel()
        {
            // The account box starts from the stored remote account, and RemoteAccountTextChanged
            // writes edits back.
            var textBoxPanel = new TextBoxPanel(
                Message.Format("Account name"), null, this.RemoteAccountTextChanged,
                true);
            textBoxPanel.SetTextBoxText(this.Owner.ClusterProxy.RemoteAccount);
            textBoxPanel.SetTextBoxTooltip(this._clusterAccountTooltip);
            return textBoxPanel;
        }

        private string RemoteAccountTextChanged(string text)
        {
            // Stores the text untrimmed; ValidateFields rejects it only when blank or whitespace
            // while the external protocol is on.
            OnClusterConfigurationChanged();
            this.Owner.ClusterProxy.RemoteAccount = text;
            return text;
        }

        #endregion Initialization

        private void OnClusterTypeChange()
        {
            // Raised by the cluster type panel. It re-seats the shared panels into the new type's
            // parent panel.
            OnClusterConfigurationChanged();
            UpdateParentPanel(true);
        }

        #region Update fields for different type of cluster

        private void UpdateParentPanel(bool applyPanelVisibility)
        {
            // The parent panel is added to the page only when its id differs from the shown one,
            // so moving between types that share the id 2 panel leaves it in place. The definition
            // panel is re-seated first; type 0 stops there, leaving extras, platform and
            // communication untouched. Example: switching from 0 to SGE changes _shownParentPanel
            // from 0 to SGE's id and adds the SGE panel.
            int clusterIndex = this._clusterTypePanel.SelectedClusterTypeIndex;
            ClusterInformationPanel clusterInformationPanel = this._parentPanels[
                clusterIndex];
            if (this._shownParentPanel != this._parentPanelToShow[clusterIndex])
            {
                _shownParentPanel = this._parentPanelToShow[clusterIndex];
                this._pagePanel.Controls.Add(clusterInformationPanel, 1,
                    1);
            }

            UpdateClusterDefinitionPanel(clusterIndex);
            if (clusterIndex == 0)
                return;

            UpdateExtrasPanel(clusterIndex);
            UpdateSubmitHostPlatform();
            UpdateCommunicationGroupPanel(clusterIndex);
        }

        /// <summary>
        /// Picks the panel for the proxy's mode, but a localhost or shown Windows64 host forces the
        /// direct panel with radio 0 checked and radio 1 disabled. The chosen panel is added at row
        /// 3, column 1 of the type's parent only when its recorded parent differs. All records are
        /// reset first, so at most one panel claims a parent. Parents are recorded by cluster
        /// index, so switching between two types that share a parent panel re-adds it.
        /// </summary>
        private void UpdateCommunicationGroupPanel(int selectedClusterTypeIndex)
        {
            // localhost or a Windows submit host means RSM protocol
            ClusterCommunicationPanelIdx communicationPanelIndex =
                Owner.ClusterProxy.UseExternalProtocol ?
                ClusterCommunicationPanelIdx.SshCluster :
                ClusterCommunicationPanelIdx.DirectCluster;

            if (NetworkUtilities.IsLocalhost(this.Owner.ClusterProxy.SubmitHost) ||
                    CommandPlatform.Windows64 == ShownSubmitHostPlatform(this.Owner.ClusterProxy))
            {
                communicationPanelIndex =
                    ClusterCommunicationPanelIdx.DirectCluster;
                // only the direct option is available
                this._clusterCommunicationRadioPanels[(int)ClusterCommunicationPanelIdx.DirectCluster].
                    SetRadioButtonChecked(0);
                this._clusterCommunicationRadioPanels[(int)ClusterCommunicationPanelIdx.DirectCluster].
                    GetRadioButton(1).Enabled = false;
            }
            else
                this._clusterCommunicationRadioPanels[(int)ClusterCommunicationPanelIdx.DirectCluster].
                    GetRadioButton(1).Enabled = true;

            int tableLayoutIndex = (int)communicationPanelIndex;

            if (this._clusterCommunicationParent[tableLayoutIndex] == selectedClusterTypeIndex)
                return;

            for (int idx = 0; idx < this._communicationNotNoneIdxCount; ++idx)
                this._clusterCommunicationParent[idx] = -1;

            this._clusterCommunicationParent[tableLayoutIndex] = selectedClusterTypeIndex;
            this._parentPanels[selectedClusterTypeIndex].Controls.Add(
                this._clusterCommunicationGroupPanels[tableLayoutIndex],
                3,
                1);
        }

        private void UpdateClusterDefinitionPanel(int selectedClusterTypeIndex)
        {
            // Placed in the topHeight row of the parent's ClusterInfoPanel. The parent is tracked
            // by cluster index, as the communication panels are.
            if (this._clusterDefinitionPanelParent != selectedClusterTypeIndex)
            {
                this._clusterDefinitionPanelParent = selectedClusterTypeIndex;
                this._parentPanels[selectedClusterTypeIndex].ClusterInfoPanel.Controls.Add(
                    this._clusterDefinitionPanel, 1,
                    1);
            }
        }

        private void UpdateExtrasPanel(int selectedClusterTypeIndex)
        {
            // Placed in row 4, the bottomHeight row, which only non-zero types have. The label
            // text is updated on every call, even when the panel stays where it is.
            if (this._extrasPanelParent != selectedClusterTypeIndex)
            {
                this._extrasPanelParent = selectedClusterTypeIndex;
                this._parentPanels[selectedClusterTypeIndex].ClusterInfoPanel.Controls.Add(
                    this._extrasPanel, 4,
                    1);
            }
            SetSubmissionArgumentsLabel(selectedClusterTypeIndex);
        }

        private void SetSubmissionArgumentsLabel(int selectedClusterTypeIndex)
        {
            this._submissionArgumentsLabel.Text = this._submissionArgumentsLabelTexts[selectedClusterTypeIndex];
        }

        #endregion Update fields for different type of cluster

        private void InitializeUseSshForLinuxMpi()
        {
            _useSshForLinuxMpiCheckBox = new CheckBox(Message.Format("Use SSH protocol for inter and intra-node communication (Linux only)"));
            this._useSshForLinuxMpiCheckBox.ToolTipText = Message.Format("Turn this option on to have RSM and the Solvers use SSH, instead of RSH, for communication on Linux.");
            // Takes its initial state from the proxy, and the handler is subscribed afterwards so
            // setting it doesn't mark a change.
            _useSshForLinuxMpiCheckBox.IsChecked = this.Owner.ClusterProxy.UseSshForLinuxMpi;
            _useSshForLinuxMpiCheckBox.CheckStateChanged += this.useSSHForLinuxMPICheckBox_CheckStateChanged;
        }

        private void useSSHForLinuxMPICheckBox_CheckStateChanged(object sender, Melmedex.UI.Toolkit.EventArgs e)
        {
            OnClusterConfigurationChanged();
            this.Owner.ClusterProxy.UseSshForLinuxMpi = _useSshForLinuxMpiCheckBox.IsChecked;
        }

        protected override WizardButtons GetEnabledButtons()
        {
            // Apply when the owner already has navigation headers, Next otherwise.
            return Owner.GetNavigationHeaders().Count > 0 ? WizardButtons.Apply: WizardButtons.Next;
        }

        #endregion Instance Methods

        /// <summary>
        /// Groups one selection group and one information panel for display.
        /// </summary>
        private class ClusterInformationPanel : TableLayoutPanel
        {
            /// <summary>
            /// Built once in the static constructor and shared by every instance.
            /// </summary>
            private static readonly string QuickHelpText;

            /// <summary>
            /// Gives the type-specific text boxes access to Owner.ClusterProxy and
            /// OnClusterConfigurationChanged.
            /// </summary>
            private readonly ClusterConfigurationGeneralPage _clusterPage;

            /// <summary>
            /// Outermost control built by CreateClusterControl: the bare grid or its group box,
            /// wrapped in the quick help panel.
            /// </summary>
            private Control _clusterControl;

            static ClusterInformationPanel()
            {
                string[] quickHelpParagraphs = { Message.Format("Tell RSM about the cluster to which it will submit jobs, most importantly:"),
                    Message.Format("<b>Submit host:</b> The machine name of the cluster submission host. <BR>" +
                    "If this machine will serve as the cluster submission host, enter 'localhost' if this is the only machine on which this configuration will reside. If this configuration will be shared out to other RSM client machines, enter this machine's full domain name instead (e.g. mymachine.company.com)."),
                    Message.Format("<b>Cluster type:</b> The scheduling system used to submit jobs to the cluster. " +
                    "ARC (MELMEDEX RSM Cluster) is a new scheduling system that you can use in lieu of a third-party job scheduler."),
                    Message.Format("<b>Job submission arguments:</b> Scheduler-specific arguments to be added to the job submission command line of the job scheduler."),
                    Message.Format("<b>Use SSH protocol for inter and intra-node communication (Linux only):</b> When using solvers for parallel computing in a Linux cluster, this indicates that cluster nodes use the SSH protocol to communicate with each other. If disabled, this indicates that RSH is used.") };

                string quickHelpIntro = QuickHelp.GetImagePlusTextInsert("RSM-Tip-16x16",
                    Message.Format("Cluster Configuration"));
                // Only the first heading slot is filled, with the tip icon and title; the other
                // four stay null while all five paragraphs are passed.
                string[] helpParagraphs = new string[5];
                helpParagraphs[0] = quickHelpIntro;

                QuickHelpText = QuickHelp.CreateHelpParagraphs(helpParagraphs, quickHelpParagraphs, 5);
            }

            public TableLayoutPanel ClusterInfoPanel
            {
                get;
                private set;
            }

            public ClusterInformationPanel(ClusterConfigurationGeneralPage clusterPage, int clusterTypeId, int topHeight,
                int bottomHeight, int rowHeight)
            {
                _clusterPage = clusterPage;
                // Rows: 0 padding, 1 the cluster control at its computed height, 2 a 24 pixel gap,
                // 3 a fill row that receives the communication panel, 4 padding. Columns: padding,
                // fill, padding.
                this.Columns.Add(TableLayoutSizeType.Constant, Padding);
                this.Columns.Add(TableLayoutSizeType.FillSize, 100);
                this.Columns.Add(TableLayoutSizeType.Constant, Padding);

                this.Rows.Add(TableLayoutSizeType.Constant, Padding);
                // Must run before its row is added, since it returns that row's height and sets
                // _clusterControl.
                int panelHeight = CreateClusterControl(clusterTypeId, topHeight, bottomHeight, rowHeight);
                this.Rows.Add(TableLayoutSizeType.Constant, panelHeight);
                this.Controls.Add(_clusterControl, 1, 1);

                this.Rows.Add(TableLayoutSizeType.Constant, 24);

                this.Rows.Add(TableLayoutSizeType.FillSize, 100);
                this.Rows.Add(TableLayoutSizeType.Constant, Padding);
            }

            private int CreateClusterControl(int clusterType, int topHeight, int bottomHeight, int rowHeight)
            {
                // Builds ClusterInfoPanel with these rows: 0 the header or padding, 1 topHeight
                // for the definition panel, 2 the type-specific panel (or 1 pixel), then for
                // non-zero types a padding row and the bottomHeight row for extras, then a fill
                // row.
                string labelHeader = Message.Format("Cluster Configuration");
                LabeledSeparatorPanel clusterLabel = ClusterConfigurationPropertiesPanel.UseRadioGroupBox ?
                    null :
                    new LabeledSeparatorPanel(labelHeader);
                // Separator style uses the label and doubles the indent.
                int radioPanelIndent = RadioButtonPanel.RadioIndent;
                if (clusterLabel != null)
                    radioPanelIndent *= 2;

                ClusterInfoPanel = new TableLayoutPanel();

                ClusterInfoPanel.Columns.Add(TableLayoutSizeType.Constant, radioPanelIndent);
                ClusterInfoPanel.Columns.Add(TableLayoutSizeType.FillSize, 100);
                ClusterInfoPanel.Columns.Add(TableLayoutSizeType.Constant, Padding);

                int clusterPanelHeight;
                if (clusterLabel != null)
                {
                    clusterPanelHeight = clusterLabel.PanelSize.Height + Padding;
                    ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, clusterPanelHeight);
                    ClusterInfoPanel.Controls.Add(clusterLabel, 0, 0, 1, 3);
                }
                else
                    ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, Padding);

                ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, topHeight);

                TableLayoutPanel extrasPanel;
                Control extrasGBPanel;
                int altPanelHeight = 0;
                if (clusterType == ClusterTypes.CUSTOM)
                {
                    extrasPanel = InitializeCustomTypeKeywordPanel(out altPanelHeight);
                    ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, altPanelHeight);
                    ClusterInfoPanel.Controls.Add(extrasPanel, 2, 1);
                }
                else if (clusterType == ClusterTypes.SGE)
                {
                    extrasGBPanel = CreateSgePanel(out altPanelHeight);
                    ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, altPanelHeight);
                    ClusterInfoPanel.Controls.Add(extrasGBPanel, 2, 1);
                }
                else
                    ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, 1);
                // Type 0 gets no extras rows. altPanelHeight becomes -bottomHeight so the height
                // sum below drops bottomHeight again.
                if (clusterType != 0)
                {
                    ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, Padding);
                    ClusterInfoPanel.Rows.Add(TableLayoutSizeType.Constant, bottomHeight);
                }
                else
                    altPanelHeight = -bottomHeight;

                ClusterInfoPanel.Rows.Add(TableLayoutSizeType.FillSize, 100);

                int rowspace = 0;
                // Separator style uses the grid as is; group box style wraps it and adds Padding
                // to the returned height.
                if (clusterLabel != null)
                    _clusterControl = ClusterInfoPanel;
                else
                {
                    var gbPanel = new GroupBox(labelHeader);
                    gbPanel.SetControl(ClusterInfoPanel);
                    _clusterControl = gbPanel;
                    rowspace = Padding;
                }

                // Example: topHeight 120, SGE altPanelHeight 112, bottomHeight 80 and rowHeight 28
                // give 120 + 112 + 8 + 80 + 28 = 348; for type 0 the sum is 120 - 80 + 8 + 80 + 28
                // = 156.
                int panelHeightSum = topHeight + altPanelHeight + Padding + bottomHeight + rowHeight;
                if (QuickHelpText != null)
                {
                    VerticalAlignment quickHelpAlignment = VerticalAlignment.Top;
                    if (ClusterConfigurationPropertiesPanel.UseRadioGroupBox)
                    {
                        quickHelpAlignment = VerticalAlignment.Middle;
                    }
                    // The quick help panel is given 200 pixels of width and the summed height.
                    _clusterControl = UiHelper.CreateWrappingQuickHelpPanel(_clusterControl,
                        new Drawing.Size(200, panelHeightSum), QuickHelpText, quickHelpAlignment);
                    panelHeightSum += rowspace;
                }

                return panelHeightSum;
            }

            /// <summary>
            /// Create an SGE panel's control with a default theme (border).
            /// </summary>
            /// <param name="sgePanelHeight">out: height overall</param>
            /// <returns>Control containing the GroupBox and shared/distributed PE text boxes + labels</returns>
            private Control CreateSgePanel(out int sgePanelHeight)
            {
                // Group box styling is the opposite of UseRadioGroupBox: in separator style the
                // SGE grid gets its own group box, in group box style a header label.
                return CreateSgePanel(out sgePanelHeight, !ClusterConfigurationPropertiesPanel.UseRadioGroupBox);
            }

            /// <summary>
            /// Create an SGE panel's control.
            /// </summary>
            /// <param name="sgePanelHeight">out: height overall</param>
            /// <param name="asGroupBox">Whether to ahve the panel use a border</param>
            /// <returns>Control containing the GroupBox and shared/distributed PE text boxes + labels</returns>
            private Control CreateSgePanel(out int sgePanelHeight, bool asGroupBox)
            {
                string gbGeneralText = Message.Format("Parallel Environment (PE) names");
                string codeShared = Message.Format("Shared memory parallel");
                Label labelShared = new Label(codeShared)
                {
                    Alignment = Alignment.MiddleLeft
                };
                string toolTipShared = Message.Format("Predefined PE used to submit shared memory parallel jobs if a solver cannot run in distributed parallel.");
                // Both text boxes start from the proxy's SGE values and write edits back through
                // the handlers below.
                TextBox entryShared = new TextBox(this._clusterPage.Owner.ClusterProxy.SgeSharedMemoryPe);
                entryShared.TextChanged += sgeSharedMemoryPE_TextChanged;
                labelShared.ToolTipText = entryShared.ToolTipText = toolTipShared;

                string codeDistributed = Message.Format("Distributed parallel");
                Label labelDistributed = new Label(codeDistributed)
                {
                    Alignment = Alignment.MiddleLeft
                };
                string toolTipDistributed = Message.Format("Predefined PE used to submit distributed parallel jobs.");
                TextBox entryDistributed = new TextBox(this._clusterPage.Owner.ClusterProxy.SgeDistributedPe);
                entryDistributed.TextChanged += sgeDistributedPE_TextChanged;
                labelDistributed.ToolTipText = entryDistributed.ToolTipText = toolTipDistributed;

                // The label column fits the wider of the two labels plus 16, and the field row
                // height is the taller label plus 8.
                Drawing.SizeF labelSize = Drawing.Graphics.MeasureStringWithNonspecificGraphics(codeShared, labelShared.Font);
                int width = (int)labelSize.Width + 16;
                int textPlusBorderAndMargin = (int)labelSize.Height + 8;
                labelSize = Drawing.Graphics.MeasureStringWithNonspecificGraphics(codeDistributed, labelDistributed.Font);
                int width2 = (int)labelSize.Width + 16;
                int textPlusBorderAndMargin2 = (int)labelSize.Height + 8;
                if (width < width2)
                    width = width2;
                if (textPlusBorderAndMargin < textPlusBorderAndMargin2)
                    textPlusBorderAndMargin = textPlusBorderAndMargin2;

                int labelHeaderHeight = 24;
                int sgeRow = 0;
                // halfPadding is 2 in header mode and 0 in group box mode; 2 * halfPadding scales
                // the gap rows and the fill weights.
                int halfPadding = asGroupBox ? 0 : 2;
                TableLayoutPanel sgePanel = new TableLayoutPanel();
                sgePanel.Columns.Add(TableLayoutSizeType.Constant, 24);
                sgePanel.Columns.Add(TableLayoutSizeType.Constant, width);
                sgePanel.Columns.Add(TableLayoutSizeType.FillSize, 100);

                if (!asGroupBox)
                {
                    var gbGeneral = new Label(gbGeneralText);
                    Drawing.Size gbGeneralSzie = UiHelper.DetermineTextSize(gbGeneral.Text, gbGeneral.Font);

                    // Header mode rows: 0 a 12 pixel gap, 1 the header across all columns, 2 a 2
                    // pixel gap. The fields follow fill row 3, which is why sgeRow becomes 3.
                    sgePanel.Rows.Add(TableLayoutSizeType.Constant, 3 * (2 * halfPadding));
                    sgePanel.Rows.Add(TableLayoutSizeType.Percentage, gbGeneralSzie.Height - 4);
                    sgePanel.Controls.Add(gbGeneral, 1, 0, 1, 3);
                    sgePanel.Rows.Add(TableLayoutSizeType.Constant, halfPadding);
                    sgeRow = 3;
                    // Example: a 16 pixel header gives 16 + 20 = 36.
                    labelHeaderHeight = gbGeneralSzie.Height + 5 * (2 * halfPadding);
                }
                // Fill weights around the two field rows: 30 above and 70 below in header mode, 50
                // and 50 in group box mode.
                sgePanel.Rows.Add(TableLayoutSizeType.FillSize, 50 - 5 * (2 * halfPadding));
                sgePanel.Rows.Add(TableLayoutSizeType.Percentage, textPlusBorderAndMargin);
                sgePanel.Controls.Add(labelShared, ++sgeRow, 1);
                sgePanel.Controls.Add(entryShared, sgeRow, 2);

                sgePanel.Rows.Add(TableLayoutSizeType.Percentage, textPlusBorderAndMargin);
                sgePanel.Controls.Add(labelDistributed, ++sgeRow, 1);
                sgePanel.Controls.Add(entryDistributed, sgeRow, 2);
                sgePanel.Rows.Add(TableLayoutSizeType.FillSize, 50 + 5 * (2 * halfPadding));

                // Example: field rows of 24 in group box mode give 2 * 32 + 24 = 88, which becomes
                // 112 after the 24 added below.
                sgePanelHeight = 2 * (textPlusBorderAndMargin + 8) + labelHeaderHeight;
                if (!asGroupBox)
                    return sgePanel; // go in a labeled separator panel

                // Group box mode wraps the grid and places it in the middle row of a panel whose
                // fill rows split 55 and 45.
                GroupBox gbThin = new GroupBox(gbGeneralText);
                gbThin.SetControl(sgePanel);
                var gbPanel = new TableLayoutPanel();

                gbPanel.Columns.Add(TableLayoutSizeType.FillSize, 100);
                gbPanel.Rows.Add(TableLayoutSizeType.FillSize, 55);
                gbPanel.Rows.Add(TableLayoutSizeType.Constant, sgePanelHeight);
                gbPanel.Controls.Add(gbThin, 1, 0);
                gbPanel.Rows.Add(TableLayoutSizeType.FillSize, 45);

                sgePanelHeight += 24; // height is used height
                return gbPanel;
            }

            private void sgeSharedMemoryPE_TextChanged(object sender, TextBoxTextChangedEventArgs args)
            {
                // Stored untrimmed; ValidateFields rejects whitespace-only PE names for SGE.
                this._clusterPage.OnClusterConfigurationChanged();
                this._clusterPage.Owner.ClusterProxy.SgeSharedMemoryPe = args.Text;
            }

            private void sgeDistributedPE_TextChanged(object sender, TextBoxTextChangedEventArgs args)
            {
                this._clusterPage.OnClusterConfigurationChanged();
                this._clusterPage.Owner.ClusterProxy.SgeDistributedPe = args.Text;
            }

            /// <summary>
            /// Create a panel for the Custom cluster type specific information.
            /// Per default contains the 'Custom cluster type' label and text box.
            /// </summary>
            /// <param name="panelHeight">Panel height</param>
            /// <returns>The TableLayoutPanel created for the UI</returns>
            private TableLayoutPanel InitializeCustomTypeKeywordPanel(out int panelHeight)
            {
                // The label and box share one fixed row between two equal fill rows. The reported
                // height, label height plus 4, sizes row 2 in CreateClusterControl.
                Label customTypeLabel = new Label(Message.Format("Custom cluster type"))
                {
                    Alignment = Alignment.MiddleLeft,
                    ToolTipText = Message.Format("The keyword for the custom cluster type.")
                };
                TextBox customTypeTextBox = new TextBox(this._clusterPage.Owner.ClusterProxy.CustomKeyword)
                {
                    ToolTipText = customTypeLabel.ToolTipText
                };
                customTypeTextBox.TextChanged += this.customTypeTextBox_TextChanged;
                Drawing.Size customTypeLabelSize = UiHelper.TextSize(customTypeLabel.Text, customTypeLabel.Font, 4);

                TableLayoutPanel customTypePanel = new TableLayoutPanel();

                customTypePanel.Columns.Add(TableLayoutSizeType.Constant, customTypeLabelSize.Width);
                customTypePanel.Columns.Add(TableLayoutSizeType.FillSize, 100);

                customTypePanel.Rows.Add(TableLayoutSizeType.FillSize, 50);
                customTypePanel.Rows.Add(TableLayoutSizeType.Percentage, customTypeLabelSize.Height);
                customTypePanel.Controls.Add(customTypeLabel, 1, 0);
                customTypePanel.Controls.Add(customTypeTextBox, 1, 1);
                customTypePanel.Rows.Add(TableLayoutSizeType.FillSize, 50);

                panelHeight = customTypeLabelSize.Height + 4;
                return customTypePanel;
            }

            private void customTypeTextBox_TextChanged(object sender, TextBoxTextChangedEventArgs args)
            {
                // Stored untrimmed; ValidateFields rejects a blank keyword for the CUSTOM type.
                this._clusterPage.OnClusterConfigurationChanged();
                this._clusterPage.Owner.ClusterProxy.CustomKeyword = args.Text;
            }
        } // ClusterInformationPanel
    } // ClusterConfigurationGeneralPage
} // Melmedex.Rsm.UI.Core.ClusterConfig
