using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// Base client that implements the convenience overloads (Try*, *AndWait, waits by TimeSpan or
    /// single handle) in terms of a small set of abstract async operations supplied by a provider.
    /// Subclasses only implement the abstract members; everything else funnels into them, so
    /// overriding a leaf changes every overload built on it.
    /// </summary>
    public abstract class AbstractInteractionClient : AbstractLogAccessClient, IInteractionClientAdvanced
    {
        #region class state

        private readonly IClientJobEventsListener _jobCallbacks;

        private readonly ClientPollingDefaults _clientPollingDefaults;

        /// <summary>
        /// Set once, under _completionLock, when a wait first observes a terminal state; it never
        /// resets, so later waits short-circuit on the cached status instead of querying again.
        /// </summary>
        private bool _completed;

        /// <summary>
        /// Guards _completed and _cachedStatusFromCompletion together so a reader never sees the
        /// flag set without the matching status.
        /// </summary>
        private readonly object _completionLock = new object();

        /// <summary>
        /// Status captured at the first observed completion; it is only meaningful while _completed
        /// is true and is returned as-is by every later completion wait.
        /// </summary>
        private IJobStatus _cachedStatusFromCompletion;

        #endregion

        protected AbstractInteractionClient(IClientJobEventsListener jobCallbacks, ClientPollingDefaults pollingDefaults)
        {
            // Both dependencies are required up front because the polling defaults feed every wait
            // overload and the callbacks are exposed to subclasses; failing here keeps the error
            // at construction rather than at the first wait.
            if (jobCallbacks == null)
            {
                throw new ArgumentNullException("jobCallbacks");
            }

            if (pollingDefaults == null)
            {
                throw new ArgumentNullException("pollingDefaults");
            }

            _jobCallbacks = jobCallbacks;
            _clientPollingDefaults = pollingDefaults;
        }

        protected ClientPollingDefaults PollingDefaults
        {
            get { return _clientPollingDefaults; }
        }

        protected IClientJobEventsListener JobCallbacks
        {
            get { return _jobCallbacks; }
        }

        public abstract IPersistableId PersistableId { get; }


        #region implementation in terms of other methods, can be overridden bases class for performance if desired

        #region Abort methods

        /// <summary>
        /// Aborts the current interaction, waiting until the abort operation completes.
        /// If control doesn't return the client associated with the interaction is no
        /// longer valid and must be discarded.
        /// </summary>
        /// <exception cref="RSMInteractionException">Unable to abort due to RSM error</exception>
        public virtual void AbortAndWait()
        {
            // Blocks the calling thread until the provider's abort result completes; any RSM error
            // surfaces from WaitForCompletion on the async result.
            AbortAsync().WaitForCompletion();
        }

        /// <summary>
        /// Aborts the current interaction, waiting until the abort operation completes followed
        /// by the job reaching a terminal state.
        /// </summary>
        /// <returns>Job status once the job reaches a terminal state</returns>
        /// <exception cref="RSMInteractionException">Unable to abort due to RSM error</exception>
        public virtual IJobStatus AbortAndWaitForCompletion()
        {
            // Abort must finish before polling starts, otherwise the terminal-state wait could
            // begin against a job the abort has not yet reached. The second step uses the
            // infinite-timeout wait, so this call returns only on a terminal state or an
            // exception.
            AbortAndWait();
            return WaitForCompletion();
        }

        /// <summary>
        /// Aborts the interaction, waiting until the abort operation completes
        /// followed by the job reaching a terminal state. Returns false instead
        /// of an error if the RSM fails the server communication.
        /// </summary>
        /// <param name="finalStatus">Set to final status if method returns true</param>
        /// <returns>TRUE if succesful, FALSE if otherwise.</returns>
        public virtual bool TryAbortAndWaitForCompletion(out IJobStatus finalStatus)
        {
            // Any exception, not only RSM errors, is logged and turned into false with a null
            // status, so callers must check the return value before using finalStatus.
            try
            {
                finalStatus = AbortAndWaitForCompletion();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                finalStatus = null;
                return false;
            }
        }

        /// <summary>
        /// Returns an asynchronous result to use in waiting for the completion of an abort operation.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result to use for waiting for abort completion</param>
        /// <returns>TRUE if succesful, FALSE if otherwise.</returns>
        public virtual bool TryAbortAsync(out IAbortAsyncResult asyncResult)
        {
            // Only the start of the abort is covered here; errors raised later while waiting on
            // the returned result are not caught by this method.
            try
            {
                asyncResult = AbortAsync();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                asyncResult = null;
                return false;
            }
        }

        /// <summary>
        /// Attempts to aborts the interaction and waits until the operation has completed.
        /// Returns false instead of an error if the RSM fails the server communication.
        /// </summary>
        /// <returns>True if the abort was successful</returns>
        public virtual bool TryAbortAndWait()
        {
            try
            {
                AbortAndWait();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                return false;
            }
        }

        #endregion

        #region Interrupt methods
        /// <summary>
        /// Interrupts the current interaction, waiting until the interrupt operation completes.
        /// If control doesn't return the client associated with the interaction is no
        /// longer valid and must be discarded.
        /// </summary>
        /// <exception cref="RSMInteractionException">Unable to interrupt due to RSM error</exception>
        public virtual void InterruptAndWait()
        {
            InterruptAsync().WaitForCompletion();
        }

        /// <summary>
        /// Interrupts the interaction, waits until the operation has completed
        /// Returns false instead of an error if the RSM
        /// fails the server communication.
        /// </summary>
        /// <returns>True if the interrupt was successful</returns>
        public virtual bool TryInterruptAndWait()
        {
            try
            {
                InterruptAndWait();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Interrupts the interaction asynchronously.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result to use for waiting for interrupt completion</param>
        /// <returns>True if the interrupt was successful</returns>
        public virtual bool TryInterruptAsync(out IInterruptAsyncResult asyncResult)
        {
            try
            {
                asyncResult = InterruptAsync();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                asyncResult = null;
                return false;
            }
        }
        #endregion

        #region Inquire methods
        /// <summary>
        /// Downloads result files with a given tag without releasing the client from the job.
        /// </summary>
        /// <param name="tags">Tags by which to download job result files</param>
        /// <param name="asyncResult">Asynchronous result to use for waiting for download completion</param>
        /// <returns>True if the download was successful</returns>
        public virtual bool TryInquireByTagAsync(ReadOnlyCollection<string> tags, out IDownloadAsyncResult asyncResult)
        {
            try
            {
                asyncResult = InquireByTagAsync(tags);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                asyncResult = null;
                return false;
            }
        }

        /// <summary>
        /// Downloads result files with a given tag without releasing the client from the job.
        /// This method does not support getting results for multiple tags.
        /// </summary>
        /// <param name="tag">Tag by which to download job result files</param>
        /// <returns>Asynchronous result to use for waiting for download completion</returns>
        public virtual IDownloadAsyncResult InquireByTagAsync(string tag)
        {
            // Wraps the single tag in a one-element read-only list so the provider only needs the
            // collection overload. A null tag is passed through as a null element, not rejected
            // here.
            return InquireByTagAsync(new List<string>(new[] { tag }).AsReadOnly());
        }

        /// <summary>
        /// Downloads result files with a given tag without releasing the client from the job.
        /// This method does not support getting results for multiple tags.
        /// </summary>
        /// <param name="tag">Tag by which to download job result files</param>
        /// <param name="asyncResult">Asynchronous result to use for waiting for download completion</param>
        /// <returns>True if the download was successful</returns>
        public virtual bool TryInquireByTagAsync(string tag, out IDownloadAsyncResult asyncResult)
        {
            try
            {
                asyncResult = InquireByTagAsync(tag);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                asyncResult = null;
                return false;
            }
        }

        /// <summary>
        /// Downloads result files with a given name without releasing the client from the job.
        /// This method does not support getting results for multiple names.
        /// </summary>
        /// <param name="name">Name by which to download job result files</param>
        /// <returns>Asynchronous result to use for waiting for download completion</returns>
        public virtual IDownloadAsyncResult InquireByNameAsync(string name)
        {
            // Same single-element wrapping as the tag overload, so both name paths reach the one
            // abstract InquireByNameAsync.
            return InquireByNameAsync(new List<string>(new[] { name }).AsReadOnly());
        }

        /// <summary>
        /// Downloads result files with a given name(s) without releasing the client from the job.
        /// </summary>
        /// <param name="names">Names by which to download job result files</param>
        /// <param name="asyncResult">Asynchronous result to use for waiting for download completion</param>
        /// <returns>True if the download was successful</returns>
        public virtual bool TryInquireByNameAsync(ReadOnlyCollection<string> names, out IDownloadAsyncResult asyncResult)
        {
            try
            {
                asyncResult = InquireByNameAsync(names);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                asyncResult = null;
                return false;
            }
        }

        /// <summary>
        /// Downloads result files with a given name without releasing the client from the job.
        /// This method does not support getting results for multiple names.
        /// </summary>
        /// <param name="name">Name by which to download job result files</param>
        /// <param name="asyncResult">Asynchronous result to use for waiting for download completion</param>
        /// <returns>True if the download was successful</returns>
        public virtual bool TryInquireByNameAsync(string name, out IDownloadAsyncResult asyncResult)
        {
            try
            {
                asyncResult = InquireByNameAsync(name);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                asyncResult = null;
                return false;
            }
        }

        /// <summary>
        /// Downloads result files with a given tag without releasing the client from the job
        /// and waits for the download to complete.
        /// </summary>
        /// <param name="tags">Tags by which to download job result files</param>
        /// <returns>Result object to examine after download completes</returns>
        public virtual IDownloadResult InquireByTagAndWait(ReadOnlyCollection<string> tags)
        {
            // The async result is disposed as soon as the wait returns, so the returned
            // IDownloadResult is the only thing the caller keeps; it must not rely on the async
            // handle afterwards.
            using (var asyncResult = InquireByTagAsync(tags))
            {
                return asyncResult.WaitForCompletion();
            }
        }

        /// <summary>
        /// Downloads result files with a given tag without releasing the client from the job.
        /// This method does not support getting results for multiple tags.
        /// </summary>
        /// <param name="tag">Tag by which to download job result files</param>
        /// <returns>Result object to examine after download completes</returns>
        public virtual IDownloadResult InquireByTagAndWait(string tag)
        {
            return InquireByTagAndWait(new List<string> { tag }.AsReadOnly());
        }

        /// <summary>
        /// Downloads result files with a given name without releasing the client from the job.
        /// This method does not support getting results for multiple names.
        /// </summary>
        /// <param name="name">Name by which to download job result files</param>
        /// <returns>Result object to examine after download completes</returns>
        public virtual IDownloadResult InquireByNameAndWait(string name)
        {
            return InquireByNameAndWait(new List<string> { name }.AsReadOnly());
        }

        /// <summary>
        /// Downloads result files with a given name(s) without releasing the client from the job
        /// and waits for the download to complete.
        /// </summary>
        /// <param name="names">Names by which to download job result files</param>
        /// <returns>Result object to examine after download completes</returns>
        public virtual IDownloadResult InquireByNameAndWait(ReadOnlyCollection<string> names)
        {
            using (var asyncResult = InquireByNameAsync(names))
            {
                return asyncResult.WaitForCompletion();
            }
        }

        #endregion

        #region Query methods
        /// <summary>
        /// Checks the status of the job without releasing the client.  Suitable if the
        /// client was obtained by resuming.
        /// </summary>
        /// <param name="status">Job status</param>
        /// <returns>True if the query was successful</returns>
        public virtual bool TryQueryStatusAndWait(out IJobStatus status)
        {
            try
            {
                status = QueryStatusAndWait();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                status = null;
                return false;
            }
        }

        /// <summary>
        /// Checks the status of the job without releasing the client.  Suitable if the
        /// client was obtained by resuming.
        /// </summary>
        /// <returns>Job status</returns>
        public virtual IJobStatus QueryStatusAndWait()
        {
            // Every polling wait in this class goes through this call, so an override here changes
            // the cost and error behaviour of WaitForCompletion and WaitForRunning too.
            return QueryStatusAsync().WaitForCompletion();
        }

        /// <summary>
        /// Checks the status of the job without releasing the client.  Suitable if the
        /// client was obtained by resuming.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result to use for waiting for status query completion</param>
        /// <returns>True if the query was successful</returns>
        public virtual bool TryQueryStatusAsync(out IQueryStatusAsyncResult asyncResult)
        {
            try
            {
                asyncResult = QueryStatusAsync();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                asyncResult = null;
                return false;
            }
        }
        #endregion

        #region Finalize methods

        /// <summary>
        /// Releases the client from the job and waits for finalization to complete.
        /// Does not support cancellation and order is not guaranteed if finalize
        /// and abort are both called.  First one called will take effect.
        /// </summary>
        /// <exception cref="RSMInteractionException">On RSM client errors</exception>
        public virtual IFinalizationClient FinalizeAndWait()
        {
            // The async result is disposed after the wait; the finalization client returned by
            // WaitForCompletion is what outlives this call.
            using (IFinalizeAsyncResult asyncResult = FinalizeAsync())
            {
                return asyncResult.WaitForCompletion();
            }
        }

        /// <summary>
        /// Releases the client from the job and waits for finalization to complete.
        /// Does not support cancellation and order is not guaranteed if finalize
        /// and abort are both called.  First one called will take effect.
        /// </summary>
        /// <returns>True if the finalization was successful.</returns>
        public virtual bool TryFinalizeAndWait(out IFinalizationClient finalizationClient)
        {
            try
            {
                finalizationClient = FinalizeAndWait();
                return true;
            }
            catch (Exception e)
            {
                Logging.LogException(e);
                finalizationClient = null;
                return false;
            }
        }

        #endregion

        #region Wait for/Monitoring methods

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// </summary>
        /// <returns>Last status indicating a terminal state</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual IJobStatus WaitForCompletion()
        {
            IJobStatus finalStatus;
            // A timeout of -1 means wait without limit, so false can only come from a break; the
            // break handle created further down is never signaled, hence false is treated as
            // impossible and raised as InvalidOperationException.
            bool result = WaitForCompletion(PollingDefaults.InteractionClientWaitForCompletionMillisecondsPollFrequency,
                                                   -1,
                                                   out finalStatus);
            if (!result)
            {
                throw new InvalidOperationException("Waiting for completion timed out when it shouldn't have");
            }

            return finalStatus;
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached the terminal state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(WaitHandle[] breakHandles, out IJobStatus finalStatus, out int breakIndex)
        {
            return WaitForCompletion(PollingDefaults.InteractionClientWaitForCompletionMillisecondsPollFrequency,
                                                       -1, breakHandles, out finalStatus,
                                                       out breakIndex);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached the terminal state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(int millisecondsPollFrequency, WaitHandle[] breakHandles,
                                              out IJobStatus finalStatus, out int breakIndex)
        {
            return WaitForCompletion(millisecondsPollFrequency, -1, breakHandles, out finalStatus,
                                                       out breakIndex);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="pollFrequency">Interval in milliseconds to query status</param>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached the terminal state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(TimeSpan pollFrequency, WaitHandle[] breakHandles,
                                              out IJobStatus finalStatus, out int breakIndex)
        {
            // The cast truncates the fractional part, e.g. 1500.9 ms becomes 1500; values beyond
            // int range overflow when converted, so TimeSpans above about 24.8 days are not
            // supported here.
            return WaitForCompletion((int) pollFrequency.TotalMilliseconds, breakHandles, out finalStatus, out breakIndex);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="breakHandle">Wait handle to use for breaking out of monitoring</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <returns>True if the job reached the terminal state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(WaitHandle breakHandle, out IJobStatus finalStatus)
        {
            return WaitForCompletion(PollingDefaults.InteractionClientWaitForCompletionMillisecondsPollFrequency,
                                                       -1, breakHandle, out finalStatus);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondTimeout">Timeout in milliseconds</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <returns>True if the job reached the terminal state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(int millisecondTimeout, out IJobStatus finalStatus)
        {
            return WaitForCompletion(PollingDefaults.InteractionClientWaitForCompletionMillisecondsPollFrequency,
                                                       millisecondTimeout, out finalStatus);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="timeout">Timeout</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <returns>True if the job reached the terminal state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(TimeSpan timeout, out IJobStatus finalStatus)
        {
            return WaitForCompletion(PollingDefaults.InteractionClientWaitForCompletionMillisecondsPollFrequency,
                                                       (int) timeout.TotalMilliseconds, out finalStatus);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="millisecondsTimeout">Timeout in milliseconds</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <returns>True if the job reached the terminal state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(int millisecondsPollFrequency, int millisecondsTimeout,
                                              out IJobStatus finalStatus)
        {
            // A never-signaled event stands in for the break handle so the timeout-only overloads
            // can reuse the handle-based path; it is disposed when the wait returns, so it must
            // not escape this scope.
            using (var breakEvent = new ManualResetEvent(false))
            {
                return WaitForCompletion(millisecondsPollFrequency, millisecondsTimeout, breakEvent, out finalStatus);
            }
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="pollFrequency">Interval in milliseconds to query status</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <returns>True if the job reached the terminal state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForCompletion(TimeSpan pollFrequency, TimeSpan timeout, out IJobStatus finalStatus)
        {
            // Both TimeSpans are truncated to whole milliseconds; a timeout of
            // TimeSpan.FromMilliseconds(-1) keeps the -1 meaning of no limit.
            return WaitForCompletion((int) pollFrequency.TotalMilliseconds, (int) timeout.TotalMilliseconds,
                                                       out finalStatus);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="millisecondsTimeout">Timeout in milliseconds</param>
        /// <param name="breakHandle">Wait handle to use for breaking out of monitoring</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <returns>True if the job reached the terminal state and false
        /// if a break handle was signaled or the operation timed out.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        private bool WaitForCompletion(int millisecondsPollFrequency, int millisecondsTimeout, WaitHandle breakHandle,
                                      out IJobStatus finalStatus)
        {
            var handles = new[] {breakHandle};
            // The break index is discarded because a single handle gives no choice to report;
            // callers of this overload only see true or false.
            int ignoredBreakIndex;
            return WaitForCompletion(millisecondsPollFrequency, millisecondsTimeout, handles, out finalStatus,
                                                       out ignoredBreakIndex);
        }

        /// <summary>
        /// Waits for the job to reach a terminal state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="millisecondsTimeout">Timeout in milliseconds</param>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="finalStatus">Last status indicating a terminal state</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached the terminal state and false
        /// if a break handle was signaled or the operation timed out.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        private bool WaitForCompletion(int millisecondsPollFrequency, int millisecondsTimeout, WaitHandle[] breakHandles,
                                      out IJobStatus finalStatus, out int breakIndex)
        {
            // Repeat calls return the cached terminal status without a network query and report no
            // break, which keeps WaitForCompletion idempotent after the job is done.
            if (AlreadyCompleted(out finalStatus))
            {
                breakIndex = -1;
                return true;
            }

            // The selector passes the status through unchanged; the check function decides both
            // whether to stop and whether the stop counts as success.
            bool result = JobClientUtilities.WaitForCompletion(millisecondsPollFrequency,
                                                               millisecondsTimeout,
                                                               breakHandles,
                                                               CheckForTerminalState,
                                                               taggedLastStatus => taggedLastStatus,
                                                               out finalStatus,
                                                               out breakIndex);

            // if we ended because the job entered terminal state then handle complete
            if (result)
            {
                // Only a real terminal state triggers completion handling; a break or timeout
                // leaves _completed false so a later wait can still observe completion and fire
                // the callback.
                HandleComplete(finalStatus);
            }
            return result;
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <returns>The tagged last status indicating that the job was running or
        /// entered a later state.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual IJobStatus WaitForRunning()
        {
            IJobStatus finalStatus;
            // As with WaitForCompletion, -1 disables the timeout and the internal break event is
            // never set, so false here is treated as an internal error.
            bool result = WaitForRunning(PollingDefaults.InteractionClientWaitForRunningMillisecondsPollFrequency,
                                                      -1,
                                                      out finalStatus);
            if (!result)
            {
                throw new InvalidOperationException("Waiting for running timed out when it shouldn't have");
            }

            return finalStatus;
        }

        /// <summary>
        /// Waits for the job to running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(WaitHandle[] breakHandles, out int breakIndex)
        {
            // The status is discarded; callers that need it should use the overload with
            // lastStatus.
            IJobStatus dontCare;
            return WaitForRunning(breakHandles, out dontCare, out breakIndex);
        }

        /// <summary>
        /// Waits for the job to running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(WaitHandle[] breakHandles, out IJobStatus lastStatus, out int breakIndex)
        {
            return WaitForRunning(PollingDefaults.InteractionClientWaitForRunningMillisecondsPollFrequency,
                                                      -1, breakHandles, out lastStatus,
                                                      out breakIndex);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(int millisecondsPollFrequency, WaitHandle[] breakHandles, out int breakIndex)
        {
            IJobStatus dontCare;
            return WaitForRunning(millisecondsPollFrequency, -1, breakHandles, out dontCare,
                                                      out breakIndex);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="pollFrequency">Interval in milliseconds to query status</param>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(TimeSpan pollFrequency, WaitHandle[] breakHandles, out int breakIndex)
        {
            return WaitForRunning((int)pollFrequency.TotalMilliseconds, breakHandles, out breakIndex);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="breakHandle">Wait handle to use for breaking out of monitoring</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(WaitHandle breakHandle)
        {
            IJobStatus dontCare;
            return WaitForRunning(breakHandle, out dontCare);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="breakHandle">Wait handle to use for breaking out of monitoring</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(WaitHandle breakHandle, out IJobStatus lastStatus)
        {
            return WaitForRunning(PollingDefaults.InteractionClientWaitForRunningMillisecondsPollFrequency,
                                                      -1, breakHandle, out lastStatus);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondTimeout">Timeout in milliseconds</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <returns>True if the job reached running state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(int millisecondTimeout, out IJobStatus lastStatus)
        {
            return WaitForRunning(PollingDefaults.InteractionClientWaitForRunningMillisecondsPollFrequency,
                                                      millisecondTimeout, out lastStatus);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="timeout">Timeout</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <returns>True if the job reached running state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(TimeSpan timeout, out IJobStatus lastStatus)
        {
            return WaitForRunning(PollingDefaults.InteractionClientWaitForRunningMillisecondsPollFrequency,
                                                      (int) timeout.TotalMilliseconds, out lastStatus);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="millisecondsTimeout">Timeout in milliseconds</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <returns>True if the job reached running state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(int millisecondsPollFrequency, int millisecondsTimeout,
                                                out Core.Data.Runtime.IJobStatus lastStatus)
        {
            // A never-signaled event fills the break-handle slot so the timeout-only overloads
            // share the handle-based polling path; it is disposed once the wait ends.
            using (var breakEvent = new ManualResetEvent(false))
            {
                return WaitForRunning(millisecondsPollFrequency, millisecondsTimeout, breakEvent, out lastStatus);
            }
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="pollFrequency">Interval in milliseconds to query status</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <returns>True if the job reached running state and false
        /// if timeout occured.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        public virtual bool WaitForRunning(TimeSpan pollFrequency, TimeSpan timeout,
                                                out Core.Data.Runtime.IJobStatus lastStatus)
        {
            return WaitForRunning((int) pollFrequency.TotalMilliseconds, (int) timeout.TotalMilliseconds,
                                                      out lastStatus);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="millisecondsTimeout">Timeout in milliseconds</param>
        /// <param name="breakHandle">Wait handle to use for breaking out of monitoring</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled or the operation timed out.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        private bool WaitForRunning(int millisecondsPollFrequency, int millisecondsTimeout, WaitHandle breakHandle,
                                                 out IJobStatus lastStatus)
        {
            // Unlike the completion wait, there is no cached shortcut and no completion handling
            // here; reaching a running state does not mark the job complete, and each call queries
            // the service afresh.
            return
                JobClientUtilities.WaitForCompletion(millisecondsPollFrequency, millisecondsTimeout, breakHandle,
                                                     CheckForRunningState, taggedLastStatus => taggedLastStatus,
                                                     out lastStatus);
        }

        /// <summary>
        /// Waits for the job to reach a running state.
        /// Does not support cancellation.
        /// </summary>
        /// <param name="millisecondsPollFrequency">Interval in milliseconds to query status</param>
        /// <param name="millisecondsTimeout">Timeout in milliseconds</param>
        /// <param name="breakHandles">Wait handles to use for breaking out of monitoring</param>
        /// <param name="breakIndex">Index of handle that caused break or -1</param>
        /// <param name="lastStatus">The tagged last status indicating job still in running state or
        /// entered a later state.</param>
        /// <returns>True if the job reached running state and false
        /// if a break handle was signaled or the operation timed out.</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        private bool WaitForRunning(int millisecondsPollFrequency, int millisecondsTimeout, WaitHandle[] breakHandles,
                                                 out Core.Data.Runtime.IJobStatus lastStatus,
                                                 out int breakIndex)
        {
            return JobClientUtilities.WaitForCompletion(millisecondsPollFrequency, millisecondsTimeout,
                                                        breakHandles, CheckForRunningState,
                                                        taggedLastStatus => taggedLastStatus,
                                                        out lastStatus, out breakIndex);
        }

        /// <summary>
        /// Specific to this base class to support repeatability of the methods that 
        /// wait for job to reach a terminal state.  Returns true with cached value
        /// if completion had occured.
        /// </summary>
        /// <param name="finalStatus">Last known status</param>
        /// <returns>True if completion had occured</returns>
        private bool AlreadyCompleted(out IJobStatus finalStatus)
        {
            // The flag and cached status are read under the same lock that HandleComplete uses to
            // write them, so a concurrent first completion is seen either fully or not at all.
            lock (_completionLock)
            {
                if (_completed)
                {
                    finalStatus = _cachedStatusFromCompletion;
                    return true;
                }
            }

            // Assigned outside the lock only on the not-yet-completed path; the out parameter must
            // be set on every return.
            finalStatus = null;
            return false;
        }

        /// <summary>
        /// Checks status on the job to determine if it has reached a terminal state.
        /// </summary>
        /// <returns>T = if terminal state reached, U = status</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        private Tuple<bool, bool, IJobStatus> CheckForTerminalState()
        {
            // Each poll performs a blocking status query, so one poll lasts at least as long as
            // the service round trip in addition to the poll interval.
            var status = QueryStatusAndWait();

            // Both flags equal IsTerminal: stop polling exactly when the state is terminal, and
            // count that stop as success.
            return new Tuple<bool, bool, IJobStatus>(status.IsTerminal, status.IsTerminal, status);
        }

        /// <summary>
        /// Checks status on the job to see if it has reached a running state
        /// </summary>
        /// <returns>T = if running state reached, U = status</returns>
        /// <exception cref="RSMInteractionException">Unable to query due to RSM error</exception>
        private Tuple<bool, bool, IJobStatus> CheckForRunningState()
        {
            // The cast assumes the provider's status implements IJobStatusAdvanced; a status that
            // does not will throw InvalidCastException from the poll.
            var status = (IJobStatusAdvanced) QueryStatusAndWait();

            // A running or later state stops polling with success and hands back the status that
            // showed it.
            if (status.RunningOrLaterState)
            {
                return new Tuple<bool, bool, IJobStatus>(true, true, status);
            }

            // A job that went terminal without being reported as running or later can never reach
            // running, so polling stops but the wait reports false with a null status.
            if (status.IsTerminal)
            {
                // Exit with false for break, but nothing to return
                return new Tuple<bool, bool, IJobStatus>(true, false, null);
            }

            // Not yet running and not terminal: keep polling.
            return new Tuple<bool, bool, IJobStatus>(false, false, null);
        }

        #endregion

        #region completion handling

        /// <summary>
        /// Handles completion to execute the callback and perform other tasks such as local
        /// cleanup just one time.
        /// </summary>
        /// <param name="finalStatus">final status to send to the callback</param>
        private void HandleComplete(IJobStatus finalStatus)
        {
            // The check and set happen under the lock so that only the first caller to observe
            // completion records the status and fires the callback, even with concurrent waits.
            lock (_completionLock)
            {
                if (_completed)
                {
                    return;
                }

                _completed = true;
                _cachedStatusFromCompletion = finalStatus;
            }

            // The callback runs outside the lock so that a slow or re-entrant callback cannot
            // block other threads checking completion; it is invoked at most once per instance.
            HandleCompleteCallback(finalStatus);
        }

        /// <summary>
        /// Called at most once, with the first terminal status observed by any completion wait.
        /// </summary>
        protected abstract void HandleCompleteCallback(IJobStatus finalStatus);

        #endregion

        #endregion


        #region abstract methods needing implementation by providers

        public abstract IAbortAsyncResult AbortAsync();

        public abstract IInterruptAsyncResult InterruptAsync();

        public abstract IDownloadAsyncResult InquireByTagAsync(ReadOnlyCollection<string> tags);

        public abstract IDownloadAsyncResult InquireByNameAsync(ReadOnlyCollection<string> names);

        public abstract IQueryStatusAsyncResult QueryStatusAsync();

        public abstract IMonitorHandle BeginMonitoring(int millisecondsPollFrequency);

        public abstract IFinalizeAsyncResult FinalizeAsync();

        /// <summary>
        /// Passing true asks for an immediate release; the parameterless overload passes false.
        /// </summary>
        public abstract void ReleaseAndWait(bool immediateRelease);

        #endregion

        #region Other concrete methods none probably should be virtual to maintain consistency with
        // base class implementations which may be used by some providers

        public virtual IMonitorHandle BeginMonitoring()
        {
            // Uses the configured default interval so callers without their own frequency share
            // one polling rate.
            return BeginMonitoring(PollingDefaults.MonitorMillisecondsPollFrequency);
        }

        public virtual void ReleaseAndWait()
        {
            ReleaseAndWait(false);
        }

        public abstract void AddLogMessages(Melmedex.Rsm.Utilities.Logging.LogMessageType msgType,
                                            System.Collections.Generic.IEnumerable<string> messages);

        #endregion
    }
}
