/*
 * Stacks labeled text box panels in a one-column table and reports the size they need; in single
 * mode it instead wraps one labeled panel and exposes it directly. In list mode the private
 * constructor first fills default extra-control sizes. InitializePanel then lays out four rows per
 * text box: the panel, a row for an optional extra control, an auto-size row and a fixed spacer.
 * The stored row count per box ties PopulateTextBoxPanels to SetExtraControl, so each extra
 * control lands under the right panel. Single mode is marked by _textBoxPanel being set, and
 * Panel, Count, the getters and SetExtraControl branch on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Size = Melmedex.UI.Toolkit.Drawing.Size;

namespace Melmedex.Rsm.UI.Common.Panels
{
    public class TextBoxListPanel
    {
        private const int TextBoxSpacer = 4;

        /// <summary>
        /// Bounds for _numRowsPerTextBox; at the minimum, the auto-size row is left out.
        /// </summary>
        private const int MinRowsPerTextBox = 3;
        private const int MaxRowsPerTextBox = 4;

        /// <summary>
        /// Keys 0 to count minus one default to 1x1; caller entries override them or add keys.
        /// </summary>
        private readonly Dictionary<int, Size> _extraControlSizes;
        private readonly TableLayoutPanel _panel;

        /// <summary>
        /// Null in single mode, which Count uses to report 1.
        /// </summary>
        private List<LabeledTextBoxPanel> _textBoxPanels;
        /// <summary>
        /// Set only in single mode; when it is set, the table and the list are not used.
        /// </summary>
        private readonly LabeledTextBoxPanel _textBoxPanel;

        private int _numRowsPerTextBox = MaxRowsPerTextBox;

        public TextBoxListPanel(IList<LabeledTextBoxPanel> textBoxPanels, Dictionary<int, Size> extraControlSizes = null)
            : this(textBoxPanels.Count, extraControlSizes)
        {
            InitializePanel(textBoxPanels);
        }

        public TextBoxListPanel(IList<TextBoxPanel> textBoxPanels, Dictionary<int, Size> extraControlSizes = null)
            : this(textBoxPanels.Count, extraControlSizes)
        {
            var labeledTextBoxPanels = new List<LabeledTextBoxPanel>(textBoxPanels.Count);
            // Each plain panel is wrapped with no label.
            labeledTextBoxPanels.AddRange(textBoxPanels.Select(textBoxPanel => new LabeledTextBoxPanel(textBoxPanel, null)));
            InitializePanel(labeledTextBoxPanels);
        }

        public TextBoxListPanel(TextBoxPanel textBoxPanel)
            : this(new LabeledTextBoxPanel(textBoxPanel))
        {
        }

        public TextBoxListPanel(LabeledTextBoxPanel textBoxPanel)
        {
            _textBoxPanel = textBoxPanel;

            var panelSize = _textBoxPanel.PanelSize;
            // Adds the same 100 pixels of width that list mode adds to the widest panel.
            PanelSize = new Size(panelSize.Width + 100, panelSize.Height);
        }

        private TextBoxListPanel(int numTextBoxPanels, Dictionary<int, Size> extraControlSizes = null)
        {
            _extraControlSizes = new Dictionary<int, Size>();
            _panel = new TableLayoutPanel();

            InitializeExtraControlSizes(numTextBoxPanels, extraControlSizes);
        }

        public TableLayoutPanel Panel => _textBoxPanel == null
            ? _panel
            : _textBoxPanel.Panel;

        public int Count => _textBoxPanels == null ? 1 : _textBoxPanels.Count;

        public Size PanelSize { get; private set; }

        private void InitializeExtraControlSizes(int numTextBoxPanels, Dictionary<int, Size> extraControlSizes)
        {
            var minSize = new Size(1, 1);
            for (var textBoxPanelIndex = 0; textBoxPanelIndex < numTextBoxPanels; ++textBoxPanelIndex)
            {
                _extraControlSizes.Add(textBoxPanelIndex, minSize);
            }

            if (extraControlSizes != null)
            {
                foreach (var kvp in extraControlSizes)
                {
                    _extraControlSizes[kvp.Key] = kvp.Value;
                }
            }

            // With the starting value of 4, this keeps it at 4.
            if (_numRowsPerTextBox > MaxRowsPerTextBox) _numRowsPerTextBox = MaxRowsPerTextBox;
            else if (_numRowsPerTextBox < MinRowsPerTextBox) _numRowsPerTextBox = MinRowsPerTextBox;
        }

        /// <summary>
        /// Must run once after the private constructor. It copies the sequence, so later changes to
        /// the caller's collection are not seen.
        /// </summary>
        public void InitializePanel(IEnumerable<LabeledTextBoxPanel> textBoxPanels)
        {
            _textBoxPanels = new List<LabeledTextBoxPanel>(textBoxPanels);

            _panel.Columns.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, 100);

            PanelSize = PopulateTextBoxPanels();

            _panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Estimated, 100);
        }

        private Size PopulateTextBoxPanels()
        {
            var panelHeight = 0;
            var maxPanelTextWidth = 0;
            var maxExtraControlWidth = 0;

            for (var textBoxPanelIndex = 0; textBoxPanelIndex < _textBoxPanels.Count; ++textBoxPanelIndex)
            {
                var textBoxPanel = _textBoxPanels[textBoxPanelIndex];
                var panelSize = textBoxPanel.PanelSize;
                _panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, panelSize.Height);
                // Box i starts at row i times the rows per box, matching the order in which rows
                // are added below.
                _panel.Controls.Add(textBoxPanel.Panel, textBoxPanelIndex * _numRowsPerTextBox, 0);

                panelHeight += panelSize.Height;

                var extraControlSize = _extraControlSizes[textBoxPanelIndex];
                var extraControlHeight = extraControlSize.Height;
                _panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, extraControlHeight);
                panelHeight += extraControlHeight;

                // spacer
                if (_numRowsPerTextBox == MaxRowsPerTextBox)
                {
                    // This auto-size row is not counted in the height.
                    _panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.AutoSize, 1);
                }

                _panel.Rows.Add(Melmedex.UI.Toolkit.TableLayoutSizeType.Absolute, TextBoxSpacer);
                panelHeight += TextBoxSpacer;

                if (maxExtraControlWidth < extraControlSize.Width)
                {
                    maxExtraControlWidth = extraControlSize.Width;
                }

                if (maxPanelTextWidth < panelSize.Width)
                {
                    maxPanelTextWidth = panelSize.Width;
                }
            }

            // Example: panels 200 and 250 wide with extras 1 and 300 wide give max(350, 300) =
            // 350.
            var panelWidth = maxPanelTextWidth + 100;
            if (panelWidth < maxExtraControlWidth) panelWidth = maxExtraControlWidth;
            return new Size(panelWidth, panelHeight);
        }

        public TextBoxPanel GetTextBoxPanel(int textBoxPanelIndex)
        {
            // Single mode ignores the index.
            return _textBoxPanel == null
                ? _textBoxPanels[textBoxPanelIndex].InnerPanel
                : _textBoxPanel.InnerPanel;
        }

        public LabeledTextBoxPanel GetLabeledTextBoxPanel(int textBoxPanelIndex)
        {
            return _textBoxPanel ?? _textBoxPanels[textBoxPanelIndex];
        }

        public void SetExtraControl(int textBoxPanelIndex, Control extraContol)
        {
            // Ignored in single mode.
            if (_textBoxPanel != null) return;

            // Places the extra control one row under panel i, spanning two rows: the extra row and
            // the auto-size row after it.
            _panel.Controls.Add(extraContol, textBoxPanelIndex * _numRowsPerTextBox + 1, 0, 2, 1);
        }
    }
}
