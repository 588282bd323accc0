/*
 * Builds a column of radio buttons and reports the pixel size the layout needs; the buttons go
 * either inside a caller's group box or under a separator header label. Both layouts use a
 * four-column table: indent, symbol, text and quick help. The private constructor runs first and
 * fills default extra-control sizes and quick-help labels; the public constructor then measures
 * the button texts, builds the table and computes the size. Each button gets a pair of rows: the
 * button row, then a row reserved for an extra control. _radioRow and _radioColSpan keep those
 * positions so that SetExtraControl and RepopulatePanel can place controls later. Toggling a
 * button reports each checked index to the caller's callback, unless SetRadioButtonChecked
 * suppresses the event.
 */
using System;
using System.Collections.Generic;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Size = Melmedex.UI.Toolkit.Drawing.Size;

namespace Melmedex.Rsm.UI.Common.Panels
{
    public class RadioButtonPanel
    {
        /// <summary>
        /// Read each time a layout is built, so changing it affects only panels built afterwards.
        /// The group-box layout uses it once as the first column width; the header-panel layout
        /// uses two or three times its value.
        /// </summary>
        public static int RadioIndent = 16;
        /// <summary>
        /// Keyed from -1 (the header row above the buttons) to the button count minus one. Each
        /// entry starts at 1x1 and caller entries replace it, so reading any index in that range
        /// always finds a value.
        /// </summary>
        private readonly Dictionary<int, Size> _extraControlSizes = new Dictionary<int, Size>();
        /// <summary>
        /// May be null, in which case toggles are ignored.
        /// </summary>
        private readonly Action<int> _checkedIndexChangeCallback;
        private readonly List<RadioButton> _radioButtons = new List<RadioButton>();

        /// <summary>
        /// One slot per button, null where no quick-help text was given; PopulateRadioButtons and
        /// SetQuickHelpText skip the null slots.
        /// </summary>
        private readonly List<QuickHelpControl> _quickHelpControls = new List<QuickHelpControl>();
        /// <summary>
        /// Width of the last table column. It starts at 1 so the column exists even without quick
        /// help, and it only grows to fit the longest quick-help text.
        /// </summary>
        private int _quickHelpColumnWidth = 1;
        /// <summary>
        /// Table row of the first radio button, which PopulateRadioButtons sets to 2 in both
        /// layouts. Button i sits at _radioRow + 2*i, and its extra-control row is directly below
        /// it.
        /// </summary>
        private int _radioRow = 1;
        /// <summary>
        /// Columns spanned by each radio button, the symbol and text columns; also set by
        /// PopulateRadioButtons.
        /// </summary>
        private int _radioColSpan = 2;

        /// <summary>
        /// Set only by the group-box constructors and null otherwise, which is how the other
        /// methods tell the two layouts apart.
        /// </summary>
        private readonly GroupBox _radioGroupBox;
        /// <summary>
        /// Set only by the header-text constructor.
        /// </summary>
        private readonly LabeledSeparatorPanel _headerLabelPanel;
        private TableLayoutPanel _radioPanel;
        /// <summary>
        /// True when the caller's extra sizes include key -1; the header-panel layout then widens
        /// its first column by another RadioIndent.
        /// </summary>
        private bool _hasHeaderInfo; // used to set column width

        /// <summary>
        /// Header-panel layout with Top alignment and offset 50; the header is a separator label
        /// placed across the table's first row.
        /// </summary>
        public RadioButtonPanel(string headerText, string[] radioButtonTexts, Action<int> checkedIndexChangeCallback,
            Dictionary<int, Size> extraControlSizes = null, Dictionary<int, string> quickHelpInserts = null)
            : this(radioButtonTexts, checkedIndexChangeCallback, extraControlSizes, quickHelpInserts,
                RadioButtonAlignment.Top, 50)
        {
            _headerLabelPanel = new LabeledSeparatorPanel(headerText);
            RadioPanelSize = InitializeRadioButtonPanel(radioButtonTexts);
        }

        /// <summary>
        /// Group-box layout with default Top alignment and a 50 percent offset, so the padding rows
        /// before and after the buttons get equal weight.
        /// </summary>
        public RadioButtonPanel(
            GroupBox parent, string[] radioButtonTexts, Action<int> checkedIndexChangeCallback,
            Dictionary<int, Size> extraControlSizes = null, Dictionary<int, string> quickHelpInserts = null)
            : this(parent, radioButtonTexts, checkedIndexChangeCallback,
                extraControlSizes, quickHelpInserts,
                RadioButtonAlignment.Top, 50)
        {
        }

