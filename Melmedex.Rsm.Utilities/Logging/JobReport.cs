/*
 * Renders a job's header details (a JobReportData) and a sequence of ILogMessage entries into
 * either an HTML page or a plain-text report, chosen by Type. SaveReportAsString and
 * SaveReportToFile differ only in where the output goes: each opens a UTF-8 StreamWriter and hands
 * it to SaveReportHtml or SaveReportText, which write the whole document in one pass. Both
 * renderers share the same filter, which drops debug-flagged messages unless ShowDebug is set.
 * They also share the same running line counter and the same UTC-to-local timestamp conversion,
 * and they read the label properties set up by the constructor.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.Logging
{
    public class JobReport
    {
        /// <summary>
        /// Appended only when the path given to SaveReportToFile has no extension of its own.
        /// </summary>
        private const string HtmlExtension = ".html";
        private const string TextExtension = ".txt";

        /// <summary>
        /// Defaults to an HTML report with timestamps and without debug messages.
        /// </summary>
        public JobReport()
        {
            Type = JobReportType.Html;
            ShowDebug = false;
            ShowTimestamp = true;

            // Localizable labels for the report contents
            Title = Message.Format("RSM Job Report");
            Subtitle = Message.Format("Remote Solve Manager Job Report");
            JobNameLabel = Message.Format("Job Name");
            JobOwnerLabel = Message.Format("Owner");
            SubmitTimeLabel = Message.Format("Submitted");
            PriorityLabel = Message.Format("Priority");
            QueueLabel = Message.Format("Queue");
            ServerLabel = Message.Format("Server");
            TimeLabel = Message.Format("Time");
            MessageLabel = Message.Format("Message");
            StatusLabel = Message.Format("Final Status");
            LogLabel = Message.Format("Job Log:");
        }

        /// <summary>
        /// Selects the renderer in both save methods: Html gives SaveReportHtml, and any other
        /// value gives SaveReportText.
        /// </summary>
        public JobReportType Type { get; set; }
        public bool ShowTimestamp { get; set; }
        public bool ShowDebug { get; set; }
        /// <summary>
        /// Adds a row-number column to either report; the constructor does not set it, so it starts
        /// false.
        /// </summary>
        public bool ShowLineNumber { get; set; }

        /// <summary>
        /// Labels are read at save time, so they can be replaced after construction. LogLabel is
        /// written only by the text report and Subtitle only by the HTML one. Title becomes the
        /// HTML page title and the text heading.
        /// </summary>
        public string LogLabel { get; set; }
        public string StatusLabel { get; set; }
        public string QueueLabel { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string JobNameLabel { get; set; }
        public string JobOwnerLabel { get; set; }
        public string SubmitTimeLabel { get; set; }
        public string PriorityLabel { get; set; }
        public string ServerLabel { get; set; }
        public string TimeLabel { get; set; }
        public string MessageLabel { get; set; }

        #region Save Report

        /// <summary>
        /// Builds the report in a memory stream and decodes it back to a string, so the result
        /// matches what SaveReportToFile would write.
        /// </summary>
        public string SaveReportAsString(IEnumerable<ILogMessage> logMessages, JobReportData reportData)
        {
            using (MemoryStream mstream = new MemoryStream())
            using (StreamWriter swriter = new StreamWriter(mstream, Encoding.UTF8))
            {
                if (Type == JobReportType.Html)
                {
                    SaveReportHtml(swriter, logMessages, reportData);
                }
                else
                {
                    SaveReportText(swriter, logMessages, reportData);
                }

                // Flushing moves the writer's buffered text into the stream; without it the read
                // below could miss the tail or all of the report.
                swriter.Flush();
                // Rewinds to the start, because writing left the position at the end and ReadToEnd
                // would otherwise return an empty string.
                mstream.Seek(0, SeekOrigin.Begin);
                // Encoding.UTF8 makes the writer emit a byte order mark first; this reader
                // recognizes it and does not return it as a character.
                StreamReader reader = new StreamReader(mstream, Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes the report to disk, overwriting any existing file, and returns the path actually
        /// used, which may differ from the argument.
        /// </summary>
        public string SaveReportToFile(string filePath, IEnumerable<ILogMessage> logMessages, JobReportData reportData)
        {
            if (!Path.HasExtension(filePath))
            {
                // For example, with Type Html the path "out/run1" becomes "out/run1.html", while
                // "out/run1.log" is kept unchanged.
                filePath = Path.ChangeExtension(filePath, Type == JobReportType.Html ? HtmlExtension : TextExtension);
            }

            using (StreamWriter swriter = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                if (Type == JobReportType.Html)
                {

                    SaveReportHtml(swriter, logMessages, reportData);
                }
                else
                {
                    SaveReportText(swriter, logMessages, reportData);
                }
            }

            return filePath;
        }

        /// <summary>
        /// Writes a complete HTML 4.01 document: a page title and inline CSS, the subtitle as a
        /// heading, a two-column table of job fields, then one table row per shown log message.
        /// Every dynamic value passes through HtmlEncode before being written.
        /// </summary>
        private void SaveReportHtml(StreamWriter sw, IEnumerable<ILogMessage> logMessages, JobReportData reportData)
        {
            sw.WriteLine(@"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.01//EN"" ""http://www.w3.org/TR/html4/strict.dtd"">");
            sw.WriteLine("<html>");
            sw.WriteLine("<head>");
            sw.WriteLine("<title>" + HtmlEncode(Title) + "</title>");
            sw.WriteLine(@"<style type=""text/css"">    
body { font-family: Verdana, Georgia, Helvetica, Geneva, Arial, sans-serif; margin-left: 1em; margin-right: 1em; }
table.msglayout {
    table-layout:fixed;
    width:1350px;
}
td.msgtime, th.msgtime {
    word-wrap:break-word;
    width:250px;
}
td.msgline, th.msgline {
    word-wrap:break-word;
    width:60px;
    text-align: center;
    background-color:#FFFFCC;
    border-right-color: #FFFF99; 
    border-right-style: groove;
}
td.msgtext, th.msgtext {
    word-wrap:break-word;
    width:1100px;
}
td.msgtext, td.msgtime {font-family: Courier New, monospace}
.logMessage:hover td.msgtime { background-color: lightgray;}
.logMessage:hover td.msgtext { background-color: lightgray;}
.logMessage:hover td.msgline { background-color: #66FFFF; font-weight:bold;}
</style>");
            sw.WriteLine("</head>");
            sw.WriteLine("<body>");
            
            // Logo, hidden if it fails to load
            sw.WriteLine(@"<img src=""http://www.vendor.example/media/logo.jpg"" alt=""Company logo"" onerror=""this.style.display='none'"" />");

            sw.WriteLine("<h1>" + HtmlEncode(Subtitle) + "</h1>");

            // Job information section
            sw.WriteLine("<p>");
            sw.WriteLine(@"<table border=0 cellpadding=2 cellspacing=2 WIDTH=""90%"">");
            sw.WriteLine(@"<tr><td width=""10%""><b>" + HtmlEncode(JobNameLabel + ": ") + @"</b></td><td>" + HtmlEncode(reportData.JobName) + @"</td></tr>");
            sw.WriteLine(@"<tr><td width=""10%""><b>" + HtmlEncode(JobOwnerLabel + ": ") + @"</b></td><td>" + HtmlEncode(reportData.OwnerIdentity) + @"</td></tr>");
            sw.WriteLine(@"<tr><td width=""10%""><b>" + HtmlEncode(SubmitTimeLabel + ": ") + @"</b></td><td>" + HtmlEncode(reportData.Submitted.ToString("G")) + @"</td></tr>");
            // Priority gets a row only when it has text; the other job fields are always written,
            // and null values become empty cells through HtmlEncode.
            if (!string.IsNullOrEmpty(reportData.Priority))
            {
                sw.WriteLine(@"<tr><td width=""10%""><b>" + HtmlEncode(PriorityLabel + ": ") + @"</b></td><td>" +
                    HtmlEncode(reportData.Priority) + @"</td></tr>");
            }
            sw.WriteLine(@"<tr><td width=""10%""><b>" + HtmlEncode(ServerLabel + ": ") + @"</b></td><td>" + HtmlEncode(reportData.ServerName) + @"</td></tr>");
            sw.WriteLine(@"<tr><td width=""10%""><b>" + HtmlEncode(QueueLabel + ": ") + @"</b></td><td>" + HtmlEncode(reportData.QueueName) + @"</td></tr>");
            sw.WriteLine(@"<tr><td width=""10%""><b>" + HtmlEncode(StatusLabel + ": ") + @"</b></td><td>" + HtmlEncode(reportData.Status) + @"</td></tr>");
            sw.WriteLine("</table>");
            sw.WriteLine("</p>");

            // Log table
            sw.WriteLine(@"<table border=0 cellpadding=2 cellspacing=2 class=""msglayout"">");

            // Message area header
            sw.WriteLine("<tr>");
            // Header cells are toggled by the same flags as the per-message cells below; if the
            // two disagreed, the columns would shift out of line.
            if (ShowLineNumber)
                sw.WriteLine(@"<th bgcolor=#66FF66 WIDTH=""5%"" class=""msgline"">" + HtmlEncode("") + @"</th>");
            if (ShowTimestamp)
                sw.WriteLine(@"<th bgcolor=#66FF66 WIDTH=""15%"" class=""msgtime"">" + HtmlEncode(TimeLabel) + @"</th>");
            sw.WriteLine(@"<th bgcolor=#66FF66 class=""msgtext"">" + HtmlEncode(MessageLabel) + @"</th>");
            sw.WriteLine("</tr>");

            // Counts only messages that pass the filter, so numbers run 1, 2, 3 without gaps where
            // debug entries are hidden.
            long counter = 0;
            foreach (ILogMessage message in logMessages)
            {
                // A message carrying either debug flag is shown only when ShowDebug is true; all
                // other messages are always shown.
                if (((message.Type & LogMessageType.Debug) == 0 &&
                    (message.Type & LogMessageType.DevDebug) == 0) || ShowDebug)
                {
                    // The branches below are checked in order and the first match wins: debug,
                    // dev-debug, cluster source, error, important, then warning. So a
                    // cluster-sourced error gets the cluster color and is not bold.
                    string color = "#000000"; // Color for the text

                    bool isBold = false;
                    if ((message.Type & LogMessageType.Debug) != 0)
                    {
                        color = "#808080";
                    }
                    else if ((message.Type & LogMessageType.DevDebug) != 0)
                    {
                        color = "#0000FF";
                    }
                    else if ((message.Source & LogMessageSource.Cluster) != 0)
                    {
                        // This is an exact comparison, so a cluster message whose Type combines
                        // Warning with other flags takes the else branch.
                        if (message.Type == LogMessageType.Warning)
                        {
                            color = "#F88017";
                        }
                        else
                        {
                            color = "#008000";
                        }
                    }
                    else if ((message.Type & LogMessageType.Error) != 0)
                    {
                        color = "#FF0000";
                        isBold = true;
                    }
                    else if (message.Type == LogMessageType.Important)
                    {
                        // Important is matched exactly, so it keeps the default text color and is
                        // only bolded.
                        isBold = true;
                    }
                    else if ((message.Type & LogMessageType.Warning) != 0)
                    {
                        color = "#FFA500";
                    }

                    ++counter;

                    // Timestamp holds UTC ticks. It is shown in the local time zone of the machine
                    // producing the report, in the current culture's general date pattern.
                    DateTime utcTimestamp = new DateTime(message.Timestamp, DateTimeKind.Utc);
                    DateTime localTimestamp = utcTimestamp.ToLocalTime();

                    sw.WriteLine(@"<tr class=""logMessage"">");
                    if (ShowLineNumber)
                    {
                        // Every tenth row number is emphasized, for example rows 10, 20 and 30,
                        // which breaks long logs into blocks.
                        string linecolor = counter % 10 == 0 ? "#3300CC" : "#000000";
                        bool borderLine = counter % 10 == 0;
                        sw.WriteLine("<td class=\"msgline\">" + "<font color=" + "\"" + linecolor + "\">" +
                            (borderLine ? "<b>" : "") +
                            HtmlEncode(counter.ToString()) +
                            (borderLine ? "</b>" : "") +
                            "</font></td>");
                    }
                    if (ShowTimestamp)
                        sw.WriteLine("<td class=\"msgtime\">" + HtmlEncode(localTimestamp.ToString("G")) + "</td>");
                    // TrimEnd drops trailing whitespace and newlines so they do not pad the cell;
                    // Message must not be null here or TrimEnd throws.
                    sw.WriteLine("<td class=\"msgtext\">" + "<font color=" + "\"" + color + "\">" +
                        (isBold ? "<b>" : "") +
                        HtmlEncode(message.Message.TrimEnd()) +
                        (isBold ? "</b>" : "") +
                        "</font></td>");

                    sw.WriteLine("</tr>");
                }
            }
            sw.WriteLine("</table>");

            sw.WriteLine("</body>");
            sw.WriteLine("</html>");
        }

        /// <summary>
        /// Returns an empty string for null or empty input, so callers can pass unset report fields
        /// directly.
        /// </summary>
        private static string HtmlEncode(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            StringBuilder sb = new StringBuilder(System.Web.HttpUtility.HtmlEncode(text));
            // HTML collapses runs of spaces, so each pair becomes a space plus a non-breaking
            // space. Pairs are replaced left to right without overlap: four spaces give " &nbsp;
            // &nbsp;" and three give " &nbsp; ".
            sb.Replace("  ", " &nbsp;");

            return sb.ToString();
        }

        /// <summary>
        /// Plain-text counterpart of SaveReportHtml: the same job fields, filter and numbering, but
        /// no encoding, coloring or bolding of messages.
        /// </summary>
        private void SaveReportText(StreamWriter sw, IEnumerable<ILogMessage> logMessages, JobReportData reportData)
        {
            // Title
            for (int i = 0; i < 3; ++i)
                sw.Write("        ");

            // The title follows 24 spaces of indent, written by the loop above as three runs of
            // eight.
            sw.WriteLine(Title);
            sw.WriteLine();
            sw.WriteLine();

            // Job information section
            sw.WriteLine("   " + JobNameLabel + ":  " + reportData.JobName);
            sw.WriteLine("   " + JobOwnerLabel + ":  " + reportData.OwnerIdentity);
            sw.WriteLine("   " + SubmitTimeLabel + ":  " + reportData.Submitted.ToString("G"));
            // Unlike the HTML report, the Priority line is written even when Priority is empty.
            sw.WriteLine("   " + PriorityLabel + ":  " + reportData.Priority);
            sw.WriteLine("   " + ServerLabel + ":  " + reportData.ServerName);
            sw.WriteLine("   " + QueueLabel + ":  " + reportData.QueueName);
            sw.WriteLine("   " + StatusLabel + ":  " + reportData.Status);

            sw.WriteLine();
            sw.WriteLine();
            sw.WriteLine("   " + LogLabel);
            sw.WriteLine();

            long counter = 0;
            foreach (ILogMessage message in logMessages)
            {
                if (((message.Type & LogMessageType.Debug) == 0 &&
                    (message.Type & LogMessageType.DevDebug) == 0) || ShowDebug)
                {
                    ++counter;

                    if (ShowLineNumber)
                    {
                        // Left-aligns the number in a seven-character field so the bars line up.
                        // Counter 42 gives four spaces, "42", five padding spaces, two spaces and
                        // "|".
                        sw.Write(string.Format("    {0, -7}  |", counter));
                    }

                    if (ShowTimestamp)
                    {
                        // Converted only when the timestamp is shown, using the same UTC-to-local
                        // conversion as the HTML report.
                        DateTime utcTimestamp = new DateTime(message.Timestamp, DateTimeKind.Utc);
                        DateTime localTimestamp = utcTimestamp.ToLocalTime();
                        sw.Write("   [" + localTimestamp.ToString("G") + "]    ");
                    }

                    // Message must be non-null here too, as in the HTML report.
                    sw.WriteLine(message.Message.TrimEnd());
                }
            }
        }
        #endregion
    }
}
