using System;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
  /// <summary>
  /// <para>
  /// A singleton for watching job log messages within the job monitor, it provides access to job log messages also
  /// implementing IJobLogCacher to access it from RSM UI Host.
  /// </para>
  /// </summary>
  internal class AsyncJobWatcher : IJobLogCacher
  {
    private static AsyncJobWatcher _jobWatcher;

    enum JobWatcherMode
    {
      None,
      Full,
      NoJobLog
    }

    volatile string _dispatcher;
    ViewedJobId _jobId = ViewedJobId.Empty;
    ViewedJobId _fullLogCached = ViewedJobId.Empty;

    readonly JobWatcherMode _mode;
    readonly JobLogCache _logCache;

    /// <summary>
    /// The log cache is used.
    /// </summary>
    public IJobLogCache JobLogCache
    {
      get { return LogCache; }
    }

    /// <summary>
    /// Always null, setting it has no effect.
    /// </summary>
    public IInteractionClient WatchedInteractionClient
    {
      get { return null; }
      set { }
    }

    /// <summary>
    /// Watched Job Id is computed, not stored.
    /// </summary>
    public string WatchedJobId
    {
      get { return _jobId.ToPersistableFormat(); }
      set { }
    }

    /// <summary>
    /// Resumes the interaction client of the watched job.
    /// </summary>
    /// <param name="watchedJobId">Receives the watched job ID.</param>
    /// <returns>The resumed client, or null if no job is watched.</returns>
    public IInteractionClient GetWatchedInteractionClient(out string watchedJobId)
    {
      watchedJobId = WatchedJobId;

      // An empty persistable ID means no job is watched.
      if (watchedJobId == String.Empty)
      {
        return null;
      }

      IPersistableId jobId = InteractionFactory.CreateAuto().ParseId(watchedJobId);
      IClientRequirements requirements = Requirements.CreateAuto(jobId);
      return InteractionFactory.CreateAuto(requirements).ResumeInteraction(jobId);
    }

    /// <summary>
    /// Provides the number of cached log messages for a certain job ID.
    /// </summary>
    /// <param name="jobId">The job ID.</param>
    /// <returns>The number of log messages cached for it, or -1.</returns>
    public int CachedLogCount(string jobId)
    {
      // Checked before the lock, and the cache's own job ID is checked again inside it, because
      // the watched job can change at any time.
      if (_jobId.ToPersistableFormat() == jobId)
      {
        lock (_logCache)
        {
          if (_logCache.JobId == jobId)
          {
            return _logCache.LogCount;
          }
        }
      }

      return -1;
    }

    /// <summary>
    /// Manages caching of log messages.
    /// </summary>
    /// <param name="messages">The log messages to cache to.</param>
    /// <param name="jobId">The job ID.</param>
    /// <param name="append">Whether to append or set the content in the cache.</param>
    public void UpdateCachedLog(ReadOnlyCollection<ILogMessage> messages, string jobId, bool append = true)
    {
      var thisJobId = WatchedJobId;

      // Only the watched job's log is cached; messages for any other job are dropped.
      if (thisJobId == String.Empty || thisJobId != jobId)
      {
        return;
      }

      if (append)
      {
        // _logCache is null in every mode except Full, so these calls need Full mode.
        _logCache.AppendLogMessages(messages, jobId);
      }
      else
      {
        _logCache.SetLogMessages(messages, jobId);
      }
    }

    AsyncJobWatcher(JobWatcherMode watchingMode = JobWatcherMode.Full)
    {
      _mode = watchingMode;
      // Starts on the native destination until WatchingDispatcher is set.
      _dispatcher = JobViewHelper.NativeDestination;

      if (_mode == JobWatcherMode.Full)
      {
        _logCache = new JobLogCache();
      }
    }

    static AsyncJobWatcher()
    {
      Initialize();
    }

    /// <summary>
    /// <para>
    /// There are three modes - no job log at all, full job log at cost of UI performance and preserving UI
    /// performance at cost of need to refresh.
    /// </para>
    /// </summary>
    public static void Initialize()
    {
      if (_jobWatcher != null)
      {
        return;
      }

      var mode = JobWatcherMode.Full;
      // Unset or empty gives Full; "0" turns off only the job log; any other value turns off
      // watching.
      var adminMode = Environment.GetEnvironmentVariable("RSM_ADMIN_OLDREFRESH");

      if (!String.IsNullOrEmpty(adminMode))
      {
        mode = adminMode.Equals("0") ? JobWatcherMode.NoJobLog : JobWatcherMode.None;
      }

      _jobWatcher = new AsyncJobWatcher(mode);
    }

    public static IJobLogCacher JobLogCacher { get { return _jobWatcher; } }
    /// <summary>
    /// Throws if Initialize was never reached, although the static constructor already calls it.
    /// </summary>
    public static bool IsWatching { get { return _jobWatcher._mode != JobWatcherMode.None; } }

    public static string WatchingDispatcher
    {
      get { return _jobWatcher._dispatcher; }

      set
      {
        if (_jobWatcher._dispatcher != value)
        {
          _jobWatcher._dispatcher = value;
          // A job ID only makes sense for its dispatcher, so changing the dispatcher clears the
          // watched job.
          _jobWatcher._jobId = ViewedJobId.Empty;
        }
      }
    }

    /// <summary>
    /// The watched job ID, set without validation.
    /// </summary>
    public static ViewedJobId WatchingJobId
    {
      get { return _jobWatcher._jobId; }
      set { _jobWatcher._jobId = value; }
    }

    /// <summary>
    /// Checks whether the job ID is being watched with the full job log.
    /// </summary>
    /// <param name="jobId">The job ID to check for.</param>
    /// <returns>Whether it is watched.</returns>
    public static bool IsWatchingJobId(ViewedJobId jobId)
    {
      // True only in Full mode, because only that mode has a log cache.
      return (_jobWatcher._mode == JobWatcherMode.Full) && (jobId == _jobWatcher._jobId);
    }

    public static bool HasFullLogCached(ViewedJobId jobId)
    {
      return _jobWatcher._fullLogCached == jobId;
    }

    public static int CachedLogCount(ViewedJobId jobId)
    {
      if (_jobWatcher._jobId == jobId)
      {
        // Throws when the cache is null (any mode except Full) and this job is the watched one.
        lock (_jobWatcher._logCache)
        {
          if (_jobWatcher._logCache.JobId == jobId.ToPersistableFormat())
          {
            return _jobWatcher._logCache.LogCount;
          }
        }
      }

      return -1;
    }

    public static void UpdateCachedLog(ReadOnlyCollection<ILogMessage> messages, ViewedJobId jobId, int currentCount, bool fullLog = false)
    {
      if (_jobWatcher._jobId == jobId)
      {
        // Only a call with fullLog true marks the log as complete; any partial update clears the
        // mark.
        _jobWatcher._fullLogCached = fullLog ? jobId : ViewedJobId.Empty;
        _jobWatcher._logCache.SetLogMessages(messages, jobId, currentCount);
      }
    }

    public static void AppendCachedLog(ReadOnlyCollection<ILogMessage> messages, ViewedJobId jobId, int currentCount, bool fullLog = false)
    {
      if (_jobWatcher._jobId == jobId)
      {
        _jobWatcher._fullLogCached = fullLog ? jobId : ViewedJobId.Empty;
        _jobWatcher._logCache.AppendLogMessages(messages, jobId, currentCount);
      }
    }

    public static IJobLogCache LogCache
    {
      get { return _jobWatcher._logCache; }
    }
  }
}
