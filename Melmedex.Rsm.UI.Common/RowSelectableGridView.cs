/*
 * A grid that keeps whole-row selection on top of cell selection. RowSelectionStatus holds one
 * entry per row (0 for unselected, RowSelectionMarker for selected) and must stay parallel to
 * Rows, so rows are added, inserted, removed and cleared through this class. Mouse and key
 * handlers clear _selectionChanged and let the base grid act. UpdateCellsAndRowsSelection then
 * folds the new selected cells into whole rows and invokes SelectionChangedCallback when a row
 * changes state. The class also tracks whether the vertical scroll bar was moved, so
 * UpdateCellVisibility keeps scrolling to the last row only while it was not.
 */
using System;
using System.Collections.Generic;
using Melmedex.UI.Toolkit;
using Size = Melmedex.UI.Toolkit.Drawing.Size;
using Point = Melmedex.UI.Toolkit.Drawing.Point;

namespace Melmedex.Rsm.UI.Common
{
    internal class RowSelectableGridView : GridView
    {
        /// <summary>
        /// Status value meaning "row selected". During an update, a row's selected-cell count is
        /// added to it, so the cases can be told apart only while ColumnCount is below this value.
        /// </summary>
        private const int RowSelectionMarker = 64;

        protected internal Action SelectionChangedCallback { get; set; }
        protected internal Action<Point> ShowContextCallback { get; set; }
        protected internal bool IsVerticalScrollBarSetByUser { get; protected set; }

        /// <summary>
        /// Readonly but assigned in the constructor; it is false under Qt, where ClearViewer then
        /// never calls Refresh.
        /// </summary>
        private readonly bool _refreshAfterClear = true;

        public RowSelectableGridView()
        {
            SelectionChangedCallback = null;
            ShowContextCallback = null;
            IsVerticalScrollBarSetByUser = false;
            RowSelectionStatus = new List<int>();

            if (Application.IsUsingQt)
            {
                // _refreshAfterClear causes display problems in JobReportView and JobQueueView under linux/Qt
                _refreshAfterClear = false;
            }

            EnableSelectedCellsChanged();
            EnableScrollEvents();
        }

        /// <summary>
        /// Rows are made non-resizable unless setNotResizable is false.
        /// </summary>
        internal GridViewRow AddRow(bool setNotResizable = true)
        {
            var row = Rows.Add();
            if (setNotResizable)
                row.Resizable = false;
            // Each new row starts unselected in the parallel status list.
            RowSelectionStatus.Add(0);
            return row;
        }

        internal GridViewRow InsertRowAt(int rowIndex, bool setNotResizable = true)
        {
            var row = Rows.InsertAt(rowIndex);
            if (setNotResizable)
                row.Resizable = false;
            // Inserting at the same index shifts the later status entries along with their rows.
            RowSelectionStatus.Insert(rowIndex, 0);
            return row;
        }

        internal bool RemoveRowAt(int rowIndex)
        {
            // Reports whether the removed row was wholly selected, reading its status before the
            // entry is dropped.
            var wasSelected = RowSelectionStatus[rowIndex] == RowSelectionMarker;
            Rows.RemoveAt(rowIndex);
            RowSelectionStatus.RemoveAt(rowIndex);
            return wasSelected;
        }

        internal void ClearViewer(bool ensureRefresh = false)
        {
            // Scroll events are off during the clear so it cannot change
            // IsVerticalScrollBarSetByUser; the subclass hook then rebuilds the columns.
            DisableScrollEvents();
            Clear();
            RowSelectionStatus.Clear();
            DefineColumnHeadersAndBehavior();
            EnableScrollEvents();
            if (ensureRefresh && _refreshAfterClear)
                Refresh();
        }

        internal void UpdateCellVisibility(bool scrollBarSetByUser)
        {
            IsVerticalScrollBarSetByUser = scrollBarSetByUser;
            UpdateCellVisibility();
        }

        internal void UpdateCellVisibility()
        {
            // Once the user has scrolled, new content no longer pulls the view to the bottom.
            if (IsVerticalScrollBarSetByUser)
            {
                return;
            }
            MakeVisisble(RowPosition.Bottom);
        }

        internal void SelectAll()
        {
            SetAllSelected(true);
        }

        internal void UnselectAll()
        {
            SetAllSelected(false);
        }

        internal void SetRowSelected(int row, bool selected)
        {
            if (Rows[row].Selected == selected)
                return;

            // Changes only the first cell, with the change event detached, and then forces the
            // update; for an unselected row the status becomes 0+1, which is case c below and
            // selects the whole row.
            DisableSelectedCellsChanged();
            Cells[row, 0].Selected = selected;
            EnableSelectedCellsChanged();

            _selectionChanged = true;
            UpdateCellsAndRowsSelection();
        }