        public RadioButtonPanel(
            GroupBox parent, string[] radioButtonTexts, Action<int> checkedIndexChangeCallback,
            Dictionary<int, Size> extraControlSizes, Dictionary<int, string> quickHelpInserts,
            RadioButtonAlignment alignment, int alignmentOffset)
            : this(radioButtonTexts, checkedIndexChangeCallback,
                extraControlSizes, quickHelpInserts,
                alignment, alignmentOffset, true)
        {
            // Must be assigned before InitializeRadioButtonGroupBox, which reads the box text and
            // font to size the header.
            _radioGroupBox = parent;
            RadioPanelSize = InitializeRadioButtonGroupBox(radioButtonTexts);
        }

        /// <summary>
        /// Shared setup that must run before either layout is built, since both read the extra
        /// sizes and the quick-help column width it fills. forGroupBox only selects how quick-help
        /// text is measured.
        /// </summary>
        private RadioButtonPanel(string[] radioButtonTexts, Action<int> checkedIndexChangeCallback,
            Dictionary<int, Size> extraControlSizes, Dictionary<int, string> quickHelpInserts,
            RadioButtonAlignment alignment, int alignmentOffset, bool forGroupBox = false)
        {
            DefaultRadioIndex = 0;
            Alignment = alignment;
            AlignmentOffset = alignmentOffset;
            _checkedIndexChangeCallback = checkedIndexChangeCallback;

            InitializeExtraControlSizes(radioButtonTexts.Length, extraControlSizes);
            InitializeQuickHelpControls(radioButtonTexts.Length, quickHelpInserts, forGroupBox);
        }

        public int DefaultRadioIndex { get; set; } // default 0
        public RadioButtonAlignment Alignment { get; private set; }
        public int AlignmentOffset { get; private set; }

        public Size RadioPanelSize { get; private set; }

        /// <summary>
        /// The group box when there is one, otherwise the table.
        /// </summary>
        public Control RadioControl => _radioGroupBox ?? (Control) _radioPanel;

        private void InitializeExtraControlSizes(int numRadioButtons, Dictionary<int, Size> extraControlSizes)
        {
            var minSize = new Size(1, 1);
            // Starts at -1 so the header row has a default entry too.
            for (var radioButtonIndex = -1; radioButtonIndex < numRadioButtons; ++radioButtonIndex)
            {
                _extraControlSizes.Add(radioButtonIndex, minSize);
            }

            if (extraControlSizes != null)
            {
                foreach (var kvp in extraControlSizes)
                {
                    _extraControlSizes[kvp.Key] = kvp.Value;
                }

                // Only the caller's dictionary decides this, since the default entry for -1 exists
                // in every case.
                _hasHeaderInfo = extraControlSizes.ContainsKey(-1);
            }
        }

        /// <summary>
        /// Creates one quick-help label per button that has text and widens the quick-help column
        /// to fit the longest text. Key -1 means one text shared by every button, and then
        /// per-index keys are ignored.
        /// </summary>
        private void InitializeQuickHelpControls(int numRadioButtons, Dictionary<int, string> quickHelpInserts,
            bool forGroupBox)
        {
            for (var index = 0; index < numRadioButtons; ++index)
            {
                _quickHelpControls.Add(null);
            }

            if (quickHelpInserts == null) return;

            // find the longest quick help label to determine the column width
            Label longestQuickHelpLabel = null;
            var longestText = "";

            if (quickHelpInserts.ContainsKey(-1))
            {
                var text = quickHelpInserts[-1];
                longestText = text;
                for (var radioButtonIndex = 0; radioButtonIndex < numRadioButtons; ++radioButtonIndex)
                {
                    longestQuickHelpLabel = InitializeQuickHelpLabel(radioButtonIndex, text, forGroupBox);
                }
            }
            else
            {
                for (var radioButtonIndex = 0; radioButtonIndex < numRadioButtons; ++radioButtonIndex)
                {
                    if (!quickHelpInserts.TryGetValue(radioButtonIndex, out var text)) continue;

                    var qhLabel = InitializeQuickHelpLabel(radioButtonIndex, text, forGroupBox);
                    // Only a strictly longer text replaces the current longest, so on a tie the
                    // earlier index wins. If every text is empty, no label is chosen and the
                    // column keeps its width.
                    if (longestText.Length >= text.Length) continue;

                    longestText = text;
                    longestQuickHelpLabel = qhLabel;
                }
            }

            // Happens with no buttons, or when no index had text.
            if (longestQuickHelpLabel == null) return;

            // The group-box layout measures with the same padded measure as the button texts; the
            // header-panel layout uses the plain text measure.
            var quickHelpSize = forGroupBox
                ? UiHelper.TextSize(longestText, longestQuickHelpLabel.Font, 4)
                : UiHelper.DetermineTextSize(longestText, longestQuickHelpLabel.Font);

            if (_quickHelpColumnWidth < quickHelpSize.Width) _quickHelpColumnWidth = quickHelpSize.Width;
        }

