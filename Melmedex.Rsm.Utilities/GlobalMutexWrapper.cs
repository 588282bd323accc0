using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// A global mutex wrapper
    /// </summary>
    public sealed class GlobalMutexWrapper : IMutex, IDisposable
    {
        private readonly Mutex _mutex;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalMutexWrapper" /> class.
        /// </summary>
        /// <param name="initiallyOwned">if set to <c>true</c> [initially owned].</param>
        /// <param name="name">The name.</param>
        /// <param name="wasCreated">if set to <c>true</c> [was created].</param>
        public GlobalMutexWrapper(bool initiallyOwned, string name, out bool wasCreated)
        {
            // The Everyone SID is given full control so that processes under other accounts, such
            // as a service and a user, can open the same Global\ mutex.
            var mutexSource = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var security = new MutexSecurity();
            var rule = new MutexAccessRule(mutexSource, MutexRights.FullControl, AccessControlType.Allow);
            security.AddAccessRule(rule);
            // The Global\ prefix puts the mutex name in the machine-wide namespace, shared across
            // sessions.
            _mutex = new Mutex(initiallyOwned, @"Global\" + name, out wasCreated, security);
        }

        #region IMutex Members

        /// <summary>
        /// Waits the one.
        /// </summary>
        public void WaitOne()
        {
            // An abandoned mutex is still acquired by this thread, so a warning is logged and the
            // call returns as owned.
            try { _mutex.WaitOne(); }
            catch (AbandonedMutexException ex) { LogService.Log(LogLevel.WARN, SystemMessage.Format("Mutex abandoned: {0}", ex.Message)); }
        }

        /// <summary>
        /// Waits the one.
        /// </summary>
        /// <param name="millisecondsTimeout">The milliseconds timeout.</param>
        /// <returns></returns>
        public bool WaitOne(int millisecondsTimeout)
        {
            try { return _mutex.WaitOne(millisecondsTimeout); }
            catch (AbandonedMutexException ex)
            {
                LogService.Log(LogLevel.WARN, SystemMessage.Format("Mutex abandoned: {0}", ex.Message));
                // True here means the caller now owns the mutex, even though the previous owner
                // exited without releasing it.
                return true;
            }
        }

        /// <summary>
        /// Waits the one.
        /// </summary>
        /// <param name="breakHandle">The break handle.</param>
        /// <returns></returns>
        public bool WaitOne(WaitHandle breakHandle)
        {
            return WaitOne(breakHandle, -1);
        }

        /// <summary>
        /// Waits the one.
        /// </summary>
        /// <param name="breakHandle">The break handle.</param>
        /// <param name="millisecondsTimeout">The milliseconds timeout.</param>
        /// <returns></returns>
        public bool WaitOne(WaitHandle breakHandle, int millisecondsTimeout)
        {
            int index;
            return WaitOne(new WaitHandle[] { breakHandle }, millisecondsTimeout, out index);
        }

        /// <summary>
        /// Waits the one.
        /// </summary>
        /// <param name="breakHandles">The break handles.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public bool WaitOne(WaitHandle[] breakHandles, out int index)
        {
            return WaitOne(breakHandles, -1, out index);
        }

        /// <summary>
        /// Waits the one.
        /// </summary>
        /// <param name="breakHandles">The break handles.</param>
        /// <param name="millisecondsTimeout">The milliseconds timeout.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public bool WaitOne(WaitHandle[] breakHandles, int millisecondsTimeout, out int index)
        {
            try
            {
                var manualResetEvent = new ManualResetEvent(false);
                // The event object only carries the mutex's handle so that WaitAny can wait on it
                // together with the break handles; it is never set or reset.
                manualResetEvent.SafeWaitHandle = _mutex.SafeWaitHandle;                    // transfer the Win32 handle of global mutex to the manualResetEvent

                var handles = new WaitHandle[breakHandles.Length + 1];
                handles[0] = manualResetEvent;                                              // the first one is manualResetEvent
                for (int i = 0; i < breakHandles.Length; i++)
                {
                    handles[i + 1] = breakHandles[i];                                       // append again the break handles specified
                }

                // WaitAny allows at most 64 handles, so breakHandles can hold no more than 63.
                int ret = WaitHandle.WaitAny(handles, millisecondsTimeout);
                // WaitAny does not return negative values; a timeout comes back as
                // WaitHandle.WaitTimeout (258) and is reported with that value as the index.
                if (ret == WaitHandle.WaitTimeout)
                {
                    index = WaitHandle.WaitTimeout; // the wait timed out
                    return false;
                }
                if (ret < 0)
                {
                    index = ret; // error code
                    return false;
                }
                if (ret == 0)
                {
                    // int.MinValue means the mutex was acquired and no break handle fired; the
                    // caller has to release it.
                    index = int.MinValue; // the mutex wait completed
                    return true;
                }

                index = ret - 1; // the break handle index
                return false;
            }
            catch (AbandonedMutexException ex)
            {
                LogService.Log(LogLevel.WARN, SystemMessage.Format("Mutex abandoned: {0}", ex.Message));
                index = int.MinValue; // the mutex wait completed
                return true;
            }
        }

        /// <summary>
        /// Releases the mutex.
        /// </summary>
        public void ReleaseMutex()
        {
            // This throws if the calling thread does not own the mutex; acquiring and releasing
            // must happen on the same thread.
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_mutex != null)
                {
                    _mutex.Dispose();
                }
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
