/*
 * Base class for the background pollers. StartGetter clears this instance's stop flag and then
 * calls the StartPolling hook, while StopGetter sets the flag and then calls StopPolling. Dispose
 * runs StopGetter once, and derived threads end their loops by checking StopThreadRequested.
 */
using System;

namespace Melmedex.Rsm.UI.Common
{
  internal class AsyncGetter : IDisposable
  {
    public static bool Exiting { get; set; }

    static AsyncGetter()
    {
      Exiting = false;
    }

    protected object LockObject
    {
      get { return _lock; }
    }

    public bool StopThreadRequested
    {
      // Also true while the shared static Exiting is set, so one assignment raises the stop flag
      // on every instance at once.
      get { return _stopThread || Exiting; }
    }

    public void StartGetter()
    {
      _stopThread = false;

      StartPolling();
    }

    public void StopGetter(bool isDisposing = false)
    {
      _stopThread = true;

      StopPolling(isDisposing);
    }

    protected virtual void StartPolling()
    {
      // Do nothing
    }

    protected virtual void StopPolling(bool isDisposing)
    {
      // Do nothing
    }

    #region IDisposable

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (_disposed) return;

      StopGetter(disposing);

      _disposed = true;
    }

    #endregion

    private readonly object _lock = new object();

    private volatile bool _stopThread;
    private bool _disposed;
  }
}
