/*
 * Shows one job's log as a read-only grid, one row per message, in a monospaced font with no
 * column headers. The owning JobLogView fills it through AppendLog and calls CheckAndResizeColumns
 * after each batch. This grid hands right-click menus and the F8 and F9 keys back to that view.
 * Column positions come from the static JobLogView.TimestampColumn and MessageColumn.
 */
using System;
using System.Text;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;

namespace Melmedex.Rsm.UI.Common
{
    internal class JobLogGridView : RowCentricGridView
    {
        private readonly JobLogView _logViewer;
        /// <summary>
        /// Set once a column width is found that CheckAndResizeColumns did not record; from then on
        /// that column is no longer auto-sized, until DefineExtraBehavior clears the flag.
        /// </summary>
        private bool _timeResizedByUser;
        private bool _messagesResizedByUser;
        /// <summary>
        /// Width recorded by the last CheckAndResizeColumns call; -1 means nothing is recorded yet,
        /// so no user resize can be detected.
        /// </summary>
        private int _messagesWidth = -1;
        private int _timeWidth = -1;

        public JobLogGridView(JobLogView logViewer, int numColumns) : base(numColumns, GridViewHeaderStyle.Invisible)
        {
            _logViewer = logViewer;
            Font = new Melmedex.UI.Toolkit.Drawing.Font("Courier New", 9.7f);
        }

        protected override void ShowContextMenu(Point globalLocation)
        {
            _logViewer.ShowContextMenu(globalLocation);
        }

        /// <summary>
        /// Applies the current time stamp and line numbering settings and forgets recorded widths
        /// and user resizes, so the next CheckAndResizeColumns sizes both columns to their
        /// contents.
        /// </summary>
        protected override void DefineExtraBehavior()
        {
            if (JobLogView.TimestampColumn >= 0)
            {
                Columns[JobLogView.TimestampColumn].Visible = SingleInstance.Settings.ShowTimeStamp;
            }
            RowHeadersVisible = SingleInstance.Settings.ShowLineNumbering;
            _messagesWidth = -1;
            _messagesResizedByUser = false;
            _timeWidth = -1;
            _timeResizedByUser = false;
        }

        /// <summary>
        /// Returns false for the right button, so right clicks skip the base handling.
        /// </summary>
        protected override bool ShouldInvokeBase(MouseEventArgs e)
        {
            return (e.Button != MouseButton.Right);
        }