        private Label InitializeQuickHelpLabel(int radioButtonIndex, string qhLabelTetxt, bool forGroupBox)
        {
            // Gets a placeholder section until SetQuickHelpText supplies the real one; the
            // returned inner label supplies the font for measuring.
            var qhLabel = new QuickHelpLabel(qhLabelTetxt);

            qhLabel.SetQuickHelpText("unknown_section");
            _quickHelpControls[radioButtonIndex] = qhLabel;
            return qhLabel.Label;
        }

        /// <summary>
        /// Group-box layout. Rows are an alignment padding row, the header-extra row, a pair per
        /// button and a closing padding row. Example with offset 30: the row before the buttons
        /// gets weight 30 and the row after gets 70.
        /// </summary>
        private Size InitializeRadioButtonGroupBox(string[] radioButtonTexts)
        {
            var radioSizes = InitializeRadioButtons(radioButtonTexts);
            var maxTextWidth = radioSizes.Width;
            var maxTextHeight = radioSizes.Height;

            var headerSize = GetHeaderSize(maxTextHeight);

            _radioPanel = new TableLayoutPanel();
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, RadioIndent);
            // maxTextHeight already includes 8 pixels of padding from InitializeRadioButtons, so
            // this column is 4 wider than the tallest text or symbol.
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, maxTextHeight - 4);
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, 100);
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, _quickHelpColumnWidth);

            switch (Alignment)
            {
                case RadioButtonAlignment.Top: // move the radio buttons towards the bottom by AlignmentOffset%
                    _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, AlignmentOffset);
                    break;
                case RadioButtonAlignment.Bottom: // move the radio buttons towards the top by AlignmentOffset%
                    _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, 100 - AlignmentOffset);
                    break;
            }

            // radioRow 1 leaves row 0 to the padding row, so the header-extra row lands at row 1
            // and the first button at row 2. The group box text is not placed in the table; its
            // measured height is only added to the total.
            var groupBoxHeight = headerSize.Height + 8 + PopulateRadioButtons(maxTextHeight, 1, 2);

            switch (Alignment)
            {
                case RadioButtonAlignment.Top: // move the radio buttons towards the bottom by AlignmentOffset%
                    _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, 100 - AlignmentOffset);
                    break;
                case RadioButtonAlignment.Bottom: // move the radio buttons towards the top by AlignmentOffset%
                    _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, AlignmentOffset);
                    break;
            }

            _radioGroupBox.SetControl(_radioPanel);

            // set the groupbox size to fit the contents
            var groupBoxWidth = maxTextWidth + maxTextHeight + RadioIndent;
            if (groupBoxWidth < headerSize.Width) groupBoxWidth = headerSize.Width;

            return new Size(groupBoxWidth + 8, groupBoxHeight + 4);
        }

        /// <summary>
        /// Header-panel layout: the separator label spans all four columns of row 0, whose height
        /// is the label height but at least one button row.
        /// </summary>
        private Size InitializeRadioButtonPanel(string[] radioButtonTexts)
        {
            var radioSizes = InitializeRadioButtons(radioButtonTexts);
            var maxTextWidth = radioSizes.Width;
            var maxTextHeight = radioSizes.Height;

            var headerSize = GetHeaderSize(maxTextHeight);
            var indent = RadioIndent * 2;
            if (_hasHeaderInfo) indent += RadioIndent; // add padding to make sure the header fits

            _radioPanel = new TableLayoutPanel();
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, indent);
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, maxTextHeight - 4);
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, 100);
            _radioPanel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, _quickHelpColumnWidth);

            _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, headerSize.Height);
            _radioPanel.Controls.Add(_headerLabelPanel, 0, 0, 1, 4);

            // radioRow 1 again puts the header-extra row at row 1 and the buttons from row 2.
            var panelHeight = headerSize.Height + 8 + PopulateRadioButtons(maxTextHeight, 1, 2);

            // The only weighted row, so leftover height goes below the last button.
            _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, 100);

            // Text plus row height plus two indents, raised to the header width plus 8 when that
            // is larger.
            var panelWidth = maxTextWidth + maxTextHeight + RadioIndent * 2;
            if (panelWidth < headerSize.Width + 8) panelWidth = headerSize.Width + 8;

            return new Size(panelWidth, panelHeight);
        }

        /// <summary>
        /// Creates the buttons and returns the shared cell size. Width is the widest of the header
        /// extra control, every text and every extra control, plus the symbol height; height is the
        /// tallest text or symbol plus 8. Example: texts 60 and 80 wide and 15 high, an extra
        /// control 120 wide and a symbol of 13 give Size(133, 23).
        /// </summary>
        private Size InitializeRadioButtons(string[] radioButtonTexts)
        {
            var maxTextWidth = _extraControlSizes[-1].Width;
            var maxTextHeight = 0;

            for (var radioButtonIndex = 0; radioButtonIndex < radioButtonTexts.Length; ++radioButtonIndex)
            {
                var radioButtonText = radioButtonTexts[radioButtonIndex];
                var radioButton = new RadioButton(radioButtonText);
                _radioButtons.Add(radioButton);

                var textSize = UiHelper.TextSize(radioButtonText, radioButton.Font, 4);

                if (maxTextWidth < textSize.Width) maxTextWidth = textSize.Width;

                // if there are controls bigger than the radio button text, use that width to line up radio buttons
                var extraControlWidth = _extraControlSizes[radioButtonIndex].Width;
                if (maxTextWidth < extraControlWidth) maxTextWidth = extraControlWidth;

                if (maxTextHeight < textSize.Height) maxTextHeight = textSize.Height;
            }

            // add symbol width for space between text and symbol
            var symbolHeight = UiHelper.SymbolHeight(_radioButtons[0]);
            if (maxTextHeight < symbolHeight) maxTextHeight = symbolHeight;

            return new Size(maxTextWidth + symbolHeight, maxTextHeight + 8);
        }

        public void RepopulatePanel()
        {
            // Re-adds the header label and the buttons at the positions stored by
            // PopulateRadioButtons; quick-help and extra controls are not re-added here.
            if (_headerLabelPanel != null) _radioPanel.Controls.Add(_headerLabelPanel, 0, 0, 1, 4);
            for (var radioButtonIndex = 0; radioButtonIndex < _radioButtons.Count; ++radioButtonIndex)
            {
                _radioPanel.Controls.Add(_radioButtons[radioButtonIndex], _radioRow + radioButtonIndex * 2, 1, 1,
                    _radioColSpan);
            }
        }

        /// <summary>
        /// Adds the header-extra row, then for each button an absolute row for the button and an
        /// auto-size row for its extra control, and returns the summed height. Each button
        /// subtracts a ninth of the row height: with height 23 and extra height 1, each button adds
        /// 23 + 1 - 2 = 22.
        /// </summary>
        private int PopulateRadioButtons(int radioHeight, int radioRow, int colSpan)
        {
            var spacerHeight = radioHeight / 9;
            var panelHeight = 0;

            var headerSize = _extraControlSizes[-1];
            var headerHeight = headerSize.Height;
            _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, headerHeight);
            panelHeight += headerHeight;

            // Stored for later placement; the first button goes one row after radioRow.
            _radioRow = radioRow + 1;
            _radioColSpan = colSpan;

            for (var radioButtonIndex = 0; radioButtonIndex < _radioButtons.Count; ++radioButtonIndex)
            {
                _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, radioHeight);
                _radioPanel.Controls.Add(_radioButtons[radioButtonIndex], _radioRow + radioButtonIndex * 2, 1, 1,
                    _radioColSpan);
                if (_quickHelpControls[radioButtonIndex] != null)
                {
                    // Quick help goes in column 3 of the button's row.
                    _radioPanel.Controls.Add(_quickHelpControls[radioButtonIndex].Control,
                        _radioRow + radioButtonIndex * 2, 3);
                }

                var extraControlHeight = _extraControlSizes[radioButtonIndex].Height;
                _radioPanel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.AutoSize, extraControlHeight);
                panelHeight += radioHeight + extraControlHeight - spacerHeight;
            }

            // wire up the radio buttons to call the callback handler for validating text boxes
            WireRadioButtons();
            return panelHeight;
        }

        public void WireRadioButtons()
        {
            foreach (var radioButton in _radioButtons)
            {
                radioButton.Toggled += radioButton_Toggled;
            }
        }

        public void UnWireRadioButtons()
        {
            foreach (var radioButton in _radioButtons)
            {
                radioButton.Toggled -= radioButton_Toggled;
            }
        }

        public void SetRadioButtonChecked(int radioButtonIndex)
        {
            // Suppresses the toggle handler by default, so selecting a button from code does not
            // reach the callback.
            SetRadioButtonChecked(radioButtonIndex, true);
        }

        public void SetRadioButtonChecked(int radioButtonIndex, bool disableToggleEvent)
        {
            // Handlers are removed around the change and added back afterwards, so only this
            // assignment runs without the callback.
            if (disableToggleEvent)
            {
                UnWireRadioButtons();
            }

            _radioButtons[radioButtonIndex].IsChecked = true;

            if (disableToggleEvent)
            {
                WireRadioButtons();
            }
        }

        public RadioButton GetRadioButton(int radioButtonIndex)
        {
            return _radioButtons[radioButtonIndex];
        }

        public void SetHeaderText(string headerText)
        {
            // Only the text changes; the sizes computed at construction are not recalculated.
            if (_radioGroupBox != null) _radioGroupBox.Text = headerText;
            else if (_headerLabelPanel != null) _headerLabelPanel.InfoText = headerText;
        }

        public void SetRadioPanelTooltips(string[] tooltips)
        {
            // Tooltips map by position, so the array must not be longer than the button list.
            for (var index = 0; index < tooltips.Length; ++index)
            {
                SetRadioButtontooltip(index, tooltips[index]);
            }
        }

        public void SetRadioButtontooltip(int radioButtonIndex, string tooltip)
        {
            _radioButtons[radioButtonIndex].ToolTipText = tooltip;
        }

        public void SetExtraControl(int radioButtonIndex, Control extraContol)
        {
            // Index -1 targets the header-extra row across all four columns; index i targets the
            // row under button i, from the text column through quick help. Example with _radioRow
            // 2: -1 gives row 1, column 0, span 4, and 0 gives row 3, column 2, span 2.
            var offset = radioButtonIndex < 0 ? -1 : 1;
            _radioPanel.Controls.Add(extraContol, _radioRow + radioButtonIndex * 2 + 1, 1 + offset, 1,
                _radioColSpan - offset + 1);
        }

        public void SetQuickHelpText(int radioButtonIndex, string quickHelpText)
        {
            // Does nothing for buttons created without quick-help text.
            _quickHelpControls[radioButtonIndex]?.SetQuickHelpText(quickHelpText);
        }

        private void radioButton_Toggled(object sender, Melmedex.UI.Toolkit.EventArgs args)
        {
            if (_checkedIndexChangeCallback == null) return;

            // make sure the radio buttons are created with one of the checked
            for (var index = 0; index < _radioButtons.Count; ++index)
            {
                // The callback runs once for each checked button, in index order.
                if (!_radioButtons[index].IsChecked) continue;

                _checkedIndexChangeCallback(index);
                // no break to allow for more radio buttons checked (not ideal but unavoidable restriction)
            }
        }

        /// <summary>
        /// The group-box case measures the box caption; the header-panel case uses the label panel
        /// size. Either way the height is at least minHeight.
        /// </summary>
        private Size GetHeaderSize(int minHeight)
        {
            if (_radioGroupBox != null)
            {
                return GetHeaderSize(_radioGroupBox.Text, _radioGroupBox.Font, minHeight);
            }

            var headerSize = _headerLabelPanel.PanelSize;
            var headerHeight = minHeight;
            if (headerHeight < headerSize.Height) headerHeight = headerSize.Height;
            return new Size(headerSize.Width, headerHeight);
        }

        private Size GetHeaderSize(string headerText, Melmedex.UI.Toolkit.Drawing.Font font, int minHeight)
        {
            // Example: text measuring 90.6 x 14.2 gives 106 x 22 before the minHeight floor, since
            // the casts truncate.
            var textSize = Melmedex.UI.Toolkit.Drawing.Graphics.MeasureStringWithNonspecificGraphics(headerText, font);
            var width = (int) textSize.Width + 16; // padding
            var height = (int) textSize.Height + 8; // padding
            if (height < minHeight) height = minHeight;

            return new Size(width, height);
        }
    }
}
