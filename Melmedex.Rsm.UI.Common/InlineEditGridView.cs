/*
 * Shows a grid whose first column holds editable text rows, always followed by one trailing
 * inline-edit row marked "*" where new entries are typed, plus optional extra columns described by
 * GridViewColumnDefinition. Initialize, or later RepopulateFirstColumnCells, builds the headers,
 * the text rows and the trailing row. FirstColumnTexts, RowToDelete and ProcessAfterCellEdit all
 * treat the grid's last row as the inline-edit row. Accepted column-0 edits are reported through
 * the callback with the text and row index, and committing the trailing row turns it into a normal
 * row and appends a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Common
{
    public class InlineEditGridView : GridView
    {
        // firstColumnTextChanged(null, currentRow) is called at every call of delete
        public InlineEditGridView(string firstColumnHeader, Action<string, int> firstColumnTextChangedAtRow, List<GridViewColumnDefinition> extraColumns = null)
        {
            _firstColumnHeader = firstColumnHeader;
            _firstColumnTextChangedAtRow = firstColumnTextChangedAtRow;
            _extraColumns = extraColumns;

            // One menu is built here and reused; ShowContextMenu opens it only when RowToDelete
            // finds a deletable row.
            _contextMenu = new ContextMenu();
            _contextMenu.Items.Add(CreateDeleteMenuItem());

            MultiSelect = false;
            AllowDrop = false;
            NoWrapOnEditing = false;
            ColumnHeaderStyle = GridViewHeaderStyle.Flat;
            ColumnHeadersVisible = true;
            RowHeadersVisible = true;
            CellMouseDoubleClick += gridView_CellMouseDoubleClick;
            AfterCellEdit += gridView_AfterCellEdit;

            // The selection handler is attached only when the helper allows it, so otherwise
            // first-column cells keep their background on selection.
            if (RsmAppHelper.ShouldUseSelectedQueuesDedicatedHighlight())
            {
                SelectedCellsChanged += gridView_SelectedCellsChanged;
            }
        }

        /// <summary>
        /// Set only by AddFirstColumnCells as cell [0,0] height plus 1, so it stays 0 until
        /// Initialize runs.
        /// </summary>
        public int PreferredRowHeight { get; private set; }

        public void Initialize(List<string> firstColumnTexts = null)
        {
            AddColumnHeaders();
            AddFirstColumnCells(firstColumnTexts);
            AdjustColumnsAutoSize();
        }

        public void RepopulateFirstColumnCells(IList<string> firstColumnTexts)
        {
            BeginUpdate();

            Clear();

            AddColumnHeaders();
            if (firstColumnTexts != null)
            {
                for (int i = 0; i < firstColumnTexts.Count; ++i)
                {
                    // With a null list only the trailing inline-edit row is created.
                    Cells.SetCell(i, 0, CreateCell(firstColumnTexts[i]));
                }
            }

            AddInlineEditRow();

            AdjustColumnsAutoSize();

            EndUpdate();
        }

        public void InitializeExtraColumnCell(int row, int extraColumnIndex, object value)
        {
            
        }

        public ReadOnlyCollection<string> FirstColumnTexts()
        {
            var result = new List<string>();

            // Skip InlineEdit row
            for (int row = 0; row < RowCount - 1; ++row)
            {
                // The cast holds because every column-0 cell is made by CreateCell; for rows "a",
                // "b" and the trailing row, RowCount is 3 and two texts are returned.
                result.Add(((GridViewTextCell) Cells[row, 0]).Text);
            }

            return result.AsReadOnly();
        }

        public void MakeInlineEditVisisble()
        {
            MakeVisisble(RowCount - 1);
        }

        public void MakeVisisble(int row)
        {
            var cell = Cells[row, 0];
            // A null cell leaves the focused cell unchanged.
            if (cell == null)
            {
                return;
            }

            FocusedCell = cell;
        }
        
        protected override void OnColumnHeaderCellClick(GridViewColumnHeaderCellClickEventArgs args)
        {
            // The flag stops OnMouseUp from opening the row menu when the right-click landed on a
            // header.
            _headerClickProcessed = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Cleared on every press so a header click from an earlier press cannot block the
            // menu.
            _headerClickProcessed = false;
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButton.Right && !_headerClickProcessed)
            {
                ShowContextMenu(e.GlobalLocation);
            }
        }

        private void delete_MenuItemClick (object sender, MenuItemClickEventArgs args)
        {
            // RowToDelete gives -1 when there is no callback, the selection is not exactly one
            // cell range, or the trailing row is selected.
            int row = RowToDelete();
            if (row >= 0)
            {
                try
                {
                    // The callback runs while the index still refers to the row being removed; if
                    // it or RemoveAt throws, the index is written to the console.
                    _firstColumnTextChangedAtRow(null, row);
                    Rows.RemoveAt(row);
                }
                catch (Exception)
                {
                    Console.WriteLine(Message.Format("Exception thrown while deleting path at index {0}", row));
                }
            }
        }

        private void gridView_CellMouseDoubleClick(object sender, GridViewCellMouseClickEventArgs args)
        {
            var cell = args.Cell as GridViewTextCell;
            // Read-only cells and cells already being edited are left as they are.
            if (cell == null || cell.ReadOnly || cell.IsEditing)
            {
                return;
            }
            
            cell.BeginEdit();
        }

        /// <summary>
        /// When value is accepted, call _firstColumnTextChanged if first column.
        /// </summary>
        private void gridView_AfterCellEdit(object sender, GridViewCellEditEventArgs args)
        {
            if (args.Value == null)
            {
                return;
            }

            if (args.CancelEdit)
            {
                return;
            }

            // An edit is cancelled only when ProcessAfterCellEdit returns false, which happens for
            // non-string text or a missing callback.
            args.CancelEdit = !ProcessAfterCellEdit(args);
        }

        private void gridView_SelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs args)
        {
            // Every row, including the trailing one, is recoloured, but only in column 0.
            for (int i = 0; i < RowCount; i++)
            {
                GridViewCell currentCell = Cells[i, 0];
                if (currentCell.Selected)
                {
                    currentCell.BackColor = UiHelper.GridViewCellHighlightColor;
                }
                else
                {
                    currentCell.BackColor = UiHelper.GridViewCellDefaultColor;
                }
            }
        }

        private MenuItem CreateDeleteMenuItem()
        {
            var item = new MenuItem(Message.Format("Delete...", new object[] { }));
            // Delete works as a shortcut for the same click handler.
            item.SetShortcut(Keys.Delete);
            item.Clicked += delete_MenuItemClick;

            return item;
        }

        private void ShowContextMenu(Point globalLocation)
        {
            if (RowToDelete() >= 0)
            {
                _contextMenu.Show(globalLocation);
            }
        }

        private int RowToDelete()
        {
            var sel = SelectedCells;
            
            if (_firstColumnTextChangedAtRow == null
                || sel.Count != 1)
            {
                return -1;
            }

            int row = sel[0].StartRowIndex;
            // With rows "a", "b" and the trailing row, RowCount is 3: selecting row 2 yields -1,
            // and selecting row 1 yields 1.
            if (row == RowCount - 1)
            {
                // do not delete last
                return -1;
            }

            return row;
        }

        // Column Header
        private void AddColumnHeaders()
        {
            int numColumns = 1;
            if (_extraColumns != null)
            {
                numColumns += _extraColumns.Count;
            }

            // Two extra definitions give three columns, with column 0 as the text column.
            ColumnCount = numColumns;

            GridViewColumn firstColumn = Columns[0];

            firstColumn.Text = _firstColumnHeader;
            firstColumn.ToolTipText = null;
            firstColumn.TextAlignment = Alignment.MiddleLeft;

            AddExtraColumnHeaders(numColumns);
        }

        private void AddExtraColumnHeaders(int numColumns)
        {
            for (int i = 1; i < numColumns; ++i)
            {
                GridViewColumn column = Columns[i];
                // Column i maps to definition i - 1 because column 0 has no definition.
                GridViewColumnDefinition definition = _extraColumns[i - 1];

                column.Text = definition.HeaderText;
                column.ToolTipText = null;
                column.TextAlignment = Alignment.MiddleLeft;
            }
        }

        private void AdjustColumnsAutoSize()
        {
            // We want to use all available display area for
            //  the first column
            Columns[0].AutoSizeMode = GridViewAutoSizeMode.FillDisplayed;

            AdjustExtraColumnsAutoSize();
        }

        private void AdjustExtraColumnsAutoSize()
        {
            // With no extra columns ColumnCount is 1, so the loop never reads the null list.
            for (int i = 1; i < ColumnCount; ++i)
            {
                GridViewColumnDefinition definition = _extraColumns[i - 1];
                Columns[i].AutoSizeMode = definition.AutoSizeMode;
            }
        }

        // First column cells
        private void AddFirstColumnCells(IList<string> firstColumnTexts)
        {

            if (firstColumnTexts != null)
            {
                for (int i = 0; i < firstColumnTexts.Count; ++i)
                {
                    Cells.SetCell(i, 0, CreateCell(firstColumnTexts[i]));
                    Rows[i].Resizable = false;
                }
            }

            AddInlineEditRow();

            // Important: we expect all rows in the grid to be the same height
            GridViewCell cell0 = this.Cells[0,0];
            // Cell [0,0] always exists here because AddInlineEditRow has just added a row, even
            // when the list was null.
            PreferredRowHeight = 1 + (int)cell0.GetPreferredSize().Height;
        }

        private void AddInlineEditRow()
        {
            // RowCount before adding is the index the new row gets.
            int lastRow = RowCount;

            // Inline-edit row
            Cells.SetCell(lastRow, 0, CreateCell(" ")); // We need to include something, otherwise the row will have zero height
            // The "*" row header marks the inline-edit row; ProcessAfterCellEdit clears it once
            // that row is committed.
            Rows[lastRow].Text = "*";
            Rows[lastRow].Resizable = false;
        }

        // Cells
        private static GridViewTextCell CreateCell(string text)
        {
            var cell = new GridViewTextCell(text);
            cell.ReadOnly = false;
            cell.TextAlignment = Alignment.MiddleLeft;
            return cell;
        }

        /// <summary>
        /// Returning true keeps the edit and false cancels it; edits outside column 0 are kept
        /// without calling the callback.
        /// </summary>
        private bool ProcessAfterCellEdit(GridViewCellEditEventArgs args)
        {
            var cell = args.Cell as GridViewTextCell;
            if (cell == null)
            {
                return true;
            }

            // Do not support other columns at this point
            if (cell.StartColumnIndex != 0)
            {
                return true;
            }

            var text = args.Value as string;
            if (text == null)
            {
                return false;
            }

            if (_firstColumnTextChangedAtRow == null)
            {
                return false;
            }

            int row = cell.StartRowIndex;
            // The callback gets the row index before any new trailing row is appended.
            _firstColumnTextChangedAtRow(text, row);

            // Clear last row and make it visible again
            if (row == RowCount - 1)
            {
                Rows[row].Text = null;
                AddInlineEditRow();
                MakeVisisble(RowCount - 1);
                FocusedCell = null;
            }

            return true;
        }

        private readonly string _firstColumnHeader;
        /// <summary>
        /// May be null; RowToDelete and ProcessAfterCellEdit check it, so deleting and reporting
        /// edits are both disabled without it.
        /// </summary>
        private readonly Action<string, int> _firstColumnTextChangedAtRow;
        private readonly ContextMenu _contextMenu;
        /// <summary>
        /// Null means the grid has only the first column.
        /// </summary>
        private readonly List<GridViewColumnDefinition> _extraColumns;

        /// <summary>
        /// Set by a header click and read on right-button release to decide whether the context
        /// menu opens.
        /// </summary>
        private bool _headerClickProcessed;
    }

    /// <summary>
    /// Each instance configures one column after the first, giving its header text and sizing mode.
    /// </summary>
    public class GridViewColumnDefinition
    {
        public GridViewColumnDefinition()
        {
            HeaderText = null;
            // Without a setting, extra columns fill the displayed area like the first column.
            AutoSizeMode = GridViewAutoSizeMode.FillDisplayed;
        }
        public string HeaderText
        { get; set; }
        public GridViewAutoSizeMode AutoSizeMode
        { get; set; }
    }
}
