/*
 * Shows the jobs tracked by a shared JobViewItemWatcher as rows of a grid, keeping its own sorted
 * list of items alongside the grid rows. UpdateView filters the watched jobs through the parent
 * JobStatusView, removes rows that no longer pass, appends new items, re-sorts, and rewrites only
 * rows whose item moved. Each item's tag stores its row position in InViewIndex, which every
 * row-changing method keeps equal to the item's index in the sorted list. Selection survives a
 * rebuild because it is copied into the items' IsSelected flags before reordering and read back
 * while the rows are rewritten. Header text and column visibility follow the selected job
 * destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melmedex.Rsm.Utilities.Locale;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	internal class JobGridView : RowCentricGridView
	{
		/// <summary>
		/// Positions of optional columns among the enabled headers; a negative value means the
		/// column is absent, and every use checks for that.
		/// </summary>
		private static readonly int ServerColumnHeaderIndex;
		private static readonly int SpecialInfoColumnHeaderIndex;
		private static readonly int QueueColumnHeaderIndex;

		static JobGridView()
		{
			ServerColumnHeaderIndex = JobViewHelper.GetIndexOfHeader(JobInformationHeader.JobServer);
			SpecialInfoColumnHeaderIndex = JobViewHelper.GetIndexOfHeader(JobInformationHeader.JobSpecificInfo);
			QueueColumnHeaderIndex = JobViewHelper.GetIndexOfHeader(JobInformationHeader.JobQueue);
		}

		/// <summary>
		/// Owner that receives clicks, key presses and selection changes and decides which jobs may
		/// appear.
		/// </summary>
		private readonly JobStatusView _parent;
		private readonly JobViewItemWatcher _jobViewItemWatcher;
		/// <summary>
		/// Items currently shown, in display order; position i holds the item drawn in grid row i.
		/// </summary>
		private readonly List<JobViewItem> _sortedJobViewItems = new List<JobViewItem>();
		private readonly JobViewItemComparer _jobViewItemComparer;
		/// <summary>
		/// Orders items by their list index; RemoveItems uses it to walk removals from the end
		/// backwards.
		/// </summary>
		private readonly JobViewItemComparer _jobViewIndexComparer;
		private readonly ContextMenu _contextMenu;
		/// <summary>
		/// Null until a destination is chosen and again after ResetSelectedJobDestination.
		/// </summary>
		private string _selectedJobDestination;

		public JobGridView(int numColumns, JobStatusView parent, JobInformationHeader ordering, bool ascending)
		  : base(numColumns, GridViewHeaderStyle.Standard)
		{
			_parent = parent;
			_jobViewItemWatcher = JobViewHelper.JobViewItemWatcher as JobViewItemWatcher;
			_jobViewItemComparer = new JobViewItemComparer(ordering);
			_jobViewIndexComparer = new JobViewItemComparer(JobInformationHeader.JobListIndex);

			RowHeadersVisible = SingleInstance.Settings.ShowLineNumbering;

			// Built after RowHeadersVisible is set because the line-numbering menu item takes its
			// initial check state from it.
			_contextMenu = InitializeColumnHeaderContextMenu();
		}

		/// <summary>
		/// A click with any modifier key held is only acknowledged; a plain left click sorts via
		/// the parent using the first column it covers, and a plain right click opens the header
		/// menu.
		/// </summary>
		protected override void OnColumnHeaderCellClick(GridViewColumnHeaderCellClickEventArgs args)
		{
			HeaderClickProcessed();

			if (args.MouseEventArgs.Modifiers != Keys.None)
				return;

			if (args.MouseEventArgs.Button == MouseButton.Left)
				_parent.ProcessColumnHeaderClick(args.AssociatedColumns[0].Index);
			else if (args.MouseEventArgs.Button == MouseButton.Right)
				_contextMenu.Show(args.MouseEventArgs.GlobalLocation);
		}

		protected override void ProcessSelectedRowsChange()
		{
			_parent.ProcessSelectedIndexChanged();
		}

		/// <summary>
		/// Rows get the parent's job menu only when at least one row is selected.
		/// </summary>
		protected override void ShowContextMenu(Point globalLocation)
		{
			if (SelectedRowCount > 0)
				_parent.ShowContextMenu(globalLocation);
		}

		protected override void SetColumnHeadersText(int numColumns)
		{
			for (int i = 0; i < numColumns; i++)
			{
				Columns[i].Text = JobViewHelper.GetHeaderText(i, _selectedJobDestination);
			}
		}

		protected override void DefineExtraBehavior()
		{
			UpdateColumnVisibility();
		}

		/// <summary>
		/// When the menu bar is hidden, a bare Delete removes the selected jobs through the parent,
		/// and the key press is suppressed so the base grid does not handle it as well; every other
		/// key goes to the base handling.
		/// </summary>
		protected override void PreprocessKeyDown(KeyEventArgs e)
		{
			if (!RsmAppHelper.ShowMenuBar && e.KeyCode == Keys.Delete && e.Modifiers == Keys.None)
			{
				e.SuppressKeyPress = true;
				_parent.RemoveSelectedJobs(true);
			}
			else
				base.PreprocessKeyDown(e);
		}

		/// <summary>
		/// Counts whole rows by dividing selected cells by the column count, e.g. 3 fully selected
		/// rows in an 8-column grid give 24 / 8 = 3.
		/// </summary>
		public int SelectedRowCount
		{
			get 
			{ 
				return SelectedCells.Count / ColumnCount;
			}
		}

		public IEnumerable<JobViewItemTag> SelectedRowTags
		{
			get
			{
				return Rows.Where(gvRow => gvRow.Selected).Select(gvRow => gvRow.Tag as JobViewItemTag);
			}
		}

		/// <summary>
		/// Null unless exactly one row is selected; the row comes from the start row of the first
		/// selected cell block.
		/// </summary>
		public JobViewItemTag SingleSelectedRowTag
		{
			get { return SelectedRowCount == 1 ? Rows[SelectedCells[0].StartRowIndex].Tag as JobViewItemTag : null; }
		}

		public JobViewItemTag FirstSelectedRowTag
		{
			get { return SelectedRowCount == 0 ? null : Rows[SelectedCells[0].StartRowIndex].Tag as JobViewItemTag; }
		}

		public void ClearView()
		{
			_sortedJobViewItems.Clear();
			ClearViewer(false);
		}

		/// <summary>
		/// Sorts each watched job into new rows (passes the parent's filter, not shown yet) or
		/// removed rows (fails it but is shown), and remembers the row of the parent's default job.
		/// If nothing changed, the grid is only refreshed. Removal runs before StoreSelectedState
		/// so the stored flags line up with the remaining rows. After the rebuild, restored
		/// selection wins; otherwise the default job's row is selected and watched; otherwise the
		/// parent hears of a selection lost through removal.
		/// </summary>
		public void UpdateView()
		{
			var newRows = new List<JobViewItem>(_jobViewItemWatcher.WatchedJobsCount);
			var removedRows = new List<JobViewItem>();
			JobViewItem rowDefaultJob = null;
			var rowDisplayedSelectionChanged = false;

			foreach (JobViewItem jvi in _jobViewItemWatcher.WatchedJobsEnumerable)
			{
				JobViewItemTag tag = jvi.Tag;

				if (_parent.CanAddRow(tag))
				{
					if (!tag.InView)
						newRows.Add(jvi);

					if (tag.PersistableJobId == _parent.DefaultJobId)
						rowDefaultJob = jvi;
				}
				else if (tag.InView)
					removedRows.Add(jvi);
			}

			if (!JobViewHelper.SomethingChanged && newRows.Count == 0 && removedRows.Count == 0)
			{
				Refresh();
				return;
			}

			BeginUpdate();
			SuspendLayout();

			if (removedRows.Count > 0)
				rowDisplayedSelectionChanged |= RemoveItems(removedRows);

			StoreSelectedState();

			if (newRows.Count > 0)
			{
				_sortedJobViewItems.AddRange(newRows);
				newRows.Clear();
			}

			_sortedJobViewItems.Sort(_jobViewItemComparer);

			int numSelect = PopulateView();

			ResumeLayout();
			EndUpdate();
			ResizeColumns();
			Refresh();

			if (numSelect > 0)
			{
				UpdateCellsAndRowsSelection();
				_parent.NotifyPossibleSelectionChanged();
			}
			else if (rowDefaultJob != null)
			{
				AsyncJobWatcher.WatchingJobId = _parent.DefaultJobId;
				// InViewIndex is valid here because PopulateView has just assigned every item's
				// row.
				Cells[rowDefaultJob.Tag.InViewIndex, 0].Select();
				UpdateCellsAndRowsSelection();
				_parent.NotifyPossibleSelectionChanged();
			}
			else if (rowDisplayedSelectionChanged)
			{
				_parent.ProcessSelectedIndexChanged();
			}
		}

		public void UpdateSelectedJobDestination(string jobDestination)
		{
			// An unchanged destination leaves headers untouched.
			if (_selectedJobDestination == jobDestination)
				return;

			_selectedJobDestination = jobDestination;

			ApplySelectedJobDestination();
		}

		/// <summary>
		/// Only clears the field; header text and visibility are not reapplied here.
		/// </summary>
		public void ResetSelectedJobDestination()
		{
			_selectedJobDestination = null;
		}

		/// <summary>
		/// The watcher drops items missing from newJobs and returns them. With repopulateView,
		/// every listed item is given index -1, list and grid are cleared and the parent forgets
		/// its last selected job, so the caller can rebuild from scratch. Otherwise only the
		/// returned rows are removed. Returns false when nothing was removed.
		/// </summary>
		public bool RemoveOldJobsFromView(List<ViewedJobId> newJobs, bool repopulateView)
		{
			List<JobViewItem> removedRows = _jobViewItemWatcher.RemoveOldItemsFromJobs(newJobs);

			if (removedRows.Count == 0)
				return false;

			if (repopulateView)
			{
				removedRows.Clear();

				foreach (JobViewItem jvi in _sortedJobViewItems)
				{
					jvi.Tag.InViewIndex = -1;
				}

				ClearView();
				_parent.LastSelectedJobId = ViewedJobId.Empty;
				return true;
			}

			BeginUpdate();
			SuspendLayout();

			bool rowDisplayedSelectionChanged = RemoveItems(removedRows);

			ResumeLayout();
			EndUpdate();

			if (rowDisplayedSelectionChanged)
				_parent.ProcessSelectedIndexChanged();
			return true;
		}

		/// <summary>
		/// Flags are stored first so selection follows items to their new positions. A new ordering
		/// re-sorts fully; the same ordering with only the direction changed just reverses the
		/// list, which is cheaper than sorting again.
		/// </summary>
		public void Sort(JobInformationHeader ordering, int columnIndex, bool ascending)
		{
			StoreSelectedState();

			if (_jobViewItemComparer.Ordering != ordering)
			{
				_jobViewItemComparer.Ordering = ordering;
				_jobViewItemComparer.Ascending = ascending;
				_sortedJobViewItems.Sort(_jobViewItemComparer);
			}
			else if (_jobViewItemComparer.Ascending != ascending)
			{
				_jobViewItemComparer.Ascending = ascending;
				_sortedJobViewItems.Reverse();
			}

			BeginUpdate();
			SuspendLayout();

			int numSelect = PopulateView();

			ResumeLayout();
			EndUpdate();

			Refresh();

			if (numSelect > 0)
				UpdateCellsAndRowsSelection();
		}

		/// <summary>
		/// New rows are added at the end, so the current RowCount is the new row's index.
		/// </summary>
		private void AddRow(JobViewItem item)
		{
			SetRow(RowCount, AddRow(true), item, false);
		}

		private void InsertRowAt(int row, JobViewItem item)
		{
			SetRow(row, InsertRowAt(row, true), item, false);
		}

		private void SetRow(int row, JobViewItem item)
		{
			SetRow(row, Rows[row], item, true);
		}

		/// <summary>
		/// Copies one cell per enabled header and records the row in the tag. Rows created here
		/// also get a read-only empty filler cell in the column after the last enabled header; rows
		/// that already existed keep theirs.
		/// </summary>
		private void SetRow(int row, GridViewRow gvRow, JobViewItem item, bool fillerExists)
		{
			gvRow.Tag = item.Tag;

			int columnIndex;
			for (columnIndex = 0; columnIndex < JobViewHelper.NumEnabledHeaders; columnIndex++)
			{
				Cells.SetCell(row, columnIndex, item.RowCells[columnIndex]);
			}

			item.Tag.InViewIndex = row;

			if (!fillerExists)
				Cells.SetCell(row, JobViewHelper.NumEnabledHeaders, new GridViewTextCell(string.Empty) { ReadOnly = true });
		}

		/// <summary>
		/// BinarySearch returns the bitwise complement of the insertion point when the item is
		/// absent, e.g. -3 means insert at 2; an item that compares equal to one already present is
		/// not inserted.
		/// </summary>
		private void InsertItemSorted(JobViewItem item)
		{
			var index = _sortedJobViewItems.BinarySearch(item, _jobViewItemComparer);

			if (index < 0) _sortedJobViewItems.Insert(~index, item);
		}

		private void RemoveTaglessItems()
		{
			// Walks from the last row so removing a row does not shift rows still to be visited.
			for (var row = Rows.Count - 1; row >= 0; row--)
			{
				if (Rows[row].Tag == null) Rows.RemoveAt(row);
			}
            Refresh();
		}

		/// <summary>
		/// Each item's row is taken from its tag, marked -1, and removed from both the list and the
		/// grid, from the last to the first. fromIndex ends as the row of the last item handled,
		/// and every item from there on is renumbered; when the sort puts items in row order,
		/// removing rows 2 and 5 deletes 5, then 2, and renumbers from 2. Returns whether any
		/// removed row changed the displayed selection.
		/// </summary>
		private bool RemoveItems(List<JobViewItem> itemsToRemove)
		{
			var displayedSelectionChanged = false;

			itemsToRemove.Sort(_jobViewIndexComparer);

			var fromIndex = 0;
			for (var i = itemsToRemove.Count - 1; i >= 0; i--)
			{
				JobViewItemTag tag = itemsToRemove[i].Tag;
				fromIndex = tag.InViewIndex;
				tag.InViewIndex = -1;

				_sortedJobViewItems.RemoveAt(fromIndex);

				displayedSelectionChanged |= RemoveRowAt(fromIndex);
			}
			itemsToRemove.Clear();

			for (var i = fromIndex; i < _sortedJobViewItems.Count; i++)
			{
				_sortedJobViewItems[i].Tag.InViewIndex = i;
			}

			return displayedSelectionChanged;
		}

		/// <summary>
		/// Copies the grid's per-row selection into the items by position, so it must run while
		/// list positions still match the grid rows.
		/// </summary>
		private void StoreSelectedState()
		{
			for (var i = 0; i < _sortedJobViewItems.Count; i++)
			{
				_sortedJobViewItems[i].IsSelected = (RowSelectionStatus[i] != CellSelectionStatus.None);
			}
		}

		/// <summary>
		/// Without a server column, only the special-info column is toggled, shown for native
		/// destinations. A portal destination shows the server column as the portal connection only
		/// when no distinct display name exists, labels the queue column generically and hides
		/// special info. A native destination does the same with the cluster configuration and
		/// cluster queue headers and labels special info with the RSM queue text. Any other
		/// destination shows the server column and labels special info as priority.
		/// </summary>
		private void ApplySelectedJobDestination()
		{
			if (ServerColumnHeaderIndex < 0)
			{
				if (SpecialInfoColumnHeaderIndex >= 0)
					SetColumnHeaderVisible(SpecialInfoColumnHeaderIndex, JobViewHelper.IsNativeDestination(_selectedJobDestination));

				return;
			}

			if (JobViewHelper.IsPortalDestination(_selectedJobDestination))
			{
				string portalDisplayName = JobViewHelper.GetPortalDisplayName(_selectedJobDestination);

				if (string.IsNullOrEmpty(portalDisplayName) || portalDisplayName == _selectedJobDestination)
                {
                    SetColumnHeaderVisible(ServerColumnHeaderIndex, true);
					SetColumnHeaderText(ServerColumnHeaderIndex, JobViewHelper.PortalConnection);
				}
				else
					SetColumnHeaderVisible(ServerColumnHeaderIndex, false);

				if (QueueColumnHeaderIndex >= 0)
					SetColumnHeaderText(QueueColumnHeaderIndex, JobViewHelper.Queue);

				if (SpecialInfoColumnHeaderIndex >= 0)
					SetColumnHeaderVisible(SpecialInfoColumnHeaderIndex, false);

				return;
			}

			string specialNameHeader = JobViewHelper.RsmQueue;

			if (JobViewHelper.IsNativeDestination(_selectedJobDestination))
			{
				string nativeDisplayName = JobViewHelper.GetNativeDisplayName(_selectedJobDestination);

				if (string.IsNullOrEmpty(nativeDisplayName) || nativeDisplayName == _selectedJobDestination)
                {
                    SetColumnHeaderVisible(ServerColumnHeaderIndex, true);
					SetColumnHeaderText(ServerColumnHeaderIndex, JobViewHelper.ClusterConfiguration);
				}
				else
					SetColumnHeaderVisible(ServerColumnHeaderIndex, false);
			}
			else
			{
				SetColumnHeaderVisible(ServerColumnHeaderIndex, true);
				SetColumnHeaderText(ServerColumnHeaderIndex, JobViewHelper.ServerColumnHeaderText);
				specialNameHeader = JobViewHelper.PriorityHeaderText;
			}

			if (QueueColumnHeaderIndex >= 0)
			{
				if (JobViewHelper.IsNativeDestination(_selectedJobDestination))
					SetColumnHeaderText(QueueColumnHeaderIndex, JobViewHelper.ClusterQueue);
				else
					SetColumnHeaderText(QueueColumnHeaderIndex, JobViewHelper.RsmQueue);
			}

			if (SpecialInfoColumnHeaderIndex < 0)
				return;

			SetColumnHeaderVisible(SpecialInfoColumnHeaderIndex, true);
			SetColumnHeaderText(SpecialInfoColumnHeaderIndex, specialNameHeader);
		}

		/// <summary>
		/// Runs from DefineExtraBehavior; shows the special-info column only for native
		/// destinations, so it is hidden while no destination is chosen unless IsNativeDestination
		/// accepts null.
		/// </summary>
		private void UpdateColumnVisibility()
		{
			if (SpecialInfoColumnHeaderIndex < 0)
				return;

			bool specialInfoVisible = JobViewHelper.IsNativeDestination(_selectedJobDestination);
			
			SetColumnHeaderVisible(SpecialInfoColumnHeaderIndex, specialInfoVisible);
		}

		/// <summary>
		/// Existing rows are rewritten only when their item has moved; rows beyond the grid's
		/// current count are appended. Selected items are reselected on their new rows and their
		/// flags cleared, so the flags do not carry over to the next rebuild. Returns how many
		/// items were reselected, which callers use to decide whether selection must be pushed to
		/// the grid and the parent.
		/// </summary>
		private int PopulateView()
		{
			int numSelect = 0;
			bool firstSelect = true;

			for (int i = 0; i < RowCount; i++)
			{
				JobViewItem item = _sortedJobViewItems[i];
				if (item.Tag.InViewIndex != i)
				{
					SetRow(i, item);

					if (item.IsSelected)
					{
						// The first selection is made differently from later ones, and that row's
						// recorded status is reset after it.
						Cells[i, 0].Select(firstSelect);
						if (firstSelect)
						{
							RowSelectionStatus[i] = CellSelectionStatus.None;
							firstSelect = false;
						}
					}
				}
				if (item.IsSelected)
				{
					item.IsSelected = false;
					numSelect++;
				}
			}

			for (int i = RowCount; i < _sortedJobViewItems.Count; i++)
			{
				JobViewItem item = _sortedJobViewItems[i];
				AddRow(item);

				if (item.IsSelected)
				{
					Cells[i, 0].Select(firstSelect);
					firstSelect = false;
					item.IsSelected = false;
					numSelect++;
				}
			}

			return numSelect;
		}

		private ContextMenu InitializeColumnHeaderContextMenu()
		{
			var contextMenu = new ContextMenu();

			var selectAllItem = new MenuItem(Message.Format("Select All"));
			selectAllItem.SetShortcut(Keys.Control | Keys.A);
			selectAllItem.Clicked += new MenuItemClickEventDelegate(selectAll_MenuItemClick);
			contextMenu.Items.Add(selectAllItem);

			var goHomeItem = new MenuItem(Message.Format("Scroll to Top"));
			goHomeItem.Clicked += new MenuItemClickEventDelegate(goHome_MenuItemClick);
			contextMenu.Items.Add(goHomeItem);

			var goEndItem = new MenuItem(Message.Format("Scroll to Bottom"));
			goEndItem.Clicked += new MenuItemClickEventDelegate(goEnd_MenuItemClick);
			contextMenu.Items.Add(goEndItem);

			contextMenu.Items.Add(new MenuSeparator());

			// The check state starts from the current row-header visibility and is kept in step by
			// the click handler.
			var itemNumberingMenuItem = 
			  new MenuItem(Message.Format("View Line Numbers")) { IsCheckable = true, IsChecked = RowHeadersVisible };

			itemNumberingMenuItem.Clicked += new MenuItemClickEventDelegate(itemNumbering_MenuItemClick);
			contextMenu.Items.Add(itemNumberingMenuItem);

			return contextMenu;
		}

		private void selectAll_MenuItemClick(object sender, MenuItemClickEventArgs args)
		{
			SelectAll();
			// SelectAll alone does not inform the parent, so the change is reported here.
			_parent.ProcessSelectedIndexChanged();
		}

		private void goHome_MenuItemClick(object sender, MenuItemClickEventArgs args)
		{
			MakeVisisble(RowPosition.Top);
		}

		private void goEnd_MenuItemClick(object sender, MenuItemClickEventArgs args)
		{
			MakeVisisble(RowPosition.Bottom);
		}

		private void itemNumbering_MenuItemClick(object sender, MenuItemClickEventArgs args)
		{
			RowHeadersVisible = !RowHeadersVisible;
			(sender as MenuItem).IsChecked = RowHeadersVisible;
		}
	}
}
