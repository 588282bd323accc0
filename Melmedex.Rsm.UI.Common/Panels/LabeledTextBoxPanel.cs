/*
 * Places one or more information lines above a TextBoxPanel in a table, with an optional bullet
 * icon before the first line and a tip icon before each later line. When there are no information
 * lines, no table is built: Panel returns the inner panel and PanelSize is the inner label size.
 * The constructors build the layout. InitializeInnerPanel must be called afterwards with the label
 * width, and it places the inner panel in the row that InitializePanel reserved for it.
 */
using System.Collections.Generic;

using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common.Panels
{
    public class LabeledTextBoxPanel
    {
        TableLayoutPanel _panel;
        public TableLayoutPanel Panel
        {
            get { return _panel ?? InnerPanel.Panel; }
        }

        public TextBoxPanel InnerPanel { get; private set; }

        public Label InfoLabel
        {
            get { return InfoLabels[0]; }
        }

        public Label[] InfoLabels { get; private set; }

        public Size PanelSize { get; private set; }

        public Size InnerLabelSize
        { 
            get { return InnerPanel.LabelSize; }
        }

        int _innerPanelRow;
        int _innerPanelColSpan = 1;

        public LabeledTextBoxPanel(TextBoxPanel innerPanel, IList<string> infoLines, string tipIconName = DefaultTipIconName, string bulletIconName = DefaultBulletIconName)
        {
            InnerPanel = innerPanel;
            InitializePanel(infoLines,tipIconName,bulletIconName);
        }

        public LabeledTextBoxPanel(TextBoxPanel innerPanel, string infoText=null)
        {
            InnerPanel = innerPanel;
            InitializePanel(infoText != null ? new List<string> {infoText} : null);
        }

        /// <summary>
        /// Without an outer table the inner panel is itself the Panel, so there is nowhere to add
        /// it.
        /// </summary>
        public void InitializeInnerPanel(int labelWidth)
        {
            InnerPanel.InitializePanel(labelWidth);

            if (_panel == null) return;

            _panel.Controls.Add(InnerPanel.Panel, _innerPanelRow, 1, 1, _innerPanelColSpan);
        }

        public const string DefaultTipIconName = "RSM-Tip-16x16";
        public const string DefaultBulletIconName = "RSM-PinPoint-16x16";

        /// <summary>
        /// The icon column is always 20 pixels wide unless a bullet image is found. Without a tip
        /// image there are 2 columns and the inner panel spans only the text column. With a tip
        /// image a tip column is added, and the inner panel spans the tip and text columns.
        /// </summary>
        void InitializePanel(IList<string> infoLines, string tipIcon = null, string bulletIcon = null)
        {
            if (infoLines==null)
            {
                PanelSize = InnerPanel.LabelSize;
                return;
            }
            _panel = new TableLayoutPanel();

            const int labelIndent = 4;

            Label bulletLabel = null;
            Image tipImage = null;
            int iconWidth = 20;
            int columnCount = 2;
            int firstInfoLineColumn = 0;

            if (tipIcon != null || bulletIcon != null)
            {
                Image image = SingleInstance.GetImage(bulletIcon);
                if (image != null)
                {
                    bulletLabel = new Label {Image = image, Alignment = Alignment.MiddleLeft };
                    iconWidth = image.Size.Width + 4;
                }
                else bulletLabel = new Label("●"){Alignment=Alignment.MiddleLeft};

                firstInfoLineColumn = 1;

                if (tipIcon != null)
                {
                    tipImage = SingleInstance.GetImage(tipIcon);
                }
            }

            _panel.Columns.Add(TableLayoutSizeType.Absolute, iconWidth);

            if (tipImage != null)
            {
                int tipWidth = tipImage.Size.Width + 4;
                _panel.Columns.Add(TableLayoutSizeType.Absolute, tipWidth);
                columnCount = 3;
                _innerPanelColSpan = 2;
            }

            _panel.Columns.Add(TableLayoutSizeType.Percent, 100);

            InfoLabels = new Label[infoLines.Count];
            int infoTextWidth = 0;
            int row = 0;
            int infoTextHeight = 0;
            for (int i = 0; i < infoLines.Count; ++i)
            {
                var label = new Label(infoLines[i]) { Alignment = Alignment.MiddleLeft };
                // Without a bullet, every line after the first uses a font 1 point smaller.
                if (bulletLabel == null && i>0)
                {
                    Font font = label.Font;
                    label.Font = new Font(font.FamilyName,font.PointSize-1);
                }

                InfoLabels[i] = label;

                Size size = UiHelper.TextSize(label.Text,label.Font,labelIndent);
                if (infoTextWidth < size.Width)
                    infoTextWidth = size.Width;

                _panel.Rows.Add(TableLayoutSizeType.AutoSize,size.Height);
                // Controls.Add takes row then column, as in the other panels.
                _panel.Controls.Add(label,row,firstInfoLineColumn,1,columnCount-firstInfoLineColumn);

                if (bulletLabel !=null)
                {
                    _panel.Controls.Add(bulletLabel,row,0);
                    bulletLabel = null;
                    // After the first line, later lines start in the text column, and column 1
                    // holds their tip icon.
                    if (tipImage != null)
                        ++firstInfoLineColumn;
                    _panel.Rows.Add(TableLayoutSizeType.Absolute, 2);

                    ++row;
                }
                else if (tipImage != null)
                {
                    var tipLabel = new Label {Image = tipImage, Alignment = Alignment.MiddleCenter};
                    _panel.Controls.Add(tipLabel, row, 1);
                }

                _panel.Rows.Add(TableLayoutSizeType.Absolute, 2);

                infoTextHeight += size.Height + 2;
                // Each line uses its own row plus a 2-pixel spacer row. For example, a bulleted
                // first line takes rows 0 to 2 and the second line takes rows 3 and 4.
                row += 2;
            }
            _panel.Rows.Add(TableLayoutSizeType.Absolute, 2);
            _panel.Rows.Add(TableLayoutSizeType.Percent, 100);

            // The inner panel always lands on the final percent row. With two bulleted lines the
            // rows run up to 4, then there is a spacer at 5 and the panel at 6. With a single
            // plain line the panel is at 3.
            _innerPanelRow = row+1;

            // The inner panel may not exist yet. In that case InitializeInnerPanel adds it later
            // at the same cell.
            if (InnerPanel.Panel != null)
                _panel.Controls.Add(InnerPanel.Panel, _innerPanelRow, 1, 1, _innerPanelColSpan);

            Size innerLabelSize = InnerPanel.LabelSize;

            // For example, an inner label of 200 by 24, an icon width of 20 and a widest line of
            // 250 give max(320, 250) = 320. Two 16-pixel lines give a height of 36 + 24 + 2 = 62.
            int width = innerLabelSize.Width + iconWidth + 100;
            if (width < infoTextWidth)
                width = infoTextWidth;
            PanelSize = new Size(width,infoTextHeight+innerLabelSize.Height+2);
        }
    }
}
