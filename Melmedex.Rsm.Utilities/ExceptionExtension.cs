using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Utilities;

namespace Melmedex.Rsm.Utilities
{
  /// <summary>
  /// Useful helpers for logging or showing feedback to the user about exceptions that have occurred.
  /// </summary>
  public static class ExceptionExtension
  {
    /// <summary>
    /// Wrapper extension method to build a fullstack trace from an exception. 
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns></returns>
    public static string ToFullStackTrace(this System.Exception exception)
    {
      return Diagnostics.FullExceptionTrace(exception);
    }

    /// <summary>
    /// To the messages string.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns></returns>
    public static string MessagesToString(this System.Exception exception)
    {
      // Messages are joined with "\n" on every platform. Nested aggregate messages keep their dash
      // prefixes.
      return string.Join("\n", exception.Messages());
    }

    /// <summary>
    /// Wrapper method to retrieves exceptions messages.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns></returns>
    public static ReadOnlyCollection<string> Messages(
      this System.Exception exception)
    {
      return Diagnostics.GetAllExceptionMessages(exception);
    }

    /// <summary>
    /// Determines whether [the specified exception] [is due to cancel].
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns></returns>
    public static bool DueToCancel(this System.Exception exception)
    {
      if (exception is TaskCanceledException ||
           exception is System.OperationCanceledException)
      {
        return true;
      }
      // Only the exception itself or an aggregate is inspected. A cancellation wrapped as the
      // InnerException of another exception type returns false.
      var aggregateException = exception as System.AggregateException;
      return aggregateException != null && (aggregateException.Contains<TaskCanceledException>() || aggregateException.Contains<System.OperationCanceledException>());
    }

  }
}
