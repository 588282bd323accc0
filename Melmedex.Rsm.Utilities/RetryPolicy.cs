using System;
using Melmedex.Rsm.Utilities.InjectableSettings;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Used for decorating operations that might require a retry -- this function wraps the operation's execution.  Exceptions
    /// from the operation's NonThrowingMethod or handled by the exception predicate passed into RetryPolicy.FromFunc.
    /// </summary>
    public delegate ShouldRetry RetryPolicy();

    /// <summary>
    /// A 'bound' policy that determines whether an exception thrown from an operation should be retried, and if so, what the next retry
    /// interval should be.
    /// </summary>
    public delegate bool ShouldRetry(int retryAttempted, Exception exception, RetrySettings retrySettings, out TimeSpan nextRetryInterval);
}