        internal void MakeVisisble(RowPosition row)
        {
            if ((RowCount <= 0) || (ColumnCount <= 0))
                return;

            // Top scrolls to row 0 and leaves the flag true (the int overload sets it), so
            // following stops. Bottom scrolls to the last row and clears both the flag and the
            // focused cell, so following resumes.
            if (row == RowPosition.Top)
            {
                MakeVisisble(0);
            }
            else
            {
                MakeVisisble(this.RowCount - 1);
                IsVerticalScrollBarSetByUser = false;
                FocusedCell = null;
            }
        }

        internal void MakeVisisble(int rowIdx)
        {
            var cell = this.Cells[rowIdx, 0];
            if (cell == null)
                return;
            // Scroll events are off so this scroll does not reach gridView_Scrolled; the flag is
            // then set to true directly.
            DisableScrollEvents();
            EnsureCellIsInVisibleRegion(cell);
            IsVerticalScrollBarSetByUser = true;
            EnableScrollEvents();
        }

        internal void DisableSelectedCellsChanged()
        {
            // Programmatic selection changes run with this handler detached so they do not mark
            // _selectionChanged.
            SelectedCellsChanged -= gridView_SelectedCellsChanged;
        }

        internal void EnableSelectedCellsChanged()
        {
            SelectedCellsChanged += gridView_SelectedCellsChanged;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Reset per click; a subclass calls HeaderClickProcessed while handling a header click
            // to suppress the context menu on mouse up.
            _headerClickProcessed = false;
            if (!ShouldInvokeBase(e))
                return;

            // Cleared before the base acts, so the update below runs only if the base changed the
            // selection.
            _selectionChanged = false;
            StoreHorizontalScrollbarValue();
            base.OnMouseDown(e);
            RestoreHorizontalScrollbarValue();
            UpdateCellsAndRowsSelection();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (ShouldInvokeBase(e))
            {
                _selectionChanged = false;
                base.OnMouseUp(e);
                UpdateCellsAndRowsSelection();
            }

            // The context menu opens on right-button release even when ShouldInvokeBase returned
            // false.
            if (e.Button == MouseButton.Right && !_headerClickProcessed)
            {
                ShowContextMenu(e.GlobalLocation);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Runs first so that shortcuts can set SuppressKeyPress; the base handler still runs
            // afterwards.
            PreprocessKeyDown(e);
            _selectionChanged = false;
            StoreHorizontalScrollbarValue();
            base.OnKeyDown(e);
            RestoreHorizontalScrollbarValue();
            UpdateCellsAndRowsSelection();
        }

        protected virtual void ProcessSelectedRowsChange()
        {
            // The callback is null by default, and then nothing happens.
            if (SelectionChangedCallback != null)
                SelectionChangedCallback();
        }

        protected virtual void ShowContextMenu(Point globalLocation)
        {
            if (ShowContextCallback != null)
                ShowContextCallback(globalLocation);
        }

        protected virtual void DefineColumnHeadersAndBehavior()
        {
        }

        protected virtual void DefineExtraBehavior()
        {
        }

        /// <summary>
        /// Subclasses return false to keep the base grid from handling a mouse event and changing
        /// the selection.
        /// </summary>
        protected virtual bool ShouldInvokeBase(MouseEventArgs e)
        {
            return true;
        }

        protected virtual void PreprocessKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode) {
            case Keys.A:
                if (e.Modifiers == KeyModifiers.Control) {
                    // Control-A => SelectAll()
                    e.SuppressKeyPress = true;
                    InvokeAction(SelectAll);
                }
                break;
            case Keys.Home:
                e.SuppressKeyPress = true;
                MakeVisisble(RowPosition.Top);
                break;
            case Keys.End:
                e.SuppressKeyPress = true;
                MakeVisisble(RowPosition.Bottom);
                break;
            }
        }

        protected virtual void InvokeAction(Action action)
        {
            action();
        }

        protected List<int> RowSelectionStatus { get; private set; }

