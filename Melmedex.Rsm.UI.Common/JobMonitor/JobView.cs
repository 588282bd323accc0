/*
 * Connects the abstract job status view to a grid control: each override forwards to one
 * JobGridView, while the base class keeps the context menu, prompts, selection memory and watcher
 * state. The grid is the only place rows, selection and sorting live, so every question the base
 * asks about selected jobs is answered by the grid.
 */
using System.Collections.Generic;
using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	internal class JobView : JobStatusView
	{
		/// <summary>
		/// Assigned only in the constructor and read by every override.
		/// </summary>
		private readonly JobGridView _gridView;

		internal override Control Control()
		{
			return _gridView;
		}
		internal override int SelectedJobsCount()
		{
			return _gridView.SelectedRowCount;
		}
		internal override IEnumerable<JobViewItemTag> SelectedJobTags()
		{
			return _gridView.SelectedRowTags;
		}
		/// <summary>
		/// The base class treats null here as no single selection and then falls back to
		/// SelectedJobsCount.
		/// </summary>
		internal override JobViewItemTag SingleSelectedJobTag()
		{
			return _gridView.SingleSelectedRowTag;
		}
		internal override JobViewItemTag FirstSelectedJobTag()
		{
			return _gridView.FirstSelectedRowTag;
		}
		internal override void UpdateViewDestination(string jobDestination)
		{
			_gridView.UpdateSelectedJobDestination(jobDestination);
		}
		internal override void ResetViewDestination()
		{
			_gridView.ResetSelectedJobDestination();
		}

		protected override void RefreshView()
		{
			_gridView.Refresh();
		}

		protected override void ClearView()
		{
			_gridView.ClearView();
		}

		protected override void UpdateView()
		{
			_gridView.UpdateView();
		}

		/// <summary>
		/// The result feeds the base class, which sets SomethingChanged only when this returns
		/// true.
		/// </summary>
		protected override bool RemoveOldJobsFromView(List<ViewedJobId> newJobs, bool repopulateView)
		{
			return _gridView.RemoveOldJobsFromView(newJobs, repopulateView);
		}

		/// <summary>
		/// The base class has already chosen the header and flipped or reset the direction; the
		/// grid only applies it.
		/// </summary>
		protected override void Sort(JobInformationHeader ordering, int columnIndex, bool ascending)
		{
			_gridView.Sort(ordering, columnIndex, ascending);
		}
		public JobView(JobPropertiesView jobPropertiesView) : base(jobPropertiesView)
		{
			// The grid is built after the base constructor, so it picks up the initial sort set
			// there.
			_gridView = new JobGridView(JobViewHelper.NumEnabledHeaders, this, OrderingHeader, Ascending);
		}
	}
}
