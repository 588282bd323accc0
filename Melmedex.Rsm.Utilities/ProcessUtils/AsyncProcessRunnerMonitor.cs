#region using statements

using System;
using System.Threading;

#endregion  // using statements

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// This class monitors AsyncRunner for some time information.
    /// </summary>
    public abstract class AsyncProcessRunnerMonitor : IDisposable
    {
        #region General counter conversions
        /// <summary>
        /// To convert kilobytes to bytes.
        /// </summary>
        public const float KBYTE2BYTE = 1024.0f;

        /// <summary>
        /// To convert bytes to kilobytes.
        /// </summary>
        public const float BYTE2KBYTE = 1 / KBYTE2BYTE;

        /// <summary>
        /// To convert megabytes to bytes.
        /// </summary>
        public const float BYTE2MBYTE = 1 / (KBYTE2BYTE * KBYTE2BYTE);
        #endregion // General counter conversions

        #region Variables

        /// <summary>
        /// Used to keep track of the name of the monitor.
        /// </summary>
        protected string monitorName;

        /// <summary>
        /// IAsyncResult object to ensure proper completion.
        /// </summary>
        protected IAsyncResult asyncIAR;

        /// <summary>
        /// Process id of the detached Process.
        /// </summary>
        protected int processId;

        /// <summary>
        /// The underlying performance counter used to obtain the current value of
        /// the performance counter, and watch.
        /// </summary>
        protected System.Diagnostics.PerformanceCounter pc;

        /// <summary>
        /// Used to either hold the reference to our AsyncRunner or the process name, id or whatever
        /// </summary>
        protected AsyncProcessRunner apr;

        /// <summary>
        /// For valid Dispose() being called last.
        /// </summary>
        protected bool isDisposed;

        /// <summary>
        /// Variable used to enable/disable canceling of the monitor.
        /// </summary>
        private MonitorCancelation cancelFlag;

        /// <summary>
        /// Keeps track of the current state of the monitor.  Highest bit is used to determine if done
        /// i.e. if IsDone() is true, monitorState is either MonitorCancelled or MonitorFinished.
        /// </summary>
        private MonitorState monitorState;

        /// <summary>
        /// This is a reset event that is signaled when a monitor completes (work complete or canceled)
        /// and we are sleeping or polling. Needs to be serialized since it can be disposed.
        /// monitor has to instantiate the event again for a new run.
        /// </summary>
        protected AutoResetEvent runSleepEvent;

        /// <summary>
        /// This is the name to use to find the process to monitor.  For 
        /// example, the executable name.
        /// </summary>
        protected string processName;

        #endregion // Variables

        #region Methods

        /// <summary>
        /// This method contains the actual performance counter watching logic.
        /// </summary>
        /// <returns></returns>
        internal abstract MonitorState Run();

        /// <summary>
        /// Initialize most of this classes values to their initial state
        /// </summary>
        protected virtual void Initialize()
        {
            // Runs from the base constructor, before derived field initializers have any effect on
            // logic, and again from Dispose.
            monitorName = null;
            asyncIAR = null;
            // -1 marks "no process"; real process ids are never negative.
            processId = -1;
            if (pc != null)
            {
                pc.Close();
                pc = null;
            }
            apr = null;
            cancelFlag = MonitorCancelation.NotCanceled;
            monitorState = MonitorState.NotRunning;
            if (runSleepEvent != null)
            {
                // The closed event is not set to null, so code that checks it for null before
                // calling Set still sees an object and gets ObjectDisposedException; Start always
                // makes a new one.
                runSleepEvent.Close();
            }
            processName = null;
        }

        /// <summary>
        /// Constructors class with a name for itself.  This is the internal constructor used by
        /// the derived type.  You should never use this.
        /// </summary>
        /// <param name="monitorName">The name of this monitor</param>
        protected AsyncProcessRunnerMonitor(string monitorName)
        {
            // Initialize is virtual, so this base constructor runs the derived override before the
            // derived constructor body runs.
            Initialize();
            this.monitorName = monitorName;
        }

        #endregion // Logic control methods

        #region PublicMethods

        /// <summary>
        /// Public callable Start method.  Used only if you want to use this as a stand alone monitor
        /// </summary>
        /// <param name="processId">The process ID of the thread you are interested in.</param>
        /// <param name="processName">The process name you are interested in.</param>
        /// <returns>True if monitor started, false otherwise</returns>
        public bool Start(int processId, string processName)
        {
            // Without a runner, the counter lookup uses the monitor's own name as the type of
            // counter to create.
            return Start(processId, processName, monitorName);
        }

        /// <summary>
        /// Internal called method.  Used when linking to a AsyncRunner
        /// This method is over-ridden by AsyncProcessRunnerMemoryMonitor's Start
        /// method.
        /// </summary>
        /// <param name="processId">Process ID of process to watch</param>
        /// <param name="processName">Name of process to watch. Typically, name of process with extension as shown in the task manager (e.g. notepad.exe)</param>
        /// <param name="apr">The AsyncRunner instance we are attached to.</param>
        /// <returns>True if the monitor starts, false otherwise.</returns>
        internal virtual bool Start(int processId, string processName, AsyncProcessRunner apr)
        {
            // The runner is stored so a user cancel can be passed back to it when the work
            // completes.
            this.apr = apr;
            return Start(processId, processName, monitorName);
        }

        /// <summary>
        /// Internal called method. Used for attaching by name in the case of spawned process monitoring
        /// </summary>
        /// <param name="parentProcessId">Process ID of the parent process</param>
        /// <param name="childProcessName">Name of the spawned process to watch. Typically, name of process with extension as shown in the task manager (e.g. notepad.exe)</param>
        /// <param name="apr">The AsyncRunner instance we are attached to.</param>
        /// <returns>True if the monitor starts, false otherwise.</returns>
        internal virtual bool StartByAttachingToSpawnedProcess(int parentProcessId, string childProcessName, AsyncProcessRunner apr)
        {
            // This type string asks the counter library to find the child by its creating process
            // id, not to use the id directly.
            const string monitorType = "Creating Process ID";
            this.apr = apr;
            return Start(parentProcessId, childProcessName, monitorType);
        }

        /// <summary>
        /// Internal called method.  Used when linking to a AsyncRunner
        /// </summary>
        /// <param name="processId">The process ID you are interested in.</param>
        /// <param name="processName">The process name you are interested in.</param>
        /// <param name="monitorType">The type of monitor to create</param>
        /// <returns></returns>
        internal virtual bool Start(int processId, string processName, string monitorType)
        {
            try
            {
                lock (this)
                {
                    // Only Running is refused; a monitor that has finished, been canceled or
                    // failed can be started again without a Reset.
                    if (monitorState == MonitorState.Running)
                    {
                        throw new AlreadyRunningException();
                    }
                    // The state is set to Running under the lock before the slow counter lookup,
                    // so a second Start racing this one is refused.
                    monitorState = MonitorState.Running;
                    if (runSleepEvent != null)
                    {
                        runSleepEvent.Close();
                    }
                    // A fresh event each run, since Reset, Initialize and earlier runs close the
                    // previous one.
                    runSleepEvent = new AutoResetEvent(false);

                    this.processName = processName;
                    this.processId = processId;
                } // release lock

                // Create our performance counter object.
                var asyncLibrary =
                    (AsyncPerformanceCounterLibrary)AppDomain.CurrentDomain.GetData("AsyncPerformanceCounterLibrary");
                // The library is taken from the AppDomain data slot; if nothing was stored there,
                // the cast yields null and the call throws, which the catch below turns into a
                // failed start.
                pc = asyncLibrary.GetCounterByNameAndId(processId, processName, monitorType);
                if (pc == null)
                {
                    throw new NullReferenceException();
                }

                // Create our AsyncCallback to complete our asynchronus operation.
                var runWork = new asyncDelegate(Run);

                // Create our IAsyncResult by using the async callback
                asyncIAR = runWork.BeginInvoke(CompleteOperation, runWork);
                if (asyncIAR == null)
                {
                    throw new NullReferenceException();
                }
            }
            catch (AlreadyRunningException)
            {
                return false;
            }
            catch (Exception)
            {
                // Any other start failure ends in FailedMiserably; a second Start on a running
                // monitor leaves the Running state as it is.
                monitorState = MonitorState.FailedMiserably;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Completes a synchronous call.
        /// </summary>
        /// <param name="iar">The IAsyncResult used to reference the async operation.</param>
        internal void CompleteOperation(IAsyncResult iar)
        {
            lock (this)
            {
                var aDelegate = iar.AsyncState as asyncDelegate;
                // EndInvoke also rethrows any exception that escaped Run; this would fall through
                // the lock into the thread-pool callback.
                monitorState = aDelegate.EndInvoke(iar);

                asyncIAR = null;

                // Wakes threads waiting in StopAndWait or WaitUntilDone, which hold this same lock
                // while they wait.
                Monitor.Pulse(this);

                // Check for the case of a canceled AsyncRunner.
                if (cancelFlag == MonitorCancelation.CanceledByUser && apr != null)
                {
                    apr.Abort(AsyncStatusCode.CanceledByUser);
                }

            } // release lock
        }

        /// <summary>
        /// Returns the complete state of this monitor.
        /// </summary>
        /// <returns>True if this monitor is complete, false if the monitor is still running</returns>
        internal bool IsDone()
        {
            lock (this)
            {
                // Done is a bit flag shared by the finished states, so this tests that bit rather
                // than comparing against one state.
                return (((int)monitorState & (int)MonitorState.Done) == (int)MonitorState.Done);
            } // release lock
        }

        /// <summary>
        /// Resets a monitor to its initial start state.  This may be used to restart a
        /// monitor from the same state as when the monitor was created.
        /// </summary>
        /// <returns>True if able to restart, false otherwise</returns>
        public virtual bool Reset()
        {
            lock (this) // create lock
            {
                // A monitor still running, or one that never left NotRunning, cannot be reset,
                // assuming NotRunning does not carry the Done bit.
                if (!IsDone())
                {
                    return false;
                }
                asyncIAR = null;
                processId = -1;
                if (pc != null)
                {
                    pc.Dispose();
                    pc = null;
                }
                apr = null;
                cancelFlag = MonitorCancelation.NotCanceled;
                monitorState = MonitorState.NotRunning;
                if (runSleepEvent != null)
                {
                    runSleepEvent.Close();
                }

                return true;
            } // release lock
        }

        /// <summary>
        /// Stops the monitor without getting any of the stopping information.
        /// Forced to the Asynchronous operation finished state.
        /// </summary>
        public virtual void StopAndWait()
        {
            // The lock is held through the sleep, but Monitor.Wait releases it while waiting, so
            // CompleteOperation can still get in and pulse.
            lock (this)
            {
                // only do something if the ASR has means of cancel and is running
                // and only once
                if (!IsRunning())
                {
                    return;
                }

                // The cancel flag is set before the event, so Run sees the cancel once its WaitOne
                // returns.
                cancelFlag = MonitorCancelation.CanceledByUser;
                if (runSleepEvent != null)
                {
                    runSleepEvent.Set();
                }

                // give the monitor time to notice cancel condition and get out
                // from external conditions that may occur.
                Thread.Sleep(200);

                // wait for the thread to exit.
                while (!IsDone() && IsRunning())
                {
                    // The one-second timeout makes the loop check the state again even if a pulse
                    // is missed.
                    Monitor.Wait(this, 1000);
                }
            } // release lock
        }

        /// <summary>
        /// Stop method called from AsyncProcessRunner. Treatment of job canceled before monitor started has changed.
        /// </summary>
        internal void StopAndWaitFromAPR()
        {
            lock (this)
            {
                if (!IsRunning())
                {
                    return;
                }

                // CanceledByApr is told apart from a user cancel so CompleteOperation does not
                // call back into the runner's Abort.
                cancelFlag = MonitorCancelation.CanceledByApr;
                if (runSleepEvent != null)
                {
                    runSleepEvent.Set();
                }

                // give the monitor time to notice cancel condition and get out
                // from external conditions that may occur.
                Thread.Sleep(200);

                // wait for the thread to exit.
                while (!IsDone() && IsRunning())
                {
                    Monitor.Wait(this, 1000);
                }
            } // release lock
        }

        /// <summary>
        /// Returns true if the monitor is running or false if the monitor is not
        /// </summary>
        /// <returns>True if running, false otherwise</returns>
        public virtual bool IsRunning()
        {
            lock (this)
            {
                return (MonitorState.Running == monitorState);
            } // release lock
        }

        /// <summary>
        /// WaitUntilDone() causes the current thread to wait
        /// until the monitor is done
        /// </summary>
        public virtual bool WaitUntilDone()
        {
            lock (this) // create lock
            {
                // A monitor that was never started is not done and never becomes done, so this
                // waits forever.
                while (!IsDone())
                {
                    Monitor.Wait(this, 1000);
                }
            } // release lock
            return true;
        }

        /// <summary>
        /// Stops the monitor, but does not wait for it to stop to continue
        /// </summary>
        public virtual void Stop()
        {
            lock (this)
            {
                cancelFlag = MonitorCancelation.CanceledByUser;
                // The event is only signaled while running, when it is always open.
                if (runSleepEvent != null && IsRunning())
                {
                    runSleepEvent.Set();
                }
            }
        }

        /// <summary>
        /// Returns true if canceled or being canceled.  This is a non-blocking operation. Util method.
        /// </summary>
        /// <returns>True if canceled, false otherwise</returns>
        public bool BeingCancelled()
        {
            lock (this)
            {
                // Canceled is a shared bit, so both user and runner cancels count here.
                return ((cancelFlag & MonitorCancelation.Canceled) == (MonitorCancelation.Canceled));
            } // release lock
        }

        #endregion // Methods

        #region Properties

        /// <summary>
        /// Returns the AsyncProcessRunner you are monitoring IFF you had
        /// the parent set when created.
        /// </summary>
        protected AsyncProcessRunner AsyncRunner
        {
            get => apr;
        }

        /// <summary>
        /// Returns the name of this monitor.
        /// </summary>
        public string ProcessMonitorName
        {
            get { return monitorName; }
        }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Was this monitor running to completion?
        /// </summary>
        /// <returns>True if the monitor was canceled by user, false otherwise</returns>
        public bool CancelledByUser()
        {
            // A runner-driven cancel returns false here.
            if (cancelFlag == MonitorCancelation.CanceledByUser)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always call this method to get rid of your monitor.
        /// </summary>
        public virtual void Dispose()
        {
            // stop the monitor thread if it is running
            StopAndWait();

            // Blank out this object
            Initialize();

            // Set after Initialize; Initialize does not clear this flag, so a disposed monitor
            // stays marked as disposed.
            isDisposed = true;

        }

        #endregion // Methods

        // Here is the delegate used for async operations.
        protected delegate MonitorState asyncDelegate();
    } // AsyncMonitor class
}
