using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Utilities.Logging;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.UI.Common
{
  internal class JobLogCacher : AsyncGetter, IJobLogCacher
  {
    #region member variables
    private JobLogCache _jobLogCache;
    private IInteractionClient _interactionClient;
    private string _watchedJobId;
    private AsyncJobLogGetter _jobLogGetter;
    #endregion

    #region Constructors

    public JobLogCacher()
    {
      _watchedJobId = string.Empty;
      _interactionClient = null;
      _jobLogCache = new JobLogCache();

      _jobLogGetter = new AsyncJobLogGetter(this);
    }

    ~JobLogCacher()
    {
      Dispose(false);
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Gets the job log cache that contains cached messages for the job being watched.
    /// </summary>
    /// <remarks>Returns null if the cacher watches an other job.</remarks>
    public IJobLogCache JobLogCache
    {
      get
      {
        IJobLogCache jobLog;
        lock (LockObject)
        {
          // Returns null unless the cache belongs to the watched job, so the UI never shows
          // another job's log.
          jobLog = _jobLogCache == null || WatchedInteractionClient == null || _jobLogCache.JobId != WatchedInteractionClient.PersistableId.ToPersistableFormat() ? null : _jobLogCache;
        }
        return jobLog;
      }
    }
    /// <summary>
    /// Gets and sets the interaction client of the job being watched.
    /// </summary>
    /// <remarks>Also resets the watched job Id.
    /// Set it to null to watch no job.</remarks>
    public IInteractionClient WatchedInteractionClient
    {
      get
      {
        IInteractionClient client;
        lock (LockObject)
        {
          client = _interactionClient;
        }
        return client;
      }
      set
      {
        lock (LockObject)
        {
          _interactionClient = value;
          // A null client leaves the id empty, which UpdateCachedLog treats as watching nothing.
          _watchedJobId = value == null ? string.Empty : value.PersistableId.ToPersistableFormat();
        }
      }
    }
    /// <summary>
    /// Gets and sets the job Id being watched.
    /// </summary>
    /// <remarks>Setting a string also resets the interaction client.</remarks>
    public string WatchedJobId
    {
      get
      {
        string jobId;
        lock (LockObject)
        {
          jobId = _watchedJobId;
        }
        return jobId;
      }
      set
      {
        lock (LockObject)
        {
          _watchedJobId = value;
          // Setting the id drops the client so GetWatchedInteractionClient resolves it again from
          // the new id.
          _interactionClient = null;
        }
      }
    }

    /// <summary>
    /// Gets the interaction client of the job through the watched job id.
    /// </summary>
    /// <param name="watchedJobId">The id of the watched job.</param>
    /// <returns>The interaction client of the job being watched.</returns>
    public IInteractionClient GetWatchedInteractionClient(out string watchedJobId)
    {
      lock (LockObject)
      {
        watchedJobId = _watchedJobId;
        // The client is resolved from the id only once; later calls reuse it until either watched
        // property is set again.
        if (_interactionClient == null && watchedJobId != string.Empty)
        {
          IPersistableId persistableId = InteractionFactory.CreateAuto().ParseId(watchedJobId);
          var clientRequirements = Requirements.CreateAuto(persistableId);
          _interactionClient = InteractionFactory.CreateAuto(clientRequirements).ResumeInteraction(persistableId);
        }
        return _interactionClient;
      }
    }

    // Invoked by the async log getter thread
    /// <summary>
    /// Gets the total number of cached messages for the specified job.
    /// </summary>
    /// <param name="jobId">The id of the job.</param>
    /// <returns>The number of cached messages.</returns>
    public int CachedLogCount(string jobId)
    {
      int logCount;

      lock (LockObject)
      {
        logCount = (_jobLogCache == null || _jobLogCache.JobId != jobId) ? -1 : _jobLogCache.LogCount;
      }
      return logCount;
    }

    // Invoked by the async log getter thread
    /// <summary>
    /// Cache log entries for the specified job.
    /// </summary>
    /// <param name="messages">The log entries to cache.</param>
    /// <param name="jobId">The id of the job.</param>
    /// <param name="append">If true, append entries to those that are already in the cache.</param>
    public void UpdateCachedLog(ReadOnlyCollection<ILogMessage> messages, string jobId, bool append = true)
    {
      lock (LockObject)
      {
        // Messages that arrive after the watched job has changed are discarded, so a slow fetch
        // cannot overwrite the new job's cache.
        if (_jobLogCache == null || _watchedJobId == string.Empty || _watchedJobId != jobId) return;

        if (append)
        {
          _jobLogCache.AppendLogMessages(messages, jobId);
        }
        else
        {
          _jobLogCache.SetLogMessages(messages, jobId);
        }
      }
    }
    #endregion

    #region Private methods

    protected override void StartPolling()
    {
      lock (LockObject)
      {
        // Null after disposal, so a restart has no effect on a disposed cacher.
        if (_jobLogGetter != null) _jobLogGetter.StartGetter();
      }
    }

    protected override void StopPolling(bool isDisposing)
    {
      lock (LockObject)
      {
        if (!isDisposing)
        {
          _jobLogGetter.StopGetter();
        }
        else
        {
          // The watched client is cleared before the log getter is disposed, so its loop sees no
          // client if it runs again.
          WatchedInteractionClient = null; // remove client now that we're done with it
          _jobLogGetter.Dispose();
          _jobLogGetter = null;
          _jobLogCache = null;
        }
      }
    }

    #endregion
  }
}
