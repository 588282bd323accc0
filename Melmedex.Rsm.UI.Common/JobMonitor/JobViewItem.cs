/*
 * Builds one display row for a job: a read-only, left-aligned text cell per enabled column, filled
 * from the job's tag. Cells are created in the column-index order from JobViewHelper, so cell i
 * belongs to the header at index i, and the watcher relies on that when it updates a row.
 */
using System.Drawing;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	class JobViewItem
	{
		public	JobViewItemTag				Tag			{ get; private set; }
		public	Melmedex.UI.Toolkit.GridViewTextCell[]	RowCells	{ get; private set; }

		internal bool						IsSelected	{ get; set; }

		public JobViewItem(JobViewItemTag jobTag)
		{
			Tag = jobTag;
			InitializeJobViewRowCells();
		}

		private void InitializeJobViewRowCells()
		{
			// Sized once at construction, so the row keeps the column layout that was in force
			// when it was created.
			RowCells = new Melmedex.UI.Toolkit.GridViewTextCell[JobViewHelper.NumEnabledHeaders];

			for (int index = 0; index < JobViewHelper.NumEnabledHeaders; index++)
			{
				// Matching by index lets UpdateItemProperties find a column's cell with
				// GetHeaderAtIndex.
				RowCells[index] = CreateCell(JobViewHelper.GetHeaderAtIndex(index));
			}
		}

		private	Melmedex.UI.Toolkit.GridViewTextCell CreateCell(JobInformationHeader infoHeader)
		{
			Melmedex.UI.Toolkit.GridViewTextCell retVal;

			switch (infoHeader)
			{
				case JobInformationHeader.JobName :
					// The image comes from the status and release flag; UpdateItemProperties
					// refreshes it when either of them changes.
					retVal = new Melmedex.UI.Toolkit.GridViewTextCell(Tag.JobName)
					{
						Image = JobStateHelper.GetJobStatusImage(Tag.Status, Tag.IsReleased)
					};
					break;

				case JobInformationHeader.JobStatus :
					retVal = new Melmedex.UI.Toolkit.GridViewTextCell(Tag.LocalizedJobStatus);
					break;

				case JobInformationHeader.JobSubmittedDate :
					retVal = new Melmedex.UI.Toolkit.GridViewTextCell(Tag.DisplaySubmitTime);
					break;

				case JobInformationHeader.JobOwner :
					retVal = new Melmedex.UI.Toolkit.GridViewTextCell(Tag.Owner);
					break;
				
                case JobInformationHeader.JobSpecificInfo:
                    retVal = new Melmedex.UI.Toolkit.GridViewTextCell(Tag.RsmQueue);
                    break;

				case JobInformationHeader.JobServer :
					retVal = new Melmedex.UI.Toolkit.GridViewTextCell(Tag.Server);
					break;

				case JobInformationHeader.JobQueue :
					// Only a queue named exactly "Immediate" gets localized text; any other queue
					// name is shown as stored.
					retVal = new Melmedex.UI.Toolkit.GridViewTextCell(Tag.Queue != "Immediate" ? Tag.Queue : Message.Format("Immediate"));
					break;

				default :
					// Reached by headers with no case here, such as JobListIndex, which gets a
					// single-space cell.
					retVal = new Melmedex.UI.Toolkit.GridViewTextCell(" ");
					break;
			}

			// Left align since some text can get too long to fit
			// in the cell.  This handles that problem
			retVal.TextAlignment = Melmedex.UI.Toolkit.Alignment.MiddleLeft;

			retVal.ReadOnly = true;
			return retVal;
		}

		private JobViewItem() { } // So NUnit can find
	}
}
