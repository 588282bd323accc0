/*
 * Centers one attention button in a three-by-three table whose middle cell is sized from the
 * button text, and forwards clicks to ClickCallback.
 */
using System;
using Melmedex.UI.Toolkit;
using Drawing = Melmedex.UI.Toolkit.Drawing;
using EventArgs = Melmedex.UI.Toolkit.EventArgs;

namespace Melmedex.Rsm.UI.Common.Panels
{
    public class AttentionButtonPanel: TableLayoutPanel
    {
        public AttentionButton AttentionButton { get; private set; }

        public Drawing.Size PanelSize { get; private set; }
       
        public  Action ClickCallback { get; set; }

        public AttentionButtonPanel(string buttonText, Action clickCallback = null)
	    {
            ClickCallback = clickCallback;
            InitializeComponent(buttonText);
	    }

        private void InitializeComponent(string buttonText)
        {
            AttentionButton = new AttentionButton(buttonText);
            AttentionButton.Click += applyButton_Click;
            var textSize = UiHelper.TextSize(AttentionButton.Text, AttentionButton.Font, 4);
            Columns.Add(TableLayoutSizeType.Percent, 50);
            Columns.Add(TableLayoutSizeType.Absolute, textSize.Width + 16);
            Columns.Add(TableLayoutSizeType.Percent, 50);
            Rows.Add(TableLayoutSizeType.Percent, 50);
            Rows.Add(TableLayoutSizeType.Absolute, textSize.Height + 16);
            Rows.Add(TableLayoutSizeType.Percent, 50);
            Controls.Add(AttentionButton, 1, 1);
            PanelSize = new Drawing.Size(textSize.Width + 32, textSize.Height + 32);
        }

        /// <summary>
        /// ClickCallback is read at click time, so it can be set after construction; while it is
        /// null, clicks do nothing.
        /// </summary>
        private void applyButton_Click(object sender, EventArgs e)
        {
            if (ClickCallback != null)
            {
                ClickCallback();
            }
        }
    }
}
