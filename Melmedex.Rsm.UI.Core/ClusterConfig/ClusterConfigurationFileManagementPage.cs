/*
 * Builds and refreshes the File Management page of the cluster configuration dialog, where the
 * user picks how job files reach the cluster staging directory and where cluster jobs run. At
 * construction every layout is built once: ten transfer layouts, each a radio panel with its text
 * boxes or share-path list, and four scratch layouts. A single keep-staging check box panel is
 * moved into whichever scratch layout is shown. Each refresh works out the transfer layout and the
 * scratch layout from Owner.ClusterProxy, checks the radios that match the proxy, fills the boxes
 * from it and places the chosen panels on the page. Radio and text callbacks write input back into
 * the proxy, and radio changes trigger a new refresh because they can select another layout.
 * ValidateFields reads the same proxy fields under the same layout rules to report blank required
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UI.Common;
using Melmedex.Rsm.UI.Common.Panels;
using Melmedex.Rsm.UI.Core.Panels;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Core.ClusterConfig
{
	/// <summary>
	/// Page for "File Management" section of Cluster Configuration
	/// </summary>
	internal class ClusterConfigurationFileManagementPage : ClusterConfigurationPropertiesPage
	{
		#region Constructor

		/// <summary>
		/// Builds every layout once and fills the matching one from the owner's cluster proxy; the
		/// work is done in InitializeComponent.
		/// </summary>
		public ClusterConfigurationFileManagementPage(ClusterConfigurationPropertiesPanel owner)
			: base(owner, null)
		{
			InitializeComponent();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Works out the shown layouts again from the current proxy values; runs during
		/// construction and again from the radio callbacks after they change FileTransferOption or
		/// UseLocalScratch.
		/// </summary>
		public override void UpdateFields()
		{
			UpdateParentPanel();
		}
		
		#endregion

		#region Protected methods
		
		/// <summary>
		/// Validate fields on the page
		/// </summary>
		/// <param name="callMeBackArg">If not null, the validation failure requires "super's" OnCallMeBack method to be called with this argument</param>
		/// <param name="onApply">If true, this method is being called when the Apply button was clicked</param>
		/// <param name="exitOnFirstInvalid">If true, the search for invalid fields will be terminated when first invalid field is found</param>
		protected override List<string> ValidateFields(out string callMeBackArg, bool onApply = false, bool exitOnFirstInvalid = true)
		{
			// callMeBackArg is always null here, since no failure on this page needs the
			// call-back.
			callMeBackArg = null;
			// Transfer checks come first, and with exitOnFirstInvalid set any failure there ends
			// validation; in that mode the returned list holds at most one message.
			var invalidEntries = AreTransferTextsValid(exitOnFirstInvalid);
			if (exitOnFirstInvalid && invalidEntries.Count > 0)
			{
				return invalidEntries;
			}

			// Scratch settings are checked only when jobs run in a local scratch directory;
			// otherwise only the transfer messages are returned.
			if (!Owner.ClusterProxy.UseLocalScratch)
			{
				return invalidEntries;
			}

			// Blank and whitespace-only values fail alike, and so does null.
			if (String.IsNullOrWhiteSpace(Owner.ClusterProxy.LocalScratchDirectory))
			{
				// The wording follows the scratch layout on screen: external protocol setups show
				// the remote scratch box, the others the cluster or HPC one.
				invalidEntries.Add(Owner.ClusterProxy.UseExternalProtocol ?
					Message.Format("Invalid Remote cluster scratch directory. It cannot be blank.") :
					Message.Format("Invalid Cluster scratch directory. It cannot be blank."));
				if (exitOnFirstInvalid)
				{
					return invalidEntries;
				}
			}

			// Same Windows HPC test as DetermineScratchTextPanelIdx: an HPC cluster type, or an
			// any-platform cluster whose shown submit host platform is Windows. The two must stay
			// in step so the share-path check matches the layout that shows the share box.
			bool isWindowsHpc = (Owner.ClusterProxy.ClusterIndex == ClusterTypes.HPC);
			if (!isWindowsHpc && Owner.ClusterProxy.IsAnyPlatformClusterIndex)
			{
				isWindowsHpc = (CommandPlatform.Windows == ClusterConfigurationGeneralPage.ShownSubmitHostPlatform(Owner.ClusterProxy));
			}

			// The share path is stored without the fixed execution-node prefix, so a blank value
			// means nothing was entered after it. Only HPC setups without the external protocol
			// show that box, which is why the external case is excluded.
			if (isWindowsHpc && !Owner.ClusterProxy.UseExternalProtocol && String.IsNullOrWhiteSpace(Owner.ClusterProxy.LocalScratchPartialUncPath))
			{
				invalidEntries.Add(Message.Format("Invalid Share path for local scratch.  It cannot be blank."));
			}

			return invalidEntries;
		}
		
		#endregion

		#region Initialize panel

		/// <summary>
		/// One value per transfer layout, chosen by DetermineParentPanelIdx from the proxy. Values
		/// 0 to 9 index every per-layout array; None (-1) is left out when those arrays are sized
		/// and is skipped when layouts are built.
		/// </summary>
		private enum ParentPanelIdx
		{
			None = -1,
			Idx0NoneLocal = 0,
			Idx1NativeOsLoc = 1,
			Idx2NativeRsm = 2,
			Idx3NativeOsWin = 3,
			Idx4NativeOsLin = 4,
			Idx5NoneWin = 5,
			Idx6NoneLin = 6,
			Idx7ExternalSsh = 7,
			Idx8NativeOsSsh = 8,
			Idx9NoneSsh = 9,
		}

		/// <summary>
		/// One value per scratch layout, chosen by DetermineScratchTextPanelIdx. Values 0 to 3
		/// index the scratch arrays; None stands for the empty scratch panel that holds only the
		/// keep-staging check box.
		/// </summary>
		private enum ScratchTextPanelIdx
		{
			None = -1,
			Idx0ClusScratch = 0,
			Idx1RemClusScratch = 1,
			Idx2NoScratch = 2,
			Idx3HpcScratch = 3,
		}

		private const int InitCol = 1;

		/// <summary>
		/// Pixel spacing used for header indents, header height estimates and the check box indent.
		/// </summary>
		private const int Padding = 8;

		private const bool AlignScratchLabels = true;
		private const bool AddLightBulbLabels = false;
		private const bool AddLinuxToLinuxNote = false;
		private const bool AddLinuxToLinuxNoteInPinText = true;
		private const bool AddDirectoryMapQuickHelp = true;

		/// <summary>
		/// Static initializers run in declaration order, and the quick-help strings further down
		/// read these labels through static methods, so these declarations must stay above them or
		/// those methods would read null.
		/// </summary>
		private static readonly string LocalClientToClusterManagement = Message.Format("Client-to-Cluster File Management");
		private static readonly string LocalClusterSideManagement = Message.Format("Cluster Side File Management");

		private static readonly string LocalTransferToHeader = Message.Format("How do files get from client directory to cluster staging directory?");
		private static readonly string LocalTransferNoCopy = Message.Format("No file transfer needed.  Client files will already be in a cluster staging directory.");
		private static readonly string LocalTransferToScd = Message.Format("Use operating system file transfer to cluster staging directory");
		private static readonly string LocalTransferNativeOs = Message.Format("Operating system file transfer to existing network share (Samba, CIFS, NFS)");
		private static readonly string LocalTransferNativeRsm = Message.Format("RSM internal file transfer mechanism");
		private static readonly string LocalTransferSshExternal = Message.Format("Use external mechanism for file transfer (e.g. SSH/SCP)");

		private static readonly string LocalTransferInfoIdx11 = Message.Format("Specify cluster staging directory as visible to this client machine");
		private static readonly string LocalTransferInfoIdx12 = Message.Format("For Windows clients, this may be a UNC network path (e.g. \\\\machine\\staging)");
		private static readonly string LocalTransferInfoIdx2 = Message.Format("Specify cluster staging directory as visible to the cluster");

		private static readonly string LocalTransferInfoIdx8A1 = Message.Format("Specify cluster staging directory as visible to the client machine via a network share");
		private static readonly string LocalTransferInfoIdx4A1 = Message.Format("Specify cluster staging directory as visible to the client machine via a network share");
		private static readonly string LocalTransferInfoIdx31 = Message.Format("Specify cluster staging directory as visible to the client machine via a network share");
		private static readonly string LocalTransferInfoIdx4A2;
		/// <summary>
		/// The chained assignment gives LocalTransferInfoIdx4A2 the same text as
		/// LocalTransferInfoIdx32.
		/// </summary>
		private static readonly string LocalTransferInfoIdx32 = LocalTransferInfoIdx4A2 = Message.Format("For Windows clients, this directory is a UNC path (e.g. \\\\machine\\staging)");

		private static readonly string LocalTransferInfoIdx91 = Message.Format("Specify cluster staging directory as visible to the cluster");
		private static readonly string LocalTransferInfoIdx8B1 = Message.Format("Specify cluster staging directory as visible to the cluster");
		private static readonly string LocalTransferInfoIdx4B1 = Message.Format("Specify cluster staging directory as visible to the cluster");
		private static readonly string LocalTransferInfoIdx4B2 = Message.Format("For Windows clients, this directory (e.g. /staging) maps to the base UNC path seen by clients (e.g. \\\\machine\\staging)");
		private static readonly string LocalTransferInfoIdx8A2 = Message.Format("This directory is a UNC path (e.g. \\\\machine\\staging)");
		private static readonly string LocalTransferInfoIdx8B2 = Message.Format("This directory (e.g. /staging) maps to the base UNC path seen by the client machine (e.g. \\\\machine\\staging)");
		private static readonly string LocalTransferInfoIdx92 = Message.Format("This directory (e.g. /staging) maps to the base UNC path where client files are located (e.g. \\\\machine\\staging)");

		private static readonly string LocalTransferSharePaths = Message.Format("Network share paths on cluster");
		private static readonly string LocalTransferLinuxToLinuxNote = Message.Format("For Linux clients, an entry may not be required if the client directory can be used as cluster staging directory.");
		private static readonly string LocalSharedClusDir = Message.Format("Cluster staging directory");
		private static readonly string LocalClientShareFor = Message.Format("Cluster staging network share");
		/// <summary>
		/// Copies the label already set above; it has to stay below LocalSharedClusDir to get a
		/// value.
		/// </summary>
		private static readonly string LocalRemPathOfShare = LocalSharedClusDir;

		private static readonly string LocalScratchHeader = Message.Format("Select job execution working directory for the cluster job:");
		private static readonly string LocalScratchOn = Message.Format("Cluster staging directory");
		private static readonly string LocalScratchOff = Message.Format("Scratch directory local to the execution node(s)");

		/// <summary>
		/// Built once at type load and reads LocalClusterSideManagement, which is declared above
		/// it.
		/// </summary>
		private static readonly string LocalQhScratchSection = GetScratchSectionQuickHelpText();

		/// <summary>
		/// Every transfer radio panel gets this dictionary; the key -1 places the single "Tell me
		/// more" insert.
		/// </summary>
		private static readonly Dictionary<int, string> LocalQhTellMeMoreInserts =
			new Dictionary<int, string> { { -1, Message.Format("Tell me more") } };

		private static readonly string LocalQhSharePaths = Message.Format(
			"Use the table to specify all possible <b>Network share paths on cluster</b> that need to be " +
			"mapped on RSM client. The client working directories can then reside under each of these " +
			"mapped directories. " +
			"On cluster side, each network share path is the root of cluster staging directory and must " +
			"also be visible to all execution nodes.");

		/// <summary>
		/// One text per layout family. GetTransferQuickHelpTexts assigns them to radio positions,
		/// so the Windows no-transfer text also serves the no-transfer radio of the Linux and SSH
		/// layouts.
		/// </summary>
		private static readonly string LocalQhTextNoTransferLh = GetTransferQuickHelpText(ParentPanelIdx.Idx0NoneLocal);
		private static readonly string LocalQhTextOsTransferLh = GetTransferQuickHelpText(ParentPanelIdx.Idx1NativeOsLoc);
		private static readonly string LocalQhTextNoTransfer = GetTransferQuickHelpText(ParentPanelIdx.Idx5NoneWin);
		private static readonly string LocalQhTextOsTransfer = GetTransferQuickHelpText(ParentPanelIdx.Idx3NativeOsWin);
		private static readonly string LocalQhTextRsmTransfer = GetTransferQuickHelpText(ParentPanelIdx.Idx2NativeRsm);
		private static readonly string LocalQhTextScpTransfer = GetTransferQuickHelpText(ParentPanelIdx.Idx7ExternalSsh);

		/// <summary>
		/// The base page's panel; it receives the parent panel of the shown transfer layout.
		/// </summary>
		private Melmedex.UI.Toolkit.TableLayoutPanel _pagePanel;

		/// <summary>
		/// Cell index used when adding the shown parent panel to _pagePanel; InitializeComponent
		/// sets it to 1, the index of the page's stretching column and row after the side spacing.
		/// </summary>
		private int _parentPanelRow = 1;
		/// <summary>
		/// The arrays below are indexed by (int)ParentPanelIdx and sized in InitializeParentPanels;
		/// entries can stay null for layouts that lack that part.
		/// </summary>
		private Melmedex.UI.Toolkit.TableLayoutPanel[] _parentPanels;
		private RadioButtonPanel[] _transferRadioPanels;
		private TextBoxPanel[] _headerTextBoxPanels;
		private Tuple<Melmedex.UI.Toolkit.Control, Size>[] _headerRadioPanels;
		private LabeledTextBoxPanel[] _transferTextBoxPanels;
		/// <summary>
		/// Whether a layout's radio control is already in its parent panel, so
		/// UpdateTransferRadioPanel adds it only once.
		/// </summary>
		private bool[] _shownTransferPanels;
		private InlineEditListPanel _sharePathsPanel;
		/// <summary>
		/// Layout now on the page, None until the first UpdateParentPanel. PopulateScratchPanel
		/// reads the old value, because UpdateParentPanel changes it only after placing the scratch
		/// panel.
		/// </summary>
		private ParentPanelIdx _shownParentPanel = ParentPanelIdx.None;
		/// <summary>
		/// Two-box panels for Idx4NativeOsLin and Idx8NativeOsSsh only: box 0 holds
		/// NetworkStagingDirectory and box 1 holds RemoteSharePath.
		/// </summary>
		private readonly Dictionary<ParentPanelIdx, TextBoxListPanel> _nativeOsLinPanels = new Dictionary<ParentPanelIdx, TextBoxListPanel>();
		/// <summary>
		/// Raised to the tallest transfer radio panel while layouts are built; InitializeComponent
		/// uses it to set the page height.
		/// </summary>
		private int _maxTransferRadioPanelHeight = 20; // to avoid oddity, make at least as high as one radio button.

		/// <summary>
		/// Parent layout that now holds _emptyScratchPanel, or None.
		/// </summary>
		private ParentPanelIdx _emptyScratchPanelParent = ParentPanelIdx.None;
		private TableLayoutPanel _emptyScratchPanel;
		private TableLayoutPanel _keepStagingDirectoryPanel;
		private Melmedex.UI.Toolkit.CheckBox _keepStagingDirectoryCheckBox;
		/// <summary>
		/// Indexes of the _rowHeight row kept for the keep-staging panel: 1 in the empty scratch
		/// panel, and 3 in the other scratch panels, after a 16-pixel row, the radio row and
		/// another 16-pixel row.
		/// </summary>
		private int _keepStagingRowInEmptyScratchPanel;
		private int _keepStagingRowInScratchPanel;
		private TableLayoutPanel[] _scratchPanels;
		/// <summary>
		/// For each scratch layout, the parent layout it was last placed in, or None. It is used to
		/// skip adding a panel again and to release a parent when another scratch layout takes it.
		/// </summary>
		private ParentPanelIdx[] _scratchPanelParents;
		private TextBoxListPanel[] _scratchTextPanels;
		private RadioButtonPanel[] _scratchRadioPanels;
		/// <summary>
		/// Tallest scratch radio panel plus its 16-pixel spacer, raised in CreateScratchPanel.
		/// </summary>
		private int _maxScratchRadioPanelHeight = 20;
		/// <summary>
		/// Height of one text-box row, raised to the tallest transfer text panel.
		/// InitializeScratchPanels runs before the transfer text panels are built, so the scratch
		/// panels and the keep-staging row use the starting 28.
		/// </summary>
		private int _rowHeight = 28;

		private ScratchTextPanelIdx _scratchTextToShow = ScratchTextPanelIdx.None;
		/// <summary>
		/// Fixed start of the HPC scratch share path. The proxy stores only the text after it, the
		/// box shows the prefix plus the stored text, and ScratchUncTextChanged keeps the prefix in
		/// front.
		/// </summary>
		private const string RequiredStartTextForPartialUncPath = "\\\\[ExecutionNode]\\";

		/// <summary>
		/// Builds every layout first, because that also sets the page width and the height maxima.
		/// It then gives the page panel a grid with a 16-pixel border, which must exist before
		/// UpdateFields places the first layout. The height is the sum of those maxima plus fixed
		/// space; with the starting values it is 28 + 20 + 16 + 20 + 48 = 132 pixels.
		/// </summary>
		private void InitializeComponent()
		{
			Header = "File Management";
			HelpId = "WB2:wb_rsm_csp_fmgt";

			// Create table for this panel
			InitializeParentPanels();

			_pagePanel = PagePanel;

			// leave 16px side-space for visible border around panel in window
			// could not find correct theme resource, so just using 16.
			int sideSpace = 16;
			_pagePanel.Columns.Add(TableLayoutSizeType.AutoSize, sideSpace);
			_pagePanel.Columns.Add(TableLayoutSizeType.Percent, 100);
			_pagePanel.Columns.Add(TableLayoutSizeType.AutoSize, sideSpace);
			_pagePanel.Rows.Add(TableLayoutSizeType.AutoSize, sideSpace);
			_parentPanelRow = 1;
			_pagePanel.Rows.Add(TableLayoutSizeType.Percent, 100);

			UpdateFields();
			SetFieldsAccessibility();

			// Set height of "child" panel to enable Dialog to size itself properly
			var parentPanelsHeight = (_rowHeight + _maxTransferRadioPanelHeight);
			Height = (parentPanelsHeight + sideSpace + _maxScratchRadioPanelHeight + 48);
		}

		/// <summary>
		/// Sizes the per-layout arrays to the enum's value count minus None, which is ten, then
		/// builds the scratch layouts and each transfer layout. For each layout the extra panels
		/// are created before the parent panel, because building the radio panel reads their sizes
		/// and controls. None passes through both calls and returns at once.
		/// </summary>
		private void InitializeParentPanels()
		{
			var panelIdcs = Enum.GetValues(typeof(ParentPanelIdx));
			var parentPanelsCount = panelIdcs.Length - 1;
			_parentPanels = new TableLayoutPanel[parentPanelsCount];
			_transferRadioPanels = new RadioButtonPanel[parentPanelsCount];
			_shownTransferPanels = new bool[parentPanelsCount];
			_headerTextBoxPanels = new TextBoxPanel[parentPanelsCount];
			_headerRadioPanels = new Tuple<Melmedex.UI.Toolkit.Control, Size>[parentPanelsCount];
			_transferTextBoxPanels = new LabeledTextBoxPanel[parentPanelsCount];

			InitializeScratchPanels();

			foreach (ParentPanelIdx panelIdx in panelIdcs)
			{
				CreateTransferExtraPanels(panelIdx);
				CreateParentPanel(panelIdx);
			}
		}

		/// <summary>
		/// Creates the layout's radio panel from its labels, toggle callback, extra-panel sizes and
		/// quick-help insert, stores it, and then attaches the extra controls and help texts.
		/// Returns the panel height for the caller's maximum; GetRadioPanelHeight also widens the
		/// page if needed.
		/// </summary>
		private int InitializeTransferRadioPanel(ParentPanelIdx panelIdx)
		{
			string headerText;
			var transferRadioLabels = GetTransferRadioLabels(panelIdx, out headerText);
			var callback = GetTransferRadioToggleCallback(panelIdx);
			var extraPanelSizes = GetTransferExtraPanelSizes(panelIdx);
			var quickHelpInserts = GetTransferQuickHelpInserts(panelIdx);
			// Group box mode frames the radios with the header as the group box title and passes
			// bottom alignment and 30; the other constructor takes the header as plain text.
			var radioPanel = ClusterConfigurationPropertiesPanel.UseRadioGroupBox
				? new RadioButtonPanel(new Melmedex.UI.Toolkit.GroupBox(headerText), transferRadioLabels, callback, extraPanelSizes, quickHelpInserts, RadioButtonAlignment.Bottom, 30)
				: new RadioButtonPanel(headerText, transferRadioLabels, callback, extraPanelSizes, quickHelpInserts);
			_transferRadioPanels[(int)panelIdx] = radioPanel;

			InitializeTransferExtraPanels(panelIdx, radioPanel);
			InitializeTransferQuickHelpTexts(panelIdx, radioPanel);

			return GetRadioPanelHeight(radioPanel);
		}

		/// <summary>
		/// Attaches the header above the radios under key -1, then the layout's input panel under
		/// the radio given by GetTransferExtraPanelRadioIndex, which also becomes
		/// DefaultRadioIndex. That radio is the one whose option selects this layout, so the inputs
		/// sit under the radio that ends up checked.
		/// </summary>
		private void InitializeTransferExtraPanels(ParentPanelIdx panelIdx, RadioButtonPanel radioPanel)
		{
			var pidx = (int)panelIdx;
			if (_headerTextBoxPanels[pidx] != null)
			{
				radioPanel.SetExtraControl(-1, _headerTextBoxPanels[pidx].Panel);
			}
			else if (_headerRadioPanels[pidx] != null)
			{
				radioPanel.SetExtraControl(-1, _headerRadioPanels[pidx].Item1);
			}

			var defaultTransferOptionNo = GetTransferExtraPanelRadioIndex(panelIdx);
			radioPanel.DefaultRadioIndex = defaultTransferOptionNo;

			switch (panelIdx)
			{
				case ParentPanelIdx.Idx6NoneLin:
					radioPanel.SetExtraControl(defaultTransferOptionNo, _sharePathsPanel);
					break;
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					// The dictionary lookup needs CreateTransferNativeOsTextBoxListPanel to have
					// run for this layout first.
					radioPanel.SetExtraControl(defaultTransferOptionNo, _nativeOsLinPanels[panelIdx].Panel);
					break;

				default:
					// Idx0NoneLocal and Idx5NoneWin have no text box, so nothing is attached under
					// their radio.
					if (_transferTextBoxPanels[pidx] != null)
					{
						radioPanel.SetExtraControl(defaultTransferOptionNo, _transferTextBoxPanels[pidx].Panel);
					}
					break;
			}
		}

		/// <summary>
		/// Help text i goes to radio i; the list order matches the order of the radio labels.
		/// </summary>
		private void InitializeTransferQuickHelpTexts(ParentPanelIdx panelIdx, RadioButtonPanel radioPanel)
		{
			var qhTexts = GetTransferQuickHelpTexts(panelIdx);
			if (qhTexts == null)
			{
				return;
			}
			for (int i = 0; i < qhTexts.Count; i++)
			{
				radioPanel.SetQuickHelpText(i, qhTexts[i]);
			}
		}

		/// <summary>
		/// Sizes the scratch arrays to four and builds each scratch layout; the None value builds
		/// the empty scratch panel together with the keep-staging panel.
		/// </summary>
		private void InitializeScratchPanels()
		{
			var panelIdcs = Enum.GetValues(typeof(ScratchTextPanelIdx));
			var scratchPanelsCount = panelIdcs.Length - 1;
			_scratchPanels = new TableLayoutPanel[scratchPanelsCount];
			_scratchPanelParents = new ParentPanelIdx[scratchPanelsCount];
			_scratchTextPanels = new TextBoxListPanel[scratchPanelsCount];
			_scratchRadioPanels = new RadioButtonPanel[scratchPanelsCount];

			foreach (ScratchTextPanelIdx panelIdx in panelIdcs)
			{
				CreateScratchPanel(panelIdx);
			}
		}

		/// <summary>
		/// Builds the scratch radio pair: radio 0 runs jobs in the staging directory, radio 1 in a
		/// local scratch directory, with this layout's boxes under radio 1. Idx2NoScratch has no
		/// boxes and checks radio 0; the other layouts check radio 1. This matches
		/// DetermineScratchTextPanelIdx, which picks Idx2NoScratch exactly when UseLocalScratch is
		/// false. The result wraps the radio control together with the scratch quick-help text.
		/// </summary>
		private Melmedex.UI.Toolkit.Control InitializeLocalScratchRadioPanel(ScratchTextPanelIdx panelIdx, out int scratchRadioPanelHeight)
		{
			var transferRadioLabels = new[] { LocalScratchOn, LocalScratchOff };

			var pidx = (int)panelIdx;
			var textPanel = InitializeLocalScratchTextBoxListPanel(panelIdx);
			_scratchTextPanels[pidx] = textPanel;
			Size headerPanelSize;
			var radioHeaderPanel = CreateRadioHeaderPanel(LocalScratchHeader, out headerPanelSize);
			// Key -1 sizes the header, and key 1 keeps room under the local scratch radio when
			// there are boxes.
			var extraPanelSizes = new Dictionary<int, Size> { { -1, headerPanelSize } };
			if (textPanel != null)
			{
				extraPanelSizes.Add(1, textPanel.PanelSize);
			}
			var radioPanel = ClusterConfigurationPropertiesPanel.UseRadioGroupBox
				? new RadioButtonPanel(new Melmedex.UI.Toolkit.GroupBox(LocalClusterSideManagement), transferRadioLabels, ScratchRadioPanelToggled, extraPanelSizes, null, RadioButtonAlignment.Bottom, 20)
				: new RadioButtonPanel(LocalClusterSideManagement, transferRadioLabels, ScratchRadioPanelToggled, extraPanelSizes);
			// Also widens the page to this radio panel's width if it is wider.
			scratchRadioPanelHeight = GetRadioPanelHeight(radioPanel);
			_scratchRadioPanels[pidx] = radioPanel;

			radioPanel.SetExtraControl(-1, radioHeaderPanel);
			if (textPanel == null)
			{
				radioPanel.DefaultRadioIndex = 0;
			}
			else
			{
				radioPanel.DefaultRadioIndex = 1;
				radioPanel.SetExtraControl(1, textPanel.Panel);
			}
			// Sets the starting check; UpdateScratchPanelControls checks the same radio again on
			// each refresh.
			radioPanel.SetRadioButtonChecked(radioPanel.DefaultRadioIndex);

			// The quick-help panel follows the radio alignment: bottom in group box mode, top
			// otherwise.
			var vertAlignment = ClusterConfigurationPropertiesPanel.UseRadioGroupBox ? VerticalAlignment.Bottom : VerticalAlignment.Top;
			return UiHelper.CreateWrappingQuickHelpPanel(radioPanel.RadioControl, radioPanel.RadioPanelSize, LocalQhScratchSection, vertAlignment);
		}

		/// <summary>
		/// Returns null when the layout has no scratch box, one box for the cluster and remote
		/// layouts, and two boxes plus a note for the HPC layout. Both HPC labels get the wider
		/// label width so the boxes line up; labels 150 and 170 pixels wide are both set to 170.
		/// </summary>
		private TextBoxListPanel InitializeLocalScratchTextBoxListPanel(ScratchTextPanelIdx panelIdx)
		{
			var textPanel0 = InitializeLocalScratchTextBoxPanel(panelIdx);
			if (textPanel0 == null)
			{
				return null;
			}

			var textPanel1 = InitializeLocalScratchUncTextBoxPanel(panelIdx);
			if (textPanel1 == null)
			{
				// A single box is set up at its own label width.
				textPanel0.InitializePanel(textPanel0.LabelSize.Width);
				return new TextBoxListPanel(textPanel0);
			}

			var textPanelWidth0 = textPanel0.LabelSize.Width;
			if (textPanelWidth0 < textPanel1.LabelSize.Width)
			{
				textPanelWidth0 = textPanel1.LabelSize.Width;
			}
			textPanel0.InitializePanel(textPanelWidth0);
			textPanel1.InitializePanel(textPanelWidth0);
			var textPanels = new List<TextBoxPanel> { textPanel0, textPanel1 };
			Dictionary<int, Size> textPanelSizes = null;
			var uncLabel = InitializeLocalScratchUncNoteLabel(panelIdx);
			if (uncLabel != null)
			{
				var uncNoteSize = UiHelper.DetermineTextSize(uncLabel.Text, uncLabel.Font);
				// Estimates how many lines the note wraps to at the owner's estimated width, with
				// at least two. With integer division, a 900-pixel note and a 400 estimate give
				// 900/400 + 1 = 3 lines of 300 pixels, while a 300-pixel note gives 1, raised to
				// 2, so 150 pixels per line.
				var estimatedRows = (uncNoteSize.Width / Owner.EstimatedMaxWidth) + 1;
				if (estimatedRows < 2)
				{
					estimatedRows = 2;
				}
				var textWidth = (uncNoteSize.Width / estimatedRows);
				var textHeight = (uncNoteSize.Height * estimatedRows);
				textPanelSizes = new Dictionary<int, Size> { { 1, new Size(textWidth, textHeight) } };
				// The page is widened to a fifth more than the recorded note width, so 300 becomes
				// 360, while the size stored for the list panel keeps 300.
				textWidth += (textWidth / 5);
				if (Width < textWidth)
				{
					Width = textWidth;
				}
			}

			var textListPanel = new TextBoxListPanel(textPanels, textPanelSizes);
			if (uncLabel != null)
			{
				// With the tip image, the note sits below the image in a two-row grid and spans
				// both columns; without the image the bare note label is attached. Either way it
				// goes under box 1, the share path box.
				var imgEntity = SingleInstance.GetImage("RSM-Tip-16x16");
				if (imgEntity != null)
				{
					var lightBulbLabel = new Melmedex.UI.Toolkit.Label
					{
						Image = imgEntity,
						Alignment = Alignment.MiddleLeft,
					};

					var twoLabelPanel = new TableLayoutPanel();
					twoLabelPanel.Columns.Add(TableLayoutSizeType.AutoSize, imgEntity.Size.Width + 4);
					twoLabelPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
					twoLabelPanel.Rows.Add(TableLayoutSizeType.Pixel, imgEntity.Size.Height);
					twoLabelPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
					twoLabelPanel.Controls.Add(lightBulbLabel, 0, 0);
					twoLabelPanel.Controls.Add(uncLabel, 0, 1, 2, 1);

					textListPanel.SetExtraControl(1, twoLabelPanel);
				}
				else
				{
					textListPanel.SetExtraControl(1, uncLabel);
				}
			}
			return textListPanel;
		}

		/// <summary>
		/// A null label means this layout has no scratch directory box.
		/// </summary>
		private TextBoxPanel InitializeLocalScratchTextBoxPanel(ScratchTextPanelIdx panelIdx)
		{
			var labelText = GetLocalScratchTextBoxLabel(panelIdx);
			return (labelText == null) ? null : CreateLocalScratchTextBoxPanel(labelText);
		}

		/// <summary>
		/// Only a layout with a share-path label gets the second box; the others get null.
		/// </summary>
		private TextBoxPanel InitializeLocalScratchUncTextBoxPanel(ScratchTextPanelIdx panelIdx)
		{
			var labelText = GetLocalScratchUncTextBoxLabel(panelIdx);
			return (labelText == null) ? null : CreateLocalScratchUncTextBoxPanel(labelText);
		}

		/// <summary>
		/// Only the HPC layout gets the note about the execution node placeholder.
		/// </summary>
		private static Melmedex.UI.Toolkit.Label InitializeLocalScratchUncNoteLabel(ScratchTextPanelIdx panelIdx)
		{
			if (panelIdx != ScratchTextPanelIdx.Idx3HpcScratch)
			{
				return null;
			}

			return new Melmedex.UI.Toolkit.Label(GetLocalScratchUncNote());
		}

		/// <summary>
		/// The header names the current submit host. UpdateTransferExtraPanels sets it again
		/// because the host can change after the list panel is built, and the ?? keeps the label
		/// from getting null.
		/// </summary>
		private static string GetLocalTransferDirMapHeader(string submitHost)
		{
			return Message.Format("Specify network share paths on cluster submit host ({0}) as possible job client directories", submitHost) ?? "";
		}

		#region Create panels

		/// <summary>
		/// Creates a layout's parent grid: a radio row sized from the radio panel, a 16-pixel gap
		/// and a stretching row that later holds a scratch panel. The radio control itself is added
		/// the first time the layout is shown, by UpdateTransferRadioPanel.
		/// </summary>
		private void CreateParentPanel(ParentPanelIdx panelIdx)
		{
			if (panelIdx == ParentPanelIdx.None)
			{
				return;
			}

			var parentPanel = new TableLayoutPanel();
			parentPanel.Columns.Add(TableLayoutSizeType.Percent, 100);

			var radioPanelHeight = InitializeTransferRadioPanel(panelIdx);
			if (_maxTransferRadioPanelHeight < radioPanelHeight)
			{
				_maxTransferRadioPanelHeight = radioPanelHeight;
			}
			parentPanel.Rows.Add(TableLayoutSizeType.AutoSize, radioPanelHeight);
			parentPanel.Rows.Add(TableLayoutSizeType.AutoSize, 16); // leave 16px space between top and bottom panels
			parentPanel.Rows.Add(TableLayoutSizeType.Percent, 100);

			var pidx = (int)panelIdx;
			_parentPanels[pidx] = parentPanel;
			// The radio control is not in the grid yet.
			_shownTransferPanels[pidx] = false;
		}

		/// <summary>
		/// Builds the editable share-path list used by Idx6NoneLin, loaded from RemoteSharePaths;
		/// SharePathsChanged writes each edit back. The quick help has two titled paragraphs: the
		/// share-path text, and an empty body under the Linux-to-Linux note.
		/// </summary>
		private void CreateSharePathsPanel()
		{
			string qhSharePathsText = null;

			var lightBulbImage = Melmedex.Rsm.UI.Common.QuickHelp.GetImagePlusTextInsert("RSM-Tip-16x16", LocalTransferSharePaths);
			var lightBulbLinuxToLinuxNote = Melmedex.Rsm.UI.Common.QuickHelp.GetImagePlusTextInsert("RSM-Tip-16x16", LocalTransferLinuxToLinuxNote);
			var qhParaTexts = new[] { lightBulbImage, lightBulbLinuxToLinuxNote };
			qhSharePathsText = Melmedex.Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(qhParaTexts, new[] { LocalQhSharePaths, "" }, 2);

			var headerText = GetLocalTransferDirMapHeader(Owner.ClusterProxy.SubmitHost);
			var caveatTexts = new[] { headerText, LocalTransferLinuxToLinuxNote };
			_sharePathsPanel = new InlineEditListPanel(LocalTransferSharePaths, SharePathsChanged, caveatTexts,
				"RSM-PinPoint-16x16",
				"RSM-Tip-16x16", qhSharePathsText, 2);
			_sharePathsPanel.UpdateList(Owner.ClusterProxy.RemoteSharePaths, true);
		}

		/// <summary>
		/// Gives each layout its own header panel and input controls: the share-path list for
		/// Idx6NoneLin, the two-box panel for Idx4 and Idx8, a cluster-side path box for Idx9, and
		/// one text box or none for the others.
		/// </summary>
		private void CreateTransferExtraPanels(ParentPanelIdx panelIdx)
		{
			if (panelIdx == ParentPanelIdx.None)
			{
				return;
			}

			var pidx = (int)panelIdx;
			_headerTextBoxPanels[pidx] = null;
			Size panelSize;
			// A new header panel is made for each layout, and its size is kept beside it for
			// GetTransferExtraPanelSizes.
			var radioHeaderPanel = CreateRadioHeaderPanel(LocalTransferToHeader, out panelSize);
			_headerRadioPanels[pidx] = new Tuple<Melmedex.UI.Toolkit.Control, Size>(radioHeaderPanel, panelSize);
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx6NoneLin:
					CreateSharePathsPanel();
					_transferTextBoxPanels[pidx] = null;
					break;
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					CreateTransferNativeOsTextBoxListPanel(panelIdx, true);
					_transferTextBoxPanels[pidx] = null;
					break;
				case ParentPanelIdx.Idx9NoneSsh:
					_transferTextBoxPanels[pidx] = CreateRemPathOfShareTextBoxPanel();
					break;
				default:
					{
						CreateTransferTextBoxPanel(panelIdx);
						break;
					}
			}
		}

		/// <summary>
		/// Box 0 is the client's view (the network share) and box 1 the cluster's view (the staging
		/// directory); UpdateTransferExtraPanels fills them by that position. With alignment on,
		/// both inner labels get the wider width so the boxes start at the same place.
		/// </summary>
		private void CreateTransferNativeOsTextBoxListPanel(ParentPanelIdx panelIdx, bool alignTextBoxes = true)
		{
			// noAlignmentNeeded is the inverse of alignTextBoxes, because aligned panels are set
			// up below once both label widths are known.
			var textPanel0 = CreateClientShareForClusterDirectoryTextBoxPanel(panelIdx, !alignTextBoxes);
			var textPanel1 = CreateSharedClusterDirectoryTextBoxPanel(panelIdx, !alignTextBoxes);
			if (alignTextBoxes)
			{
				int twidth;
				twidth = textPanel0.InnerLabelSize.Width;
				if (twidth < textPanel1.InnerLabelSize.Width)
				{
					twidth = textPanel1.InnerLabelSize.Width;
				}
				textPanel0.InitializeInnerPanel(twidth);
				textPanel1.InitializeInnerPanel(twidth);
			}
			var textPanels = new List<LabeledTextBoxPanel> { textPanel0, textPanel1 };
			_nativeOsLinPanels[panelIdx] = new TextBoxListPanel(textPanels, null);
		}

		/// <summary>
		/// Picks the Idx4 note for the Linux layout and the Idx8 note otherwise; the box writes
		/// NetworkStagingDirectory.
		/// </summary>
		private LabeledTextBoxPanel CreateClientShareForClusterDirectoryTextBoxPanel(ParentPanelIdx panelIdx, bool noAlignmentNeeded = true)
		{
			var textPanel = new TextBoxPanel(LocalClientShareFor, null, NetworkStagingDirectoryChanged, noAlignmentNeeded);
			var notes = new List<string> { (panelIdx == ParentPanelIdx.Idx4NativeOsLin) ? LocalTransferInfoIdx4A1 : LocalTransferInfoIdx8A1 };
			return new LabeledTextBoxPanel(textPanel, notes, "RSM-Tip-16x16", "RSM-PinPoint-16x16");
		}

		/// <summary>
		/// Picks the Idx4 note for the Linux layout and the Idx8 note otherwise; the box writes
		/// RemoteSharePath.
		/// </summary>
		private LabeledTextBoxPanel CreateSharedClusterDirectoryTextBoxPanel(ParentPanelIdx panelIdx, bool noAlignmentNeeded = true)
		{
			var textPanel = new TextBoxPanel(LocalSharedClusDir, null, RemoteSharePathChanged, noAlignmentNeeded);
			var notes = new List<string> { (panelIdx == ParentPanelIdx.Idx4NativeOsLin) ? LocalTransferInfoIdx4B1 : LocalTransferInfoIdx8B1 };
			return new LabeledTextBoxPanel(textPanel, notes, "RSM-Tip-16x16", "RSM-PinPoint-16x16");
		}

		/// <summary>
		/// One box for Idx9NoneSsh holding the cluster-side path, written to RemoteSharePath.
		/// </summary>
		private LabeledTextBoxPanel CreateRemPathOfShareTextBoxPanel()
		{
			var textPanel = new TextBoxPanel(LocalRemPathOfShare, null, RemoteSharePathChanged, true);
			var notes = new List<string> { LocalTransferInfoIdx91 };
			return new LabeledTextBoxPanel(textPanel, notes, "RSM-Tip-16x16", "RSM-PinPoint-16x16");
		}

		/// <summary>
		/// Layouts whose box holds the client-visible share write NetworkStagingDirectory; the rest
		/// write StagingDirectory, the same fields UpdateTransferExtraPanels shows.
		/// </summary>
		private void CreateTransferTextBoxPanel(ParentPanelIdx panelIdx)
		{
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx1NativeOsLoc:
				case ParentPanelIdx.Idx3NativeOsWin:
					CreateTransferTextBoxPanel(panelIdx, NetworkStagingDirectoryChanged);
					break;
				default:
					CreateTransferTextBoxPanel(panelIdx, StagingDirectoryChanged);
					break;
			}
		}

		/// <summary>
		/// A null label means no text box, and the null entry is what later steps test for. The
		/// shared row height grows to the tallest transfer text panel.
		/// </summary>
		private void CreateTransferTextBoxPanel(ParentPanelIdx panelIdx, Func<string, string> dirChanged)
		{
			var pidx = (int)panelIdx;
			string tooltip;
			IList<string> notes;
			var labelText = GetTransferTextBoxLabel(panelIdx, out tooltip, out notes);
			if (labelText == null)
			{
				_transferTextBoxPanels[pidx] = null;
				return;
			}

			var textPanel = new TextBoxPanel(labelText, null, dirChanged, true);
			if (tooltip != null)
			{
				textPanel.SetTextBoxTooltip(tooltip);
			}
			_transferTextBoxPanels[pidx] = new LabeledTextBoxPanel(textPanel, notes,
				"RSM-Tip-16x16", "RSM-PinPoint-16x16");
			var rowHeight = _transferTextBoxPanels[(int)panelIdx].PanelSize.Height;
			if (_rowHeight < rowHeight)
			{
				_rowHeight = rowHeight;
			}
		}

		/// <summary>
		/// None builds the empty scratch panel with the keep-staging panel in its _rowHeight row.
		/// Other values build a grid holding the wrapped radio panel between 16-pixel rows, then a
		/// _rowHeight row for the keep-staging panel and a stretching row.
		/// </summary>
		private void CreateScratchPanel(ScratchTextPanelIdx panelIdx)
		{
			if (panelIdx == ScratchTextPanelIdx.None)
			{
				_emptyScratchPanel = new TableLayoutPanel();
				CreateDeleteStagingDirectoryPanel();
				_emptyScratchPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
				_emptyScratchPanel.Rows.Add(TableLayoutSizeType.AutoSize, 16);
				_emptyScratchPanel.Rows.Add(TableLayoutSizeType.AutoSize, _rowHeight);
				_emptyScratchPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
				_keepStagingRowInEmptyScratchPanel = 1;
				_emptyScratchPanel.Controls.Add(_keepStagingDirectoryPanel, _keepStagingRowInEmptyScratchPanel, 0);
				// Set here so it is ready before any scratch panel is filled; it is the index of
				// the _rowHeight row in the other scratch panels.
				_keepStagingRowInScratchPanel = 3;
			}
			else
			{
				int scratchRadioPanelHeight;
				var scratchRadioPanel = InitializeLocalScratchRadioPanel(panelIdx, out scratchRadioPanelHeight);
				var scratchPanel = new TableLayoutPanel();
				scratchPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
				// Row 1: contains heading text label for the scratch radio panel below
				//		(depends on panel #; local submit host has scratch panel with radio heading text in radio panel)
				// Row 2: contains the scratchRadioButtonHeadingPanel below
				// Row 3: empty row (16)
				// Row 4: contains the tableViewChildPanel below
				scratchPanel.Rows.Add(TableLayoutSizeType.AutoSize, 16);
				scratchPanel.Rows.Add(TableLayoutSizeType.AutoSize, scratchRadioPanelHeight);
				scratchPanel.Controls.Add(scratchRadioPanel, 1, 0);
				scratchPanel.Rows.Add(TableLayoutSizeType.AutoSize, 16);
				scratchPanel.Rows.Add(TableLayoutSizeType.AutoSize, _rowHeight);
				scratchPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
				var pidx = (int)panelIdx;
				_scratchPanels[pidx] = scratchPanel;
				// Not placed in any parent yet.
				_scratchPanelParents[pidx] = ParentPanelIdx.None;
				// The 16-pixel row above the radio panel is counted in the height used for the
				// page.
				scratchRadioPanelHeight += 16; // to get row for parent panels height
				if (_maxScratchRadioPanelHeight < scratchRadioPanelHeight)
					_maxScratchRadioPanelHeight = scratchRadioPanelHeight;
			}
		}

		private TextBoxPanel CreateLocalScratchTextBoxPanel(string labelText)
		{
			var textPanel = new TextBoxPanel(labelText, null, ScratchTextChanged, false);
			textPanel.SetTextBoxTooltip(Message.Format("Directory local to the execution node where cluster jobs will be run."));
			return textPanel;
		}

		private TextBoxPanel CreateLocalScratchUncTextBoxPanel(string labelText)
		{
			var textPanel = new TextBoxPanel(labelText, null, ScratchUncTextChanged, false);
			textPanel.SetTextBoxTooltip(Message.Format("Windows HPC requires a network share on each execution node that points to the chosen\nlocal scratch directory.  Enter the UNC path for those execution node shares here."));
			return textPanel;
		}

		/// <summary>
		/// Only one keep-staging panel exists, and PopulateScratchPanel moves it into whichever
		/// scratch panel is shown. The box shows the inverse of DeleteStagingDirectory. The check
		/// box sits in a fixed _rowHeight row between two stretching rows.
		/// </summary>
		private void CreateDeleteStagingDirectoryPanel()
		{
			_keepStagingDirectoryCheckBox = new Melmedex.UI.Toolkit.CheckBox(Message.Format("Keep job files in staging directory when job is complete"))
			{
				IsChecked = !Owner.ClusterProxy.DeleteStagingDirectory
			};
			_keepStagingDirectoryCheckBox.CheckStateChanged += deleteJobFilesCheckBox_CheckStateChanged;

			// Integer math: Padding / 2 is 4, so the indent is RadioIndent + 12.
			var indentSize = RadioButtonPanel.RadioIndent + Padding + Padding / 2;
			_keepStagingDirectoryPanel = new TableLayoutPanel();
			_keepStagingDirectoryPanel.Columns.Add(TableLayoutSizeType.AutoSize, indentSize);
			_keepStagingDirectoryPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
			_keepStagingDirectoryPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
			_keepStagingDirectoryPanel.Rows.Add(TableLayoutSizeType.Pixel, _rowHeight);
			_keepStagingDirectoryPanel.Controls.Add(_keepStagingDirectoryCheckBox, 1, 1);
			_keepStagingDirectoryPanel.Rows.Add(TableLayoutSizeType.Percent, 100);
		}

		/// <summary>
		/// Checked means keep, so the proxy gets the inverse of the check state.
		/// </summary>
		private void deleteJobFilesCheckBox_CheckStateChanged(object sender, Melmedex.UI.Toolkit.EventArgs e)
		{
			OnClusterConfigurationChanged();
			Owner.ClusterProxy.DeleteStagingDirectory = !_keepStagingDirectoryCheckBox.IsChecked;
		}

		#endregion

		#region Update panels

		/// <summary>
		/// Picks the layout, refreshes its radio and boxes, and places the scratch panel while
		/// _shownParentPanel still names the old layout. Only then is the parent grid put on the
		/// page, and only if the layout changed. Switching from Idx6NoneLin to Idx4NativeOsLin
		/// fills Idx4's boxes, moves the scratch panel into Idx4's grid and adds that grid to the
		/// page.
		/// </summary>
		private void UpdateParentPanel()
		{
			var parentPanelIdx = DetermineParentPanelIdx();
			UpdateTransferRadioPanel(parentPanelIdx);
			var pidx = (int)parentPanelIdx;
			var parentPanel = _parentPanels[pidx];
			UpdateScratchPanel(parentPanelIdx, parentPanel);

			if (_shownParentPanel == parentPanelIdx)
				return;

			_shownParentPanel = parentPanelIdx;
			_pagePanel.Controls.Add(parentPanel, _parentPanelRow, 1);
		}

		/// <summary>
		/// Checks the radio for this layout's option, refreshes its inputs and adds the radio
		/// control to the parent grid the first time the layout is shown.
		/// </summary>
		private void UpdateTransferRadioPanel(ParentPanelIdx panelIdx)
		{
			if (panelIdx == ParentPanelIdx.None)
			{
				return;
			}

			var pidx = (int)panelIdx;
			var radioPanel = _transferRadioPanels[pidx];
			// The checked radio follows the proxy option, because each layout's DefaultRadioIndex
			// is the radio for the option that selects it.
			radioPanel.SetRadioButtonChecked(radioPanel.DefaultRadioIndex);
			UpdateTransferExtraPanels(panelIdx);

			if (_shownTransferPanels[pidx])
				return;

			_shownTransferPanels[pidx] = true;
			_parentPanels[pidx].Controls.Add(radioPanel.RadioControl, 0, 0);
		}

		/// <summary>
		/// Fills the layout's boxes from the same proxy fields their callbacks write: network
		/// staging and remote share path for Idx4 and Idx8, network staging for Idx1 and Idx3,
		/// remote share path for Idx9, and the staging directory for Idx2 and Idx7. Idx0 and Idx5
		/// have no box.
		/// </summary>
		private void UpdateTransferExtraPanels(ParentPanelIdx panelIdx)
		{
			var pidx = (int)panelIdx;
			if (_headerTextBoxPanels[pidx] != null)
			{
				_headerTextBoxPanels[pidx].SetTextBoxText(Owner.ClusterProxy.StagingDirectory);
			}

			TextBoxListPanel nativeOsLinPanel;
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					nativeOsLinPanel = _nativeOsLinPanels[panelIdx];
					nativeOsLinPanel.GetTextBoxPanel(0).SetTextBoxText(Owner.ClusterProxy.NetworkStagingDirectory);
					nativeOsLinPanel.GetTextBoxPanel(1).SetTextBoxText(Owner.ClusterProxy.RemoteSharePath);
					break;

				case ParentPanelIdx.Idx1NativeOsLoc:
				case ParentPanelIdx.Idx3NativeOsWin:
					_transferTextBoxPanels[pidx].InnerPanel.SetTextBoxText(Owner.ClusterProxy.NetworkStagingDirectory);
					break;
				case ParentPanelIdx.Idx9NoneSsh:
					_transferTextBoxPanels[pidx].InnerPanel.SetTextBoxText(Owner.ClusterProxy.RemoteSharePath);
					break;
				case ParentPanelIdx.Idx6NoneLin:
					// The list itself is not reloaded here; only its header is refreshed with the
					// current submit host.
					var infoLabel = _sharePathsPanel.InfoLabel;
					if (infoLabel != null)
					{
						infoLabel.Text = GetLocalTransferDirMapHeader(Owner.ClusterProxy.SubmitHost);
					}
					break;
				default:
					if (_transferTextBoxPanels[pidx] != null)
					{
						_transferTextBoxPanels[pidx].InnerPanel.SetTextBoxText(Owner.ClusterProxy.StagingDirectory);
					}
					break;
			}
		}

		/// <summary>
		/// The scratch layout is chosen before the panel is filled. A null result means the right
		/// panel is already in the parent's scratch row.
		/// </summary>
		private void UpdateScratchPanel(ParentPanelIdx panelIdx, Melmedex.UI.Toolkit.TableLayoutPanel parentPanel)
		{
			DetermineScratchTextPanelIdx();
			var scratchPanel = PopulateScratchPanel(panelIdx);
			if (scratchPanel == null)
			{
				return;
			}

			// 2 is the index of the parent grid's stretching row, after the radio row and the
			// 16-pixel gap.
			int scratchPanelRow = 2;
			parentPanel.Controls.Add(scratchPanel, scratchPanelRow, 0);
		}

		/// <summary>
		/// Fills the scratch boxes and checks this layout's radio. Box 0 shows
		/// LocalScratchDirectory in every layout that has it. The HPC share box shows the fixed
		/// prefix followed by the stored partial path, so a stored "scratch" appears as
		/// \\[ExecutionNode]\scratch.
		/// </summary>
		private void UpdateScratchPanelControls(ScratchTextPanelIdx panelIdx)
		{
			if (panelIdx == ScratchTextPanelIdx.None)
			{
				return;
			}

			var pidx = (int)panelIdx;
			var scratchTextPanel = _scratchTextPanels[pidx];
			if (scratchTextPanel != null)
			{
				var textPanel = scratchTextPanel.GetTextBoxPanel(0);
				textPanel.SetTextBoxText(Owner.ClusterProxy.LocalScratchDirectory);
				if (panelIdx == ScratchTextPanelIdx.Idx3HpcScratch &&
					scratchTextPanel.Count > 1)
				{
					var uncTextPanel = scratchTextPanel.GetTextBoxPanel(1);
					var embeddedPath = Owner.ClusterProxy.LocalScratchPartialUncPath;
					uncTextPanel.SetTextBoxText(RequiredStartTextForPartialUncPath + embeddedPath);
					uncTextPanel.PanelLabel.Visible = true;
				}
			}

			var radioPanel = _scratchRadioPanels[pidx];
			// DefaultRadioIndex matches the UseLocalScratch value that selects this layout, so the
			// check follows the proxy.
			radioPanel.SetRadioButtonChecked(radioPanel.DefaultRadioIndex);
		}

		/// <summary>
		/// Maps the proxy's settings to one of the ten parent layouts. Order matters: localhost is
		/// checked before the external protocol, and the external protocol before the submit host
		/// platform. Example: an SSH setup with FileTransferOption.NativeRsm gives Idx8NativeOsSsh,
		/// and with None gives Idx9NoneSsh.
		/// </summary>
		private ParentPanelIdx DetermineParentPanelIdx()
		{
			// Both NativeRsm and NativeOS count as a transfer here; they are told apart only
			// in the last step, for setups that are neither localhost nor SSH.
			var isLocalTransfer =
				(Owner.ClusterProxy.FileTransferOption == FileTransferOption.NativeRsm) ||
				(Owner.ClusterProxy.FileTransferOption == FileTransferOption.NativeOS);
			if (Rsm.GeneralUtilities.NetworkUtilities.IsLocalhost(Owner.ClusterProxy.SubmitHost))
			{
				return (isLocalTransfer ? ParentPanelIdx.Idx1NativeOsLoc : ParentPanelIdx.Idx0NoneLocal);
			}
			// *** handle external protocol setups
			if (Owner.ClusterProxy.UseExternalProtocol)
			{
				if (isLocalTransfer)
				{
					return ParentPanelIdx.Idx8NativeOsSsh;
				}
				// Any option other than External, including None, gives the no-transfer SSH layout.
				return ((Owner.ClusterProxy.FileTransferOption != FileTransferOption.External) ? ParentPanelIdx.Idx9NoneSsh : ParentPanelIdx.Idx7ExternalSsh);
			}
			// Reached only for setups that are neither localhost nor external: the shown submit
			// host platform picks the Windows or Linux layout, and any platform other than Linux
			// counts as Windows.
			var submitHostPlatform = ClusterConfigurationGeneralPage.ShownSubmitHostPlatform(Owner.ClusterProxy);
			if (!isLocalTransfer)
			{
				return ((submitHostPlatform != CommandPlatform.Linux) ? ParentPanelIdx.Idx5NoneWin : ParentPanelIdx.Idx6NoneLin);
			}
			// RSM transfer has one layout for both platforms.
			if (Owner.ClusterProxy.FileTransferOption == FileTransferOption.NativeRsm)
			{
				return ParentPanelIdx.Idx2NativeRsm;
			}
			return ((submitHostPlatform != CommandPlatform.Linux) ? ParentPanelIdx.Idx3NativeOsWin : ParentPanelIdx.Idx4NativeOsLin);
		}

		/// <summary>
		/// Picks the scratch layout in the same order of tests that ValidateFields uses: no local
		/// scratch, then the external protocol, then the Windows HPC test. Every branch sets a
		/// layout, so the field is never None after this call. Local scratch on an HPC cluster type
		/// without the external protocol gives Idx3HpcScratch.
		/// </summary>
		private void DetermineScratchTextPanelIdx()
		{
			// *** no scratch ***
			if (!Owner.ClusterProxy.UseLocalScratch)
			{
				_scratchTextToShow = ScratchTextPanelIdx.Idx2NoScratch;
				return;
			}
			// *** RSM *** handle external protocol setups
			if (Owner.ClusterProxy.UseExternalProtocol)
			{
				_scratchTextToShow = ScratchTextPanelIdx.Idx1RemClusScratch;
				return;
			}
			var isWindowsHpc = (Owner.ClusterProxy.ClusterIndex == ClusterTypes.HPC);
			if (!isWindowsHpc &&
				Owner.ClusterProxy.IsAnyPlatformClusterIndex)
			{
				isWindowsHpc = (CommandPlatform.Windows == ClusterConfigurationGeneralPage.ShownSubmitHostPlatform(Owner.ClusterProxy));
			}
			_scratchTextToShow = isWindowsHpc ? ScratchTextPanelIdx.Idx3HpcScratch : ScratchTextPanelIdx.Idx0ClusScratch;
		}

		#endregion

		#region UI callback methods

		/// <summary>
		/// Radio 0 maps to an option that depends on the layout (None, NativeRsm or External), radio 1
		/// always to NativeOS, and any other index to None. UpdateFields then runs again,
		/// because the new option can choose a different parent layout.
		/// </summary>
		private void TransferRadioPanelToggled(int radioButtonIndex, FileTransferOption zeroIndexOption)
		{
			OnClusterConfigurationChanged();
			switch (radioButtonIndex)
			{
				case 0:
					Owner.ClusterProxy.FileTransferOption = zeroIndexOption;
					break;
				case 1:
					Owner.ClusterProxy.FileTransferOption = FileTransferOption.NativeOS;
					break;
				// Index 2 is the no-copy radio in the three-radio layouts.
				default:
					Owner.ClusterProxy.FileTransferOption = FileTransferOption.None;
					break;
			}
			UpdateFields();
		}

		/// <summary>
		/// Localhost layouts: radio 0 is the no-copy option, so it maps to None.
		/// </summary>
		private void LocTransferRadioPanelToggled(int radioButtonIndex)
		{
			TransferRadioPanelToggled(radioButtonIndex, FileTransferOption.None);
		}

		/// <summary>
		/// Remote layouts: radio 0 is the RSM transfer option.
		/// </summary>
		private void RemTransferRadioPanelToggled(int radioButtonIndex)
		{
			TransferRadioPanelToggled(radioButtonIndex, FileTransferOption.NativeRsm);
		}

		/// <summary>
		/// SSH layouts: radio 0 is the external transfer option.
		/// </summary>
		private void SshTransferRadioPanelToggled(int radioButtonIndex)
		{
			TransferRadioPanelToggled(radioButtonIndex, FileTransferOption.External);
		}

		/// <summary>
		/// Radio 1 is the local scratch option; the refresh then shows the matching scratch layout.
		/// </summary>
		private void ScratchRadioPanelToggled(int radioButtonIndex)
		{
			OnClusterConfigurationChanged();
			Owner.ClusterProxy.UseLocalScratch = radioButtonIndex == 1;
			UpdateFields();
		}

		/// <summary>
		/// Used by every scratch layout that has a directory box, since they share one proxy field;
		/// the text is returned unchanged.
		/// </summary>
		private string ScratchTextChanged(string text)
		{
			OnClusterConfigurationChanged();
			Owner.ClusterProxy.LocalScratchDirectory = text;
			return text;
		}

		/// <summary>
		/// Keeps the fixed prefix at the start and stores only the text after it, matching
		/// case-insensitively. Text no longer than the prefix gives the bare prefix when the prefix
		/// begins with it (empty text included); otherwise the prefix is put in front. Longer text
		/// that holds the prefix further in has the part before it moved to the end, so "ab" +
		/// prefix + "share" becomes prefix + "share" + "ab". Longer text without the prefix gives
		/// the bare prefix.
		/// </summary>
		private string ScratchUncTextChanged(string text)
		{
			string uncPath;
			if (text.Length <= RequiredStartTextForPartialUncPath.Length)
			{
				uncPath = RequiredStartTextForPartialUncPath.IndexOf(text, StringComparison.OrdinalIgnoreCase) == 0
					? RequiredStartTextForPartialUncPath : (RequiredStartTextForPartialUncPath + text);
			}
			else if (!text.StartsWith(RequiredStartTextForPartialUncPath, StringComparison.OrdinalIgnoreCase))
			{
				var insertAt = text.IndexOf(RequiredStartTextForPartialUncPath, StringComparison.OrdinalIgnoreCase);
				uncPath = insertAt < 0 ? RequiredStartTextForPartialUncPath
					: (text.Substring(insertAt) + text.Substring(0, insertAt));
			}
			else
			{
				uncPath = text;
			}

			OnClusterConfigurationChanged();
			// Because matching ignores case, the stored part always starts right after the
			// prefix's length, however the prefix was typed.
			Owner.ClusterProxy.LocalScratchPartialUncPath = uncPath.Substring(RequiredStartTextForPartialUncPath.Length);
			return uncPath;
		}

		/// <summary>
		/// Written by the single boxes of Idx2NativeRsm and Idx7ExternalSsh.
		/// </summary>
		private string StagingDirectoryChanged(string text)
		{
			OnClusterConfigurationChanged();
			Owner.ClusterProxy.StagingDirectory = text;
			return text;
		}

		/// <summary>
		/// Written by the client-side boxes of Idx1, Idx3, Idx4 and Idx8.
		/// </summary>
		private string NetworkStagingDirectoryChanged(string text)
		{
			OnClusterConfigurationChanged();
			Owner.ClusterProxy.NetworkStagingDirectory = text;
			return text;
		}

		/// <summary>
		/// Written by the cluster-side boxes of Idx4, Idx8 and Idx9.
		/// </summary>
		private string RemoteSharePathChanged(string text)
		{
			OnClusterConfigurationChanged();
			Owner.ClusterProxy.RemoteSharePath = text;
			return text;
		}

		/// <summary>
		/// A null path removes the entry at mapIndex. An index at or past the end appends, so index
		/// 5 with two entries becomes the third entry. Any other index replaces the entry there.
		/// </summary>
		private void SharePathsChanged(string sharePath, int mapIndex)
		{
			OnClusterConfigurationChanged();
			if (sharePath == null)
			{
				Owner.ClusterProxy.RemoteSharePaths.RemoveAt(mapIndex);
			}
			else if (mapIndex >= Owner.ClusterProxy.RemoteSharePaths.Count)
			{
				Owner.ClusterProxy.RemoteSharePaths.Add(sharePath);
			}
			else
			{
				Owner.ClusterProxy.RemoteSharePaths[mapIndex] = sharePath;
			}
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Returns the panel to place in the parent's scratch row, or null when it is already
		/// placed there and nothing needs adding. The keep-staging check box panel is moved into
		/// whichever scratch panel is returned, so it appears only once on the page.
		/// </summary>
		private TableLayoutPanel PopulateScratchPanel(ParentPanelIdx panelIdx)
		{
			// The empty scratch panel takes this parent: any scratch layout recorded in the parent
			// is released, and the keep-staging panel is moved back into the empty panel.
			if (_scratchTextToShow == ScratchTextPanelIdx.None)
			{
				if (_emptyScratchPanelParent == panelIdx &&
					_shownParentPanel == panelIdx)
					return null;
				_emptyScratchPanelParent = panelIdx;
				ResetScratchPanelParents(panelIdx);
				_emptyScratchPanel.Controls.Add(_keepStagingDirectoryPanel, _keepStagingRowInEmptyScratchPanel, 0);
				return _emptyScratchPanel;
			}

			// The chosen scratch layout's boxes and radio are refreshed on each update, even when
			// its panel is already in place.
			UpdateScratchPanelControls(_scratchTextToShow);

			var psidx = (int)_scratchTextToShow;
			// Already in this parent and that parent is on the page, so there is nothing to add.
			if (_scratchPanelParents[psidx] == panelIdx &&
				_shownParentPanel == panelIdx)
				return null;
			// Whatever held this parent before is released: the empty panel's record if it was
			// there, or else the scratch layout recorded there.
			if (_emptyScratchPanelParent == panelIdx)
			{
				_emptyScratchPanelParent = ParentPanelIdx.None;
			}
			else
			{
				ResetScratchPanelParents(panelIdx);
			}
			_scratchPanelParents[psidx] = panelIdx;
			var scratchPanel = _scratchPanels[psidx];
			// The single keep-staging panel moves into the scratch panel being shown.
			scratchPanel.Controls.Add(_keepStagingDirectoryPanel, _keepStagingRowInScratchPanel, 0);
			return scratchPanel;
		}

		/// <summary>
		/// Releases the first scratch layout, in index order, recorded in this parent.
		/// PopulateScratchPanel releases a parent before recording a new layout in it, so at most
		/// one is recorded per parent and stopping at the first match is enough.
		/// </summary>
		private void ResetScratchPanelParents(ParentPanelIdx panelIdx)
		{
			if (ResetScratchPanelParent(panelIdx, ScratchTextPanelIdx.Idx0ClusScratch))
				return;
			if (ResetScratchPanelParent(panelIdx, ScratchTextPanelIdx.Idx1RemClusScratch))
				return;
			if (ResetScratchPanelParent(panelIdx, ScratchTextPanelIdx.Idx2NoScratch))
				return;
			ResetScratchPanelParent(panelIdx, ScratchTextPanelIdx.Idx3HpcScratch);
		}

		/// <summary>
		/// Returns true when the layout was recorded in this parent and its record has now been
		/// cleared.
		/// </summary>
		private bool ResetScratchPanelParent(ParentPanelIdx panelIdx, ScratchTextPanelIdx textPanelIdx)
		{
			var pidx = (int)textPanelIdx;
			if (pidx < 0)
				return false;
			if (_scratchPanelParents[pidx] != panelIdx)
				return false;
			_scratchPanelParents[pidx] = ParentPanelIdx.None;
			return true;
		}

		/// <summary>
		/// Idx2NoScratch gets no label and so gets no directory box.
		/// </summary>
		private static string GetLocalScratchTextBoxLabel(ScratchTextPanelIdx panelIdx)
		{
			string labelText = null;
			switch (panelIdx)
			{
				case ScratchTextPanelIdx.Idx0ClusScratch: labelText = Message.Format("Cluster scratch directory"); break;
				case ScratchTextPanelIdx.Idx1RemClusScratch: labelText = Message.Format("Remote cluster scratch directory"); break;
				case ScratchTextPanelIdx.Idx3HpcScratch: labelText = Message.Format("Local cluster scratch directory"); break;
			}
			return labelText;
		}

		private static string GetLocalScratchUncTextBoxLabel(ScratchTextPanelIdx panelIdx)
		{
			string labelText = null;
			switch (panelIdx)
			{
				case ScratchTextPanelIdx.Idx3HpcScratch: labelText = Message.Format("Share path for local scratch"); break;
			}
			return labelText;
		}

		/// <summary>
		/// Returns the label and notes, with a null tooltip, for layouts that use a single text
		/// box. A null label means no box, as for Idx0 and Idx5; the layouts built in other ways
		/// also fall to the default.
		/// </summary>
		private string GetTransferTextBoxLabel(ParentPanelIdx panelIdx, out string tooltip, out IList<string> infoText)
		{
			tooltip = null;
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx1NativeOsLoc:
					infoText = new List<string> { LocalTransferInfoIdx11 };
					return LocalSharedClusDir;
				case ParentPanelIdx.Idx2NativeRsm:
				case ParentPanelIdx.Idx7ExternalSsh:
					infoText = new List<string> { LocalTransferInfoIdx2 };
					return LocalSharedClusDir;
				case ParentPanelIdx.Idx3NativeOsWin:
					infoText = new List<string> { LocalTransferInfoIdx31 };
					return LocalClientShareFor;
				default:
					break;
			}

			infoText = null;
			return null;
		}

		/// <summary>
		/// Picks the option for radio 0: None for localhost layouts, External for SSH layouts,
		/// NativeRsm for the rest.
		/// </summary>
		private Action<int> GetTransferRadioToggleCallback(ParentPanelIdx panelIdx)
		{
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx0NoneLocal:
				case ParentPanelIdx.Idx1NativeOsLoc:
					return LocTransferRadioPanelToggled;
				case ParentPanelIdx.Idx7ExternalSsh:
				case ParentPanelIdx.Idx8NativeOsSsh:
				case ParentPanelIdx.Idx9NoneSsh:
					return SshTransferRadioPanelToggled;
				default:
					break;
			}
			return RemTransferRadioPanelToggled;
		}

		/// <summary>
		/// Localhost layouts get two radios, no copy and copy to the staging directory. The others
		/// get three: RSM or external transfer, OS transfer, and no copy. The order matches
		/// TransferRadioPanelToggled and GetTransferExtraPanelRadioIndex.
		/// </summary>
		private static string[] GetTransferRadioLabels(ParentPanelIdx panelIdx, out string headerText)
		{
			headerText = LocalClientToClusterManagement;
			if ((panelIdx == ParentPanelIdx.Idx0NoneLocal) ||
				(panelIdx == ParentPanelIdx.Idx1NativeOsLoc))
			{
				return new[] { LocalTransferNoCopy, LocalTransferToScd };
			}
			// SSH layouts swap only the first label.
			var labels = new[] { LocalTransferNativeRsm, LocalTransferNativeOs, LocalTransferNoCopy };
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx7ExternalSsh:
				case ParentPanelIdx.Idx8NativeOsSsh:
				case ParentPanelIdx.Idx9NoneSsh:
					labels[0] = LocalTransferSshExternal;
					break;
			}
			return labels;
		}

		/// <summary>
		/// Mirrors InitializeTransferExtraPanels: the size under each key belongs to the control
		/// attached under the same key, so the two methods must change together.
		/// </summary>
		private Dictionary<int, Size> GetTransferExtraPanelSizes(ParentPanelIdx panelIdx)
		{
			var sizes = new Dictionary<int, Size>();
			var pidx = (int)panelIdx;
			if (_headerTextBoxPanels[pidx] != null)
			{
				sizes[-1] = _headerTextBoxPanels[pidx].LabelSize;
			}
			else if (_headerRadioPanels[pidx] != null)
			{
				sizes[-1] = _headerRadioPanels[pidx].Item2;
			}

			var extraPanelRadioIdx = GetTransferExtraPanelRadioIndex(panelIdx);
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx6NoneLin:
					sizes[extraPanelRadioIdx] = _sharePathsPanel.PreferredPanelSize;
					break;
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					sizes[extraPanelRadioIdx] = _nativeOsLinPanels[panelIdx].PanelSize;
					break;
				default:
					if (_transferTextBoxPanels[pidx] != null)
						sizes[extraPanelRadioIdx] = _transferTextBoxPanels[pidx].PanelSize;
					break;
			}

			return sizes;
		}

		/// <summary>
		/// Index of the radio whose option selects this layout. For Idx9NoneSsh, the option None is
		/// radio 2 of the SSH labels.
		/// </summary>
		private static int GetTransferExtraPanelRadioIndex(ParentPanelIdx panelIdx)
		{
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx1NativeOsLoc:
				case ParentPanelIdx.Idx3NativeOsWin:
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					return 1;
				case ParentPanelIdx.Idx5NoneWin:
				case ParentPanelIdx.Idx6NoneLin:
				case ParentPanelIdx.Idx9NoneSsh:
					return 2;
				default:
					break;
			}
			return 0;
		}

		/// <summary>
		/// Returns the same dictionary for each layout value.
		/// </summary>
		private static Dictionary<int, string> GetTransferQuickHelpInserts(ParentPanelIdx panelIdx)
		{
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx0NoneLocal: break;
				case ParentPanelIdx.Idx1NativeOsLoc: break;
				case ParentPanelIdx.Idx2NativeRsm: break;
				case ParentPanelIdx.Idx3NativeOsWin: break;
				case ParentPanelIdx.Idx4NativeOsLin: break;
				case ParentPanelIdx.Idx5NoneWin: break;
				case ParentPanelIdx.Idx6NoneLin: break;
				case ParentPanelIdx.Idx7ExternalSsh: break;
				case ParentPanelIdx.Idx8NativeOsSsh: break;
				case ParentPanelIdx.Idx9NoneSsh: break;
				default: break;
			}
			return LocalQhTellMeMoreInserts;
		}

		/// <summary>
		/// Help text i goes to radio i: localhost layouts get the two localhost texts, remote
		/// layouts the RSM, OS and no-transfer texts, and SSH layouts the same with the SCP text
		/// first.
		/// </summary>
		private static IList<string> GetTransferQuickHelpTexts(ParentPanelIdx panelIdx)
		{
			if (GetTransferQuickHelpInserts(panelIdx) == null)
			{
				return null;
			}
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx0NoneLocal:
				case ParentPanelIdx.Idx1NativeOsLoc:
					return new List<string> {
						LocalQhTextNoTransferLh, LocalQhTextOsTransferLh
					};
				case ParentPanelIdx.Idx2NativeRsm:
				case ParentPanelIdx.Idx3NativeOsWin:
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx5NoneWin:
				case ParentPanelIdx.Idx6NoneLin:
					return new List<string> {
						LocalQhTextRsmTransfer, LocalQhTextOsTransfer, LocalQhTextNoTransfer
					};
				case ParentPanelIdx.Idx7ExternalSsh:
				case ParentPanelIdx.Idx8NativeOsSsh:
				case ParentPanelIdx.Idx9NoneSsh:
					return new List<string> {
						LocalQhTextScpTransfer, LocalQhTextOsTransfer, LocalQhTextNoTransfer
					};
				default:
					break;
			}
			return null;
		}

		/// <summary>
		/// Builds a help section: the title with the tip image, one or more paragraphs whose later
		/// titles are null, then the layout's diagram. The count argument equals the number of
		/// paragraphs. A value outside the switch gets the fixed text at the end.
		/// </summary>
		private static string GetTransferQuickHelpText(ParentPanelIdx panelIdx)
		{
			var title = GetTransferQuickHelpTextTitle(panelIdx);
			if (title != null)
			{
				title = Rsm.UI.Common.QuickHelp.GetImagePlusTextInsert("RSM-Tip-16x16", title);
			}

			switch (panelIdx)
			{
				case ParentPanelIdx.Idx0NoneLocal:
					return Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(
						new[] { title },
						new[] { Message.Format(
							"When using 'localhost' as the submit host, the client and submit host are the same machine. " +
							"Select this option if job working directories will always be created under a directory that " +
							"is visible to all execution nodes. " +
							"If jobs will be running directly in a single-node " +
							"cluster on this machine, the staging directory may just be a preferred local scratch area, " +
							"and may not need to be a shared path.")
						}, 1) + GetDiagramInsert(panelIdx);
				case ParentPanelIdx.Idx1NativeOsLoc:
					return Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(
						new[] { title },
						new[] { Message.Format(
							"When using 'localhost' as the submit host, the client and submit host are the same machine. " +
							"Select this option if job working directories will not be created under a directory that " +
							"is visible to all execution nodes. " +
							"In this case, files will be copied to the cluster staging directory using the built-in " +
							"operating system copy commands. " +
							"Specify the path to the cluster staging directory. " +
							"If jobs will be running directly in a single-node " +
							"cluster on this machine, the staging directory may just be a preferred local scratch area, " +
							"and may not need to be a shared path.")
						}, 1) + GetDiagramInsert(panelIdx);

				case ParentPanelIdx.Idx5NoneWin:
				case ParentPanelIdx.Idx6NoneLin:
				case ParentPanelIdx.Idx9NoneSsh:
					return Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(
						new[] { title, null },
						new[] {
							Message.Format(
								"If the client files are already located in a shared file system that is visible to all " +
								"cluster nodes, then it is not necessary to transfer the files."),
							Message.Format(
								"When client and cluster platforms differ, it is necessary to map the client visible path to " +
								"a cluster visible path.  The most common scenario is a user working on a Windows client but " +
								"their work files are located in a network shared ‘home’ directory.  For example, they work " +
								"with their files using \\\\homeServer\\myhome, but on the Linux cluster side, this can be " +
								"referred to as $HOME.")
						}, 2) + GetDiagramInsert(panelIdx);

				case ParentPanelIdx.Idx2NativeRsm:
					return Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(
						new[] { title, null, null },
						new[] {
							Message.Format(
								"Use this option when the remote cluster staging directory is not visible to client machines."),
							Message.Format(
								"RSM uses TCP sockets to stream files from the client machine to the submit host machine.  " +
								"In this case you must specify the path to the directory where job files will be staged.  " +
								"This directory must be visible to all cluster nodes."),
							Message.Format(
								"When transferring files to a single node cluster, it may not be necessary for the staging " +
								"directory to be a shared path (e.g. UNC on Windows).")
						}, 3) + GetDiagramInsert(panelIdx);

				case ParentPanelIdx.Idx3NativeOsWin:
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					return Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(
						new[] { title, null, null, null },
						new[] {
							Message.Format(
								"Use this option when the cluster staging directory is a shared location that " +
								"client machines can access. The RSM client finds the cluster staging directory " +
								"via a Windows network share or Linux mount point that has been set up on the client machine, " +
								"and copies files to it using the built-in operating system copy commands."),
							Message.Format(
								"<b>Cluster staging network share:</b> Specify the path to the shared file " +
								"system as the RSM client sees it. Windows clients will see a UNC path " +
								"(e.g. \\\\machine\\shareName), while Linux clients will see a mounted " +
								"directory (e.g. /mounts/cluster1/staging)."),
							Message.Format(
								"<b>Cluster staging directory:</b>  Specify a path to the cluster staging " +
								"directory which all execution nodes can see. This is a path on cluster side " +
								"(for example, /staging on a Linux cluster machine)."),
							Message.Format(
								"If jobs will be running directly on the client machine or a single node " +
								"cluster, the staging directory may just be a preferred local scratch area, " +
								"and may not need to be a shared path.")
						}, 4) + GetDiagramInsert(panelIdx);

				case ParentPanelIdx.Idx7ExternalSsh:
					return Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(new[] { title },
						new[] {
							Message.Format(
								"Use an external protocol such as SSH to transfer files.  RSM has built-in support for SCP transfer.  " +
								"In using the SSH/SCP protocol for communication and file transfer, it is not necessary to have " +
								"any RSM components running on the remote submit host.")
						}, 1) + GetDiagramInsert(panelIdx);

				default:
					break;
			}
			return "unknown_section";
		}

		private static string GetTransferQuickHelpTextTitle(ParentPanelIdx panelIdx)
		{
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx0NoneLocal:
				case ParentPanelIdx.Idx5NoneWin:
				case ParentPanelIdx.Idx6NoneLin:
				case ParentPanelIdx.Idx9NoneSsh:
					return Message.Format("No file transfer needed");
				case ParentPanelIdx.Idx2NativeRsm:
					return LocalTransferNativeRsm;
				case ParentPanelIdx.Idx1NativeOsLoc:
					return LocalTransferToScd;
				case ParentPanelIdx.Idx3NativeOsWin:
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					return Message.Format("Operating system file transfer to existing network share");
				case ParentPanelIdx.Idx7ExternalSsh:
					return Message.Format("Use external transfer mechanism");
				default:
					break;
			}
			return null;
		}

		/// <summary>
		/// The image name is "RSM-Diagram-" plus the suffix, so Idx9NoneSsh gives
		/// "RSM-Diagram-NoTransfer".
		/// </summary>
		private static string GetDiagramInsert(ParentPanelIdx panelIdx)
		{
			return Rsm.UI.Common.QuickHelp.GetImageInsert("RSM-Diagram-" + GetDiagramNameSuffix(panelIdx), center: true);
		}

		private static string GetDiagramNameSuffix(ParentPanelIdx panelIdx)
		{
			switch (panelIdx)
			{
				case ParentPanelIdx.Idx0NoneLocal:
					return "NoTransfer-localhost";
				case ParentPanelIdx.Idx1NativeOsLoc:
					return "OsTransfer-localhost";
				case ParentPanelIdx.Idx5NoneWin:
				case ParentPanelIdx.Idx6NoneLin:
				case ParentPanelIdx.Idx9NoneSsh:
					return "NoTransfer";
				case ParentPanelIdx.Idx2NativeRsm:
					return "RsmTransfer";
				case ParentPanelIdx.Idx3NativeOsWin:
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					return "OsTransfer";
				case ParentPanelIdx.Idx7ExternalSsh:
					return "ScpTransfer";
				default:
					break;
			}
			return "";
		}

		/// <summary>
		/// Reads LocalClusterSideManagement, so it has to run after that field's initializer.
		/// </summary>
		private static string GetScratchSectionQuickHelpText()
		{
			var scratchLightBulbText = Rsm.UI.Common.QuickHelp.GetImagePlusTextInsert("RSM-Tip-16x16", LocalClusterSideManagement);
			return Rsm.UI.Common.QuickHelp.CreateHelpParagraphs(new[] { scratchLightBulbText, null }, new[] {
				Message.Format(
					"Select the working directory in the cluster where job (or solver) commands will start running. " +
					"If you choose to run jobs in a scratch directory on the execution node(s), " +
					"all input files will be copied from the cluster staging directory into that local scratch directory. " +
					"Then, when the job finishes running, the requested output files generated by the job will be " +
					"copied back to cluster staging directory."),
				Message.Format(
					"Choosing to <b>Keep job files in staging directory when job is complete</b> may be " +
					"useful for troubleshooting failed jobs. However, retained job files will " +
					"consume disk space, and require manual removal.")
			}, 2);
		}

		private static string GetLocalScratchUncNote()
		{
			return Message.Format("The host name of the UNC path is represented by a non-editable [ExecutionNode] variable. " +
				"When a job is submitted, the [ExecutionNode] value will be replaced with the actual machine name " +
				"of each execution node assigned to the job.");
		}

		/// <summary>
		/// Create panel for displaying heading text for file transfer or scratch radio panels
		/// </summary>
		/// <param name="headerText">The text to be displayed as panel heading</param>
		/// <param name="panelSize">Output value of panel size (estimate)</param>
		private static Melmedex.UI.Toolkit.TableLayoutPanel CreateRadioHeaderPanel(string headerText, out Size panelSize)
		{
			var label = new Melmedex.UI.Toolkit.Label(headerText);
			// Higher = More left indent to line up with radio label (which is bottom aligned)
			var indent = RadioButtonPanel.RadioIndent + Padding;
			// Group box mode makes the header bold and indents it by Padding only.
			if (ClusterConfigurationPropertiesPanel.UseRadioGroupBox)
			{
				indent = Padding;
				label.Font = new Font(label.Font, FontStyle.Bold);
			}
			// 4 extra width to avoid awkward width wrapping
			var textSize = UiHelper.TextSize(label.Text, label.Font, 4);
			var panel = new Melmedex.UI.Toolkit.TableLayoutPanel();
			// Add indent column to left of label
			panel.Columns.Add(TableLayoutSizeType.AutoSize, indent);
			// Add 100 percent column for label following indent
			panel.Columns.Add(TableLayoutSizeType.Percent, 100);
			// Add vertical space above label (inline with radio text)
			panel.Rows.Add(TableLayoutSizeType.Percent, 50);
			panel.Rows.Add(TableLayoutSizeType.Pixel, textSize.Height);
			panel.Controls.Add(label, 1, 1);
			// Add vertical space below label (inline with radio text)
			panel.Rows.Add(TableLayoutSizeType.Percent, 50);
			// The size is an estimate: if TextSize gives 300 by 16 in group box mode, the panel
			// size is 308 by 24.
			panelSize = new Size(textSize.Width + indent, textSize.Height + Padding);
			return panel;
		}

		/// <summary>
		/// Returns the panel's height and widens the page to the panel's width when that is wider,
		/// so the page ends up at least as wide as its widest radio panel.
		/// </summary>
		private int GetRadioPanelHeight(RadioButtonPanel radioPanel)
		{
			int w;
			w = radioPanel.RadioPanelSize.Width;
			if (Width < w)
			{
				Width = w;
			}
			return radioPanel.RadioPanelSize.Height;
		}

		/// <summary>
		/// Checks the inputs of the layout the proxy selects, using the same fields its boxes show;
		/// Idx0NoneLocal and Idx5NoneWin have nothing to check. For Idx4 and Idx8, a blank network
		/// share returns early only when exitOnFirstInvalid is set; otherwise both blanks are
		/// reported.
		/// </summary>
		private List<string> AreTransferTextsValid(bool exitOnFirstInvalid)
		{
			var invalidEntries = new List<string>();
			var parentPanelIdx = DetermineParentPanelIdx();
			if (parentPanelIdx == ParentPanelIdx.None)
			{
				return invalidEntries;
			}

			string errorMessage = null;
			var pidx = (int)parentPanelIdx;
			if (_headerTextBoxPanels[pidx] != null && String.IsNullOrWhiteSpace(Owner.ClusterProxy.StagingDirectory))
			{
				invalidEntries.Add(Message.Format("Invalid Remote cluster staging directory. It cannot be blank."));
				if (exitOnFirstInvalid)
				{
					return invalidEntries;
				}
			}

			switch (parentPanelIdx)
			{
				case ParentPanelIdx.Idx6NoneLin:
					errorMessage = ValidateRemoteSharePaths();
					break;

				case ParentPanelIdx.Idx1NativeOsLoc:
				case ParentPanelIdx.Idx3NativeOsWin:
					if (String.IsNullOrWhiteSpace(Owner.ClusterProxy.NetworkStagingDirectory))
					{
						invalidEntries.Add(Message.Format("Invalid Network share of cluster staging directory. It cannot be blank."));
						if (exitOnFirstInvalid)
						{
							return invalidEntries;
						}
					}
					break;
				case ParentPanelIdx.Idx4NativeOsLin:
				case ParentPanelIdx.Idx8NativeOsSsh:
					if (String.IsNullOrWhiteSpace(Owner.ClusterProxy.NetworkStagingDirectory))
					{
						invalidEntries.Add(Message.Format("Invalid Network share of cluster staging directory. It cannot be blank."));
						if (exitOnFirstInvalid)
						{
							return invalidEntries;
						}
					}
					// The constant keeps the cluster-side path required in these two layouts.
					const bool pathRequireBothPanels = true;
					if (pathRequireBothPanels && String.IsNullOrWhiteSpace(Owner.ClusterProxy.RemoteSharePath))
					{
						errorMessage = Message.Format("Invalid Cluster staging directory. It cannot be blank.");
					}
					break;
				case ParentPanelIdx.Idx9NoneSsh:
					if (String.IsNullOrWhiteSpace(Owner.ClusterProxy.RemoteSharePath))
					{
						errorMessage = Message.Format("Invalid Cluster staging directory. It cannot be blank.");
					}
					break;

				default:
					if (_transferTextBoxPanels[pidx] != null && String.IsNullOrWhiteSpace(Owner.ClusterProxy.StagingDirectory))
					{
						errorMessage = Message.Format("Invalid Cluster staging directory. It cannot be blank.");
					}
					break;
			}

			if (errorMessage != null)
			{
				invalidEntries.Add(errorMessage);
			}

			return invalidEntries;
		}

		/// <summary>
		/// A null or empty list is accepted, and any blank entry fails the whole list with one
		/// message.
		/// </summary>
		public string ValidateRemoteSharePaths()
		{
			var remSharePaths = Owner.ClusterProxy.RemoteSharePaths;
			if (remSharePaths == null || remSharePaths.Count == 0)
			{
				return null;
			}
			if (!remSharePaths.Any(string.IsNullOrWhiteSpace))
			{
				return null;
			}
			return Message.Format("Invalid entry in Network share paths on cluster. The entry cannot be blank.");
		}
		#endregion

		#endregion
	}
}