        protected void UpdateCellsAndRowsSelection()
        {
            if (!_selectionChanged)
                return;

            // Implicitly update rows
            if (SelectedCells.Count == 0)
            {
                // No selected cells means no selected rows: every status entry is reset and the
                // callback runs.
                SetRowSelections(false);
                return;
            }

            // Explicitly update cells and rows
            DisableSelectedCellsChanged();

            var selectionModified = false;
            foreach (var cell in SelectedCells)
            {
                // Each entry in SelectedCells adds one to its start row's status. A previously
                // selected row now holds RowSelectionMarker plus its cell count, and an unselected
                // row holds just the count.
                RowSelectionStatus[cell.StartRowIndex]++;
            }

            // With 4 columns: 68 (selected, all 4 cells still on) stays selected unchanged. 64
            // (selected, no cells now) becomes unselected. 2 (unselected, 2 cells) becomes
            // selected with all its cells. 65 stays selected with its cells re-selected. 66
            // becomes unselected with its cells cleared.
            for (var row = 0; row < RowCount; row++)
            {
                var value = RowSelectionStatus[row];
                // Rows with no previous selection and no selected cell are skipped.
                if (value <= 0)
                    continue;

                var updateRow = false;
                if (value == RowSelectionMarker + ColumnCount)
                {
                    // a. wholly selected; choose to select
                    RowSelectionStatus[row] = RowSelectionMarker;
                }
                else if (value == RowSelectionMarker)
                {
                    // b. wholly selected; choose to unselect
                    RowSelectionStatus[row] = 0;
                    selectionModified = true;
                }
                else if (value < RowSelectionMarker)
                {
                    // c. partially selected; select
                    RowSelectionStatus[row] = RowSelectionMarker;
                    updateRow = true;
                    selectionModified = true;
                }
                else
                {
                    // d. partially selected; unselect (most conservative)
                    updateRow = true;
                    // A selected row with exactly one cell still on keeps its selection; with more
                    // cells, but not all, it is unselected.
                    if (value > (RowSelectionMarker + 1))
                    {
                        RowSelectionStatus[row] = 0;
                        selectionModified = true;
                    }
                    else
                        RowSelectionStatus[row] = RowSelectionMarker;
                }

                if (updateRow)
                {
                    // Every cell of the row is set to match the row's decision, so cell and row
                    // selection agree.
                    var selected = (RowSelectionStatus[row] == RowSelectionMarker);
                    for (var col = 0; col < ColumnCount; col++)
                    {
                        Cells[row, col].Selected = selected;
                    }
                }
            }
            // The callback fires only when some row changed state; the handler is reattached last.
            if (selectionModified)
                ProcessSelectedRowsChange();
            EnableSelectedCellsChanged();
        }

        protected void HeaderClickProcessed()
        {
            _headerClickProcessed = true;
        }

        protected void EnableScrollEvents()
        {
            Scrolled += gridView_Scrolled;
        }

        protected void DisableScrollEvents()
        {
            Scrolled -= gridView_Scrolled;
        }

        private void gridView_SelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs args)
        {
            _selectionChanged = true;
        }

        private void gridView_Scrolled(object sender, ScrollableControlScrolledEventArgs args)
        {
            // Set from args.CurrentVerticalAtMaximum being zero or less on every scroll that
            // happens while events are attached.
            IsVerticalScrollBarSetByUser = (args.CurrentVerticalAtMaximum <= 0);
        }

        private void SetAllSelected(bool selected)
        {
            // Detached so SelectAll or Clear does not mark _selectionChanged; the statuses are
            // then set directly.
            DisableSelectedCellsChanged();

            if (selected)
                SelectedCells.SelectAll();
            else
                SelectedCells.Clear();

            SetRowSelections(selected);

            EnableSelectedCellsChanged();
        }

        private void SetRowSelections(bool selected)
        {
            var value = selected ? RowSelectionMarker : 0;
            for (var row = 0; row < RowCount; row++)
            {
                RowSelectionStatus[row] = value;
            }
            // Invokes the callback on every call, whether or not any row changed.
            ProcessSelectedRowsChange();
        }

        private void StoreHorizontalScrollbarValue()
        {
            // Saved before base mouse or key handling so that the restore can compare.
            _storedHorizontalScrollbarValue = HorizontalScrollBarValue;
            _storedFocusedCell = FocusedCell;
        }

        private void RestoreHorizontalScrollbarValue()
        {
            // This keeps the horizontal scrollbar from dancing around when the first row is clicked.
            if (_storedFocusedCell != FocusedCell && _storedHorizontalScrollbarValue != HorizontalScrollBarValue)
                HorizontalScrollBarValue = _storedHorizontalScrollbarValue;
            // Cleared so the stored cell is not kept between events.
            _storedFocusedCell = null;
        }

        private bool _selectionChanged;
        private bool _headerClickProcessed;
        private int _storedHorizontalScrollbarValue;
        private GridViewCell _storedFocusedCell;

    }
}
