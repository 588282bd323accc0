/*
 * Keeps a job's log as a text file named Job.log in a given directory. Messages are appended one
 * line each, and later reads return only what was added since a caller's last read. A LogState
 * snapshot holds the file's last write time and size, which are used to detect change, plus a byte
 * position marking where the next read starts. GetLog compares the caller's snapshot with the
 * current file, parses lines from the stored position to the end, and returns a new snapshot that
 * the caller passes back on its next call. Write and read errors are logged and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ManagementUtilities.Log
{
    /// <summary>
    /// Each instance is bound to one log file path fixed at construction and holds no other state,
    /// so every read reflects the file on disk.
    /// </summary>
    internal class LogManager
    {
        private const string LogFileName = @"Job.log";

        private readonly string _logFile;

        /// <summary>
        /// A null or an empty directory both throw ArgumentNullException.
        /// </summary>
        internal LogManager(string logDirectory)
        {
            if (string.IsNullOrEmpty(logDirectory))
                throw new ArgumentNullException("logDirectory");

            _logFile = Path.Combine(logDirectory, LogFileName);
        }

        internal  LogState LogState
        {
            get
            {
                // A missing file gives the minimum write time and zero size and position. A file
                // that exists reports its write time and length, but Position stays 0, since only
                // GetLog advances it.
                LogState newState = new LogState {LastWriteTime = DateTime.MinValue, Position = 0, Size = 0};

                if (!File.Exists(_logFile))
                    return newState;

                var info = new FileInfo(_logFile);
                newState.LastWriteTime = info.LastWriteTime;
                newState.Size = info.Length;
                return newState;
            }
        }

        /// <summary>
        /// Failures are logged with the message and the full trace, then rethrown so the caller
        /// still sees the original exception.
        /// </summary>
        internal void UpdateLog(IEnumerable<ILogMessage> messages)
        {
            try
            {
                WriteLogMessages(_logFile, messages);
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format(@"Exception appending log: {0}", ex.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
                throw;
            }
        }

        /// <summary>
        /// When the file is absent, or its write time and size both match the caller's state, the
        /// caller's own state comes back with no new messages.
        /// </summary>
        internal JobLog GetLog(LogState lastState)
        {
            JobLog jobLog = new JobLog { State = lastState };

            if (!File.Exists(_logFile))
                return jobLog;

            LogState current = LogState;
            if (lastState.LastWriteTime == current.LastWriteTime && lastState.Size == current.Size)
                return jobLog;

            try
            {
                long position;
                // Reading resumes at the byte offset saved by the previous call, so lines already
                // returned are not parsed again.
                List<ILogMessage> messages = LoadLogMessages(_logFile, lastState.Position, out position);

                // The current snapshot is a fresh object from the LogState getter, so setting its
                // Position here changes no shared state.
                jobLog.State = current;
                jobLog.State.Position = position;
                jobLog.Messages = messages.AsReadOnly();
                return jobLog;
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.Error, SystemMessage.Format(@"Exception loading log: {0}", ex.Message));
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(ex));
                throw;
            }
        }

        private static void WriteLogMessages(string logPath, IEnumerable<ILogMessage> messages)
        {
            if (messages == null)
                throw new ArgumentNullException("messages");
            // An empty sequence returns before the writer is opened, so it creates no file.
            if (!messages.Any())
                return;

            // Write out the log (append mode)
            using (StreamWriter writer = new StreamWriter(logPath, append: true))
            {
                foreach (ILogMessage message in messages)
                {
                    // Each line of a multi-line message becomes its own entry with the same
                    // timestamp, type and source. For example, "a\r\nb" yields "a" and "b", and
                    // blank lines are dropped, so every written entry has the non-empty text
                    // TryParseLogLine requires.
                    string[] lines = message.Message.Split(new char[] { '\n', '\r' },
                        StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        // The entry format is <timestamp><type><source>text, with the tick count
                        // printed as UTC in invariant culture and type and source as integers,
                        // e.g. <...><2><1>done.
                        writer.WriteLine(@"<{0}><{1}><{2}>{3}",
                            new DateTime(message.Timestamp, DateTimeKind.Utc).ToString(@"yyyy-MM-dd HH:mm:ss",
                                DateTimeFormatInfo.InvariantInfo),
                            (int)message.Type, (int)message.Source, line);
                    }
                }
                writer.Flush();
            }
        }

        // Returns the log messages found after the given seek point
        private static List<ILogMessage> LoadLogMessages(string logPath, long seekPoint, out long newSeekPoint)
        {
            List<ILogMessage> logMessages = new List<ILogMessage>();

            // Open stream reader at the seek point given
            using (StreamReader reader = new StreamReader(logPath))
            {
                // The seek point is a byte offset in the underlying stream. After the loop reads
                // to the end, the stream's position becomes the next seek point.
                reader.BaseStream.Seek(seekPoint, SeekOrigin.Begin);

                // Parse existing log messages
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    ILogMessage message;
                    // Lines that fail to parse are skipped rather than ending the read.
                    if (TryParseLogLine(line, out message))
                        logMessages.Add(message);
                }

                // Update the new seek point now that we've read to the end of the stream
                newSeekPoint = reader.BaseStream.Position;
            }
            return logMessages;
        }

        /// <summary>
        /// Parses the format WriteLogMessages writes. A missing bracket, an unparseable time or a
        /// non-integer field returns false, with message left null.
        /// </summary>
        private static bool TryParseLogLine(string line, out ILogMessage message)
        {
            message = null;
            // IndexOf gives -1 when there is no '<', so adding one yields 0, which the check below
            // rejects.
            int currentPos = line.IndexOf('<', 0) + 1;
            if (currentPos < 1)
                return false;

            int endPos = line.IndexOf('>', currentPos);
            if (endPos < currentPos)
                return false;

            string timeStamp = line.Substring(currentPos, endPos - currentPos);

            DateTime time;
            // The parsed time carries no kind, even though it was written as UTC.
            bool success = DateTime.TryParse(timeStamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
            if (!success)
                return false;

            currentPos = line.IndexOf('<', endPos) + 1;
            if (currentPos < 0)
                return false;

            endPos = line.IndexOf('>', currentPos);
            if (endPos < currentPos)
                return false;

            string typeString = line.Substring(currentPos, endPos - currentPos);
            int typeInt;
            if (!int.TryParse(typeString, out typeInt))
                return false;
            LogMessageType type = (LogMessageType)typeInt;

            currentPos = line.IndexOf('<', endPos) + 1;
            if (currentPos < 0)
                return false;

            endPos = line.IndexOf('>', currentPos);
            if (endPos < currentPos)
                return false;

            string sourceString = line.Substring(currentPos, endPos - currentPos);
            int sourceInt;
            if (!int.TryParse(sourceString, out sourceInt))
                return false;
            LogMessageSource source = (LogMessageSource)sourceInt;

            // The text is everything after the third field's '>', so it may itself contain angle
            // brackets.
            string msg = line.Substring(endPos + 1);
            if (string.IsNullOrEmpty(msg))
                return false;

            message = new LogMessage(type, source, 0, time, msg);
            return true;
        }
    }

    /// <summary>
    /// A snapshot that a reader keeps between GetLog calls. Its setters are internal, so only this
    /// assembly changes a snapshot after construction.
    /// </summary>
    [Serializable]
    public class LogState
    {
        /// <summary>
        /// This default matches the snapshot returned for a missing log file.
        /// </summary>
        public LogState()
        {
            LastWriteTime = DateTime.MinValue;
        }

        public LogState(DateTime lastWriteTime, long size, long position)
        {
            LastWriteTime = lastWriteTime;
            Size = size;
            Position = position;
        }

        public long Size { get; internal set; }
        /// <summary>
        /// Byte offset where the next GetLog read begins.
        /// </summary>
        public long Position { get; internal set; }
        public DateTime LastWriteTime { get; internal set; }
    }
}
