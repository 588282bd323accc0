using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.UI.Common.JobMonitor;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Central cache for job log messages.
    /// Note: All client code *must* use property LogMessages as an enumerator (of type IEnumerator).
    /// </summary>
    class JobLogCache: IJobLogCache
    {
        public JobLogCache()
        {
            JobId = ViewedJobId.Empty.ToPersistableFormat();
        }

        // Replace log messages and populate cache
        public void SetLogMessages(ReadOnlyCollection<ILogMessage> messages, ViewedJobId jobId, int currentCount)
        {
            if (messages == null)
            {
                return;
            }

            // Writers lock on this instance, so count, messages and JobId change together for
            // readers that take the same lock.
            lock (this)
            {
                _logCount = currentCount;
                _logMessages = messages;
                JobId = jobId.ToPersistableFormat();
            }
        }

        // Appends to existing log messages
        public void AppendLogMessages(ReadOnlyCollection<ILogMessage> messages, ViewedJobId jobId, int currentCount)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            // A batch for a different job is dropped without any change, so logs from different
            // jobs never mix; the check reads JobId before the lock is taken.
            if (jobId.ToPersistableFormat() != JobId)
            {
                // Not supposed to happen
                return;
            }

            lock (this)
            {
                if (_logMessages != null && _logMessages.Count > 0)
                {
                    // The stored collection is never changed in place; a merged copy replaces it,
                    // so enumerators already running keep their old snapshot.
                    var copy = new List<ILogMessage>(_logMessages);
                    copy.AddRange(messages);

                    _logMessages = copy.AsReadOnly();
                    // currentCount is treated as a delta here; with 10 messages cached and a count
                    // of 10, appending 5 with currentCount 5 gives 15.
                    _logCount += currentCount;
                }
                else
                {
                    _logMessages = messages;
                    _logCount = currentCount;
                }
            }
        }
        public void SetLogMessages(ReadOnlyCollection<ILogMessage> messages, string jobId)
        {
            if (messages == null)
            {
                return;
            }

            lock (this)
            {
                _logMessages = messages;
                // The count here is the number of cached messages, not a figure reported by the
                // server.
                _logCount = _logMessages.Count;
                JobId = jobId;
            }
        }

        // Appends to existing log messages
        public void AppendLogMessages(ReadOnlyCollection<ILogMessage> messages, string jobId)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            if (jobId != JobId)
            {
                // Not supposed to happen
                return;
            }

            lock (this)
            {
                if (_logMessages != null && _logMessages.Count > 0)
                {
                    // log messages are supposed to be read-only
                    var copy = new List<ILogMessage>(_logMessages);
                    copy.AddRange(messages);

                    _logMessages = copy.AsReadOnly();
                }
                else
                {
                    _logMessages = messages;
                }

                _logCount = _logMessages.Count;
            }
        }

        /// Messages in cache
        public IEnumerable<ILogMessage> LogMessages
        {
            get
            {
                if (_logMessages == null)
                {
                    yield break;
                }

                // The lock is on the collection, not on this instance, so it does not block
                // writers; a swap made during enumeration is not seen by that enumeration.
                lock (_logMessages)
                {
                    foreach (var msg in _logMessages)
                    {
                        yield return msg;
                    }
                }
            }
        }

        /// The name of the last job that contributed log messages.
        public string JobId { get; private set; }

        /// What we *think* the log count is. This will be accurate only while the job is running.
        public int LogCount
        {
            get 
            {
                lock (this)
                {
                    return _logCount;
                }
            }
        }

        // DATA ---------------------------------------------

        private int _logCount = -1;
        private ReadOnlyCollection<ILogMessage> _logMessages;
    }
}
