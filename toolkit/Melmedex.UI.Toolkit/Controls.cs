/*
 * Wraps Windows Forms controls as toolkit controls. Each class builds its native control, passes
 * it to the base constructor, keeps a typed reference to it, and forwards its properties to it.
 * Native events are re-raised as toolkit events from lambdas set up in the constructors, with the
 * toolkit object as sender. Text boxes and editable combo boxes report a finished edit both on
 * Enter and on losing focus, so Enter followed by tabbing away reports the same edit twice.
 * Controls that show an image keep the toolkit Image they were given and hand its native bitmap to
 * the control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SWF = System.Windows.Forms;
using Melmedex.UI.Toolkit.Drawing;
using Color = Melmedex.Utilities.Color;

namespace Melmedex.UI.Toolkit
{
    /// <summary>
    /// A text label that can also show an image, aligned together with the text.
    /// </summary>
    public class Label : Control
    {
        /// <summary>
        /// Holds the toolkit Image so the getter returns the object that was set; the native label
        /// holds only its System.Drawing image.
        /// </summary>
        private Image _image;
        internal readonly SWF.Label NativeLabel;

        public Label() : this("") { }
        /// <summary>
        /// AutoSize is off so the label keeps the size it is given instead of shrinking to its
        /// text; text starts middle-left.
        /// </summary>
        public Label(string text) : base(new SWF.Label { AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft })
        {
            // Native is the control built in the base call; it is cast once here so the members
            // below use the typed label.
            NativeLabel = (SWF.Label)Native;
            Text = text;
        }

        public Alignment Alignment
        {
            get { return AlignmentExt.FromNative(NativeLabel.TextAlign); }
            // The same alignment goes to both text and image, so the two stay together when the
            // alignment changes.
            set { NativeLabel.TextAlign = value.ToNative(); NativeLabel.ImageAlign = value.ToNative(); }
        }

        public Image Image
        {
            get { return _image; }
            // A null image clears the native image as well.
            set { _image = value; NativeLabel.Image = value != null ? value.Native : null; }
        }

        public BorderStyle BorderStyle
        {
            // Fixed3D reads as ThreeDSunken and None as None; any other native style reads as
            // FixedSingle.
            get { return NativeLabel.BorderStyle == SWF.BorderStyle.None ? BorderStyle.None : NativeLabel.BorderStyle == SWF.BorderStyle.Fixed3D ? BorderStyle.ThreeDSunken : BorderStyle.FixedSingle; }
            // Every value other than None and ThreeDSunken gives a single-line border.
            set { NativeLabel.BorderStyle = value == BorderStyle.None ? SWF.BorderStyle.None : value == BorderStyle.ThreeDSunken ? SWF.BorderStyle.Fixed3D : SWF.BorderStyle.FixedSingle; }
        }
    }

    public class Button : Control
    {
        private Image _image;
        internal readonly SWF.Button NativeButton;

        public Button() : this("") { }
        /// <summary>
        /// Using the visual-style background keeps the system look of a push button.
        /// </summary>
        public Button(string text) : base(new SWF.Button { UseVisualStyleBackColor = true })
        {
            NativeButton = (SWF.Button)Native;
            Text = text;
            // A native click is re-raised as the toolkit Click, with this Button as sender.
            NativeButton.Click += (s, e) => OnClicked(EventArgs.Empty);
        }
        /// <summary>
        /// Chains to the text constructor with empty text, then sets the image.
        /// </summary>
        public Button(Image image) : this("") { Image = image; }

        public event EventDelegate Click;

        /// <summary>
        /// The handler is copied to a local so that removing the last handler between the null
        /// check and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected virtual void OnClicked(EventArgs e) { var h = Click; if (h != null) h(this, e); }

        /// <summary>Clicks the button, as the user would.</summary>
        public void PerformClick() { OnClicked(EventArgs.Empty); }

        public Image Image
        {
            get { return _image; }
            // Null clears the native image too.
            set { _image = value; NativeButton.Image = value != null ? value.Native : null; }
        }
    }

    public class TextBoxTextChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the text as it was when the change happened.
        /// </summary>
        internal TextBoxTextChangedEventArgs(string text) { Text = text; }
        public string Text { get; private set; }
    }

    public class TextBoxTextFinalizedEventArgs : EventArgs
    {
        internal TextBoxTextFinalizedEventArgs(string text) { Text = text; }
        public string Text { get; private set; }
    }

    public class TextBox : Control
    {
        internal readonly SWF.TextBox NativeTextBox;

        public TextBox() : this("") { }
        public TextBox(string text) : base(new SWF.TextBox())
        {
            NativeTextBox = (SWF.TextBox)Native;
            Text = text;
            // The current native text is passed along with each change, so handlers need not read
            // the box back.
            NativeTextBox.TextChanged += (s, e) => { var h = TextChanged; if (h != null) h(this, new TextBoxTextChangedEventArgs(NativeTextBox.Text)); };
            // Leaving the box ends an edit; with the Enter handler below, pressing Enter and then
            // moving focus away raises TextFinalized twice with the same text.
            NativeTextBox.Leave += (s, e) => RaiseFinalized();
            // Only Enter counts; other keys, Escape among them, do not finalize.
            NativeTextBox.KeyDown += (s, e) => { if (e.KeyCode == SWF.Keys.Enter) RaiseFinalized(); };
        }

        /// <summary>
        /// Shared by both ways of ending an edit so they report the same way.
        /// </summary>
        private void RaiseFinalized() { var h = TextFinalized; if (h != null) h(this, new TextBoxTextFinalizedEventArgs(NativeTextBox.Text)); }

        public event EventHandler<TextBoxTextChangedEventArgs> TextChanged;
        /// <summary>Raised when editing ends (Enter or leaving the box).</summary>
        public event EventHandler<TextBoxTextFinalizedEventArgs> TextFinalized;

        /// <summary>
        /// Shows the system password character instead of the typed text.
        /// </summary>
        public bool PasswordMask
        {
            get { return NativeTextBox.UseSystemPasswordChar; }
            set { NativeTextBox.UseSystemPasswordChar = value; }
        }
        public bool IsReadOnly { get { return NativeTextBox.ReadOnly; } set { NativeTextBox.ReadOnly = value; } }
        public void SelectAll() { NativeTextBox.SelectAll(); }
    }

    public class RichTextBox : Control
    {
        internal readonly SWF.RichTextBox NativeRich;
        public RichTextBox() : base(new SWF.RichTextBox()) { NativeRich = (SWF.RichTextBox)Native; }
        public bool IsReadOnly { get { return NativeRich.ReadOnly; } set { NativeRich.ReadOnly = value; } }
        public bool WordWrapEnabled { get { return NativeRich.WordWrap; } set { NativeRich.WordWrap = value; } }
        public int SelectionStart { get { return NativeRich.SelectionStart; } set { NativeRich.SelectionStart = value; } }
    }

    public enum CheckState { Unchecked, Checked, Indeterminate }

    public class CheckBox : Control
    {
        internal readonly SWF.CheckBox NativeCheckBox;
        public CheckBox() : this("") { }
        public CheckBox(string text) : base(new SWF.CheckBox())
        {
            NativeCheckBox = (SWF.CheckBox)Native;
            Text = text;
            // The native CheckedChanged fires when Checked flips, and the native box counts both
            // Checked and Indeterminate as checked, so moving between those two raises nothing
            // here.
            NativeCheckBox.CheckedChanged += (s, e) => { var h = CheckStateChanged; if (h != null) h(this, EventArgs.Empty); };
        }
        public event EventDelegate CheckStateChanged;
        public bool Checked { get { return NativeCheckBox.Checked; } set { NativeCheckBox.Checked = value; } }
        public bool IsChecked { get { return NativeCheckBox.Checked; } set { NativeCheckBox.Checked = value; } }
        public CheckState CheckState
        {
            // Both casts go through int and rely on Unchecked, Checked, Indeterminate having the
            // native values 0, 1, 2 in the same order.
            get { return (CheckState)(int)NativeCheckBox.CheckState; }
            set { NativeCheckBox.CheckState = (SWF.CheckState)(int)value; }
        }
    }

    public class RadioButton : Control
    {
        internal readonly SWF.RadioButton NativeRadio;
        public RadioButton(string text) : base(new SWF.RadioButton())
        {
            NativeRadio = (SWF.RadioButton)Native;
            Text = text;
            // Within a group, checking one radio button unchecks another, and both raise
            // CheckedChanged, so Toggled comes once for each; read IsChecked to tell them apart.
            NativeRadio.CheckedChanged += (s, e) => { var h = Toggled; if (h != null) h(this, EventArgs.Empty); };
        }
        public event EventDelegate Toggled;
        public bool Checked { get { return NativeRadio.Checked; } set { NativeRadio.Checked = value; } }
        public bool IsChecked { get { return NativeRadio.Checked; } set { NativeRadio.Checked = value; } }
    }

    public class ComboBoxSelectionChangedEventArgs : EventArgs
    {
        internal ComboBoxSelectionChangedEventArgs(int index) { Index = index; }
        /// <summary>The index of the item now selected (-1 for none).</summary>
        public int Index { get; private set; }
    }

    public class ComboBox : Control
    {
        internal readonly SWF.ComboBox NativeCombo;
        /// <summary>
        /// Starts as a fixed drop-down list, so no text can be typed until IsTextEditable is set.
        /// </summary>
        public ComboBox() : base(new SWF.ComboBox { DropDownStyle = SWF.ComboBoxStyle.DropDownList })
        {
            NativeCombo = (SWF.ComboBox)Native;
            // Reports the native selected index, which is -1 when nothing is selected.
            NativeCombo.SelectedIndexChanged += (s, e) => { var h = SelectionChanged; if (h != null) h(this, new ComboBoxSelectionChangedEventArgs(NativeCombo.SelectedIndex)); };
            NativeCombo.Leave += (s, e) => RaiseEditFinalized();
            NativeCombo.KeyDown += (s, e) => { if (e.KeyCode == SWF.Keys.Enter) RaiseEditFinalized(); };
        }
        public event EventHandler<ComboBoxSelectionChangedEventArgs> SelectionChanged;
        /// <summary>Raised when editing of the text ends (Enter or leaving), for an editable box.</summary>
        public event EventHandler<TextBoxTextFinalizedEventArgs> EditTextFinalized;
        private void RaiseEditFinalized()
        {
            // A fixed list has no typed text, so leaving it or pressing Enter raises nothing.
            if (!IsTextEditable) return;
            var h = EditTextFinalized; if (h != null) h(this, new TextBoxTextFinalizedEventArgs(NativeCombo.Text));
        }
        /// <summary>
        /// Null is stored as an empty string, so every item added here is a string, which
        /// SelectedText's cast depends on.
        /// </summary>
        public void AddItem(string text) { NativeCombo.Items.Add(text ?? ""); }
        public void Clear() { NativeCombo.Items.Clear(); }
        public int Count { get { return NativeCombo.Items.Count; } }
        /// <summary>The text of the selected item (or the edited text).</summary>
        public string SelectedText { get { return NativeCombo.SelectedItem as string ?? NativeCombo.Text; } }

        public bool IsTextEditable
        {
            get { return NativeCombo.DropDownStyle == SWF.ComboBoxStyle.DropDown; }
            // True allows typing into the box; false goes back to a fixed list.
            set { NativeCombo.DropDownStyle = value ? SWF.ComboBoxStyle.DropDown : SWF.ComboBoxStyle.DropDownList; }
        }
        public SWF.ComboBox.ObjectCollection Items { get { return NativeCombo.Items; } }
        public int SelectedIndex { get { return NativeCombo.SelectedIndex; } set { NativeCombo.SelectedIndex = value; } }
    }

    /// <summary>A framed box with a title holding one control.</summary>
    public class GroupBox : Control
    {
        private Control _control;
        public GroupBox() : this("") { }
        public GroupBox(string text) : base(new SWF.GroupBox()) { Text = text; }
        public void SetControl(Control control)
        {
            // The previous child is detached first, so the box holds at most one control.
            if (_control != null) Native.Controls.Remove(_control.Native);
            _control = control;
            if (control == null) return;
            // Docked to fill so the child takes the whole inside of the frame.
            control.Native.Dock = SWF.DockStyle.Fill;
            Native.Controls.Add(control.Native);
        }
    }

    public class ProgressBar : Control
    {
        internal readonly SWF.ProgressBar NativeBar;
        public ProgressBar() : base(new SWF.ProgressBar()) { NativeBar = (SWF.ProgressBar)Native; }
        public int Minimum { get { return NativeBar.Minimum; } set { NativeBar.Minimum = value; } }
        public int Maximum { get { return NativeBar.Maximum; } set { NativeBar.Maximum = value; } }
        /// <summary>
        /// Clamped because the native bar throws outside Minimum..Maximum; with 0..100, 150 becomes
        /// 100 and -5 becomes 0.
        /// </summary>
        public int Value { get { return NativeBar.Value; } set { NativeBar.Value = Math.Max(NativeBar.Minimum, Math.Min(NativeBar.Maximum, value)); } }
    }

    /// <summary>Shows an HTML text (as formatted plain text: the window system here has no browser engine).</summary>
    public class HtmlViewer : Control
    {
        private string _html;
        public HtmlViewer() : base(new SWF.RichTextBox { ReadOnly = true, BorderStyle = SWF.BorderStyle.None, BackColor = System.Drawing.SystemColors.Window }) { }
        public string Html
        {
            get { return _html; }
            // The markup is kept for the getter, while the box shows the text HtmlText.ToPlain
            // makes from it; null shows as empty.
            set { _html = value; Native.Text = HtmlText.ToPlain(value ?? "", null); }
        }
    }
}
