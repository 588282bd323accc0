/*
 * Polls the statuses of a set of jobs on a background thread and adds this to the log caching
 * inherited from JobLogCacher. Callers add, remove and read entries in _watchedJobs under
 * LockObject. In each cycle the thread copies the ids whose cached status needs a refresh, queries
 * them in one batch and writes the results back under the lock. Once StopThreadRequested is true,
 * the public methods do nothing and GetJobStatus returns null.
 */
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Melmedex.Rsm.UI.Common
{
  internal class AsyncJobStatusGetter : JobLogCacher
  {
    #region Fields
    private readonly Dictionary<string, CachedInteractionClient> _watchedJobs = new Dictionary<string, CachedInteractionClient>();
    private Thread _asyncStatusGetterThread;

    public IConfigurationServices ConfigurationServices { get; private set; }

    #endregion

    #region Constructor

    public AsyncJobStatusGetter(IInteractionClient interactionClient = null)
      : base()
    {
      if (interactionClient != null)
      {
        // Services are created from the given job's persistable id, and that job is put on the
        // watch list straight away.
        ConfigurationServices = Melmedex.Rsm.Client.Core.ConfigurationServices.CreateAuto(interactionClient.PersistableId);
        AddJob(interactionClient);
      }
      else
      {
        RsmClientRequirements clientRequirements = RequirementsAdvanced.CreateNative(); // local machine services
        ConfigurationServices = Melmedex.Rsm.Client.Core.ConfigurationServices.CreateAuto(clientRequirements);
      }
      // The polling thread starts here, so statuses are queried without any call to StartGetter.
      StartGetStatusesThread();
    }

    ~AsyncJobStatusGetter()
    {
      Dispose(false);
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Add a job to the watch list.
    /// </summary>
    /// <param name="interactionClient">The interaction client of the job to add.</param>
    public void AddJob(IInteractionClient interactionClient)
    {
      lock (LockObject)
      {
        if (StopThreadRequested || interactionClient == null) return;

        // Adding a job that is already watched replaces its entry with one whose status is null,
        // so the next cycle queries it again.
        _watchedJobs[interactionClient.PersistableId.ToPersistableFormat()] = new CachedInteractionClient(interactionClient);
      }
    }

    /// <summary>
    /// Remove a job from the watch list.
    /// Also stops watching the job's log if it is the watched job.
    /// </summary>
    /// <param name="interactionClient">The interaction client of the job to remove.</param>
    public void RemoveJob(IInteractionClient interactionClient)
    {
      lock (LockObject)
      {
        if (StopThreadRequested || interactionClient == null) return;

        string jobId = interactionClient.PersistableId.ToPersistableFormat();
        // If the removed job is the one whose log is watched, the watch is cleared so the log
        // thread stops fetching for it.
        if (WatchedInteractionClient != null && WatchedInteractionClient.PersistableId.ToPersistableFormat() == jobId)
        {
          WatchedInteractionClient = null;
        }
        if (_watchedJobs.ContainsKey(jobId))
        {
          _watchedJobs.Remove(jobId);
        }
      }
    }

    /// <summary>
    /// Clear the watch list.
    /// </summary>
    public void ClearJobs()
    {
      lock (LockObject)
      {
        if (StopThreadRequested) return;

        WatchedInteractionClient = null;
        _watchedJobs.Clear();
      }
    }

    /// <summary>
    /// Gets the last known status of the job being watched.
    /// </summary>
    /// <param name="jobId">The id of the job.</param>
    /// <returns>The last known status of the job.</returns>
    /// <remarks>
    /// Returns null for jobs which are not being watched.
    /// </remarks>
    public IJobStatusAdvanced GetJobStatus(string jobId)
    {
      lock (LockObject)
      {
        // The lookup happens under the lock because the polling thread replaces statuses in
        // UpdateJobStatuses.
        return StopThreadRequested || !_watchedJobs.ContainsKey(jobId) ? null : _watchedJobs[jobId].Status;
      }
    }
    #endregion

    #region Private methods

    protected override void StartPolling()
    {
      lock (LockObject)
      {
        if (_asyncStatusGetterThread == null) StartGetStatusesThread();
      }
    }

    protected override void StopPolling(bool isDisposing)
    {
      lock (LockObject)
      {
        // The base call also stops or disposes the inherited log getter, so both threads follow
        // the same stop request.
        base.StopPolling(isDisposing);

        // A plain stop leaves the thread to see StopThreadRequested and exit by itself. Only
        // disposal aborts it.
        if (!isDisposing) return;

        if (_asyncStatusGetterThread != null)
        {
          _asyncStatusGetterThread.Abort();
          _asyncStatusGetterThread = null;
        }
      }
    }

    private void StartGetStatusesThread()
    {
      _asyncStatusGetterThread = new Thread(GetStatuses)
      {
        Name = string.Format("Native AsyncStatusGetter Thread"),
      };
      _asyncStatusGetterThread.Start(this);
    }

    private List<string> GetJobsForUpdate()
    {
      List<string> jobsForUpdate;
      lock (LockObject)
      {
        // The keys are copied under the lock so the slow query can then run without holding it.
        // The result is null once stopping.
        jobsForUpdate = (StopThreadRequested)
            ? null : new List<string>(_watchedJobs.Where(job => job.Value.IsStatusUpdateNeeded()).Select(job => job.Key));
      }
      return jobsForUpdate;
    }

    private void UpdateJobStatuses(IEnumerable<Tuple<IPersistableId, IJobStatus>> jobStatuses)
    {
      lock (LockObject)
      {
        if (StopThreadRequested) return;

        foreach (var jobStatusPair in jobStatuses)
        {
          // Each result is matched to its entry through its id's persistable string.
          // UpdateJobStatus also stamps the current time.
          _watchedJobs[jobStatusPair.Item1.ToPersistableFormat()].UpdateJobStatus(jobStatusPair.Item2 as IJobStatusAdvanced);
        }
      }
    }

    private static void GetStatuses(object owner)
    {
      var statusGetter = owner as AsyncJobStatusGetter;
      if (statusGetter == null) return;

      // Query job statuses
      int statGetWaitInterval = AsyncJobLogGetter.LogQueryTimeout/3*16;
      // Cycles are spaced by statGetWaitInterval, which uses integer division: 500/3 is 166, and
      // 166*16 gives 2656 ms.
      try
      {
        while (true)
        {
          // stop if needed
          if (statusGetter.StopThreadRequested)
          {
            // Ready to quit
            statusGetter._asyncStatusGetterThread = null;
            // Clearing the field lets a later StartPolling create a new thread.
            return;
          }

          try
          {
            // A failed query is written to the console and the loop goes on, so one bad cycle does
            // not end polling.
            UpdateCachedJobStatuses(statusGetter, statusGetter.GetJobsForUpdate());
          }
          catch (Exception e)
          {
            Console.WriteLine(e.Message);
            Console.WriteLine(e.StackTrace);
          }

          // wait a bit before trying again
          Thread.Sleep(statGetWaitInterval);
        }
      }
      catch (ThreadAbortException)
      {
        // thread was aborted externally
        // do nothing..
      }
    }

    private static void UpdateCachedJobStatuses(AsyncJobStatusGetter statusGetter, List<string> jobsForUpdate)
    {
      // No query is made when stopping (null) or when no job needs an update.
      if (jobsForUpdate == null || !jobsForUpdate.Any()) return;

      // One batched query covers all the collected ids. WaitForCompletion blocks only this polling
      // thread, and the result is disposed afterwards.
      using (IQueryStatusesAsyncResult result = statusGetter.ConfigurationServices.QueryStatusesAsync(jobsForUpdate, true))
      {
        statusGetter.UpdateJobStatuses(result.WaitForCompletion());
      }
    }

    #endregion
  }
}
