/*
 * Builds a labelled text box, optionally with an image label in front, inside a TableLayoutPanel
 * whose fixed label column is sized from the measured label text. Each constructor stores either
 * the string-based or the panel-based callback pair, then InitializeControls creates the controls
 * and, unless told not to, the panel. Edits reach the callbacks only after WireTextBox attaches
 * the handlers; no constructor does this. A changed-callback returns replacement text, which is
 * written back with handlers detached.
 */
using System;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common.Panels
{
    public class TextBoxPanel
    {
        /// <summary>
        /// Spacing unit for the gaps between columns and rows and for the margins around label and
        /// image.
        /// </summary>
        private const int Padding = 2;
        /// <summary>
        /// The Action&lt;string&gt; constructors set only the string pair and the others only the
        /// panel pair, so at most one pair is non-null.
        /// </summary>
        private readonly Func<string, string> _textChangedCallback;
        private readonly Func<TextBoxPanel, string> _textPanelChangedCallback;
        private readonly Action<string> _textFinalizedCallback;
        private readonly Action<TextBoxPanel> _textPanelFinalizedCallback;

        /// <summary>
        /// Image label size with margins, or 0 by 0 without an image; InitializePanel uses its
        /// width for the image column.
        /// </summary>
        private Melmedex.UI.Toolkit.Drawing.Size _imageLabelSize;

        public TextBoxPanel(string labelText, Action<string> textFinalizedCallback, bool initializePanel = true)
            : this(labelText, textFinalizedCallback, null, initializePanel)
        {
        }

        public TextBoxPanel(string labelText, Action<string> textFinalizedCallback, Func<string, string> textChangedCallback, bool initializePanel = true)
        {
            _textFinalizedCallback = textFinalizedCallback;
            _textChangedCallback = textChangedCallback;
            InitializeControls(labelText, initializePanel);
        }

        public TextBoxPanel(string labelText, Action<TextBoxPanel> textFinalizedCallback, bool initializePanel = true)
            : this(labelText, textFinalizedCallback, null, initializePanel)
        {
        }

        public TextBoxPanel(string labelText, Action<TextBoxPanel> textFinalizedCallback, Func<TextBoxPanel, string> textChangedCallback, bool initializePanel = true)
        {
            _textPanelFinalizedCallback = textFinalizedCallback;
            _textPanelChangedCallback = textChangedCallback;
            InitializeControls(labelText, initializePanel);
        }

        /// <summary>
        /// labelPlusImage must not be null; a null Item2 gives the same layout as the text-only
        /// constructors.
        /// </summary>
        public TextBoxPanel(Tuple<string, Image> labelPlusImage, Action<TextBoxPanel> textFinalizedCallback, Func<TextBoxPanel, string> textChangedCallback, bool initializePanel = true)
        {
            _textPanelFinalizedCallback = textFinalizedCallback;
            _textPanelChangedCallback = textChangedCallback;
            InitializeControls(labelPlusImage.Item1, initializePanel, labelPlusImage.Item2);
        }

        public TableLayoutPanel Panel { get; private set; }

        public TextBox PanelTextBox { get; private set; }

        public Label PanelLabel { get; private set; }

        public Label ImageLabel { get; private set; }

        public Melmedex.UI.Toolkit.Drawing.Size LabelSize { get; private set; }

        public string Text { get { return PanelTextBox.Text; } }

        /// <summary>
        /// Needed after constructing with initializePanel false, as Panel stays null until then.
        /// labelWidth covers image and text, e.g. 140 with a 22-wide image leaves 140 - (22 + 2) =
        /// 116 for the text label.
        /// </summary>
        public void InitializePanel(int labelWidth)
        {
            Panel = new TableLayoutPanel();
            if (ImageLabel != null)
            {
                Panel.Columns.Add(TableLayoutSizeType.Fixed, _imageLabelSize.Width);
                Panel.Columns.Add(TableLayoutSizeType.Fixed, Padding);
                labelWidth -= _imageLabelSize.Width + Padding;
            }
            Panel.Columns.Add(TableLayoutSizeType.Fixed, labelWidth);
            Panel.Columns.Add(TableLayoutSizeType.Percent, 100);
            // First row height is the label height minus the padding that InitializeLabel added to
            // it.
            Panel.Rows.Add(TableLayoutSizeType.Automatic, LabelSize.Height - Padding);
            Panel.Rows.Add(TableLayoutSizeType.Fixed, Padding);
            Panel.Rows.Add(TableLayoutSizeType.Percent, 100);
            // Every control goes in row 0; an image takes column 0, pushing the label to column 2
            // and the text box to column 3.
            var col = 0;
            if (ImageLabel != null)
            {
                Panel.Controls.Add(ImageLabel, 0, 0);
                col = 2;
            }
            Panel.Controls.Add(PanelLabel, 0, col);
            Panel.Controls.Add(PanelTextBox, 0, col + 1);
        }

        private void InitializeControls(string labelText, bool initializePanel, Image labelImage = null)
        {
            LabelSize = InitializeLabel(labelText, labelImage);
            PanelTextBox = new TextBox();
            if (initializePanel) InitializePanel(LabelSize.Width);
        }

        /// <summary>
        /// Width is text width plus 8 paddings, plus image width and one padding; height is the
        /// larger of text height plus 6 paddings and image height, plus one padding. Text 100 by 15
        /// and a 16 by 16 image give 116 by 27 and 22 by 22, so 140 by 29.
        /// </summary>
        private Melmedex.UI.Toolkit.Drawing.Size InitializeLabel(string labelText, Image labelImage)
        {
            PanelLabel = new Label(labelText) { Alignment = Alignment.MiddleLeft };
            Melmedex.UI.Toolkit.Drawing.SizeF measureSize = Melmedex.UI.Toolkit.Drawing.Graphics.MeasureStringWithNonspecificGraphics(labelText, PanelLabel.Font);
            var controlWidth = (int)measureSize.Width + Padding * 8;
            var controlHeight  = (int)measureSize.Height + Padding * 6;
            // Must come after PanelLabel is created, since InitializeImageLabel sets its
            // alignment; it also sets ImageLabel, which InitializePanel checks.
            _imageLabelSize = InitializeImageLabel(labelImage);
            if (controlHeight < _imageLabelSize.Height) controlHeight = _imageLabelSize.Height;

            return new Melmedex.UI.Toolkit.Drawing.Size(controlWidth + _imageLabelSize.Width + Padding, controlHeight + Padding);
        }

        private Melmedex.UI.Toolkit.Drawing.Size InitializeImageLabel(Image labelImage)
        {
            if (labelImage == null)
            {
                ImageLabel = null;
                return new Melmedex.UI.Toolkit.Drawing.Size(0, 0);
            }

            PanelLabel.Alignment =  Alignment.MiddleLeft;

            ImageLabel = new Label { Image = labelImage, Alignment = Alignment.MiddleCenter };
            Melmedex.UI.Toolkit.Drawing.Size size = labelImage.Size;
            // Three paddings of margin per dimension, so a 16 by 16 image yields 22 by 22.
            return new Melmedex.UI.Toolkit.Drawing.Size(size.Width + 3 * Padding, size.Height + 3 * Padding);
        }

        /// <summary>
        /// Puts the label and text box in columns 0 and 1 of row 0, ignoring any image columns;
        /// Panel must already exist.
        /// </summary>
        public void RepopulatePanel()
        {
            Panel.Controls.Add(PanelLabel, 0, 0);
            Panel.Controls.Add(PanelTextBox, 0, 1);
        }

        private void textBox_TextFinalized(object sender, Melmedex.UI.Toolkit.EventArgs args)
        {
            // The string callback takes precedence and receives only Text; the panel callback
            // receives this panel.
            if (_textFinalizedCallback != null) _textFinalizedCallback(Text);
            else if (_textPanelFinalizedCallback != null) _textPanelFinalizedCallback(this);
        }

        private void textBox_TextChanged(object sender, Melmedex.UI.Toolkit.EventArgs args)
        {
            var textBox = sender as TextBox;
            if (textBox == null) throw new InvalidCastException("TextBox_TextChanged should only be called from textBoxes and should always be cast-able as a textBox");

            if (_textChangedCallback != null)
            {
                // Detached while the result is written back so the assignment does not run this
                // handler again; the callback reads Text before the write.
                UnWireTextBox();
                textBox.Text = _textChangedCallback(Text);
                WireTextBox();
            }
            else if (_textPanelChangedCallback != null)
            {
                UnWireTextBox();
                textBox.Text = _textPanelChangedCallback(this);
                WireTextBox();
            }
        }

        /// <summary>
        /// Sets the text without raising the callbacks.
        /// </summary>
        public void SetTextBoxText(string text)
        {
            SetTextBoxText(text, true);
        }

        public void SetTextBoxText(string text, bool disableTextFinalizedAndTextChanged)
        {
            // When true, handlers are attached again after the write, even if WireTextBox had not
            // been called before.
            if (disableTextFinalizedAndTextChanged)
            {
                UnWireTextBox();
            }

            PanelTextBox.Text = text;

            if (disableTextFinalizedAndTextChanged)
            {
                WireTextBox();
            }
        }

        public void SetTextBoxTooltip(string tooltip)
        {
            PanelLabel.ToolTipText = PanelTextBox.ToolTipText = tooltip;
        }

        /// <summary>
        /// Each call without a matching UnWireTextBox adds the handlers again, so the callbacks
        /// would run once per call.
        /// </summary>
        public void WireTextBox()
        {
            PanelTextBox.TextFinalized += textBox_TextFinalized;
            PanelTextBox.TextChanged += textBox_TextChanged;
        }

        public void UnWireTextBox()
        {
            PanelTextBox.TextFinalized -= textBox_TextFinalized;
            PanelTextBox.TextChanged -= textBox_TextChanged;
        }
    }
}
