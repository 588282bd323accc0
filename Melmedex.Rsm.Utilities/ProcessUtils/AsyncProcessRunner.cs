#region using statements

using System;
using System.Diagnostics;
using System.Threading;
using System.Security.Permissions;
using System.Collections.Generic;

using Melmedex.Utilities;
using System.Security;
using System.Xml.Schema;
using System.Xml.Linq;

#endregion  // using statements

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// This is an improved way to run processes asynchronously.  Provides rich
    /// output with exit status notification via a AsyncStatusCode object.
    /// </summary>
    [SecuritySafeCritical]
    public class AsyncProcessRunner : AsyncOperation, IDisposable
    {
        #region Attributes

        #region Delegate
        /// <summary>
        /// Both readers are started through BeginInvoke, so each runs on a thread-pool thread and
        /// is later finished with EndInvoke against its stored IAsyncResult.
        /// </summary>
        private delegate void ReadStandardErrDelegate();
        private delegate void ReadStandardOutDelegate();
        #endregion  // Delegate

        /// <summary>
        /// Kept after StartMonitors so WaitUntilDone can call EndInvoke on the same delegate
        /// instance that began the read.
        /// </summary>
        private ReadStandardErrDelegate readStdErr;
        private ReadStandardOutDelegate readStdOut;

        #endregion // Attributes

        #region Events

        /// <summary>
        /// Event that occurs when a standard out message is received.
        /// </summary>
        [method: SecurityCritical]
        public event EventHandler<STDIOEventArgs> OnReceivedStdOutMessage;

        /// <summary>
        /// Event that occurs when a standard error message is received.
        /// </summary>
        [method: SecurityCritical]
        public event EventHandler<STDIOEventArgs> OnReceivedStdErrMessage;

        #endregion // Events

        #region Properties
        /// <summary>
        /// Used to control canceling rate polling.
        /// 
        /// Typical Values :
        /// 
        /// 10 milliseconds - if a job needs to be canceled immediately
        /// 500 milliseconds - default value
        /// 1000 milliseconds - if CPU utilization needs to be optimized
        /// 
        /// Example value : TimeSpan PollingInterval = new System.TimeSpan(0, 0, 0, 1, 0);
        /// is equal to a polling rate of 1000 milliseconds or 1 second
        /// </summary>
        public TimeSpan pollingRate;

        /// <summary>
        /// Used to keep the underlying process type.
        /// </summary>
        private IProcess processInterface = null;

        /// <summary>
        /// Used for passing abort information.
        /// </summary>
        private AsyncStatusCode userAbortStatusCode;

        /// <summary>
        /// Returns the current state of this job.
        /// </summary>
        public AsyncStatusCode Status
        {
            [SecurityCritical]
            get
            {
                // Locking on this ties the status read to Abort, which sets the cancel flag and
                // the abort code under the same lock, so both are seen together.
                lock (this)
                {
                    // A running job always reports Running, even when a cancel has been requested
                    // but not yet carried out.
                    if (isRunning)
                    {
                        return AsyncStatusCode.Running;
                    }
                    // A cancel outranks completion but not failure: a failed run that was also
                    // canceled falls through to FailedMiserably.
                    if ((canceled == true || cancelAcknowledged == true) && failed == false)
                    {
                        // The code given to Abort wins over the generic CanceledByUser; Unknown
                        // here means no specific code was supplied.
                        if (userAbortStatusCode != AsyncStatusCode.Unknown)
                        {
                            return userAbortStatusCode;
                        }
                        return AsyncStatusCode.CanceledByUser;
                    }
                    if ((cancelAcknowledged == false) && (complete == true) && (failed == false))
                    {
                        return AsyncStatusCode.FinishedSuccessfully;
                    }
                    if ((complete == true) && (failed == true))
                    {
                        return AsyncStatusCode.FailedMiserably;
                    }
                    if ((complete == false) && (failed == false) && (isRunning == false))
                    {
                        return AsyncStatusCode.NotRunning;
                    }
                    // Reached only by combinations the checks above do not cover, such as a
                    // failure before completion; it then reports the stored abort code, which is
                    // Unknown unless Abort was called.
                    return userAbortStatusCode;
                }
            }
        }

        /// <summary>
        /// Used to keep the process name
        /// </summary>
        private string processName;

        /// <summary>
        /// Used to keep the process id.
        /// </summary>
        private int processID;

        /// <summary>
        /// Used to keep the process command.
        /// </summary>
        private string processCommand;

        /// <summary>
        /// Return the process interface
        /// </summary>
        public IProcess Process
        {
            [SecurityCritical]
            get { return processInterface; }

        }

        #endregion // Properties

        #region Private variable used by the two standard IO threads.

        /// <summary>
        /// Handle to the asynchronous result object returned from StandardOutput
        /// </summary>
        private IAsyncResult iarStdOut;

        /// <summary>
        /// Handle to the asynchronous result object returned from StandardError
        /// </summary>
        private IAsyncResult iarStdErr;

        #endregion // Private variable used by the two standard IO threads.

        #region Variables for monitor thread management
        /// <summary>
        /// Monitors attached to the process are stored in this dictionary, keyed by monitor name.
        /// </summary>
        private Dictionary<string, AsyncProcessRunnerMonitor> monitors;
        #endregion // Variables for monitor thread management

        #region Constructor
        /// <summary>
        /// Basic constructor sets all our variables to an initial value
        /// </summary>
        public AsyncProcessRunner()
        {
            // Initialize calls Reset before the monitor dictionary exists, so the base Reset must
            // not return true on a new object; if it did, the monitor loop would run over a null
            // dictionary.
            Initialize();
        }

        /// <summary>
        /// Basic constructor sets all our variables to an initial value
        /// </summary>
        public AsyncProcessRunner(IProcess processInterface) : this()
        {

            // The process given here is stored but its name, id and command are not copied;
            // AttachProcess is the only place that fills those, and monitors are started with
            // them.
            this.processInterface = processInterface;

        }

        #endregion // Constructor

        #region Logic control methods

        /// <summary>
        /// IsDone returns whether the work is complete or not.
        /// </summary>
        [SecuritySafeCritical]
        public override bool IsDone()
        {
            // Adds nothing to the base check; kept as an override point.
            if (base.IsDone())
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Reset all our flags to their initial values.  Basically initializes 
        /// the object to its initial state.  Returns false if the monitors cannot
        /// reset themselves.
        /// </summary>
        [SecurityCritical]
        public override bool Reset()
        {
            if (!base.Reset())
            {
                return false;
            }

            bool returnValue = true;

            // Stops at the first monitor still running, so monitors listed after it are left
            // unreset and the whole call returns false.
            foreach (AsyncProcessRunnerMonitor monitor in monitors.Values)
            {
                if (monitor.IsRunning())
                {
                    returnValue = false;
                    break;
                }

                monitor.Reset();
            }

            return returnValue;
        }

        /// <summary>
        /// Used to abort the job you are monitoring.
        /// </summary>
        /// <param name="userAbortStatusCode">The status code from the AsyncMonitorStatusCodes to indicate meaning of the abort.</param>
        public void Abort(AsyncStatusCode userAbortStatusCode)
        {
            // Only the first abort counts; later calls cannot replace the status code the first
            // one recorded.
            lock (this)
            {
                if (!canceled)
                {
                    canceled = true;
                    this.userAbortStatusCode = userAbortStatusCode;
                }
            }
        }

        /// <summary>
        /// Used to add monitors of performance counters/logfile modification date to the framework.
        /// </summary>
        /// <param name="asyncMonitor">The process monitor to add to this process.</param>
        /// <returns>True if the monitor was successfully added, false if it was already added</returns>
        public bool AddMonitor(AsyncProcessRunnerMonitor asyncMonitor)
        {
            // Monitors are keyed by name, so two different monitors with the same name cannot both
            // be attached; the second is refused.
            if (monitors.ContainsKey(asyncMonitor.ProcessMonitorName))
            {
                return false;
            }
            monitors.Add(asyncMonitor.ProcessMonitorName, asyncMonitor);
            return true;
        }

        /// <summary>
        /// Removes a monitor from this process.
        /// </summary>
        /// <param name="asyncMonitor">The monitor to remove from this process.</param>
        /// <returns>True if the monitor was successfully removed, false if it was not already added</returns>
        public bool RemoveMonitor(AsyncProcessRunnerMonitor asyncMonitor)
        {
            AsyncProcessRunnerMonitor removeMonitor;
            // Removal goes by name only, so any attached monitor with the same name is removed,
            // not just this instance.
            if (!monitors.TryGetValue(asyncMonitor.ProcessMonitorName, out removeMonitor) || removeMonitor == null)
            {
                return false;
            }
            monitors.Remove(asyncMonitor.ProcessMonitorName);
            return true;
        }

        #endregion // Methods
        #region Standard IO threads and a method to set up the AsyncProcessRunner

        /// <summary>
        /// Read the standard output stream.  During the call, 
        /// application raises OnReceivedStdOutMessage event for every message
        /// </summary>
        [SecuritySafeCritical]
        private void ReadStandardOut()
        {
            // there has to be a registered handler for the delegate to be run
            if (OnReceivedStdOutMessage == null)
            {
                // With no handler the stream is never read. If the child writes a lot to a
                // redirected stream nobody drains, it can block once the pipe buffer fills.
                return;
            }

            // Raised priority lets output be drained promptly while the child is producing it.
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            try
            {
                string s = null;
                // ReadLine returns null at end of stream, which happens when the child closes its
                // output or exits.
                while ((s = processInterface.StandardOutput.ReadLine()) != null)
                {
                    // Handlers run on the reader thread, one line at a time, and a slow handler
                    // delays reading the next line.
                    OnReceivedStdOutMessage(this, new STDIOEventArgs(processInterface.Command, s));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }


        /// <summary>
        /// Read the standard error stream. During the call, 
        /// application raises OnReceivedStdErrMessage event for every message
        /// </summary>
        [SecuritySafeCritical]
        private void ReadStandardErr()
        {
            // As with standard out, stderr is not drained when no handler is registered at the
            // time the reader starts.
            if (OnReceivedStdErrMessage == null)
            {
                return;
            }

            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            try
            {
                string s = null;
                while ((s = processInterface.StandardError.ReadLine()) != null)
                {
                    OnReceivedStdErrMessage(this, new STDIOEventArgs(processInterface.Command, s));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Initializes the object to a runnable state and sets the thread.
        /// </summary>
        [SecuritySafeCritical]
        public void AttachProcess(IProcess processInterface)
        {
            if (processInterface == null)
            {
                // Throws NullReferenceException rather than ArgumentNullException; callers
                // catching by type need to know this.
                throw new NullReferenceException("AttachProcess called with Null reference");
            }
            // The process cannot be swapped while DoWork may still be polling it.
            if (isRunning)
            {
                throw new InvalidOperationException("ERROR: AttachProcess() called while process is still running");
            }

            this.processInterface = processInterface;
            // Name and id are captured now and used by StartMonitors as the fallback target when
            // no spawned child process is known.
            processName = processInterface.ProcessName;
            processID = processInterface.Id;
            processCommand = processInterface.Command;
            // The result is discarded, so this call has no effect on state.
            IsDevelopmentFunctionalityEnabled();
        }

        /// <summary>
        /// Initialize all our parameters to safe, no job running state.
        /// </summary>
        private void Initialize()
        {
            // Variables have already been initialized on object type initialization,
            // Just reinitialize a few things to have a clean state.
            Reset();
            // Created after Reset, so any monitor loop in Reset must not depend on this dictionary
            // during construction.
            monitors = new Dictionary<string, AsyncProcessRunnerMonitor>();
            // Handlers can only be cleared this way from inside the class; outside code can only
            // add or remove them.
            OnReceivedStdOutMessage = null;
            OnReceivedStdErrMessage = null;

            // Just to be sure.
            processInterface = null;
            processID = 0;
            processName = null;
            iarStdOut = null;
            iarStdErr = null;
            // Unknown is the "no abort code" marker that the Status getter checks for.
            userAbortStatusCode = AsyncStatusCode.Unknown;
        }

        /// <summary>
        /// Starts the two standard IO threads and the monitors watching the process
        /// </summary>
        [SecuritySafeCritical]
        private void StartMonitors()
        {
            // Both readers start before the monitors so output begins draining at once, even if a
            // monitor blocks while starting.
            readStdOut = ReadStandardOut;
            readStdErr = ReadStandardErr;

            iarStdOut = readStdOut.BeginInvoke(null, null);
            iarStdErr = readStdErr.BeginInvoke(null, null);

            // When the process reports a spawned child with a positive id, the monitors watch that
            // child instead of the launcher process.
            string spawnedProcessName = processInterface.SpawnedProcessName;
            int spawnedProcessId = processInterface.SpawnedProcessId;
            try
            {
                // An InvalidOperationException from one monitor ends the loop, so the monitors
                // after it are not started.
                foreach (AsyncProcessRunnerMonitor monitor in monitors.Values)
                {
                    if (spawnedProcessName != null && spawnedProcessId > 0)
                    {
                        monitor.Start(spawnedProcessId, spawnedProcessName, this);
                    }
                    else
                    {
                        monitor.Start(processID, processName, this);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Don't do anything here, some of the monitors may have finished already
            }
        }

        /// <summary>
        /// Force a dispose on this class.
        /// </summary>
        public void Dispose()
        {
            // The result is discarded, so this call has no effect.
            IsDevelopmentFunctionalityEnabled();
            // Dispose holds the lock while it waits for threads. A monitor callback or the Status
            // getter on another thread that needs the same lock will block until Dispose returns.
            lock (this)
            {
                if (isRunning)
                {
                    // A running job is canceled first, so the reader and monitor waits that follow
                    // can end.
                    CancelAndWait();
                }
                // A timeout of -1 ms means wait without limit for both reader threads.
                StopAllAndWaitForThreadsToFinish(TimeSpan.FromMilliseconds(-1));

                // Dispose all the monitors we own
                foreach (AsyncProcessRunnerMonitor monitor in monitors.Values)
                {
                    // Monitors attached to this runner are treated as owned by it and are disposed
                    // here, so they cannot be reused afterwards.
                    monitor.Dispose();
                }

                // Zero out this object as per the finalized pattern.
                monitors = new Dictionary<string, AsyncProcessRunnerMonitor>();
                OnReceivedStdOutMessage = null;
                OnReceivedStdErrMessage = null;

                processInterface = null;
                processID = 0;
                processName = null;
                iarStdOut = null;
                iarStdErr = null;
                userAbortStatusCode = AsyncStatusCode.Unknown;
            }
        }

        /// <summary>
        /// Stops all the threads and waits for a specific 
        /// amount of time for all the threads to finish
        /// </summary>
        /// <param name="timeOut">The time to wait for the threads to finish</param>
        private void StopAllAndWaitForThreadsToFinish(TimeSpan timeOut)
        {
            // give the cancel monitor and the 2 standard io monitors time to notice process is complete
            // If the root finish condition is the monitors termination, DoWork merely waits for the completion of all the monitors
            // Otherwise it proceeds to get a post breakout status and monitors are immediately culled
            // Unholy race conditions abound
            Thread.Sleep(200);

            // Null when the readers were never started, such as Dispose on a job that never ran.
            if (this.iarStdOut != null)
            {
                // The result of WaitOne is ignored, so a reader still blocked on ReadLine after
                // the timeout is simply left running.
                iarStdOut.AsyncWaitHandle.WaitOne(timeOut, false);
            }
            if (this.iarStdErr != null)
            {
                iarStdErr.AsyncWaitHandle.WaitOne(timeOut, false);
            }
            // Monitors are stopped only after the readers have been waited for, so output already
            // written is passed on before the monitors shut down.
            foreach (AsyncProcessRunnerMonitor monitor in monitors.Values)
            {
                if (monitor.IsRunning())
                {
                    monitor.StopAndWaitFromAPR();
                }
            }
        }

        /// <summary>
        /// WaitUntilDone() causes the current thread to wait
        /// until the job is complete.  Uses a lock in the base
        /// class.  Does its best to retrieve closing I/O that
        /// may not be finished.
        /// </summary>
        [SecurityCritical]
        public AsyncStatusCode WaitUntilDone()
        {
            // Called on a job that is not running, for example one already finished, this reports
            // NotRunning, not the final status.
            if (!isRunning)
            {
                return AsyncStatusCode.NotRunning;
            }

            // Wait for the process, do not wait for the monitors since some can be infinte monitors,
            // such as redirected output.
            try
            {
                // The finally block runs even if the wait throws, so readers and monitors are
                // always wound down.
                base.WaitUntilDone();
            }
            finally
            {
                // give the cancel monitor and the 2 standard io monitors 5 seconds to notice process is complete
                // If the root finish condition is the monitors termination, DoWork merely waits for the completion of all the monitors
                // Otherwise it proceeds to get a post breakout status and monitors are immediately culled
                // Unholy race conditions abound
                StopAllAndWaitForThreadsToFinish(TimeSpan.FromSeconds(5));

                if (readStdOut != null)
                {
                    // EndInvoke blocks until the reader finishes, so this can wait past the 5
                    // second timeout; it also rethrows any exception the reader did not catch.
                    readStdOut.EndInvoke(iarStdOut);
                }
                if (readStdErr != null)
                {
                    readStdErr.EndInvoke(iarStdErr);
                }
            }
            // Read after all threads are wound down, so a cancel acknowledged during shutdown is
            // reflected.
            return Status;
        }

        #endregion // Standard IO threads and a method to set up the AsyncProcessRunner

        #region Thread work

        /// <summary>
        /// Code that does the background (Threaded) type work.  Watches the process status
        /// to determine when the work is complete.
        /// </summary>
        [SecuritySafeCritical]
        protected override void DoWork()
        {
            // The result is discarded, so this call has no effect.
            IsDevelopmentFunctionalityEnabled();
            StartMonitors();

            bool processEnded = false;
            do
            {
                // otherwise busy-loop away and eat CPU performance
                Thread.Sleep(500);

                // Check if process is still running.
                try
                {
                    // If HasExited throws, for example when no process is attached or the handle
                    // is gone, the process is treated as ended and the loop stops.
                    processEnded = processInterface.HasExited;
                }
                catch (Exception)
                {
                    processEnded = true;
                }
            } while (!processEnded && !CancelRequested());

            // Reaching here with the process still alive means a cancel was requested.
            if (!processEnded)
            {
                // call kill on the process, keep going back until HasExited is true
                try
                {
                    short killAttempts = 0;
                    // The post-increment allows five attempts (counter 0 to 4), each followed by
                    // 500 ms, so the kill is retried for at most about 2.5 seconds.
                    while (!processInterface.HasExited && killAttempts++ <= 3)
                    {
                        processInterface.Kill();

                        Thread.Sleep(500);
                    }
                }
                catch (SystemException)
                {
                }
                // The cancel is acknowledged even if the process survived every kill attempt or
                // Kill threw.
                AcknowledgeCancel();
            }

            IsDevelopmentFunctionalityEnabled();
        }

        /// <summary>
        /// Not to be used in production code.
        /// </summary>
        /// <returns>True if the development environment variable is set.  Other wise returns false.</returns>
        private static bool IsDevelopmentFunctionalityEnabled()
        {
            // Any non-empty value of this environment variable turns the flag on.
            return (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MELMEDEX_RSM_DEVELOPMENT")));
        }

        #endregion // Thread work
    }
}
