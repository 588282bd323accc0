/*
 * Lays out an editable list grid inside a table layout panel, optionally headed by rows of info
 * text with a bullet and tip icon, and reports the size it needs. The constructor measures a
 * default size from the grid's first column and row height. It then either places the grid
 * directly in this panel, or builds the info rows here and puts the grid in a nested panel below
 * them. InitializeGridViewPanel reads PreferredPanelSize, so each path sets it first. The grid is
 * wrapped in a quick-help panel only when help text is given, and UpdateQuickHelpText acts only on
 * that wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.UI.Common;

namespace Melmedex.Rsm.UI.Core.Panels
{
    internal class InlineEditListPanel : TableLayoutPanel
    {
        private QuickHelpPanel _quickHelpPanel;

        public InlineEditGridView InlineEditList { get; private set; }

        public Label[] InfoLabels { get; private set; }

        /// <summary>
        /// First info label, or null when the panel was built without info lines; when InfoLabels
        /// exists it has at least one entry, since InitializePanel runs only for a non-empty list.
        /// </summary>
        public Label InfoLabel
        {
            get
            {
                return InfoLabels == null ? null : InfoLabels[0];
            }
        }

        public Size PreferredPanelSize { get; private set; }

        /// <summary>
        /// Wraps a single header in a one-element array and passes no tip icon; a null header stays
        /// null, which leads to the layout without info rows.
        /// </summary>
        public InlineEditListPanel(string headerText, Action<string, int> itemChangedAtIndex, string infoHeader, string bulletIconName = null, string quickHelpText = null, int minListItemsVisible = 2)
            : this(headerText, itemChangedAtIndex, infoHeader == null ? null : new [] {infoHeader}, bulletIconName, null, quickHelpText, minListItemsVisible)
        {
        }

        public InlineEditListPanel(string headerText, Action<string, int> itemChangedAtIndex, IList<string> infoLines, string bulletIconName = null, string tipIconName = null, string quickHelpText = null, int minListItemsVisible = 2)
        {
            // A count of zero or less is raised to 1, so the grid reserves room for at least one
            // item.
            if (minListItemsVisible <= 0)
                minListItemsVisible = 1;

            InlineEditList = new InlineEditGridView(headerText, itemChangedAtIndex);
            InlineEditList.Initialize(null);

            // 32 pixels for the initial null column, otherwise the "value" col's header title doesn't line up on top of the inline edit box
            var defWidth = 32 + (int)InlineEditList.Columns[0].GetPreferredWidth();

            const int defRowHeight = 6; // spacing
            // Height covers the visible items plus two more rows, plus 6 pixels of spacing: a
            // 20-pixel row height with the default 2 items gives 20 * 4 + 6 = 86.
            var defHeight = InlineEditList.PreferredRowHeight * (minListItemsVisible + 2) + defRowHeight;

            if (infoLines != null && infoLines.Any())
            {
                // we need a nested panel with some Labels and the tip icon
                InitializePanel(infoLines, bulletIconName, tipIconName, quickHelpText, defWidth, defHeight);
            }
            else
            {
                InfoLabels = null;
                // Must be set before InitializeGridViewPanel, which sizes the grid row and any
                // quick-help wrapper from it.
                PreferredPanelSize = new Size(defWidth, defHeight);
                InitializeGridViewPanel(this, quickHelpText);
            }
        }

        /// <summary>
        /// Replaces the first-column cells with listItems; only when refresh is true does it also
        /// bring the inline edit row into view and redraw the grid.
        /// </summary>
        public void UpdateList(IList<string> listItems, bool refresh = false)
        {
            InlineEditList.RepopulateFirstColumnCells(listItems);

            if (!refresh)
                return;

            InlineEditList.MakeInlineEditVisisble();
            InlineEditList.Refresh();
        }

        public void UpdateQuickHelpText(string quickHelpText)
        {
            // No quick-help panel exists when the constructor got null or empty help text, so
            // later calls then do nothing.
            if (_quickHelpPanel == null)
                return;

            _quickHelpPanel.QuickHelpIcon.SetQuickHelpText(quickHelpText);
        }

        /// <summary>
        /// Gives gridViewPanel one full-width column and one fixed row of
        /// PreferredPanelSize.Height, then adds either the bare grid or the grid wrapped in a
        /// QuickHelpPanel of that size.
        /// </summary>
        private void InitializeGridViewPanel(TableLayoutPanel gridViewPanel, string quickHelpText)
        {
            gridViewPanel.Columns.Add(TableLayoutSizeType.Percent, 100);
            gridViewPanel.Rows.Add(TableLayoutSizeType.Absolute, PreferredPanelSize.Height);

            if (string.IsNullOrEmpty(quickHelpText))
            {
                gridViewPanel.Controls.Add(InlineEditList);
            }
            else
            {
                _quickHelpPanel = new QuickHelpPanel(InlineEditList, PreferredPanelSize, "unknown_section");
                UpdateQuickHelpText(quickHelpText);
                gridViewPanel.Controls.Add(_quickHelpPanel);
            }
        }

        /// <summary>
        /// Builds rows of info labels in this panel, with an optional bullet on the first line and
        /// an optional tip icon on later lines, then nests the grid panel beneath them. minWidth
        /// grows to the widest label, and panelHeight sums each label's height plus its 2-pixel
        /// spacer, so the final size is the default grid size plus the text block.
        /// </summary>
        private void InitializePanel(IList<string> infoLines, string bulletIconName, string tipIconName, string quickHelpText, int minWidth = 0, int minHeight = 0)
        {
            Label bullet = null;
            Image tipImage = null;
            // Default first-column width of 20 pixels (100 / 5), replaced by the bullet image
            // width plus 4 when an image is found.
            var bulletColumnWidth = 100 / 5; // first column contains bullet (if any), then the tip icon column (if any), then the labels
            var columnCount = 2;
            var labelColumn = 0;
            // A bullet label is created whenever either icon name is given: the image named by
            // bulletIconName when the lookup returns one, else a text dot.
            if (bulletIconName != null || tipIconName != null)
            {
                var image = SingleInstance.GetImage(bulletIconName);
                if (image != null)
                {
                    bullet = new Label { Image = image, Alignment = Alignment.CenterLeft };
                    // The column is absolute, so this value is used as pixels.
                    bulletColumnWidth = image.Size.Width + 4;
                }
                else
                    bullet = new Label("●") { Alignment = Alignment.CenterLeft };

                // Labels start in the second column once a bullet or tip is shown.
                labelColumn = 1;
                // The tip column is added only when its image loads; otherwise columnCount stays 2
                // and labels span only the final column.
                if (tipIconName != null)
                {
                    tipImage = SingleInstance.GetImage(tipIconName);
                    if (tipImage != null)
                    {
                        columnCount = 3;
                    }
                }
            }

            // Columns are the bullet column, an optional tip column, then a percent column that
            // takes the rest; without icons, labels start at column 0 and span both columns.
            Columns.Add(TableLayoutSizeType.Absolute, bulletColumnWidth);
            if (columnCount == 3)
                Columns.Add(TableLayoutSizeType.Absolute, tipImage.Size.Width + 4);
            Columns.Add(TableLayoutSizeType.Percent, 100);

            InfoLabels = new Label[infoLines.Count];
            var panelHeight = 0;
            var row = 0;
            for (var i = 0; i < infoLines.Count; i++)
            {
                var label = new Label(infoLines[i]) { Alignment = Alignment.CenterLeft };
                if (bullet == null && i > 0)
                {
                    var font = label.Font;  
                    label.Font = new Font(font.FamilyName, font.PointSize - 1);
                }

                InfoLabels[i] = label;

                var textSize = UiHelper.TextSize(label.Text, label.Font);
                if (minWidth < textSize.Width)
                    minWidth = textSize.Width;

                // Add a Row sized to the text
                Rows.Add(TableLayoutSizeType.AutoSize, textSize.Height);
                // Arguments are row, column, row span and column span; the label spans from
                // labelColumn to the last column.
                Controls.Add(label, row, labelColumn, 1, columnCount - labelColumn);

                // The bullet goes beside the first line only. Once it is placed, labels on later
                // lines move past the tip column when there is one, and an extra 2-pixel row
                // follows, so the first line uses three rows and later lines two.
                if (bullet != null)
                {
                    Controls.Add(bullet, row, 0);
                    bullet = null;
                    if (tipImage != null)
                        labelColumn++;

                    // add an empty row for some space
                    Rows.Add(TableLayoutSizeType.Absolute, 2);
                    row++;
                }
                else if(tipImage != null)
                {
                    // Later lines get the tip icon in column 1, level with their text.
                    var tipLabel = new Label { Image = tipImage, Alignment = Alignment.Center };
                    Controls.Add(tipLabel, row, 1);
                }

                Rows.Add(TableLayoutSizeType.Absolute, 2);
                // Each line adds its text height plus 2 to panelHeight; two 15-pixel lines give
                // 34.
                panelHeight += textSize.Height + 2;
                row += 2;
            }

            // With both icon names given, the grid is placed from column 1 and spans the tip and
            // text columns.
            if (bulletIconName != null && tipIconName != null)
                labelColumn = 1;

            Rows.Add(TableLayoutSizeType.Absolute, 4);  // add the last row, height 4 for space

            Rows.Add(TableLayoutSizeType.Percent, 100); // add another row with height 100 for the grid view

            var gridViewPanel = new TableLayoutPanel();     // and yet another nested panel with the headers and the grid view
            // row now indexes the 4-pixel spacer row, so the grid panel goes in the next,
            // percent-sized row. Two lines without icons use rows 0 to 3, so the spacer is row 4
            // and the grid row 5.
            Controls.Add(gridViewPanel, row + 1, labelColumn, 1, columnCount - labelColumn);

            // Set to the grid-only size before InitializeGridViewPanel, which uses its height for
            // the grid row; afterwards it is enlarged by the info text height.
            PreferredPanelSize = new Size(minWidth, minHeight);

            InitializeGridViewPanel(gridViewPanel, quickHelpText);

            PreferredPanelSize = new Size(minWidth, minHeight + panelHeight);
        }
    }
}
