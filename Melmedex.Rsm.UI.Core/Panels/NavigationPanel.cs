/*
 * Builds a clickable navigation tile showing a title and a status icon, and keeps its look in step
 * with a flag-based status. The static constructor loads the shared status images and sets a
 * minimum PanelHeight, which every instance uses when sizing. The constructor stores its arguments
 * and status, picks the icon set, then builds the labels and back panel; the Set*Status methods
 * update flags, icon and colors afterwards. A static field tracks the single active panel across
 * all instances, so Activate demotes the previous one. Clicks call the selection delegate with the
 * panel's id only while it is enabled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Utilities;
using Melmedex.Rsm.UI.Common;

namespace Melmedex.Rsm.UI.Core.Panels
{
    public class NavigationPanel
    {
        private const string ImageNameSuffix = "-24x24";
        
        /// <summary>
        /// Loaded once for all panels, and also passed to CreateImageLabel so the status label is
        /// sized from this image.
        /// </summary>
        private const string CompleteImageName = "RSM-Complete-24x24";

        private static readonly Color EnabledColor = new Color(0, 88, 188);  // dark blue
        private static readonly Color DisabledColor = new Color(128, 128, 128);  // gray
        /// <summary>
        /// Back colors for the active tile, the other enabled tiles, and tiles built disabled.
        /// </summary>
        private static readonly Color ActiveBackColor = new Color(200, 202, 222);
        private static readonly Color InactiveBackColor = new Color(222, 222, 222);
        private static readonly Color DisabledBackColor = new Color(244, 244, 244);

        // The panel height calc is based on the help image
        public static int PanelHeight { get; private set; }

        private static readonly Image CompleteImage;
        private static readonly Image IncompleteImage;
        private static readonly Image InvalidImage;
        private static readonly Image DisabledImage;
        
        /// <summary>
        /// Shared by all instances, so at most one panel shows the active look; set by Activate, or
        /// by InitializeComponent for a panel created active while none is active.
        /// </summary>
        private static NavigationPanel _activeNavigationPanel = null;

        private Label _navHeaderLabel;
        private Label _navStatusLabel;
        private readonly string _navText;
        private readonly int _navId;
        private readonly Action<int> _navIdSelected;
        private readonly string _navTooltip;
        private Font _activeFont;
        private Font _inactiveFont;
        private Image _completeImage;
        private Image _incompleteImage;
        private Image _invalidImage;
        private Image _disabledImage;
        private bool _useStepBasedIcons;

        /// <summary>
        /// Sizes panels from the larger side of the help image plus 4, with a floor of 28: a 16x16
        /// image gives 20, which is raised to 28. InitializeComponent can raise this shared value
        /// further.
        /// </summary>
        static NavigationPanel()
        {
            var helpImage = SingleInstance.GetImage("RSM-Help-16x16");
            var helpImageSize = helpImage.Size;
            PanelHeight = (helpImageSize.Width > helpImageSize.Height ? helpImageSize.Width : helpImageSize.Height) + 4;
            if (PanelHeight < 28)
                PanelHeight = 28;

            CompleteImage = SingleInstance.GetImage(CompleteImageName);
            IncompleteImage = SingleInstance.GetImage("RSM-Editing-24x24");
            InvalidImage = SingleInstance.GetImage("RSM-Invalid-24x24");
            DisabledImage = SingleInstance.GetImage("RSM-Disabled-24x24");
        }

        /// <summary>
        /// Construct a navigation panel
        /// </summary>
        /// <param name="navText">Name tag to display on the panel</param>
        /// <param name="navId">Id to associate this panel with, used to switch views/panels in the Client Application</param>
        /// <param name="navIdSelected">Delegate to invoke when the user selects this panel</param>
        /// <param name="navTooltip">Text to display when user hovers the mouse over the panel</param>
        /// <param name="status">Initial status (defaults to Disabled)</param>
        public NavigationPanel(string navText, int navId, Action<int> navIdSelected, string navTooltip = null, NavigationPanelStatus status = NavigationPanelStatus.Disabled)
        {
            _navText = navText;
            _navId = navId;
            _navIdSelected = navIdSelected;
            _navTooltip = navTooltip;
            // Status is set before InitializeComponent, which reads it to choose the initial
            // colors, font and icon.
            Status = status;
            
            if (_useStepBasedIcons)
                InitializeStepBasedIcons();
            else
            {
                _completeImage = CompleteImage;
                _incompleteImage = IncompleteImage;
                _invalidImage = InvalidImage;
                _disabledImage = DisabledImage;
            }

            InitializeComponent(navTooltip);
        }

        public TableLayoutPanel Panel { get; set; }
        
        public Size PanelSize { get; private set; }

        public NavigationPanelStatus Status { get; set; }

        /// <summary>
        /// Each Is* property tests its own bit in the Status flags, so several can be true at once.
        /// </summary>
        public bool IsComplete { get { return (Status & NavigationPanelStatus.Complete) == NavigationPanelStatus.Complete; } }

        public bool IsEnabled { get { return (Status & NavigationPanelStatus.Enabled) == NavigationPanelStatus.Enabled; } }

        public bool IsActive { get { return (Status & NavigationPanelStatus.Active) == NavigationPanelStatus.Active; } }

        public bool IsInvalid { get { return (Status & NavigationPanelStatus.Invalid) == NavigationPanelStatus.Invalid; } }
        
        /// <summary>
        /// Marking complete sets Complete and clears Invalid. Marking incomplete proceeds only when
        /// the panel is complete or, with resetInvalid, invalid. It then clears Complete, and
        /// Invalid too if asked, and shows the invalid icon if Invalid remains, else the incomplete
        /// one. An invalid, incomplete panel with resetInvalid false is left unchanged.
        /// </summary>
        public void SetCompleteStatus(bool isComplete, bool resetInvalid = false)
        {
            if (isComplete)
            {
                if (IsComplete)
                    return;

                Status |= NavigationPanelStatus.Complete;
                Status &= ~NavigationPanelStatus.Invalid;
                _navStatusLabel.Image = _completeImage;
                return;
            }

            if (!IsComplete && (!resetInvalid || !IsInvalid))
                return;

            Status &= ~NavigationPanelStatus.Complete;
            if (resetInvalid)
                Status &= ~NavigationPanelStatus.Invalid;
            _navStatusLabel.Image = IsInvalid ? _invalidImage : _incompleteImage;
        }

        /// <summary>
        /// Invalid and Complete are kept exclusive here, as in SetCompleteStatus.
        /// </summary>
        public void SetInvalidStatus()
        {
            if (IsInvalid)
                return;

            Status &= ~NavigationPanelStatus.Complete;
            Status |= NavigationPanelStatus.Invalid;
            _navStatusLabel.Image = _invalidImage;
        }

        /// <summary>
        /// Enabling picks the icon by priority: invalid, then complete, then incomplete. Disabling
        /// also clears Complete, so a panel that is disabled and then re-enabled shows the
        /// incomplete icon unless it is invalid. The back color is not changed here.
        /// </summary>
        public void SetEnabledStatus(bool isEnabled)
        {
            if (isEnabled)
            {
                if (IsEnabled)
                    return;

                Status |= NavigationPanelStatus.Enabled;
                _navStatusLabel.Image = IsInvalid ? _invalidImage : IsComplete ? _completeImage : _incompleteImage;
                _navHeaderLabel.ForeColor = EnabledColor;
                _navStatusLabel.ForeColor = EnabledColor;
            }
            else if (IsEnabled)
            {
                Status &= ~NavigationPanelStatus.Enabled;
                Status &= ~NavigationPanelStatus.Complete;
                _navStatusLabel.Image = _disabledImage;
                _navHeaderLabel.ForeColor = DisabledColor;
                _navStatusLabel.ForeColor = DisabledColor;
            }
        }

        /// <summary>
        /// Moves the active look from the panel held in the shared static field to this one; the
        /// old panel gets the inactive back color and font, and its Active bit is cleared.
        /// </summary>
        public void Activate()
        {
            if (_activeNavigationPanel == this)
                return;

            if (_activeNavigationPanel != null)
            {
                _activeNavigationPanel.Panel.BackColor = InactiveBackColor;
                _activeNavigationPanel._navHeaderLabel.Font = _inactiveFont;
                _activeNavigationPanel.Status &= ~NavigationPanelStatus.Active;
            }

            Status |= NavigationPanelStatus.Active;
            _activeNavigationPanel = this;
            _navHeaderLabel.Font = _activeFont;
            Panel.BackColor = ActiveBackColor;
        }

        /// <summary>
        /// Builds icon names from the zero-based id, so id 0 loads Step1-Complete-16x16 and
        /// Step1-Incomplete-16x16; the incomplete image also serves as the disabled image.
        /// </summary>
        private void InitializeStepBasedIcons()
        {
            var iconNameBase = string.Format("Step{0}-", _navId + 1);
            _completeImage = SingleInstance.GetImage(iconNameBase + "Complete-16x16");
            _incompleteImage = SingleInstance.GetImage(iconNameBase + "Incomplete-16x16");
            _disabledImage = _incompleteImage;
        }

        /// <summary>
        /// Creates the header label with an inactive font 2 points larger than the default and a
        /// bold active font, measures the text, creates the status label, then builds the back
        /// panel before coloring it. Only a status exactly equal to Disabled gets gray colors and
        /// the disabled icon; otherwise the panel becomes the shared active panel only if Active is
        /// set and none is active yet. Width adds PanelHeight, the icon side and 8: 80-pixel text,
        /// PanelHeight 28 and a 24-pixel icon give 140. Height is the larger of text height and
        /// PanelHeight, plus 4, here 32.
        /// </summary>
        private void InitializeComponent(string navTooltip)
        {
            _navHeaderLabel = new Label(_navText) {Alignment = Alignment.Center};

            _inactiveFont = new Font(_navHeaderLabel.Font.FamilyName, _navHeaderLabel.Font.PointSize + 2);
            _activeFont = new Font(_inactiveFont, FontStyle.Bold);
            _navHeaderLabel.Font = _inactiveFont;
            var textSize = UiHelper.DetermineTextSize(_navHeaderLabel.Text, _navHeaderLabel.Font);

            if (navTooltip != null)
                _navHeaderLabel.ToolTipText = navTooltip;

            _navHeaderLabel.MouseDown += navPanel_mouseDown;

            int imageSideLength;
            _navStatusLabel = UiHelper.CreateImageLabel(CompleteImageName, out imageSideLength);
            if (navTooltip != null)
                _navStatusLabel.ToolTipText = navTooltip;

            _navStatusLabel.MouseDown += navPanel_mouseDown;

            InitializePanel(navTooltip, imageSideLength);

            var isDisabled = Status == NavigationPanelStatus.Disabled;
                
            if (isDisabled)
            {
                _navHeaderLabel.ForeColor = DisabledColor;
                _navStatusLabel.Image = _disabledImage;
                Panel.BackColor = DisabledBackColor;
            }
            else
            {
                _navHeaderLabel.ForeColor = EnabledColor;
                var active = IsActive;
                if (_activeNavigationPanel != null)
                    active = false;
                else if (active)
                    _activeNavigationPanel = this;

                Panel.BackColor = active ? ActiveBackColor : InactiveBackColor;
                _navHeaderLabel.Font = active ? _activeFont : _inactiveFont;
                _navStatusLabel.Image = IsComplete ? _completeImage : _incompleteImage;
            }

            textSize.Width += PanelHeight + imageSideLength + 8;
            if (PanelHeight < imageSideLength)
                PanelHeight = imageSideLength;

            if (textSize.Height < PanelHeight)
                textSize.Height = PanelHeight;

            textSize.Height += 4;

            PanelSize = textSize;
        }

        /// <summary>
        /// Four columns (2-pixel pad, text, icon, 2-pixel pad) and three rows, whose 50% outer rows
        /// center the icon-sized middle row vertically.
        /// </summary>
        private void InitializePanel(string navTooltip, int statusImageLength)
        {
            var backPanel = new TableLayoutPanel {BorderStyle = BorderStyle.Solid};
            if (navTooltip != null)
                backPanel.ToolTipText = navTooltip;

            backPanel.Columns.Add(TableLayoutSizeType.Absolute, 2); // col 1 pad 2
            backPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            backPanel.Columns.Add(TableLayoutSizeType.Absolute, statusImageLength);
            backPanel.Columns.Add(TableLayoutSizeType.Absolute, 2); // col 4 pad 2
            backPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            backPanel.Rows.Add(TableLayoutSizeType.Absolute, statusImageLength);
            backPanel.Rows.Add(TableLayoutSizeType.Percent, 50);
            // The header fills the second column across all three rows; the status icon sits in
            // the middle row, third column.
            backPanel.Controls.Add(_navHeaderLabel, 0, 1, 3, 1);
            backPanel.Controls.Add(_navStatusLabel, 1, 2);

            // Panel must be assigned here, because InitializeComponent sets its back color right
            // after this call.
            Panel = backPanel;
        }

        /// <summary>
        /// Both labels share this handler; clicks on a disabled panel are ignored.
        /// </summary>
        private void navPanel_mouseDown(object sender, MouseEventArgs args)
        {
            if(IsEnabled)
                _navIdSelected(_navId);
        }
    }
}
