/*
 * One log message with an id, a timestamp, its text, type flags and source flags.
 */
using System;

namespace Melmedex.Rsm.Utilities.Logging
{
    public interface ILogMessage
    {
        int Id { get; }
        long Timestamp { get; }
        string Message { get; }
        LogMessageType Type { get; }
        LogMessageSource Source { get; }
    }
}
