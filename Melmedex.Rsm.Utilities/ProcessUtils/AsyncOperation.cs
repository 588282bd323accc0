using System;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Utilities
{
    /// <summary>
    /// Base class for work that runs on its own thread. Start runs DoWork on a background thread;
    /// the state flags below are read and written under a lock on this object, and a cancel is a
    /// handshake: CancelAndWait sets the request, DoWork polls CancelRequested and answers with
    /// AcknowledgeCancel.
    /// </summary>
    public abstract class AsyncOperation
    {
        /// <summary>True from Start until DoWork has returned.</summary>
        protected bool isRunning;

        /// <summary>A cancel has been requested.</summary>
        protected bool canceled;

        /// <summary>DoWork has seen the cancel request and stopped because of it.</summary>
        protected bool cancelAcknowledged;

        /// <summary>DoWork ended with an exception.</summary>
        protected bool failed;

        /// <summary>DoWork has returned, successfully or not.</summary>
        protected bool complete;

        /// <summary>
        /// Runs DoWork on a new background thread and returns at once.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                if (isRunning)
                {
                    throw new AlreadyRunningException();
                }
                if (canceled)
                {
                    throw new CancelledBeforeStartException();
                }
                isRunning = true;
                complete = false;
                failed = false;
                cancelAcknowledged = false;
            }

            var worker = new Thread(InternalStart) { IsBackground = true, Name = GetType().Name };
            worker.Start();
        }

        private void InternalStart()
        {
            bool threw = false;
            try
            {
                DoWork();
            }
            catch (Exception ex)
            {
                threw = true;
                LogService.Error("Asynchronous operation failed: " + ex.Message);
            }
            finally
            {
                lock (this)
                {
                    failed = threw;
                    complete = true;
                    isRunning = false;
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// True once DoWork has returned. A new object that never ran is not done.
        /// </summary>
        public virtual bool IsDone()
        {
            lock (this)
            {
                return complete;
            }
        }

        /// <summary>
        /// Clears the state of a finished operation so it can be started again. Returns false if the
        /// operation is running or has never finished.
        /// </summary>
        public virtual bool Reset()
        {
            lock (this)
            {
                if (isRunning || !complete)
                {
                    return false;
                }
                canceled = false;
                cancelAcknowledged = false;
                failed = false;
                complete = false;
                return true;
            }
        }

        /// <summary>
        /// Blocks until DoWork has returned.
        /// </summary>
        public virtual void WaitUntilDone()
        {
            lock (this)
            {
                while (isRunning)
                {
                    Monitor.Wait(this, 1000);
                }
            }
        }

        /// <summary>
        /// Requests a cancel and blocks until DoWork has returned.
        /// </summary>
        public void CancelAndWait()
        {
            lock (this)
            {
                canceled = true;
                while (isRunning)
                {
                    Monitor.Wait(this, 1000);
                }
            }
        }

        /// <summary>
        /// Polled by DoWork: true once a cancel has been requested.
        /// </summary>
        protected bool CancelRequested()
        {
            lock (this)
            {
                return canceled;
            }
        }

        /// <summary>
        /// Called by DoWork when it stops because of a cancel request.
        /// </summary>
        protected void AcknowledgeCancel()
        {
            lock (this)
            {
                cancelAcknowledged = true;
            }
        }

        /// <summary>
        /// The work itself; runs on the thread made by Start.
        /// </summary>
        protected abstract void DoWork();
    }
}
