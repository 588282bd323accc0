/*
 * Holds a job's log state and messages; Messages never returns null, giving a new empty read-only
 * collection on each read until the internal setter supplies one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ManagementUtilities.Log
{
    [Serializable]
    public class JobLog
    {
        private ReadOnlyCollection<ILogMessage> _messages;

        public JobLog()
        {
            State = new LogState();
            _messages = null;
        }

        public LogState State { get; internal set; }

        public ReadOnlyCollection<ILogMessage> Messages
        {
            get { return _messages ?? new List<ILogMessage>().AsReadOnly(); }
            internal set { _messages = value; }
        }
    }
}
