/*
 * Orders job rows or tags by one chosen column, ascending by default and by JobName when no column
 * is given. Text columns compare ordinally, so case counts and uppercase letters sort before
 * lowercase ones. Descending order negates the ascending result.
 */
using System;
using System.Collections.Generic;
namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	//////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Compares two JobViewItem objects for sorting purposes.
	/// </summary>
	//////////////////////////////////////////////////////////////////////////////////
	class JobViewItemComparer : IComparer<JobViewItem>
	{
		public JobViewItemComparer() : this(JobInformationHeader.JobName) { /* Nothing to do */ }

		public JobViewItemComparer(JobInformationHeader ordering) : this(ordering, true) { /* Nothing to do */ }

		public JobViewItemComparer(JobInformationHeader ordering, bool ascending)
		{
			Ordering = ordering;
			Ascending = ascending;
		}

		public JobInformationHeader	Ordering	{ get; set; }
		public bool					Ascending	{ get; set; }

		/// <summary>
		/// Rows are compared only through their tags.
		/// </summary>
		public int Compare(JobViewItem x, JobViewItem y) { return Compare(x.Tag, y.Tag); }

		public int Compare(JobViewItemTag x, JobViewItemTag y)
		{
			int result = 0;

			switch (Ordering)
			{
				case JobInformationHeader.JobSubmittedDate :
					result = DateTime.Compare(x.SubmitTime, y.SubmitTime);
					break;

				case JobInformationHeader.JobName :
					result = String.CompareOrdinal(x.JobName, y.JobName);
					break;

				case JobInformationHeader.JobServer :
					result = String.CompareOrdinal(x.Server, y.Server);
					break;

				case JobInformationHeader.JobStatus :
					// Compares the translated status text, so the status order depends on the
					// current language.
					result = String.CompareOrdinal(x.LocalizedJobStatus, y.LocalizedJobStatus);
					break;

				case JobInformationHeader.JobOwner :
					result = String.CompareOrdinal(x.Owner, y.Owner);
					break;

				case JobInformationHeader.JobQueue :
					result = String.CompareOrdinal(x.Queue, y.Queue);
					break;

				case JobInformationHeader.JobListIndex:
					// Jobs not in view hold -1, so they sort before jobs in view when ascending.
					result = x.InViewIndex.CompareTo(y.InViewIndex);
					break;

			}

			// Headers with no case, such as JobSpecificInfo, leave result at 0, so both jobs
			// compare as equal in either direction.
			if (!Ascending) result = -result;

			return result;
		}

        public int Compare(object x, object y)
        {
            return Compare(x as JobViewItem, y as JobViewItem);
        }
	}
}
