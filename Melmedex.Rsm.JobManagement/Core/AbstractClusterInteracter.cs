using System;
using System.Threading;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Remoting;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// This class provides the offload interaction. This class is about to deal with synchronous calls that
    /// interact with offload clusters.
    /// </summary>
    /// <typeparam name="TAsyncResult"></typeparam>
    /// <typeparam name="TResult"></typeparam>
    public abstract class AbstractClusterInteracter<TAsyncResult, TResult> : AbstractOptimizedRemotingObject, 
        IOperationAsyncResult<TResult>, ICancellableAsyncResult, IDisposable, IOperationInteracter<TAsyncResult>
    {
        /// <summary>
        /// For performing an operation that requires interaction with an offload cluster.
        /// </summary>
        /// <returns>AsyncResult such that Success will tell the jobmanager to proceed with performing an offload operation. 
        /// WaitHandle will indicate when the Cluster result is processed. In this sense, this class actually 
        /// wraps the AsyncResult.
        /// </returns>
        public abstract TAsyncResult InvokeAsync();

        /// <summary>
        /// Created once in the constructor and never replaced, so every cancel, wait and dispose
        /// call acts on the same task instance.
        /// </summary>
        private readonly GenericTask<TResult> _asyncTask;
        private bool _disposed;

        /// <summary>
        /// This method runs in the thread performing the cluster interaction. It is responsible
        /// for connecting to the cluster interacters.
        /// </summary>
        protected abstract TResult PerformClusterInteraction();

        /// <summary>
        /// Default constructor: for not allowing the trivial case to be constructed.
        /// </summary>
        protected AbstractClusterInteracter()
        {
            // Set before the task is built so the factory is already in place by the time the task
            // runs PerformClusterInteraction; internal callers may replace it afterwards.
            ClusterHandlerFactory = new Factories.DefaultClusterHandlerFactory();

            //this.PerformClusterInteraction is abstract and needed for the class.
            //so always require this to be defined in the end class.
            _asyncTask = new GenericTask<TResult>(PerformClusterInteraction);
        }

        /// <summary>
        /// Override this if you don't want to use the DefaultClusterHandlerFactory
        /// </summary>
        internal Factories.IClusterHandlerFactory ClusterHandlerFactory { get; set; }

        /// <summary>
        /// Requests cancellation of the cluster interaction and waits until it has finished.
        /// </summary>
        public void CancelAndWait()
        {
            // Blocks the caller until the task has stopped; use Cancel when the caller must not
            // wait.
            AsyncTask.CancelAndWait();
        }

        /// <summary>
        /// Requests cancellation of the cluster interaction.
        /// </summary>
        public void Cancel()
        {
            AsyncTask.Cancel();
        }

        /// <summary>
        /// Prepare for the cluster interaction
        /// </summary>
        protected void Initialize(Id jobId, JobDefinition jobDefinition, ClusterConfiguration clusterConfiguration)
        {
            JobId = jobId;
            JobDefinition = jobDefinition;
            ClusterConfiguration = clusterConfiguration;
            // Marks the process as active whenever a new interaction is prepared.
            ProcessActivityTracker.Touch();
        }

        /// <summary>
        /// Not supported by cluster interacters.
        /// </summary>
        public WaitHandle CompleteHandle
        {
            // Always throws, so callers must wait through WaitUntilDone instead of a handle.
            get { throw new NotSupportedException("ClusterInteractors do not support a CompleteHandle."); }
        }

        /// <summary>
        /// The async task performing the cluster interaction.
        /// </summary>
        protected GenericTask<TResult> AsyncTask
        {
            get { return _asyncTask; }
        }

        /// <summary>
        /// The Id of the job.
        /// </summary>
        protected Id JobId { get; private set; }

        /// <summary>
        /// The job definition for the job.
        /// </summary>
        protected JobDefinition JobDefinition { get; private set; }

        /// <summary>
        /// The cluster configuration used to send the job to the cluster.
        /// </summary>
        protected ClusterConfiguration ClusterConfiguration { get; private set; }

        /// <summary>
        /// This waithandle is signalled when the work is done. (Exposed for testing purposes.)
        /// </summary>
        internal WaitHandle WaitHandle
        {
            get { return AsyncTask.WaitHandle; }
        }

        /// <summary>
        /// Check whether cancellation has been requested. (Mostly for testing purposes.)
        /// </summary>
        internal bool CancelRequested
        {
            get { return AsyncTask.CancelRequested; }
        }

        /// <summary>
        /// Wait until done (infinite timeout)
        /// </summary>
        public TResult WaitUntilDone()
        {
            TResult result;
            // Timeout.Infinite is -1, which gives a TimeSpan of -1 ms and is taken as an unbounded
            // wait.
            WaitUntilDone(TimeSpan.FromMilliseconds(Timeout.Infinite), out result);
            return result;
        }

        /// <summary>
        /// This method is not supported, because there is no way to marshal an handle to
        /// a remoting proxy
        /// </summary>
        /// <param name="cancelHandle"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool WaitUntilDone(WaitHandle cancelHandle, out TResult result)
        {
            // Always throws; the overloads that take a timeout are the only usable waits.
            throw new NotSupportedException("WaitHandle is not Remotable");
        }

        /// <summary>
        /// Wait until done, possibly indefinitely
        /// </summary>
        /// <param name="timeoutMilliseconds">
        /// The number of milliseconds to wait for interaction to complete
        /// </param>
        /// <param name="result">Result from performing interaction</param>
        /// <returns>true if completed, false otherwise</returns>
        public bool WaitUntilDone(int timeoutMilliseconds, out TResult result)
        {
            return WaitUntilDone(TimeSpan.FromMilliseconds(timeoutMilliseconds), out result);
        }

        /// <summary>
        /// Wait for the PerformClusterInteraction's method or the TimeSpan
        /// </summary>
        public bool WaitUntilDone(TimeSpan timeout, out TResult result)
        {
            const string formatmessage = "Exception: {0} : {1}";
            try
            {
                if (!AsyncTask.WaitUntilDone(timeout, out result))
                {
                    // On timeout the out value is reset to the default, so a false return never
                    // comes with a usable result.
                    result = default(TResult); //to know that this is not valid.
                    return false;
                }
                return true;

            }
            catch (Exception e)
            {
                // Every failure is logged before any rethrow, including ones that are not
                // AggregateException.
                LogService.Log(LogLevel.INFO, SystemMessage.Format(formatmessage, 
                    GetType().ToString(), 
                    Diagnostics.FullExceptionTrace(e)));
                // Exceptions that are not aggregated are rethrown unchanged with their original
                // stack.
                var aEx = e as AggregateException;
                if (aEx == null)
                    throw;

                ClusterInteractionException ex;
                // A ClusterInteractionException anywhere in the aggregate wins over the other
                // inner exceptions, so callers see the cluster error directly.
                if (aEx.Contains(out ex))
                    throw ex;
                else if (aEx.InnerExceptions.Count == 1)
                    throw aEx.InnerExceptions[0];
                throw;
            }
        }

        /// <summary>
        /// Clean up
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer has nothing left to do once Dispose has run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~AbstractClusterInteracter()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clean up
        /// </summary>
        /// <param name="disposing">True when called from Dispose, false when called from the finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The task is disposed only on the explicit path; from the finalizer it may
                // already have been collected.
                if (disposing)
                {
                    // Free other state (managed objects).
                    AsyncTask.Dispose();
                }
            }
            // Set on both paths, so a later Dispose call after finalization does nothing.
            _disposed = true;
        }
    }
}
