using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Utilities.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace Melmedex.Rsm.UI.Common
{
  /// <summary>
  /// This local class is a service for getting logs of jobs in the background.
  /// </summary>
  internal class AsyncJobLogGetter : AsyncGetter
  {
    public static int LogQueryTimeout { get; private set; }

    private readonly IJobLogCacher _jobLogCacher;
    private Thread _asyncGetLogThread;

    #region static methods

    static AsyncJobLogGetter()
    {
      LogQueryTimeout = 500;
    }
    #endregion

    #region Constructor

    public AsyncJobLogGetter(IJobLogCacher jobLogCacher)
    {
      // initialize members
      _jobLogCacher = jobLogCacher;
      // The thread starts at construction, so a getter polls without StartGetter being called.
      StartGetLogThread();
    }

    ~AsyncJobLogGetter()
    {
      Dispose(false);
    }
    #endregion

    #region private methods
    protected override void StartPolling()
    {
      lock (LockObject)
      {
        if (_asyncGetLogThread == null) StartGetLogThread();
      }
    }

    protected override void StopPolling(bool isDisposing)
    {
      // A plain stop only sets the flag and the loop exits by itself; the thread is aborted only
      // while disposing.
      if (!isDisposing) return;

      lock (LockObject)
      {
        if (_asyncGetLogThread != null)
        {
          _asyncGetLogThread.Abort();
          _asyncGetLogThread = null;
        }
      }
    }

    private void StartGetLogThread()
    {
      _asyncGetLogThread = new Thread(GetLog)
      {
        Name = string.Format("Native AsyncLogGetter Thread"),
      };
      _asyncGetLogThread.Start(this);
    }

    private static void GetLog(object owner)
    {
      var logGetter = owner as AsyncJobLogGetter;
      if (logGetter == null) return;

      // With LogQueryTimeout at 500 this is 500/3*24 = 166*24 = 3984 ms; integer division runs
      // first, so the factor order changes the result.
      int logWaitInterval = LogQueryTimeout/3*24;
      string jobId = null;

      ILogAccessClientAdvanced runtimeLogAccessClient = null;
      GetLogResultState getLogResultState = null;

      try
      {
        while (true) // loop as long as the user interface is opened
        {
          // stop if needed
          if (logGetter.StopThreadRequested)
          {
            // Ready to quit
            logGetter._asyncGetLogThread = null;
            return;
          }

          // find the log access client of the job being watched
          // reset it if no job is watched to force starting the log retrieval from the beginning
          IInteractionClient interactionClient = logGetter._jobLogCacher.WatchedInteractionClient;
          ILogAccessClientAdvanced logAccessClient = interactionClient as ILogAccessClientAdvanced;
          // Only a change of watched client resets the read state, so polling the same job keeps
          // reading forward from where the last call stopped.
          if (!ReferenceEquals(runtimeLogAccessClient, logAccessClient))
          {
            runtimeLogAccessClient = logAccessClient;
            if (runtimeLogAccessClient != null)
            {
              getLogResultState = GetLogResultState.FromBeginning();
              jobId = interactionClient.PersistableId.ToPersistableFormat();
            }
          }

          // find new messages since last time
          if (runtimeLogAccessClient != null)
          {
            try
            {
              var append = true;
              // check missing log counts, for whatever reason it may be
              int cachedLogCount = logGetter._jobLogCacher.CachedLogCount(jobId);
              // A count of -1 means the cache holds another job or was dropped; the whole log is
              // then reloaded and replaces the cache instead of appending.
              if (cachedLogCount <= 0)
              {
                // start getting the whole log
                getLogResultState = GetLogResultState.FromBeginning();
                append = false;
              }

              var result = runtimeLogAccessClient.GetLog(getLogResultState);

              ReadOnlyCollection<ILogMessageAdvanced> messages = result.Messages;
              // The returned state must be kept for the next call, otherwise every poll would
              // return the same messages again.
              getLogResultState = result.State;

              // cache messages
              if (messages != null && messages.Count > 0)
              {
                // Each message is unwrapped through RealObject; an entry that is not an
                // ILogMessage becomes null in the cached list.
                ReadOnlyCollection<ILogMessage> mess = messages.Select(msg => msg.RealObject as ILogMessage).ToList().AsReadOnly();
                logGetter._jobLogCacher.UpdateCachedLog(mess, jobId, append);
              }
            }
            catch (Exception e)
            {
              Console.WriteLine(e.Message);
              Console.WriteLine(e.StackTrace);
            }
          }

          // wait a bit before trying again
          Thread.Sleep(logWaitInterval); // wait to allow new messages to become available..
        }
      }
      catch (ThreadAbortException)
      {
        // thread was aborted externally
        // do nothing..
      }
    }
    #endregion
  }
}
