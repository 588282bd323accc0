/*
 * A logger whose three members do nothing, for callers that must pass an IClusterOperationsLogger
 * but want every message discarded.
 */
using System;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations
{
    public class NoLogger : IClusterOperationsLogger
    {
        public void AddMessage(string message)
        {
        }

        public void AddMessage(LogMessageType type, LogMessageSource source, Int32 messageId, String message)
        {
        }

        public void ClearMessages()
        {
        }
    }
}
