/*
 * Collects log messages in memory for cluster operations, so callers can read them back or search
 * them later. Messages added with text only take the type, source and id fixed at construction;
 * the internal parameterless constructor makes those Error, Unknown and 0.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations
{
    public class ClusterOperationsLogger : IClusterOperationsLogger
    {
        private readonly List<ILogMessage> _messages;
        private readonly LogMessageType _defaultType;
        private readonly LogMessageSource _defaultSource;
        private readonly int _defaultId;

        internal ClusterOperationsLogger()
            : this(
                LogMessageType.Error, 
                LogMessageSource.Unknown, 
                0)
        {
        }
        public ClusterOperationsLogger(
            LogMessageType defaultType, 
            LogMessageSource defaultSource,
            int defaultId)
        {
            _messages = new List<ILogMessage>();
            _defaultSource = defaultSource;
            _defaultType = defaultType;
            _defaultId = defaultId;
        }

        public void AddMessage(string message)
        {
            _messages.Add(new LogMessage(_defaultType, _defaultSource, _defaultId, message));
        }

        public void AddMessage(LogMessageType type, LogMessageSource source, int messageId, string message)
        {
            _messages.Add(new LogMessage(type, source, messageId, message));
        }

        public virtual void ClearMessages()
        {
            _messages.Clear();
        }

        /// <summary>
        /// AsReadOnly returns a wrapper over the live list, so later additions and clears show
        /// through it.
        /// </summary>
        public ReadOnlyCollection<ILogMessage> GetEntireLog
        {
            get { return _messages.AsReadOnly(); }
        }
            
        /// <summary>
        /// Case-sensitive substring test over all messages; an empty test value is found as soon as
        /// the log holds any message.
        /// </summary>
        public bool IsStringInLog(string testValue)
        {
            return _messages.Any(message => message.Message.Contains(testValue));
        }
    }
}
