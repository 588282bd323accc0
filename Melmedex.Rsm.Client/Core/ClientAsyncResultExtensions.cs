/*
 * Extension methods that let callers handle sequences of submission, download, finalize,
 * status-query and testing async results as IClientAsyncResult<T>, and wait on them. The
 * AsClientAsyncResults overloads re-yield each element unchanged under the common interface type.
 * The WaitAll, WaitAny and WithCompletion overloads copy the incoming sequence into a read-only
 * list and pass it to the matching static ClientAsyncResult method. Converting with
 * AsClientAsyncResults first is what lets the generic wait methods accept the specific result
 * kinds.
 */
namespace Melmedex.Rsm.Client.Core
{
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;

  using Melmedex.Rsm.Client.Core.Data.Runtime;

  public static class ClientAsyncResultExtensions
  {
    /// <summary>
    /// The iterator is deferred, so the source is not read until the result is enumerated. Each
    /// element is yielded as the same object, typed as its IClientAsyncResult interface. A null
    /// source only fails when enumeration starts, because foreach then throws
    /// NullReferenceException.
    /// </summary>
    public static IEnumerable<IClientAsyncResult<IInteractionClient>> AsClientAsyncResults(this IEnumerable<ISubmissionAsyncResult> asyncResults)
    {
      foreach (var submissionAsyncResult in asyncResults)
      {
        yield return submissionAsyncResult;
      }
    }

    /// <summary>
    /// Download results expose IDownloadResult as their completion value.
    /// </summary>
    public static IEnumerable<IClientAsyncResult<IDownloadResult>> AsClientAsyncResults(
      this IEnumerable<IDownloadAsyncResult> asyncResults)
    {
      foreach (var asyncResult in asyncResults)
      {
        yield return asyncResult;
      }
    }

    public static IEnumerable<IClientAsyncResult<IFinalizationClient>> AsClientAsyncResults(
      this IEnumerable<IFinalizeAsyncResult> asyncResults)
    {
      foreach (var asyncResult in asyncResults)
      {
        yield return asyncResult;
      }
    }

    /// <summary>
    /// Status-query results complete with an IJobStatus.
    /// </summary>
    public static IEnumerable<IClientAsyncResult<IJobStatus>> AsClientAsyncResults(this IEnumerable<IQueryStatusAsyncResult> asyncResults)
    {
      foreach (var asyncResult in asyncResults)
      {
        yield return asyncResult;
      }
    }

    /// <summary>
    /// Testing results complete with a plain bool.
    /// </summary>
    public static IEnumerable<IClientAsyncResult<bool>> AsClientAsyncResults(this IEnumerable<ITestingClientAsyncResult> asyncResults)
    {
      foreach (var asyncResult in asyncResults)
      {
        yield return asyncResult;
      }
    }

    /// <summary>
    /// ToList enumerates the sequence exactly once, so a lazy AsClientAsyncResults chain is
    /// realised here. The wait then works on that snapshot, not on the live source.
    /// </summary>
    public static bool WaitAll<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResults)
    {
      return ClientAsyncResult.WaitAll(asyncResults.ToList().AsReadOnly());
    }

    /// <summary>
    /// Same as the parameterless overload, but the timeout is passed through to ClientAsyncResult.
    /// </summary>
    public static bool WaitAll<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResults, System.TimeSpan timeout)
    {
      return ClientAsyncResult.WaitAll(asyncResults.ToList().AsReadOnly(), timeout);
    }

    public static bool WaitAll<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResults, int millisecondsTimeout)
    {
      return ClientAsyncResult.WaitAll(asyncResults.ToList().AsReadOnly(), millisecondsTimeout);
    }

    public static IEnumerable<TResult> WaitAllWithCompletion<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResults)
    {
      return ClientAsyncResult.WaitAllWithCompletion(asyncResults.ToList().AsReadOnly());
    }

    /// <summary>
    /// The local ReadOnlyCollection is needed because an out argument must match the callee's
    /// parameter type exactly. It is then widened to IEnumerable for the caller.
    /// </summary>
    public static bool WaitAllWithCompletion<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResults, System.TimeSpan timeout, out IEnumerable<TResult> resultCollection)
    {
      ReadOnlyCollection<TResult> resultCollectionReadOnly;
      var allCompleted = ClientAsyncResult.WaitAllWithCompletion(asyncResults.ToList().AsReadOnly(), timeout, out resultCollectionReadOnly);
      resultCollection = resultCollectionReadOnly;
      return allCompleted;
    }

    public static bool WaitAllWithCompletion<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResults, int millisecondsTimeout, out IEnumerable<TResult> resultCollection)
    {
      ReadOnlyCollection<TResult> resultCollectionReadOnly;
      var allCompleted = ClientAsyncResult.WaitAllWithCompletion(asyncResults.ToList().AsReadOnly(), millisecondsTimeout, out resultCollectionReadOnly);
      resultCollection = resultCollectionReadOnly;
      return allCompleted;
    }

    /// <summary>
    /// The returned int comes from ClientAsyncResult.WaitAny over the snapshot list. Because the
    /// list keeps the source's enumeration order, an index in it lines up with that order.
    /// </summary>
    public static int WaitAny<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResultCollection)
    {
      return ClientAsyncResult.WaitAny(asyncResultCollection.ToList().AsReadOnly());
    }

    public static int WaitAny<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResultCollection, System.TimeSpan timeout)
    {
      return ClientAsyncResult.WaitAny(asyncResultCollection.ToList().AsReadOnly(), timeout);
    }

    public static int WaitAny<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResultCollection, int millisecondsTimeout)
    {
      return ClientAsyncResult.WaitAny(asyncResultCollection.ToList().AsReadOnly(), millisecondsTimeout);
    }

    /// <summary>
    /// Returns what ClientAsyncResult.WaitAnyWithCompletion returns for the snapshot list, and
    /// passes its completion value out through result.
    /// </summary>
    public static int WaitAnyWithCompletion<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResultCollection, out TResult result)
    {
      return ClientAsyncResult.WaitAnyWithCompletion(asyncResultCollection.ToList().AsReadOnly(), out result);
    }

    public static int WaitAnyWithCompletion<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResultCollection, System.TimeSpan timeout, out TResult result)
    {
      return ClientAsyncResult.WaitAnyWithCompletion(asyncResultCollection.ToList().AsReadOnly(), timeout, out result);
    }

    public static int WaitAnyWithCompletion<TResult>(this IEnumerable<IClientAsyncResult<TResult>> asyncResultCollection, int millisecondsTimeout, out TResult result)
    {
      return ClientAsyncResult.WaitAnyWithCompletion(asyncResultCollection.ToList().AsReadOnly(), millisecondsTimeout, out result);
    }
  }
}
