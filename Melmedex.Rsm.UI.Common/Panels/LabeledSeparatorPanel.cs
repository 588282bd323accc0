/*
 * Lays out a section heading as a three-row table: the label spans all rows in its own fixed-width
 * column, and raised separator labels sit in the 4-pixel middle row to its right and, with front
 * padding, to its left. The constructors store style, help text and padding and build the label to
 * measure LabelSize before InitializeComponent sizes the columns from it; SetText later rebuilds
 * that column from a new measurement.
 */
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.Rsm.UI.Common.Panels
{
    /// <summary>
    /// A heading label with raised separator lines beside it and an optional quick-help icon at the
    /// end.
    /// </summary>
    public class LabeledSeparatorPanel : TableLayoutPanel
    {
        /// <summary>
        /// Starts at 1 to leave room for a padding column; InitializeComponent drops it to 0 when
        /// the front padding is zero.
        /// </summary>
        private int _labelColumn = 1;

        public Size LabelSize { get; private set; }
        /// <summary>
        /// Width is twice the label width; height is at least 24, or the quick-help side when
        /// larger, so a 30-pixel label with a 20-pixel icon (raised to 24) gives 30.
        /// </summary>
        public Size PanelSize { get; private set; }

        public string InfoText
        {
            get
            {
                return _infoLabel.Text;
            }
            set
            {
                SetText(value);
            }
        }

        Label _infoLabel;

        Label _separator;
        Label _frontSeparator;

        public bool SeparatorVisible
        {
            get { return _separator.Visible; }
            set
            {
                _separator.Visible = value;
                if (_frontSeparator != null)
                    _frontSeparator.Visible = value;
            }
        }

        readonly FontStyle _fontStyle;
        readonly string _quickHelpText;
        readonly int _frontPadding;

        public void SetText(string text)
        {
            if (text == null) text = "";

            // A text of the same length keeps the current column width, so the label is only
            // retitled; a different length rebuilds the label and resizes its column.
            if (_infoLabel.Text.Length == text.Length)
            {
                _infoLabel.Text = text;
                return;
            }

            SuspendLayout();
            Columns.RemoveAt(_labelColumn);
            InitializeInfoLabel(text);
            Columns.InsertAt(_labelColumn, TableLayoutSizeType.Absolute, LabelSize.Width);
            Controls.Add(_infoLabel, 0, _labelColumn, 3, 1);

            ResumeLayout();
        }

        public LabeledSeparatorPanel(string infoText, string quickHelpText = null, int frontPadding = 0) : this(infoText, FontStyle.Bold, quickHelpText, frontPadding)
        {
            
        }

        public LabeledSeparatorPanel(string infoText, FontStyle fontStyle, string quickHelpText = null, int frontPadding = 0)
        {
            _fontStyle = fontStyle;
            _quickHelpText = quickHelpText;
            _frontPadding = frontPadding;
            InitializeInfoLabel(infoText ?? "");

            InitializeComponent();
        }

        /// <summary>
        /// Positive padding adds a fixed column of that width, while negative padding adds a
        /// stretching column, so the label sits between two stretching columns.
        /// </summary>
        void InitializeComponent()
        {
            if (_frontPadding == 0) _labelColumn = 0;
            else if (_frontPadding > 0) Columns.Add(TableLayoutSizeType.Absolute, _frontPadding);
            else Columns.Add(TableLayoutSizeType.Percent, 100);
            Columns.Add(TableLayoutSizeType.Absolute, LabelSize.Width);
            Columns.Add(TableLayoutSizeType.Percent, 100);

            Rows.Add(TableLayoutSizeType.Percent, 100);
            Rows.Add(TableLayoutSizeType.Absolute, 4);
            Rows.Add(TableLayoutSizeType.Percent, 100);

            Controls.Add(_infoLabel, 0, _labelColumn, 3,1);

            _separator = CreateSeparatorLabel();
            Controls.Add(_separator, 1, _labelColumn+1);
            if (_labelColumn == 1)
            {
                _frontSeparator = CreateSeparatorLabel();
                Controls.Add(_frontSeparator, 1, 0);
            }

            int height = LabelSize.Height;

            if (_quickHelpText != null)
            {
                var quickHelp = new QuickHelpIcon("unknown_section");
                quickHelp.SetQuickHelpText(_quickHelpText);

                int side = quickHelp.GetSide();
                if (side < 24)
                    side = 24;

                Columns.Add(TableLayoutSizeType.Absolute, side);

                Controls.Add(quickHelp.Control, 0, _labelColumn + 2, 3, 1);
                if (height < side)
                    height = side;
            }
            else if (height < 24)
                height = 24;

            PanelSize = new Size(LabelSize.Width*2, height);
        }

        void InitializeInfoLabel(string infoText)
        {
            _infoLabel = new Label(infoText)
            {
                Alignment = Alignment.MiddleLeft,
            };

            // _fontStyle is readonly, so a label rebuilt by SetText keeps the same style.
            if (_fontStyle != FontStyle.Default)
                _infoLabel.Font = new Font(_infoLabel.Font, _fontStyle);

            LabelSize = UiHelper.TextSize(_infoLabel.Text,_infoLabel.Font,4);
        }

        static Label CreateSeparatorLabel()
        {
            return new Label
            {
                BorderStyle = BorderStyle.RaisedOuter,
            };
        }
    }
}
