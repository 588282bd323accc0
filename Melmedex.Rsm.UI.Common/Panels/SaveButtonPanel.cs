/*
 * Builds a one-button panel: a save button is placed in a single-column table, centred between two
 * equally weighted rows, and the panel size is recorded. The button shows the named image when it
 * is found and text otherwise. A click calls the caller's action with no arguments.
 */
using System;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.Utilities.Locale;
using Size = Melmedex.UI.Toolkit.Drawing.Size;

namespace Melmedex.Rsm.UI.Common.Panels
{
    public class SaveButtonPanel
    {
        private readonly Action _buttonCallback;
        private readonly string _buttonToolTipText;

        private Button _saveIconButton;

        public SaveButtonPanel(Action buttonCallback, string buttonToolTipText)
        {
            _buttonCallback = buttonCallback;
            // A null tooltip falls back to a localized default, which the text button also uses as
            // its label.
            _buttonToolTipText = buttonToolTipText ?? Message.Format("Save...");

            InitializePanel();
        }

        public TableLayoutPanel Panel { get; private set; }
        public Size PanelSize { get; private set; }

        public void SetEnabled(bool enabled)
        {
            _saveIconButton.Enabled = enabled;
        }

        public void SetVisible(bool visible)
        {
            _saveIconButton.Visible = visible;
        }

        private void InitializePanel()
        {
            var buttonSize = InitializeSaveIconButton();

            Panel = new TableLayoutPanel();
            Panel.Rows.Add(TableLayoutSizeType.Estimated, 50);
            // The middle row is the button height; the weighted rows above and below split any
            // leftover space equally.
            Panel.Rows.Add(TableLayoutSizeType.Absolute, buttonSize.Height);
            Panel.Rows.Add(TableLayoutSizeType.Estimated, 50);

            Panel.Columns.Add(TableLayoutSizeType.Absolute, buttonSize.Width);

            // place the save icon button in the button panel
            Panel.Controls.Add(_saveIconButton, 1, 0);

            // Adds 4 pixels of margin around the button.
            PanelSize = new Size(buttonSize.Width + 4, buttonSize.Height + 4);
        }

        private Size InitializeSaveIconButton()
        {
            var buttonImage = SingleInstance.GetImage("RSM-Save-20x20");
            if (buttonImage == null) return InitializeSaveIconButtonAsTextButton();

            // The side is the larger of 20 and each image dimension, plus 12 of padding: a 20x20
            // image gives 32x32, and a 24x18 one gives 36x36.
            var buttonSide = 20;
            var imageSize = buttonImage.Size;
            if (buttonSide < imageSize.Width) buttonSide = imageSize.Width;
            if (buttonSide < imageSize.Height) buttonSide = imageSize.Height;

            // add some padding for the button image
            buttonSide += 12;

            _saveIconButton = new Button(buttonImage) {ToolTipText = _buttonToolTipText};
            _saveIconButton.Click += saveButton_Click;

            return new Size(buttonSide, buttonSide);
        }

        private Size InitializeSaveIconButtonAsTextButton()
        {
            var buttonText = _buttonToolTipText;
            _saveIconButton = new Button(buttonText);

            _saveIconButton.Click += saveButton_Click;
            // The text button's size is the plain text size, with no padding added.
            return UiHelper.DetermineTextSize(buttonText, _saveIconButton.Font);
        }

        private void saveButton_Click(object sender, Melmedex.UI.Toolkit.EventArgs args)
        {
            _buttonCallback();
        }
    }
}
