/*
 * Presents a job's log messages in a JobLogGridView and owns the right-click menu that copies,
 * selects, scrolls, saves the job report and toggles line numbers, time stamps, file-only and
 * debug messages. UpdateLogMessages(jobId) is the entry point: it asks the IJobLogCacher how many
 * messages it holds for the watched job and, when that count changes, appends only the rows past
 * those already shown. Instead of messages the grid can hold one error text or an exception's
 * details, marked by _previousMessageCount == -1 and _hasExceptionMessage. A missing job is looked
 * up on a background worker whose result appears on a later update.
 */
using System;
using System.Linq;
using Melmedex.Rsm.Client.Core;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Utilities;
using Locale = Melmedex.Rsm.Utilities.Locale.Message;

namespace Melmedex.Rsm.UI.Common
{
    public class JobLogView
    {
        private static bool CheckConnectionIfNoPortalLog { get; set; }

        internal Control Control { get { return _gridView; } }
        internal IJobLogSelector LogSelector { get; private set; }
        internal IJobLogCacher LogCacher { get; private set; }

        private ContextMenu ContextMenu { get; set; }
        private MenuItem SaveReportAs { get; set; }
        private int DebugMessagesMenuItemIdx { get; set; }
        private int FileMessagesMenuItemIdx { get; set; }

        /// <summary>
        /// Static and reset by every constructor from the same environment variable, so all
        /// instances share one layout: TimestampColumn is -1, 0 or 1 and MessageColumn is 1 when
        /// stamps are at 0, else 0.
        /// </summary>
        internal static int TimestampColumn { get; private set; }
        internal static int MessageColumn { get; private set; }

        private readonly JobLogGridView _gridView;
        private readonly Font _baseFont;
        private readonly Color _baseColor;
        private readonly int _lastColumn;
        /// <summary>
        /// Rows holding log messages: 0 after a clear, -1 while an error text is shown.
        /// </summary>
        private int _previousMessageCount;
        /// <summary>
        /// Set after an exception text is drawn and kept until ClearLogMessages; while set,
        /// UpdateLogMessages leaves the grid alone.
        /// </summary>
        private bool _hasExceptionMessage;
        /// <summary>
        /// With _locatingJobId, keeps TryLocateJobAsync from starting a second lookup for the same
        /// id.
        /// </summary>
        private bool _isLocatingJob;
        private volatile bool _cannotLocateJob;
        private volatile string _locatingJobId;

        static JobLogView()
        {
            CheckConnectionIfNoPortalLog = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("RSM_LOGVIEW_CHECKCONNECTION"));
        }

        /// <summary>
        /// Message count the cacher reported at the last drawn update; -1 makes the next count
        /// count as changed.
        /// </summary>
        private int _messagesCount = -1;

        public JobLogView(IJobLogSelector logSelector, IJobLogCacher logCacher)
        {
            LogSelector = logSelector;
            LogCacher = logCacher;
            TimestampColumn = GetTimeStampColumn();
            MessageColumn = TimestampColumn == 0 ? 1 : 0;
            InitializeContextMenu();

            // Column count for the grid: 2 with a time stamp column, 1 without; the same value is
            // the index of each row's trailing empty cell.
            _lastColumn = (TimestampColumn >= 0) ? 2 : 1;
            _gridView = new JobLogGridView(this, _lastColumn);

            _baseFont = _gridView.Font;
            _baseColor = Palette.Black;
        }

        private JobLogView()
        {
        }

        /// <summary>
        /// Save Job Report is enabled for any non-null id, an empty one included.
        /// </summary>
        internal void ShowContextMenu(Point globalLocation)
        {
            string jobId = LogSelector.GetSelectedJobId();
            if (jobId != null)
            { 
                SaveReportAs.Enabled = true;
            }
            else
            {
                SaveReportAs.Enabled = false;
            }

            ContextMenu.Show(globalLocation);
        }