        /// <summary>
        /// F8 and F9 go to the log view, which toggles debug or file-only messages through the
        /// matching menu items; the key press is suppressed.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F8:
                case Keys.F9:
                    _logViewer.ProcessFxKeyDown(e);
                    e.SuppressKeyPress = true;
                    break;
                default:
                    base.OnKeyDown(e);
                    break;
            }
        }

        /// <summary>
        /// Returns null when no cell is selected, else one line per selected row's message text. A
        /// line is only written once the next selected row is found, so a stamp is added to the
        /// first line when a second selected row appears and to the last line after the loop.
        /// Example with rows 2, 5 and 7 selected: rows 2 and 7 end with " (stamp) ", row 5 does
        /// not, and a single selected row gets none.
        /// </summary>
        protected override string BuildCopyForClipboard()
        {
            if (SelectedCells.Count == 0)
                return null;

            var sb = new StringBuilder();
            // False while the grid holds an error or exception text, so those lines are copied
            // without stamps.
            bool AddTimeStamp = _logViewer.HasTimeStampInMessage();
            string curr_text = null;
            GridViewTextCell curr_stamp = null;
            bool more = false;
            for (int row = 0; row < RowCount; row++)
            {
                if (Rows[row].Selected)
                {
                    if (curr_text != null)
                    {
                        if (!more)
                        {
                            more = true;
                            curr_text += this.AppendTimeStamp(curr_stamp);
                        }
                        sb.AppendLine(curr_text);
                    }
                    var messageCell = Cells[row, JobLogView.MessageColumn] as GridViewTextCell;
                    curr_text = messageCell.Text;
                    if (AddTimeStamp) curr_stamp = Cells[row, JobLogView.TimestampColumn] as GridViewTextCell;
                }
            }

            if (curr_text != null)
            {
                if (more)
                {
                    curr_text += this.AppendTimeStamp(curr_stamp);
                }
                sb.AppendLine(curr_text);
            }
            return sb.ToString();
        }

        internal void ApplyLineNumberingChange()
        {
            RowHeadersVisible = SingleInstance.Settings.ShowLineNumbering;
            if (HorizontalScrollBarValue != 0)
            {
                HorizontalScrollBarValue = 0; // Shift message column cells to visible region
            }
        }

        /// <summary>
        /// Only reached from the View Time Stamps menu item, which exists only when TimestampColumn
        /// is 0 or 1; the scroll reset matters only when stamps sit left of the messages.
        /// </summary>
        internal void ApplyTimeStampChange()
        {
            Columns[JobLogView.TimestampColumn].Visible = SingleInstance.Settings.ShowTimeStamp;
            if (JobLogView.TimestampColumn == 0)
            {
                if (HorizontalScrollBarValue != 0)
                {
                    HorizontalScrollBarValue = 0; // Shift message column cells to visible region
                }
            }
        }

        /// <summary>
        /// Detects user resizes by comparing each width with the one recorded last time. Example:
        /// messages auto-sized to 400 and recorded; the user drags to 300; next call sees 300
        /// differ from 400, sets the flag and keeps 300.
        /// </summary>
        internal void CheckAndResizeColumns()
        {
            if (_messagesWidth != -1 && _messagesWidth != Columns[JobLogView.MessageColumn].Width)
            {
                _messagesResizedByUser = true;
            }
            if (SingleInstance.Settings.ShowTimeStamp && _timeWidth != -1 && _timeWidth != Columns[JobLogView.TimestampColumn].Width)
            {
                _timeResizedByUser = true;
            }
            if (JobLogView.TimestampColumn >= 0)
            {
                if (!_timeResizedByUser)
                {
                    Columns[JobLogView.TimestampColumn].ResizeToContents();
                }
                _timeWidth = Columns[JobLogView.TimestampColumn].Width;
            }
            if (!_messagesResizedByUser)
            {
                Columns[JobLogView.MessageColumn].ResizeToContents();
            }
            _messagesWidth = Columns[JobLogView.MessageColumn].Width;
        }

        /// <summary>
        /// Adds at most one row, so row may be at most RowCount; callers write rows in ascending
        /// order and the first cell written to a new row creates it.
        /// </summary>
        internal void AppendLog(string text, Melmedex.UI.Toolkit.Drawing.Font font, Melmedex.Utilities.Color color, Melmedex.Utilities.Color backColor, int row, int column)
        {
            // In case we just created the job, the grid will have zero rows. Add first one:
            if (row >= RowCount)
                AddRow(true);

            Cells.SetCell(row, column, CreateLogCell(text, font, color, backColor));
        }

        /// <summary>
        /// Returns " (text) " with spaces on both sides, or an empty string for a missing cell or
        /// empty text.
        /// </summary>
        private string AppendTimeStamp(GridViewTextCell timeStampCell)
        {
            if (timeStampCell == null || String.IsNullOrEmpty(timeStampCell.Text))
            {
                return "";
            }
            return " (" + timeStampCell.Text + ") ";
        }

        private GridViewCell CreateLogCell(string text, Melmedex.UI.Toolkit.Drawing.Font font, Melmedex.Utilities.Color color, Melmedex.Utilities.Color backColor)
        {
            var cell = new GridViewTextCell(text) { TextAlignment = Alignment.Left, ReadOnly = true, Font = font, ForeColor = color };
            if (backColor != null)
            {
                cell.BackColor = backColor;
            }
            return cell;
        }
    }
}
