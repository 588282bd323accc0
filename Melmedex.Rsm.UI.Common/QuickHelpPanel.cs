/*
 * Builds a two-part layout: a control and, when a help id or text is given, a quick help icon
 * beside it in a table layout. Each constructor works out the control's size from its text and
 * font. The shared InitializeComponent path then adds the columns and rows, places the control and
 * the icon, and raises the minimum width and height the panel reports. Static helpers estimate a
 * panel size for some text by measuring it with the font of a throwaway control of the requested
 * kind.
 */
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common
{
    public class QuickHelpPanel : TableLayoutPanel
    {
        #region PublicStaticMethods

        /// <summary>
        /// Measuring controls are created lazily and shared by all panels. The default case covers
        /// CheckBox and any other value.
        /// </summary>
        public static Size EsimatePanelSize(PanelControlType controlType, string controlText)
        {
            Control control;
            switch (controlType)
            {
                case PanelControlType.Label:
                    if (_measuringLabel == null)
                    {
                        _measuringLabel = new Label();
                    }
                    control = _measuringLabel;
                    break;
                case PanelControlType.Button:
                    if (_measuringButton == null)
                    {
                        _measuringButton = new Button();
                    }
                    control = _measuringButton;
                    break;

                default: // Checkbox
                    if (_measuringCheckBox == null)
                    {
                        _measuringCheckBox = new CheckBox();
                    }
                    control = _measuringCheckBox;
                    break;
            }

            if (control == null)
            {
                return new Size(DefaultPanelWidth, DefaultPanelHeight);
            }

            // Only the chosen control's font matters here; its own text and size are never set.
            return DeterminePanelSize(control,controlText);
        }

        /// <summary>
        /// Height is the text height plus 8. Width is the text width plus 32 plus the height. For
        /// example, text 100x15 gives a size of 155x23.
        /// </summary>
        public static Size DeterminePanelSize(Control control, string controlText)
        {
            int width = DefaultPanelWidth;
            int height = DefaultPanelHeight;
            // The two defaults above are replaced by the measured values, so the returned size
            // always comes from the measurement.
            SizeF tsize = Graphics.MeasureStringWithNonspecificGraphics(controlText, control.Font);
            height = (int)tsize.Height + 8;
            width = (int)tsize.Width + 32 + height;

            return new Size(width,height);
        }

        #endregion PublicStaticMethods

        #region PublicMethods

        public QuickHelpPanel(Label label, string quickHelpIdOrSection)
        {
            // The label is left-aligned and, through the three-argument InitializeComponent, gets
            // a fixed-width column equal to its text width, with a filler column after the icon.
            label.Alignment = Alignment.Left;
            Size size = UiHelper.TextSize(label.Text, label.Font);
            InitializeComponent(label, size, quickHelpIdOrSection);
        }

        public QuickHelpPanel(CheckBox checkBox, string quickHelpIdOrSection)
        {
            Size size = UiHelper.DetermineTextSize(checkBox.Text, checkBox.Font);
            // The check box graphic is treated as square, with the same width as the text height.
            size.Width += size.Height + 8; // create space for the check box graphic
            InitializeComponent(checkBox, size, quickHelpIdOrSection);
        }

        public QuickHelpPanel(Button button, string quickHelpIdOrSection)
        {
            Size size = UiHelper.DetermineTextSize(button.Text, button.Font);
            // Buttons get 4 pixels of padding each way and a right-justified layout, so the button
            // column stretches and the icon sits at the right edge; for example, text 60x15 gives
            // a control size of 64x19.
            size.Width += 4;
            size.Height += 4;
            InitializeComponent(button, size, quickHelpIdOrSection, true);
        }

        /// <summary>
        /// Defaults the icon to vertical middle alignment.
        /// </summary>
        public QuickHelpPanel(Control control, Size controlSize, string quickHelpIdOrSection)
            : this(control, controlSize, quickHelpIdOrSection, VerticalAlignment.Middle)
        {
        }

        public QuickHelpPanel(Control control, Size controlSize, string quickHelpIdOrSection,
            VerticalAlignment iconAlignment)
        {
            // This must be set before InitializeComponent, because the row layout reads it; the
            // other constructors rely on the field's Middle default.
            _iconAlignment = iconAlignment;
            InitializeComponent(control, controlSize, quickHelpIdOrSection, true);
        }

        #endregion PublicMethods

        #region PrivateMethods

        /// <summary>
        /// Being private, this keeps outside code from creating a panel without a wrapped control.
        /// </summary>
        private QuickHelpPanel()
        {
        }

        #endregion PrivateMethods

        #region PublicProperties

        public override bool Enabled
        {
            // Reports false when no control is wrapped, and the setter then does nothing.
            get { return _control != null && _control.Enabled; }

            set
            {
                if (_control != null)
                {
                    _control.Enabled = value;
                }
            }
        }

        public Control PanelControl
        {
            get { return _control; }
        }

        public QuickHelpIcon QuickHelpIcon
        {
            get { return _quickHelpIcon; }
        }

        public int MinWidth
        {
            get { return _minWidth; }
        }

        public int MinHeight
        {
            get { return _minHeight; }
        }

        public string QuickHelpID
        {
            get { return _quickHelpId; }
        }

        public void SetQuickHelpText(string quickHelpText)
        {
            // The icon is null when the panel was built with a null or empty help id, so this call
            // and SetQuickHelpAnchor are then silently ignored.
            if (_quickHelpIcon != null)
            {
                _quickHelpIcon.SetQuickHelpText(quickHelpText);
            }
        }

        public void SetQuickHelpAnchor(Control quickHelpAnchor)
        {
            if (_quickHelpIcon != null)
            {
                _quickHelpIcon.SetAnchoringParent(quickHelpAnchor);
            }
        }

        #endregion PublicProperties

        #region PrivateMethods

        private void InitializeComponent(Control control, Size controlSize, string quickHelpIdOrSection)
        {
            InitializeComponent(control, controlSize, quickHelpIdOrSection, false);
        }

        /// <summary>
        /// When right-justified, the control column takes the leftover width and the icon sits at
        /// the right edge. Otherwise a filler column after the icon takes the leftover space. The
        /// 50% rows above and below centre the content vertically.
        /// </summary>
        private void InitializeComponent(Control control, Size controlSize, string quickHelpIdOrSection,
            bool rightJustified)
        {
            _control = control;
            _controlSize = controlSize;

            if (_minHeight < _controlSize.Height)
            {
                _minHeight = _controlSize.Height;
            }

            InitializeQuickHelpIcon(quickHelpIdOrSection);

            SuspendLayout();

            if (rightJustified)
            {
                Columns.Add(TableLayoutSizeType.Percent, 100);
            }
            else
            {
                Columns.Add(TableLayoutSizeType.Absolute, _controlSize.Width);
            }

            int side = 0;
            if (_quickHelpIcon != null)
            {
                side = _quickHelpIcon.GetSide();
                if (side < DefaultPanelHeight)
                {
                    side = DefaultPanelHeight;
                }
                Columns.Add(TableLayoutSizeType.Absolute, side);
            }

            if (_minHeight < side)
            {
                _minHeight = side;
            }

            if (!rightJustified)
            {
                Columns.Add(TableLayoutSizeType.Percent, 100);
            }

            int iconRow = 1;
            int controlRowSpan = 1;
            Rows.Add(TableLayoutSizeType.Percent, 50);
            if (side > 0 && side < _minHeight)
            {
                if (_iconAlignment == VerticalAlignment.Middle)
                {
                    Rows.Add(TableLayoutSizeType.Absolute, _minHeight);
                }
                else if (_iconAlignment == VerticalAlignment.Top)
                {
                    Rows.Add(TableLayoutSizeType.Absolute, side);
                    Rows.Add(TableLayoutSizeType.Absolute, _minHeight - side);
                    controlRowSpan = 2;
                }
                else
                {
                    Rows.Add(TableLayoutSizeType.Absolute, _minHeight - side);
                    Rows.Add(TableLayoutSizeType.Absolute, side);
                    iconRow = 2;
                    controlRowSpan = 2;
                }
            }
            else
            {
                Rows.Add(TableLayoutSizeType.Absolute, _minHeight);
            }
            Rows.Add(TableLayoutSizeType.Percent, 50);

            Controls.Add(_control, 1, 0, controlRowSpan, 1);

            if (_quickHelpIcon != null)
            {
                Controls.Add(_quickHelpIcon.Control, iconRow, 1);
            }


            ResumeLayout();

            int minWidth = _controlSize.Width + side + DefaultPanelHeight;
            if (_minWidth < minWidth)
            {
                _minWidth = minWidth;
            }

            // Add room for focus
            _minHeight += 4;
        }

        private void InitializeQuickHelpIcon(string quickHelpIdOrSection)
        {
            // With a null or empty id no icon is created and the layout has no icon column.
            if (string.IsNullOrEmpty(quickHelpIdOrSection)) return;
            _quickHelpIcon = new QuickHelpIcon(quickHelpIdOrSection);
            // Every non-empty string gets an icon, but QuickHelpID is set only for strings with
            // the help id prefix; plain help text leaves it null.
            if (QuickHelp.IsHelpId(quickHelpIdOrSection))
            {
                _quickHelpId = quickHelpIdOrSection;
            }
        }

        #endregion PrivateMethods

        #region PrivateMemberAttributes

        private Control _control;
        private Size _controlSize;

        private QuickHelpIcon _quickHelpIcon;
        private string _quickHelpId;

        // sizes (w,h) of quick help panel to use
        private const int DefaultPanelWidth = 400;
        /// <summary>
        /// Also serves as the smallest icon column width and as extra room added to the minimum
        /// width.
        /// </summary>
        private const int DefaultPanelHeight = 24;

        /// <summary>
        /// Kept across all panels, so repeated size estimates reuse one control of each kind
        /// instead of creating new ones.
        /// </summary>
        private static Label _measuringLabel;
        private static Button _measuringButton;
        private static CheckBox _measuringCheckBox;
        #endregion

        #region QuickHelpAttributes

        /// <summary>
        /// Affects the rows only when the icon's side is smaller than the control height; Top puts
        /// the icon in an upper row with the control spanning two rows, and any other value besides
        /// Middle puts it in the lower row.
        /// </summary>
        private VerticalAlignment _iconAlignment = VerticalAlignment.Middle;
        /// <summary>
        /// These starting minimums are raised to the control height and the icon side, then 4 is
        /// added to the height; for example, a 64x19 control with a 24-pixel icon gives a minimum
        /// height of 24 + 4 = 28 and a minimum width of 64 + 24 + 24 = 112.
        /// </summary>
        private int _minWidth = 16;
        private int _minHeight = 16;
        #endregion
    }
}
