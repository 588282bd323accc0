/*
 * Two exception types for asynchronous operations, each with a fixed message: one for an operation
 * cancelled before it started, one for an operation that was already running.
 */
using System;

namespace Melmedex.Rsm.Utilities.ProcessUtils;

public class CancelledBeforeStartException : Exception
{
    public CancelledBeforeStartException()
        : base("Asynchronous operation was cancelled before it was started")
    {
    }
}

public class AlreadyRunningException : Exception
{
    public AlreadyRunningException()
        : base("Asynchronous operation already running")
    {
    }
}
