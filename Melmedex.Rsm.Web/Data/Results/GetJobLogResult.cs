/*
 * A job log reply: last write time, size, position and a batch of LogMessage values. The messages
 * are also exposed as ILogMessage through IGetJobLogResult, while the public properties are what
 * JSON carries.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Web.Data.Results
{
    internal class GetJobLogResult : AbstractSerializableData, IGetJobLogResult
    {
        public GetJobLogResult()
        {
        }
    
        /// <summary>
        /// Stores the messages without copying them.
        /// </summary>
        public GetJobLogResult(DateTime lastWriteTime, long size, long position, IEnumerable<LogMessage> messages)
        {
            LastWriteTime = lastWriteTime;
            Size = size;
            Position = position;
            LogMessages = messages;
        }

        #region IGetJobLogResult

        public DateTime LastWriteTime { get; set; }

        public long Size { get; set; }

        public long Position { get; set; }

        public IEnumerable<LogMessage> LogMessages { get; set; }

        /// <summary>
        /// Casts and copies into a new read-only list on every read, so a null LogMessages throws
        /// here.
        /// </summary>
        ReadOnlyCollection<ILogMessage> IGetJobLogResult.Messages
        {
            get { return LogMessages.Cast<ILogMessage>().ToList().AsReadOnly(); }
        }

        #endregion
    }
}
