using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
  /// <summary>
  /// <para>
  /// A job action invoker is responsible for executing a certain action on a set of jobs in a background thread.
  /// It exposes the status of the action and optionally provides a progress callback method.<br/>
  /// The action thread is aborted when an abort of the action is requested.
  /// </para>
  /// </summary>
  internal class AsyncJobActionInvoker
  {
    static readonly ReadOnlyCollection<string> EmptyJobIds = new ReadOnlyCollection<string>(new List<string>());

    /// <summary>
    /// Set by the action thread after its work ends; the polling loop waits on it. It is never
    /// reset, so a second StartAction on the same invoker would see it already set.
    /// </summary>
    readonly ManualResetEvent _manualReset = new ManualResetEvent(false);

    bool _abortRequested;

    ReadOnlyCollection<string> _jobIds;

    /// <summary>
    /// Volatile because the polling thread writes it while the UI thread and the tracker read it.
    /// </summary>
    volatile AsyncJobActionStatus _status;

    /// <summary>
    /// <para>
    /// The current action status of the invoker.
    /// </para>
    /// </summary>
    public AsyncJobActionStatus ActionStatus
    {
      get { return _status; }
    }

    /// <summary>
    /// <para>
    /// Provides a readonly set of job IDs this action is currently working on, and empty collection of not running
    /// or no jobs set.
    /// </para>
    /// </summary>
    public ReadOnlyCollection<string> ActionPendingJobIds
    {
      // Job IDs are reported only while Running, so a finished, cancelled or failed invoker stops
      // blocking new actions on the same jobs.
      get { return (_status == AsyncJobActionStatus.Running && _jobIds != null) ? _jobIds : EmptyJobIds; }
    }

    /// <summary>
    /// <para>
    /// Starts the implementing job action on an async thread, allows to store a progress callback.
    /// </para>
    /// </summary>
    /// <param name="jobIds">The list of job IDs the action is based on.</param>
    /// <param name="progressCallback">The callback for the progress changed event.</param>
    public void StartAction(IList<string> jobIds, ProgressChangedEventHandler progressCallback = null)
    {
      // Copied so later changes to the caller's list do not change the reported pending IDs.
      _jobIds = new List<string>(jobIds).AsReadOnly();
      _status = AsyncJobActionStatus.Running;
      InvokeActionAsync(progressCallback, jobIds);
    }

    /// <summary>
    /// <para>
    /// Abort the current action.
    /// </para>
    /// </summary>
    public void AbortAction()
    {
      _abortRequested = true;
    }

    /// <summary>
    /// <para>
    /// To be implemented by derived classes, controls what to do with each job. Will throw exception if
    /// anything goes wrong, which is caught and traced by DoActions.
    /// </para>
    /// </summary>
    /// <param name="job">The job the action is to be executed against.</param>
    protected virtual void DoAction(Client.Core.Advanced.IInteractionClientAdvanced job)
    {
    }

    void DoActions(IEnumerable<string> jobIds)
    {
      foreach (var id in jobIds)
      {
        try
        {
          var job = JobMonitorHelper.ToInteractionClient(id) as Client.Core.Advanced.IInteractionClientAdvanced;

          if (job == null)
          {
            // A job that cannot be resumed as an advanced interaction client is traced and
            // skipped; the loop goes on with the next ID.
            throw new Client.Core.JobClientException(Utilities.Locale.SystemMessage.Format("Resuming interaction job failed."));
          }

          DoAction(job);
        }
        catch (ThreadAbortException)
        {
          // Stops the loop on thread abort instead of tracing it like an ordinary failure and
          // moving to the next job.
          return;
        }
        catch (Exception exc)
        {
          // One failing job does not stop the rest of the group.
          RsmAppHelper.TraceException(exc);
        }
      }
    }

    void InvokeActionAsync(ProgressChangedEventHandler callback, IEnumerable<string> jobs)
    {
      var worker = new BackgroundWorker
      {
        WorkerReportsProgress = true
      };

      if (callback != null)
      {
        worker.ProgressChanged += callback;
      }

      worker.DoWork += (sender, eventArg) =>
      {
        InvokeActionsAsync(worker, jobs);
      };

      worker.RunWorkerCompleted += (sender, eventArg) =>
      {
        if (eventArg.Error != null)
        {
          _status = AsyncJobActionStatus.Failed;
        }

        if (callback != null)
        {
          // ReSharper disable once UseObjectOrCollectionInitializer
          var result = new AsyncJobActionResult();

          result.Status = _status;

          // The completion is reported through the progress callback at 100 with the final status;
          // sender is null here.
          callback.Invoke(null, new ProgressChangedEventArgs(100, result));
        }

        worker.Dispose();
      };

      worker.RunWorkerAsync();
    }

    void InvokeActionsAsync(BackgroundWorker progressWorker, IEnumerable<string> jobIds)
    {
      try
      {
        // The work runs on a separate thread so the worker thread can abort it; a BackgroundWorker
        // thread cannot be aborted this way.
        var actionThread = new Thread(() =>
                                      {
                                        InvokeActions(jobIds);
                                        _manualReset.Set();
                                      });
        // Also the longest delay between an abort request and the actual thread abort.
        var pollInterval = TimeSpan.FromMilliseconds(700);

        // Set before the thread starts so the pending job IDs are visible at once.
        _status = AsyncJobActionStatus.Running;
        actionThread.Start();

        while (!_manualReset.WaitOne(pollInterval))
        {
          if (!_abortRequested)
          {
            // A heartbeat with percentage 0; listeners use it only to know the action is still
            // running.
            progressWorker.ReportProgress(0);
          }
          else
          {
            actionThread.Abort();
            // Status is set after Abort returns, so the thread may not have fully unwound yet.
            _status = AsyncJobActionStatus.Cancelled;
            return;
          }
        }

        _status = AsyncJobActionStatus.Finished;
      }
      catch (Exception exc)
      {
        _status = AsyncJobActionStatus.Failed;
        RsmAppHelper.TraceException(exc);
      }
    }

    void InvokeActions(IEnumerable<string> jobIds)
    {
      try
      {
        try
        {
          DoActions(jobIds);
        }
        catch (ThreadAbortException)
        {
          // fine, cancelled
        }
      }
      catch (ThreadAbortException)
      {
        // Clears the pending abort so the thread ends normally instead of the exception being
        // rethrown after the catch.
        Thread.ResetAbort();
      }
    }
  }
}
