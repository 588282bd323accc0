using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
  /// <summary>
  /// <para>
  /// A singleton class providing control over job actions invoked with an async invoker. Hard-release of a job group
  /// may take a considerable amount of time and should be asynchronous.<br/>
  /// If the RSM UI host process is closed however with an action still running, it must be killed by the
  /// host.
  /// </para>
  /// </summary>
  internal class AsyncJobActionTracker
  {
    private static AsyncJobActionTracker _instance;

    /// <summary>
    /// Each action keeps a list of invokers; the list is rebuilt with only running ones whenever
    /// pending IDs are queried.
    /// </summary>
    readonly Dictionary<AsyncJobAction, List<AsyncJobActionInvoker>> _actionInvokers =
      new Dictionary<AsyncJobAction, List<AsyncJobActionInvoker>>();

    AsyncJobActionTracker()
    {
    }

    /// <summary>
    /// <para>
    /// Returns the tracker instance.
    /// </para>
    /// </summary>
    public static AsyncJobActionTracker Instance
    {
      // Lazy and without locking; meant to be used from the UI thread only.
      get { return _instance ?? (_instance = new AsyncJobActionTracker()); }
    }

    public static bool Instantiated
    {
      get { return _instance != null; }
    }

    /// <summary>
    /// <para>
    /// Abort any pending action. Waits up to three seconds for the running invokers to stop, then drops the tracker.
    /// </para>
    /// </summary>
    public static void AbortPendingAsyncActions()
    {
      if (_instance == null)
      {
        return;
      }

      _instance.AbortAsyncActions();
      // Dropped even if some invokers are still running after the wait, so later queries report
      // nothing pending.
      _instance = null;
    }

    /// <summary>
    /// <para>
    /// Returns whether any async job action is pending.
    /// </para>
    /// </summary>
    /// <param name="showMessage">Whether to show a message to the user.</param>
    /// <returns>Whether there are pending actions.</returns>
    public static bool AreAsyncActionsPending(bool showMessage = false)
    {
      // showMessage is not used here.
      return _instance != null && _instance.AreJobActionsPending();
    }

    /// <summary>
    /// <para>
    /// Whether a specific action on a single job is pending.
    /// </para>
    /// </summary>
    /// <param name="jobTag">The job tag.</param>
    /// <param name="jobAction">The action.</param>
    /// <returns>Whether the action is pending.</returns>
    public static bool IsAsyncActionPending(JobViewItemTag jobTag, AsyncJobAction jobAction = AsyncJobAction.HardRelease)
    {
      return _instance != null && _instance.IsJobActionPending(jobTag, jobAction);
    }

    /// <summary>
    /// <para>
    /// Invoke an async job action on multiple jobs.
    /// </para>
    /// </summary>
    /// <param name="jobTags">The job tags.</param>
    /// <param name="jobAction">The action to be invoked.</param>
    public static void InvokeAsyncJobAction(IEnumerable<JobViewItemTag> jobTags, AsyncJobAction jobAction = AsyncJobAction.HardRelease)
    {
      if (jobTags == null)
      {
        return;
      }

      Instance.InvokeAsyncAction(jobTags, jobAction);
    }

    bool AreJobActionsPending()
    {
      // Unlike the per-action query, this does not prune finished invokers.
      return _actionInvokers.Values.Any(actionInvokerList => actionInvokerList.Any(actionInvoker => actionInvoker.ActionStatus == AsyncJobActionStatus.Running));
    }

    bool IsJobActionPending(JobViewItemTag jobTag, AsyncJobAction jobAction)
    {
      var pendingJobIds = GetPendingJobIdsAndPruneNonpendingInvokers(jobAction);

      return pendingJobIds.Contains(jobTag.PersistableFormat);
    }

    void InvokeAsyncAction(IEnumerable<JobViewItemTag> jobTags, AsyncJobAction jobAction)
    {
      var persistableIds = new List<string>();
      var pendingJobIds = GetPendingJobIdsAndPruneNonpendingInvokers(jobAction);

      if (pendingJobIds.Any())
      {
        // Jobs already handled by a running invoker of the same action are skipped, so no job gets
        // the action twice at once.
        persistableIds.AddRange(jobTags.Where(tag => !pendingJobIds.Contains(tag.PersistableFormat))
                                       .Select(tag => tag.PersistableFormat));
      }
      else
      {
        persistableIds.AddRange(jobTags.Select(tag => tag.PersistableFormat));
      }

      StartAsyncAction(persistableIds, jobAction);
    }

    void StartAsyncAction(IList<string> persistableIds, AsyncJobAction jobAction)
    {
      if (!persistableIds.Any())
      {
        return;
      }

      AsyncJobActionInvoker actionInvoker;

      switch (jobAction)
      {
        case AsyncJobAction.HardRelease:
          actionInvoker = new AsyncJobHardReleaser();
          break;

        default:
          // Actions without an invoker type are ignored silently.
          return;
      }

      actionInvoker.StartAction(persistableIds);
      // The key always exists here, because GetPendingJobIdsAndPruneNonpendingInvokers stored a
      // list for it just before.
      _actionInvokers[jobAction].Add(actionInvoker);
    }

    void AbortAsyncActions()
    {
      // ReSharper disable once UseObjectOrCollectionInitializer
      var runningInvokerList = new List<AsyncJobActionInvoker>();

      // The status is read once per invoker, so an invoker that finishes while the loop runs is
      // not aborted.
      foreach (var runningInvoker in _actionInvokers.Values.SelectMany(invokers => invokers)
                                                   .Select(actionInvoker => new { actionInvoker, invokerStatus = actionInvoker.ActionStatus })
                                                   .Where(a => a.invokerStatus == AsyncJobActionStatus.Running)
                                                   .Select(a => a.actionInvoker))
      {
        runningInvoker.AbortAction();
        runningInvokerList.Add(runningInvoker);
      }

      var waitTime = TimeSpan.FromSeconds(3);
      var waitStart = DateTime.Now;

      // Busy-waits without sleeping for up to three seconds, until no aborted invoker still
      // reports Running.
      while (runningInvokerList.Any() && DateTime.Now - waitStart < waitTime)
      {
        runningInvokerList = runningInvokerList.Where(pendingInvoker =>
                                           pendingInvoker.ActionStatus == AsyncJobActionStatus.Running).ToList();
      }
    }

    List<string> GetPendingJobIdsAndPruneNonpendingInvokers(AsyncJobAction jobAction)
    {
      var pendingJobIds = new List<string>();
      var pruneInvokerList = new List<AsyncJobActionInvoker>();
      List<AsyncJobActionInvoker> actionInvokerList;

      if (_actionInvokers.TryGetValue(jobAction, out actionInvokerList))
      {
        foreach (var runningInvoker in actionInvokerList.Select(actionInvoker => new { actionInvoker, invokerStatus = actionInvoker.ActionStatus })
                                           .Where(a => a.invokerStatus == AsyncJobActionStatus.Running)
                                           .Select(a => a.actionInvoker))
        {
          pruneInvokerList.Add(runningInvoker);
          pendingJobIds.AddRange(runningInvoker.ActionPendingJobIds);
        }
      }

      // Always stores the list, creating the key when it is missing; StartAsyncAction relies on
      // this.
      _actionInvokers[jobAction] = pruneInvokerList;

      return pendingJobIds;
    }
  }
}
