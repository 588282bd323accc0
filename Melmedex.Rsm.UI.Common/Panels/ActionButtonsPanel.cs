/*
 * Builds a single row of square image buttons, one per action name, inside a table layout, and
 * reports which action was clicked by passing the button's name to a caller-supplied callback. The
 * constructor creates the buttons first, which settles the shared button length, and then lays out
 * the table from that length, so the two steps must stay in that order. Each button's Tag holds
 * its action name, and later lookups match it ordinally to enable, disable or retitle a button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.UI.Toolkit;
using Drawing = Melmedex.UI.Toolkit.Drawing;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Common.Panels
{
    public class ActionButtonsPanel
    {
        /// <summary>
        /// Receives the Tag of a clicked button; while it is null, clicks are ignored.
        /// </summary>
        private readonly Action<string> _actionByNameInvoker;
        private readonly List<Button> _actionButtons = new List<Button>();
        private readonly int _buttonLengthAdjustor = 12;
        /// <summary>
        /// Grows to the size the largest button needs, so every button gets the same square cell;
        /// it stays 20 only when no button was created.
        /// </summary>
        private int _buttonLength = 20;

        public TableLayoutPanel Panel { get; private set; }

        public Drawing.Size PanelSize { get; private set; }

        public ActionButtonsPanel(IEnumerable<Tuple<string,string>> actionNameAndImagePairs, Action<string> actionByNameInvoker = null, bool addBorder = true)
        {
            _actionByNameInvoker = actionByNameInvoker;
            InitializeButtons(actionNameAndImagePairs);
            InitializePanel(addBorder);
        }

        /// <summary>
        /// Returns the first button whose Tag equals the name ordinally. Returns null for a null
        /// name, for an unknown name, or for an action whose image was not found.
        /// </summary>
        public Button GetActionButtonByName(string actionName)
        {
            if (actionName == null)
            {
                return null;
            }
            return _actionButtons.Where(button => actionName.Equals(button.Tag as string, StringComparison.Ordinal)).FirstOrDefault();
        }

        public void EnableActionButtonByName(string actionName, bool enabled)
        {
            var button = GetActionButtonByName(actionName);
            if (button != null)
            {
                button.Enabled = enabled;
            }
        }

        /// <summary>
        /// Only this overload calls Refresh, so a new image is redrawn at once.
        /// </summary>
        public void UpdateActionButtonByName(string actionName, Image image, string tooltip)
        {
            var button = GetActionButtonByName(actionName);
            if (button == null)
            {
                return;
            }
            button.Image = image;
            button.ToolTipText = tooltip;
            button.Refresh();
        }

        public void UpdateActionButtonByName(string actionName, string tooltip)
        {
            var button = GetActionButtonByName(actionName);
            if (button == null)
            {
                return;
            }
            button.ToolTipText = tooltip;
        }

        /// <summary>
        /// Each pair is (action name, image name); a pair whose image lookup gives null gets no
        /// button, so later calls with that name do nothing.
        /// </summary>
        private void InitializeButtons(IEnumerable<Tuple<string, string>> actionNameAndImagePairs)
        {
            foreach (var pair in actionNameAndImagePairs)
            {
                var image = SingleInstance.GetImage(pair.Item2);
                if (image != null)
                {
                    InitializeActionButton(image, pair.Item1);
                }
            }
        }

        private void InitializeActionButton(Image buttonImage, string name)
        {
            // The length starts at 12, becomes the larger image side, and then has the adjustor
            // added: a 16x16 image gives 16 + 12 = 28, which lifts _buttonLength from 20 to 28.
            // Because the floor is 12 + 12 = 24, any created button raises the default of 20.
            int newLength = 12;
            var imageSize = buttonImage.Size;
            if (newLength < imageSize.Width)
            {
                newLength = imageSize.Width;
            }
            if (newLength < imageSize.Height)
            {
                newLength = imageSize.Height;
            }
            newLength += _buttonLengthAdjustor;
            if (_buttonLength < newLength)
            {
                _buttonLength = newLength;
            }
            var actionButton = new Button(buttonImage)
            {
                Tag = name,
                ToolTipText = name
            };
            HookupButtonClick(actionButton);
        }

        private void HookupButtonClick(Button button)
        {
            button.Click += actionButton_Click;
            _actionButtons.Add(button);
        }

        private void actionButton_Click(object sender, EventArgs args)
        {
            if (_actionByNameInvoker == null)
            {
                return;
            }
            var button = sender as Button;
            if (button != null)
            {
                _actionByNameInvoker.Invoke(button.Tag as string);
            }
        }

        /// <summary>
        /// Puts the buttons in the middle row, between two rows that share the spare height. Each
        /// button gets a 1-pixel spacer column before its own column, so buttons land in columns 1,
        /// 3, 5 and so on, and a last column takes the remaining width.
        /// </summary>
        private void InitializePanel(bool addBorder)
        {
            Panel = new TableLayoutPanel();
            if (addBorder)
            {
                Panel.BorderStyle = BorderStyle.OneWayBoth;
            }
            Panel.Rows.Add(TableLayoutSizeType.Percent, 50);
            Panel.Rows.Add(TableLayoutSizeType.Absolute, _buttonLength);
            Panel.Rows.Add(TableLayoutSizeType.Percent, 50);
            int column = 1;
            foreach (var button in _actionButtons)
            {
                Panel.Columns.Add(TableLayoutSizeType.Absolute, 1);
                Panel.Columns.Add(TableLayoutSizeType.Absolute, _buttonLength);
                Panel.Controls.Add(button, 1, column);
                column += 2;
            }
            Panel.Columns.Add(TableLayoutSizeType.Percent, 100);
            // The width counts one spacer plus one button per entry, plus 4; the height is one
            // button plus 4. Three 28-pixel buttons give 3 * 29 + 4 = 91 by 32.
            PanelSize = new Drawing.Size(_actionButtons.Count * (_buttonLength + 1) + 4, _buttonLength + 4);
        }
    }
}
