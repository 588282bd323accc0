/*
 * Message sink for cluster operations that takes plain text messages or typed messages tagged with
 * a source and a numeric id, and can clear messages.
 */
using System;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations
{
    public interface IClusterOperationsLogger
    {
        void AddMessage(string message);
        void AddMessage(LogMessageType type, LogMessageSource source, int messageId, String message);
        void ClearMessages();
    } // IClusterOperationsLogger
} // Melmedex.Rsm.ClusterOperations
