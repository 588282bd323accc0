/*
 * A grid with a fixed number of columns plus one trailing filler column; headers default to
 * blanks, and selected rows are copied to the clipboard on Ctrl+C. Column setup runs in the
 * constructor and again through the DefineColumnHeadersAndBehavior hook whenever the base clears
 * the viewer. Copying runs under a wait cursor through the InvokeAction override.
 */
using System;
using System.Text;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;

namespace Melmedex.Rsm.UI.Common
{
    internal class RowCentricGridView : RowSelectableGridView
    {
        #region Construction/destruction

        public RowCentricGridView(int numColumns)
            : this(numColumns, GridViewHeaderStyle.Invisible)
        {
        }

        public RowCentricGridView(int numColumns, GridViewHeaderStyle columnHeaderStyle)
        {
            _numColumns = numColumns;

            ColumnHeaderStyle = columnHeaderStyle;
            ColumnHeadersVisible = true;
            ColumnHeaderCellClickBehavior = GridViewHeaderCellClickBehavior.None;
            // Background and cell borders take the cell background color, so the borders blend
            // into the cells.
            BackColor = CellBorderColor = CellBackColor;

            SetColumnHeadersAndBehavior();

            EnableSelectedCellsChanged();
            EnableScrollEvents();
        }

        #endregion

        internal void CopyToClipboard()
        {
            UiHelper.CopyToClipboard(BuildCopyForClipboard());
        }

        /// <summary>
        /// ClearViewer calls this after clearing, so the columns are rebuilt with the same count
        /// and filler.
        /// </summary>
        protected override void DefineColumnHeadersAndBehavior()
        {
            SetColumnHeadersAndBehavior();
        }

        protected override void PreprocessKeyDown(KeyEventArgs e)
        {
            var key = e.KeyCode;
            // Ctrl+C copies. Every key other than C goes to the base (Ctrl+A, Home, End). A C
            // without exactly Control is neither copied nor passed on.
            switch (key) {
            case Keys.C:
                if (e.Modifiers == KeyModifiers.Control) {
                    InvokeAction(CopyToClipboard);
                    e.SuppressKeyPress = true;
                }
                break;
            default:
                base.PreprocessKeyDown(e);
                break;
            }
        }

        protected override void InvokeAction(Action action)
        {
            try
            {
                // The finally block restores the cursor even when the action throws.
                Cursor.Current = Cursors.Wait;
                action();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Overridable; by default each header is a single space.
        /// </summary>
        protected virtual void SetColumnHeadersText(int numColumns)
        {
            for (var col = 0; col < numColumns; col++)
            {
                Columns[col].Text = " ";
            }
        }

        /// <summary>
        /// Builds one line per selected row, in row order, from that row's text cells, and skips
        /// cells that are not GridViewTextCell. A selected row holding "x" and "y" gives "| x | y
        /// |". Returns null when no cell is selected.
        /// </summary>
        protected virtual string BuildCopyForClipboard()
        {
            if (SelectedCells.Count == 0)
            {
                return null;
            }

            var builder = new StringBuilder();
            for (var row = 0; row < RowCount; row++)
            {
                if (Rows[row].Selected)
                {
                    var rowText = "|";
                    for (var col = 0; col < ColumnCount; col++)
                    {
                        var cell = Cells[row, col] as GridViewTextCell;
                        if (cell != null)
                        {
                            rowText += " " + cell.Text + " |";
                        }
                    }
                    builder.AppendLine(rowText);
                }
            }
            return builder.ToString();
        }

        protected virtual void ResizeColumns()
        {
            for (var col = 0; col < ColumnCount; col++)
            {
                Columns[col].ResizeToContents();
            }
        }

        /// <summary>
        /// Indexes outside 0 to _numColumns-1, which includes the filler column, are ignored.
        /// </summary>
        protected void SetColumnHeaderVisible(int col, bool visible)
        {
            if (col < 0 || col >= _numColumns)
            {
                return;
            }
            Columns[col].Visible = visible;
        }

        /// <summary>
        /// Same range rule as above; the column is then resized to fit the new text.
        /// </summary>
        protected void SetColumnHeaderText(int col, string text)
        {
            if (col < 0 || col >= _numColumns)
            {
                return;
            }
            Columns[col].Text = text;
            Columns[col].ResizeToContents();
        }

        private void SetColumnHeadersAndBehavior()
        {
            // Add one more column, see below
            ColumnCount = _numColumns + 1;

            // Only the real columns get subclass header text; the filler column is set below.
            SetColumnHeadersText(_numColumns);

            // The last column exists only so that no empty column is seen - we
            // extend the right edge to the edge of the control.
            Columns[_numColumns].Text = " ";
            Columns[_numColumns].AutoSizeMode = GridViewAutoSizeMode.Fill;

            // Subclass behavior is added before the scroll flag is reset and the columns are
            // sized.
            DefineExtraBehavior();

            // Cleared so the view follows new rows to the bottom again after a rebuild.
            IsVerticalScrollBarSetByUser = false;

            ResizeColumns();
        }

        /// <summary>
        /// Set once in the constructor; it is also the filler column's index.
        /// </summary>
        private readonly int _numColumns;
    }
}