        /// <summary>
        /// Stamps go into copied text only when shown and the grid holds log messages, not an error
        /// or exception text.
        /// </summary>
        internal bool HasTimeStampInMessage()
        {
            return SingleInstance.Settings.ShowTimeStamp && (_previousMessageCount != -1) && !_hasExceptionMessage;
        }

        /// <summary>
        /// Calls the menu handlers with the stored menu items as sender, so the setting and its
        /// check mark change together.
        /// </summary>
        internal void ProcessFxKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F8:
                    debugMessages_MenuItemClick(ContextMenu.Items[DebugMessagesMenuItemIdx], new MenuItemClickEventArgs());
                    break;
                case Keys.F9:
                    fileMessages_MenuItemClick(ContextMenu.Items[FileMessagesMenuItemIdx], new MenuItemClickEventArgs());
                    break;
            }
        }

        private void copy_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            _gridView.CopyToClipboard();
        }

        private void selectAll_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            _gridView.SelectAll();
        }

        private void goHome_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            _gridView.MakeVisisble(RowPosition.Top);
        }

        private void goEnd_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            _gridView.MakeVisisble(RowPosition.Bottom);
        }

        private void saveReportAs_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            LogSelector.LaunchSaveReport();
        }

        /// <summary>
        /// Flips the shared setting, mirrors it in the check mark and applies it to the grid
        /// without reloading messages.
        /// </summary>
        private void lineNumbering_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            SingleInstance.Settings.ShowLineNumbering = !SingleInstance.Settings.ShowLineNumbering;
            ((MenuItem)sender).IsChecked = SingleInstance.Settings.ShowLineNumbering;
            _gridView.ApplyLineNumberingChange();
        }

        private bool AllowLineNumbering()
        {
            return true;
        }

        private void timeStampInMessages_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            SingleInstance.Settings.ShowTimeStamp = !SingleInstance.Settings.ShowTimeStamp;
            ((MenuItem)sender).IsChecked = SingleInstance.Settings.ShowTimeStamp;
            _gridView.ApplyTimeStampChange();
        }

        private bool AllowTimeStampChange()
        {
            return GetTimeStampColumn() >= 0;
        }

        /// <summary>
        /// Debug and file-only filters change which messages become rows, so the whole log is
        /// cleared and rebuilt.
        /// </summary>
        private void debugMessages_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            SingleInstance.Settings.ShowDebugMessages = !SingleInstance.Settings.ShowDebugMessages;
            ((MenuItem)sender).IsChecked = SingleInstance.Settings.ShowDebugMessages;
            RefreshProgress();
        }

        /// <summary>
        /// Specifies whether to include in the log information of type File
        /// </summary>
        /// <param name="sender">The menu entry sending the event</param>
        /// <param name="args">Additional event arguments</param>
        private void fileMessages_MenuItemClick(object sender, MenuItemClickEventArgs args)
        {
            SingleInstance.Settings.ShowFileMessages = !SingleInstance.Settings.ShowFileMessages;
            ((MenuItem)sender).IsChecked = SingleInstance.Settings.ShowFileMessages;
            RefreshProgress();
        }

        /// <summary>
        /// Checks in order that the view is enabled, no exception text is shown, the id is not
        /// empty and the cacher still watches it. It then compares counts and draws an error text,
        /// exception text or the rows.
        /// </summary>
        internal void UpdateLogMessages(string jobId)
        {
            if (!LogSelector.IsLogViewEnabled)
            {
                return;
            }

            // Do not update the grid view if an exception message is displayed or no job is being monitored
            if (_hasExceptionMessage || jobId == String.Empty)
            {
                return;
            }

            // Make sure we are still monitoring the job for which the log was checked first:
            if (LogCacher.WatchedJobId != jobId)
            {
                return;
            }

            int newMessagesCount;
            try
            {
                // -1 means the log could not be read; otherwise it is the number of cached
                // messages.
                newMessagesCount = LogCacher.CachedLogCount(jobId);
                if (newMessagesCount == -1)
                {
                    // The log could not be retrieved. Could mean that the job is no longer present
                    // in the database, or that it is still being submitted.
                    // Display a message and try to locate the job asynchronously.
                    CreateErrorLog(DetermineNoLogMessage(jobId, _cannotLocateJob && _locatingJobId == jobId));
                    TryLocateJobAsync(jobId);
                    return;
                }
                if (newMessagesCount == _messagesCount)
                {
                    // if we have all the messages we are lacking, no need to request a copy for an update
                    return;
                }
            }
            catch (Exception e)
            {
                CreateExceptionLog(e);
                // Must come after CreateExceptionLog, whose ClearLogMessages resets this flag.
                _hasExceptionMessage = true;
                return;
            }

            // Update the count of messages
            _messagesCount = newMessagesCount;
            // CreateErrorLog clears and puts _messagesCount back to -1, so while the count stays 0
            // this text is redrawn on every call.
            if (newMessagesCount == 0)
            {
                // No messages -> tell the user
                CreateErrorLog(Locale.Format("No log available"));
                return;
            }

            // Always update if the log display was just cleared.
            if (_previousMessageCount == -1)
            {
                ClearLogMessages();
            }

            UpdateLogMessages(LogCacher.JobLogCache);
        }

        /// <summary>
        /// A null job gives the plain no-log text; otherwise the text depends on whether a lookup
        /// concluded the job is gone.
        /// </summary>
        private static string DetermineNoLogMessage(string job, bool cannotLocateJob = false)
        {
            if (job == null)
            {
                return Locale.Format("No log available");
            }
            return cannotLocateJob
                ? Locale.Format("The job cannot be located. It seems to have been deleted.")
                : Locale.Format("Trying to locate the job and its report...");
        }

        /// <summary>
        /// Replaces the grid with the exception's message, source, target site and stack trace.
        /// ClearLogMessages leaves _previousMessageCount at 0, so only the caller's
        /// _hasExceptionMessage marks this state.
        /// </summary>
        private void CreateExceptionLog(Exception exception)
        {
            _gridView.SuspendLayout();
            ClearLogMessages();
            var font = _baseFont;
            var color = _baseColor;
            var row = AppendErrorLog("Exception: ", exception.Message, font, color, 0);
            row = AppendErrorLog("Source: ", exception.Source, font, color, row);
            // TargetSite can be null for some exceptions, so it is only converted when present.
            row = AppendErrorLog("TargetSite: ", exception.TargetSite != null ? exception.TargetSite.ToString() : null, font, color, row);
            row = AppendErrorLog("StackTrace: ", exception.StackTrace, font, color, row);
            _gridView.CheckAndResizeColumns();
            _gridView.ResumeLayout();
        }

        private void CreateErrorLog(string text)
        {
            _gridView.SuspendLayout();
            ClearLogMessages();
            var font = _baseFont;
            var color = _baseColor;
            AppendErrorLog(text, font, color, 0);
            _gridView.CheckAndResizeColumns();
            _gridView.ResumeLayout();
            // Marks the grid as holding no log rows, so the next real update clears this text
            // first and HasTimeStampInMessage returns false.
            _previousMessageCount = -1;
        }

        /// <summary>
        /// Appends rows only for messages that pass the current filters and lie past the rows
        /// already shown; earlier rows are never rewritten. Example: 5 rows shown and 8 cached
        /// messages passing the filters adds rows 5 to 7.
        /// </summary>
        private void UpdateLogMessages(IJobLogCache logCache)
        {
            bool showDebug = SingleInstance.Settings.ShowDebugMessages;
            bool showFile = SingleInstance.Settings.ShowFileMessages;
            int row = -1;
            int lastRow = _previousMessageCount - 1;
            bool viewChanged = false;
            bool msgHighlight = LogSelector.IsMessageHighlightingEnabled;
            // Read before any row is added and passed to UpdateCellVisibility at the end.
            bool isScrolleSetByUser = _gridView.IsVerticalScrollBarSetByUser;

            // enumarate the messages:            
            try
            {
                // ProcessingInformation or SolverMessage messages show only with debug on; with
                // file-only on, only FileHandling messages show.
                foreach (var msg in logCache.LogMessages)
                {
                    // skip processing information or solver messages when not desired
                    if ((((msg.Type & LogMessageType.ProcessingInformation) == 0) && ((msg.Type & LogMessageType.SolverMessage) == 0)) || showDebug)
                    {
                        // skip all but file transfer messages when only those are desired
                        if (!showFile || ((msg.Type & LogMessageType.FileHandling) != 0))
                        {
                            // row counts only messages passing both filters, so a message keeps
                            // its row index between calls while filters and earlier messages stay
                            // the same.
                            row++;
                            if (row > lastRow)
                            {
                                if (!viewChanged)
                                {
                                    // Layout is suspended once, at the first new row, and resumed
                                    // after the loop only if a row was added.
                                    _gridView.SuspendLayout();
                                    viewChanged = true;
                                }

                                var font = _baseFont;
                                var color = _baseColor;

                                // Add a row and if this is the first message with different timestamp value
                                // add the timestamp in the message text
                                AppendLog("", font, color, null, row, _lastColumn);
                                Color backColor = null;
                                // Processing information turns grey and solver messages get a tan
                                // background. A Portal source then sets dark orange when the type
                                // equals Warning exactly, else dark green; otherwise Error gives
                                // bold red, then Warning orange, then FileHandling purple. The
                                // Debug bit adds bold to any color.
                                if (msgHighlight)
                                {
                                    if ((msg.Type & LogMessageType.ProcessingInformation) != 0)
                                    {
                                        color = new Color(124, 128, 130);
                                    }
                                    else if ((msg.Type & LogMessageType.SolverMessage) != 0)
                                    {
                                        backColor = Palette.Tan;
                                    }
                                    if ((msg.Source & LogMessageSource.Portal) != 0)
                                    {
                                        color = msg.Type == LogMessageType.Warning ? Palette.DarkOrange : Palette.DarkGreen;
                                    }
                                    else if ((msg.Type & LogMessageType.Error) != 0)
                                    {
                                        font = new Font(_gridView.Font.FamilyName, _gridView.Font.PointSize, FontStyle.Bold);
                                        color = Palette.Red;
                                    }
                                    else if ((msg.Type & LogMessageType.Warning) != 0)
                                    {
                                        color = Palette.Orange;
                                    }
                                    else if ((msg.Type & LogMessageType.FileHandling) != 0)
                                    {
                                        color = Palette.Purple;
                                    }
                                    if ((msg.Type & LogMessageType.Debug) != 0)
                                    {
                                        font = new Font(_gridView.Font.FamilyName, _gridView.Font.PointSize, FontStyle.Bold);
                                    }
                                }

                                if (TimestampColumn >= 0)
                                {
                                    // The time stamp cell always uses the plain font and color.
                                    AppendLog(TimestampToString(msg), _baseFont, _baseColor, null, row, TimestampColumn);
                                }

                                AppendLog(msg.Message.TrimEnd(), font, color, backColor, row, MessageColumn);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // An exception while enumerating ends the loop; rows added before it are still counted
            // and laid out.
            if (viewChanged)
            {
                // row is the last index written; e.g. 5 earlier rows plus 3 new gives row 7 and a
                // count of 8.
                _previousMessageCount = row + 1;
                _gridView.CheckAndResizeColumns();
                _gridView.ResumeLayout();
                _gridView.UpdateCellVisibility(isScrolleSetByUser);
            }
        }

        /// <summary>
        /// Reads Timestamp as UTC ticks, converts to local time and formats with the current
        /// culture's general date and long time pattern.
        /// </summary>
        internal static string TimestampToString(ILogMessage message)
        {
            var timeUtc = new DateTime(message.Timestamp, DateTimeKind.Utc);
            var timeLocal = timeUtc.ToLocalTime();
            return timeLocal.ToString("G");
        }

        /// <summary>
        /// Returns the next free row; null or empty text writes nothing. CR and LF both split and
        /// blank lines drop: one line shares the header's row, several lines follow a header-only
        /// row, so a three-line stack trace takes four rows.
        /// </summary>
        private int AppendErrorLog(string headerText, string text, Font font, Color color, int row)
        {
            if (!String.IsNullOrEmpty(text))
            {
                var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 1)
                {
                    return AppendErrorLog(headerText + lines[0], font, color, row);
                }
                if (lines.Length > 1)
                {
                    row = AppendErrorLog(headerText, font, color, row);
                    row = lines.Aggregate(row, (current, t) => AppendErrorLog(t, font, color, current));
                }
            }
            return row;
        }

        /// <summary>
        /// Fills every column of the row, with empty time stamp and trailing cells, and returns row
        /// + 1.
        /// </summary>
        private int AppendErrorLog(string text, Font font, Color color, int row)
        {
            if (TimestampColumn >= 0)
            {
                AppendLog("", font, color, null, row, TimestampColumn);
            }
            AppendLog(text, font, color, null, row, MessageColumn);
            AppendLog("", font, color, null, row, _lastColumn);
            return ++row;
        }

        private void AppendLog(string text, Font font, Color color, Color backColor, int row, int column)
        {
            _gridView.AppendLog(text, font, color, backColor, row, column);
        }

        /// <summary>
        /// _messagesCount -1 defeats the unchanged-count shortcut and _previousMessageCount 0
        /// treats every message as new, so the next update redraws from row 0.
        /// </summary>
        internal void ClearLogMessages()
        {
            _gridView.ClearViewer(true);
            _messagesCount = -1;
            _previousMessageCount = 0;
            _hasExceptionMessage = false;
        }

        /// <summary>
        /// The wait cursor is restored even if the reload throws; a null id leaves the grid empty.
        /// </summary>
        private void RefreshProgress()
        {
            try
            {
                Cursor.Current = Cursors.Wait;
                ClearLogMessages();
                string jobId = LogSelector.GetSelectedJobId();
                if (jobId != null)
                    UpdateLogMessages(jobId);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// The file and debug indices are the item count just before each is added, which F8 and F9
        /// use later. The time stamp item exists only when stamps have a column.
        /// </summary>
        private void InitializeContextMenu()
        {
            // Create the menu:
            ContextMenu = new ContextMenu();

            // Copy
            var copy = new MenuItem(Locale.Format("Copy"));
            copy.SetShortcut(Keys.Control | Keys.C);
            ContextMenu.Items.Add(copy);
            copy.Clicked += copy_MenuItemClick;

            // Select all
            var selectAll = new MenuItem(Locale.Format("Select All"));
            selectAll.SetShortcut(Keys.Control | Keys.A);
            selectAll.Clicked += selectAll_MenuItemClick;
            ContextMenu.Items.Add(selectAll);

            ContextMenu.Items.Add(new MenuSeparator());

            // Save report
            SaveReportAs = new MenuItem(Locale.Format("Save Job Report ..."));
            SaveReportAs.Clicked += saveReportAs_MenuItemClick;
            ContextMenu.Items.Add(SaveReportAs);

            ContextMenu.Items.Add(new MenuSeparator());

            // Line Numbering
            if (AllowLineNumbering())
            {
                var lineNumbering = new MenuItem(Locale.Format("View Line Numbers")) { IsCheckable = true, IsChecked = SingleInstance.Settings.ShowLineNumbering };
                lineNumbering.Clicked += lineNumbering_MenuItemClick;
                ContextMenu.Items.Add(lineNumbering);
            }

            // Time Stamp when not in message
            if (AllowTimeStampChange())
            {
                var timeStamp = new MenuItem(Locale.Format("View Time Stamps")) { IsCheckable = true, IsChecked = SingleInstance.Settings.ShowTimeStamp };
                timeStamp.Clicked += timeStampInMessages_MenuItemClick;
                ContextMenu.Items.Add(timeStamp);
            }

            // File messages
            FileMessagesMenuItemIdx = ContextMenu.Items.Count;
            var fileMessages = new MenuItem(Locale.Format("View Exclusively File Messages")) { IsCheckable = true, IsChecked = SingleInstance.Settings.ShowFileMessages };
            fileMessages.SetShortcut(Keys.F9);
            fileMessages.Clicked += fileMessages_MenuItemClick;
            ContextMenu.Items.Add(fileMessages);

            // Debug messages
            DebugMessagesMenuItemIdx = ContextMenu.Items.Count;
            var debugMessages = new MenuItem(Locale.Format("View Debug Messages")) { IsCheckable = true, IsChecked = SingleInstance.Settings.ShowDebugMessages };
            debugMessages.SetShortcut(Keys.F8);
            debugMessages.Clicked += debugMessages_MenuItemClick;
            ContextMenu.Items.Add(debugMessages);

            ContextMenu.Items.Add(new MenuSeparator());

            // Go Top
            var goHome = new MenuItem(Locale.Format("Scroll to Top"));
            goHome.Clicked += goHome_MenuItemClick;
            ContextMenu.Items.Add(goHome);

            // Go Bottom
            var goEnd = new MenuItem(Locale.Format("Scroll to Bottom"));
            goEnd.Clicked += goEnd_MenuItemClick;
            ContextMenu.Items.Add(goEnd);
        }

        /// <summary>
        /// Any positive number gives 1 and any negative gives -1; 0, empty or non-integer text
        /// gives 0. Example: "5" gives 1, "-2" gives -1, "abc" gives 0.
        /// </summary>
        private int GetTimeStampColumn()
        {
            // Temporary environment variable allowing to choose which column the time stamps are placed on:
            // -1: not to display time stamps
            //  0: to display time stamps left of messages
            //  1: to display time stamps right of messages
            const int defaultValue = 0;

            var colVal = Environment.GetEnvironmentVariable("RSM_LOGVIEW_TIMESTAMPCOLUMN");
            int val;
            if (!String.IsNullOrEmpty(colVal) && int.TryParse(colVal, out val))
            {
                if (val > 0)
                {
                    return 1;
                }
                if (val < 0)
                {
                    return -1;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Runs at most once per job id in a row, tracked by _locatingJobId. Any failure in
        /// the status query also counts as "cannot locate".
        /// </summary>
        private void TryLocateJobAsync(string jobId)
        {
            // A repeat call for the id already being located returns at once; a new id restarts
            // the lookup and clears the previous result.
            if (_isLocatingJob && _locatingJobId == jobId)
                return;

            _isLocatingJob = true;
            _locatingJobId = jobId;
            _cannotLocateJob = false;
            // An empty id is reported as not locatable without starting a worker.
            if (String.IsNullOrEmpty(jobId))
            {
                _cannotLocateJob = true;
                return;
            }
            var locateJobWorker = new System.ComponentModel.BackgroundWorker();
            locateJobWorker.DoWork += (sender, eventArg) =>
                                          {
                                              // first, check whether job exists
                                              var configRequests = ConfigurationServices.CreateAuto(jobId);
                                              var jobIds = new System.Collections.Generic.List<string> { jobId };
                                              using (var jobStatusAsync = configRequests.QueryStatusesAsync(jobIds, true))
                                              {
                                                  var statusTuples = jobStatusAsync.WaitForCompletion();
                                                  // The _locatingJobId check keeps a late result for
                                                  // an earlier job from flagging the job now being
                                                  // located.
                                                  if (statusTuples.Any(jobStatus => !jobStatus.Item2.Exists) && _locatingJobId == jobId)
                                                  {
                                                      _cannotLocateJob = true;
                                                  }
                                              }
                                          };
            locateJobWorker.RunWorkerCompleted += (sender, eventArg) =>
                                                      {
                                                          // An exception thrown in DoWork arrives here as
                                                          // Error and also counts as not locatable, again only
                                                          // for the current id.
                                                          if (eventArg.Error != null && _locatingJobId == jobId)
                                                          {
                                                              _cannotLocateJob = true;
                                                          }
                                                          locateJobWorker.Dispose();
                                                      };
            locateJobWorker.RunWorkerAsync();
        }

    }
}
