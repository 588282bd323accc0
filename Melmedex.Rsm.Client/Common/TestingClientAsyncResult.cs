namespace Melmedex.Rsm.Client.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Advanced;
    using Melmedex.Rsm.Client.Core.Data.Runtime;

    /// <summary>
    /// The generic result wraps one Task&lt;bool&gt; from DoTaskOperation. The task submits,
    /// optionally runs a timed intermediate action, waits for a terminal state, finalizes,
    /// validates and finally releases and cleans up.
    /// </summary>
    internal sealed class TestingClientAsyncResult : TaskBasedClientAsyncResult<bool, bool>, ITestingClientAsyncResult
    {
        #region Private Fields

        private readonly string _clientDirectory;
        private readonly ISubmissionAsyncResult _submissionAsyncResult;
        /// <summary>
        /// This is written by the submission wait on the task thread and read by PersistableId on
        /// other threads. The submission complete event orders those accesses.
        /// </summary>
        private IInteractionClient _interactionClient;
        private readonly TestJobController _jobController;
        private readonly PreFinalizeCleanup _postIntermediateAction;
        private readonly PerformActionAndValidate _performAndValidateIntermediateAction;
        private readonly ValidateFinalResults _validateJobResult;
        private readonly object _actionInfo;
        private readonly object _validationInfo;
        private readonly Task<bool> _asyncOperationTask;
        /// <summary>
        /// This is set in a finally block after submission ends, whether it succeeded, was
        /// cancelled or threw. PersistableId can therefore never block forever once the task has
        /// started.
        /// </summary>
        private readonly ManualResetEvent _submissionCompletEvent;
        private bool _disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new Testing client async result, containing all the data we need to finish this operation.
        /// </summary>
        /// <param name="submissionAsyncResult">the underlying submission async result started by everything, which we need
        /// to monitor for when it completes its actions everything except the optional cancel during submit option, which
        /// this TestingClientAsyncResult owns.</param>
        /// <param name="clientDirectory">the client directory for the job input/output.</param>
        /// <param name="jobController">the job controller which controls timings of operations during submission for the job.</param>
        /// <param name="performAndValidateIntermediateAction">perform a special action just after the job enters a condition we're waiting for,
        /// and validate appropriately what we want to happen etc.</param>
        /// <param name="postIntermediateAction">any pre finalization cleanup we want to do.</param>
        /// <param name="validateJobResult">the job result validator method.</param>
        /// <param name="validationInfo">extra information about how to validate that the action took place and or controller.RuntimeOption and our validation routine.
        /// This might be null or not used.</param>
        /// <param name="actionInfo">extra information about how to perform the operation per controller.TimingOption and the
        /// controller.RuntimeOption and our operation we conduct routine.  This might be null or not used.</param>
        internal TestingClientAsyncResult(ISubmissionAsyncResult submissionAsyncResult,
            string clientDirectory,
            TestJobController jobController,
            PerformActionAndValidate performAndValidateIntermediateAction,
            PreFinalizeCleanup postIntermediateAction,
            ValidateFinalResults validateJobResult,
            object validationInfo,
            object actionInfo)
        {
            _submissionAsyncResult = submissionAsyncResult;
            _clientDirectory = clientDirectory;
            _jobController = jobController;
            _performAndValidateIntermediateAction = performAndValidateIntermediateAction;
            _postIntermediateAction = postIntermediateAction;
            _validateJobResult = validateJobResult;
            _validationInfo = validationInfo;
            _actionInfo = actionInfo;

            // The event starts unset and must be created before BeginTask, because the task sets
            // it.
            _submissionCompletEvent = new ManualResetEvent(false);

            // Messages must exist before the task starts, since WriteMessage may append to it
            // right away.
            Messages = new List<string>();
            // The task starts from within the constructor, so every field it reads has to be
            // assigned above this line.
            _asyncOperationTask = BeginTask();
        }

        #endregion

        #region ITestingClientAsyncResult

        /// <summary>
        /// From interaction client, the persistable ID for the job
        /// </summary>
        public IPersistableId PersistableId
        {
            // This blocks until submission finishes. It returns null if submission was cancelled
            // or failed without an interaction client.
            get
            {
                // this can take a while for big file tests on lsf or azure to get an interaction client instance back when you look at the underlying operation
                // through the webservice and such, so there are waits in this operation to the underlying completion based on whether you are looking for the persistable
                // id (at which point it is needed) or not.  So we wait for that task to complete (the initialization happens on that thread).
                _submissionCompletEvent.WaitOne();

                // The check is needed because the exception and cancel paths set the event without
                // an interaction client.
                if (_interactionClient == null)
                {
                    return null;
                }
                
                return _interactionClient.PersistableId;
            }
        }

        /// <summary>
        /// After the result is populated, the final IJobStatus from the job execution, as viewed on our client side.
        /// </summary>
        public IJobStatus CurrentJobStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// Messages written during the test operation.
        /// </summary>
        public List<string> Messages
        {
            get;
            private set;
        }

        /// <summary>
        /// This is read on every poll after the intermediate action. It is only a plain field, so a
        /// value changed during the run is picked up on the next iteration.
        /// </summary>
        public int ClientSleepTimeAfterAction
        {
            get;
            set;
        }

        #endregion

        #region TaskBasedAsyncResult Task Operation

        /// <summary>
        /// Gets the task, per the <see cref="TaskBasedClientAsyncResult{T,Y}"/>.
        /// </summary>
        protected override Task<bool> OperationTask
        {
            get { return _asyncOperationTask; }
        }

        /// <summary>
        /// Performs the test/file generation operation from the given input to the TestingClientAsyncResult.
        /// </summary>
        protected override bool DoTaskOperation()
        {
            // The flow runs in three stages: submit, or cancel during submit; monitor until
            // terminal; then finalize, validate and clean up.
            MockSolverTestingClient.WriteMessage(this, false, 0, true, "Job is being submitted....");  // Do not localize

            bool exceptionOccurred = false;
            bool validationSuccess = true;

            // Abort with DuringSubmit is the only combination that cancels instead of waiting for
            // submission.
            bool submissionCancelOption = _jobController.RuntimeOption == TestJobAction.Abort  && _jobController.TimingOption == TestJobActionTiming.DuringSubmit;

            // This try finally is documented in WaitForCompletion.  If you change this code you may need to modify the caller in the IChildAsyncResult object that
            // has similar behavior.
            try
            {
                try
                {
                    if (submissionCancelOption)
                    {
                        MockSolverTestingClient.WriteMessage(this, false, 1, true, "Job is being canceled during submit....");  // Do not localize
                        // The cancel path never sets _interactionClient, which the check further
                        // down relies on.
                        _submissionAsyncResult.CancelAndWait();
                    }
                    else
                    {
                        // The wait uses the cancellation handle, so a cancelled test returns false
                        // instead of blocking on submission.
                        bool completed = _submissionAsyncResult.WaitForCompletion(CancellationTokenSource.Token.WaitHandle, out _interactionClient);

                        if (completed)
                        {
                            // A completed wait must not coincide with cancellation. Treating that
                            // case as an error surfaces a broken wait contract.
                            if (CancellationTokenSource.IsCancellationRequested)
                            {
                                throw new InvalidOperationException("WaitForCompletion returned as completed even though the cancellation token was set. Something is broken, this should never be hit."); //Do not localize;
                            }
                        }
                        else
                        {
                            // A false return without cancellation is also treated as a broken
                            // contract.
                            if (!CancellationTokenSource.IsCancellationRequested)
                            {
                                throw new InvalidOperationException("WaitForCompletion should not have returned unless our cancellation token was canceled.  Something is broken, this should never be hit."); //Do not localize;
                            }
                        }

                        // This catches a cancelled wait as well, since that path leaves the client
                        // null. In that case the later stages cannot run.
                        if (_interactionClient == null)
                        {
                            // If this ever hits, SubmitAndWait always returns a non-null interaction client if there is no exception
                            // thrown, and no cancellation token was given.  In this case there is one, but it was not set at the time,
                            // and SubmitAndWait only returns with anyone other than the result unless the cancellation token was set.
                            throw new InvalidOperationException("InteractionClient returned from Submission is null"); //Do not localize;
                        }

                        MockSolverTestingClient.WriteMessage(this, false, 1, true, "Job submission was completed.");  // Do not localize
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged here and rethrown, and the flag makes the finally
                    // block release and clean up.
                    Logging.LogException(e);
                    exceptionOccurred = true;
                    throw;
                }
            }
            finally
            {
                // Make sure this gets set, since we might have completed but just gotten an exception from
                // getting the interaction client back
                _submissionCompletEvent.Set();

                // Cleanup runs here only for failures or a cancel during submit. A successful run
                // is released later, after finalization.
                if (exceptionOccurred || submissionCancelOption)
                {
                    // clean up job if an exception occurs or the cancel during submit is triggered.
                    Cleanup(_interactionClient, true);
                }
            }

            // If we called cancel, end the Testing client thread now 
            if (submissionCancelOption)
            {
                // In this branch the client is null whenever submit was cancelled, so true is the
                // expected outcome.
                if (_interactionClient == null || _interactionClient == null)
                {
                    // all is well for this case, it was cancelled
                    return true;
                }
                else
                {
                    // A live client after a cancel means the cancel did not take effect, which
                    // counts as a test failure.
                    MockSolverTestingClient.WriteMessage(this, true, 0, true, 
                        "Cancel during submit was set, but an interaction client was found");  // Do not localize

                    return false;
                }
            }

            // At this point we have written out the job to the server and we're tracking it, and can wait for it to complete,
            // to see it in queued, to see it starting, and controller basically says how we poll for that this change point,
            // which is probably not the approach we want for SubmitAndWait, or maybe it is; but option 3 is implemented in full here
            // the other two are slightly simpler basically just executing after submission.
            bool hasExecutedSpecialOperation;
            // All three flags are filled by GetOperationOptionsAsBooleans before being read.
            bool hasTimedOperation;
            bool needDestinationInformationForOperationCopy;
            bool isBeforeRunningState;

            try
            {
                // We do the actual parse of this here, but in case we hit exceptions they already switch
                // on this same option will fail correctly
                hasTimedOperation = false;
                needDestinationInformationForOperationCopy = false;
                isBeforeRunningState = false;

                // This sets whether we need to do something other than wait for completion, and if we need to do it at submission, just after submission, 
                // or after running state - since we need to know these values up front to register them with the server subscriptions.
                _jobController.GetOperationOptionsAsBooleans(out needDestinationInformationForOperationCopy, out isBeforeRunningState, out hasTimedOperation);

                // This ensures the intermediate action runs at most once per job, whichever timing
                // option fires first.
                hasExecutedSpecialOperation = false;

                // if hasTimedOperation is true after this then something is monitoring our timing down here, specifically whether to execute some operation after
                // the job reaches a certain point in the hammer/test scenarios
                bool operationPending = needDestinationInformationForOperationCopy || hasTimedOperation || isBeforeRunningState;

                // The AfterSubmit action runs before any status query.
                if (operationPending && _jobController.TimingOption == TestJobActionTiming.AfterSubmit)
                {
                    // perform special operations and validate that they worked right after submit, and then move on to actually releasing the job
                    validationSuccess = PerformSpecialOperationAndValidate(_clientDirectory, _interactionClient, _actionInfo);
                    hasExecutedSpecialOperation = true;
                }

                // The InteractionClient WaitForCompletion timing does not vary by our poll frequency, note that,
                // in configuration, we can see where the timing options pertain (default 5s, the polling frequency).
                CurrentJobStatus = _interactionClient.QueryStatusAndWait();

                // The pending wait only runs for the AfterPending timing, and only if no action
                // has run yet.
                if (operationPending && !hasExecutedSpecialOperation && _jobController.TimingOption == TestJobActionTiming.AfterPending)
                {
                    // important to note the reason the first forloop exits may be because the job is no longer pending but has failed, don't be surprised in that case your after pending action won't run
                    // alternatively if your option is after queued with execution immediately before; it will never run since job completes immediately on the backend, but will have the same error reporting in the old XSD case for hammer.
                    MockSolverTestingClient.WriteMessage(this, false, 0, true, "Waiting for job to exit pending state.");  // Do not localize

                    // wait for the job to exit the pending state, if we had asked for these subscriptions, else it just goes through. 
                    while (CurrentJobStatus.Pending)
                    {
                        // Status is polled every 250 ms. The loop ends on any state that is not
                        // pending, including failure.
                        Thread.Sleep(250);
                        CurrentJobStatus = _interactionClient.QueryStatusAndWait();
                    }

                    MockSolverTestingClient.WriteMessage(this, false, 1, true, "Job is no longer pending.");  // Do not localize

                    validationSuccess = PerformSpecialOperationAndValidate(_clientDirectory, _interactionClient, _actionInfo);
                    hasExecutedSpecialOperation = true;
                }

                // The default polling values supply the poll interval used in the running loop.
                ClientPollingDefaults defaults = ClientPollingDefaults.CreateDefault();

                MockSolverTestingClient.WriteMessage(this, false, 0, true, "Waiting for running state.");  // do not localize

                // This blocks until the job is running. The after-running timer starts from this
                // point.
                CurrentJobStatus = ((IInteractionClientAdvanced)_interactionClient).WaitForRunning();

                // After the job starts running, we want to do the AfterRunningTime operation, and here is
                // where the client waits for that much time after it starts running and then proceeds.
                // We always do at least one AfterRunningTime style option (even AfterPending is covered by performing it 
                // first, which happens above).
                DateTime timeSinceRunningStart = DateTime.Now;
                
                // This is the initial poll interval. AfterRunningTimeCheck may replace it with the
                // time remaining.
                TimeSpan appropriateClientflagPollTime = TimeSpan.FromMilliseconds(defaults.InteractionClientWaitForCompletionMillisecondsPollFrequency);

                MockSolverTestingClient.WriteMessage(this, false, 1, true, "Job is running.");  // Do not localize

                // The loop stops on any terminal state. Failures are judged later by the
                // validator.
                while (!CurrentJobStatus.IsTerminal)
                {
                    // client has requested at least one option past 'during submit', and we haven't completed that special operation
                    if (operationPending && !hasExecutedSpecialOperation && AfterRunningTimeCheck(timeSinceRunningStart, _jobController, out appropriateClientflagPollTime))
                    {
                        // Once this runs, the poll interval goes back to the default.
                        validationSuccess = PerformSpecialOperationAndValidate(_clientDirectory, _interactionClient, _actionInfo);
                        hasExecutedSpecialOperation = true;
                        appropriateClientflagPollTime = TimeSpan.FromMilliseconds(defaults.InteractionClientWaitForCompletionMillisecondsPollFrequency);
                    }

                    // note this code means when runtime cancel is done, we will attempt to sync up with the cancel state, but may not be able to sync with the limited timings here in the hammer/test client and our coarse timings given it polls for the timings. The test still is considered a success based on our analysis (the cancel command may be seen by the test as a failure in it's own right). This could be better but we recommend parallel commands as the solution to knowing when the cancel is actually complete.
                    // the else is there to prevent the server cancel etc. from factoring into the test so that it can fail; again Parallel Command support would fix this I think.
                    
                    // don't sleep if it hasn't been marked as complete/terminal, else we lose the last ms after the job is complete/9.8ms more of time
                    // in our test tools for no reason when the job is already done.
                    if (!operationPending ||hasExecutedSpecialOperation)
                    {
                        // The extra sleep applies only once no action is pending, so that it does
                        // not delay a timed action.
                        if (this.ClientSleepTimeAfterAction > 0)
                        {
                            MockSolverTestingClient.WriteMessage(this, false, 0, true, "Client is sleeping for {0}ms.", this.ClientSleepTimeAfterAction);   // do not localize

                            Thread.Sleep(this.ClientSleepTimeAfterAction);

                            MockSolverTestingClient.WriteMessage(this, false, 1, true, "Client is waking up.");  // do not localize
                        }
                    }

                    // The interval is either the default or the time left until the action. A zero
                    // interval makes this a tight poll.
                    Thread.Sleep(appropriateClientflagPollTime);

                    CurrentJobStatus = _interactionClient.QueryStatusAndWait();
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so finalization and release still run afterwards.
                Logging.LogException(e);
                // and continue into process result to make sure everything releases OK, not changing the result though since
                // these exceptions aren't all that interesting here.  Process results may report another error
                // in that case but it won't hurt.
            }

            // round two:  Do certain operations until completion of the job to mix it up timing-wise
            MockSolverTestingClient.WriteMessage(this, false, 0, true, "Performing Intermediate cleanup.");  // do not localize

            // Intermediate operation requested
            _postIntermediateAction(_clientDirectory, _actionInfo);

            MockSolverTestingClient.WriteMessage(this, false, 0, true, "Job is finalizing.");  // do not localize
            // This stays null if finalization is cancelled, which the check below turns into a
            // false result.
            IFinalizationClient testFinalizationClient = null;

            // Note - nested try, etc depends on our Intermediate cleanup, before finalization having occurred (or at least the
            // code for it, which was moved post 2.2 to earlier in the tool; in case finalization isn't done it needs to work)
            //
            // Critical to this is the ManualRest event, and out manual tracking of when the job and/or the client finish operations
            // exchanged for external cancel relating elements on the client runtime.
            try
            {
                // Finalization requested
                using (var finalizeAsyncResult = _interactionClient.FinalizeAsync())
                {
                    // The cancellation handle lets a cancelled test stop waiting for finalization.
                    bool completed = finalizeAsyncResult.WaitForCompletion(CancellationTokenSource.Token.WaitHandle,
                                                                   out testFinalizationClient);

                    if (!completed)
                    {
                        if (!CancellationTokenSource.IsCancellationRequested)
                        {
                            throw new InvalidOperationException("WaitForCompletion should not have returned unless our cancellation token was cancelled.  Something is broken, this should never be hit."); //Do not localize;
                        }
                    }
                }

                MockSolverTestingClient.WriteMessage(this, false, 1, true, "Finalization complete.");  // do not localize

                // otherwise finalization wasn't requested by the runtime option, end here
                if (testFinalizationClient == null)
                {
                    // Cancelled finalization returns false, and the finally block still releases
                    // the job.
                    return false;
                }

                MockSolverTestingClient.WriteMessage(this, false, 1, true, "Validating finalization results.");  // do not localize

                // validate that what we got back matches what is expected, and return that result, in addition to the cancel thing
                validationSuccess = _validateJobResult(_clientDirectory, testFinalizationClient.DownloadResult,
                    testFinalizationClient.FinalStatus, _validationInfo) && validationSuccess;
                
                // The result combines the final validation with any earlier intermediate action
                // failure.
                return validationSuccess;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                // Marking the exception keeps cleanup from masking it with a second one.
                exceptionOccurred = true;

                // Propagate earlier exception.
                throw;
            }
            finally
            {
                // cleanup IInteractionClient
                if (validationSuccess)
                {
                    MockSolverTestingClient.WriteMessage(this, false, 0, true, "Cleaning up and Releasing job.");  // do not localize

                    // The job is released and the folder is deleted only when validation passed. A
                    // failed run keeps both for debugging.
                    Cleanup(testFinalizationClient, exceptionOccurred);

                    MockSolverTestingClient.WriteMessage(this, false, 1, true, "Job Cleaned.");  // do not localize
                }
                else
                {
                    MockSolverTestingClient.WriteMessage(this, false, 0, true, "NOT Cleaning up and Releasing job because validation failed");  // do not localize

                    // do not cleanup on validation failure, i.e. purposely leave the job directory so it can be debugged from RSM
                }
            }
        }

        /// <summary>
        /// Returns true if the required amount of time has passed since the job first transitioned to the running state
        /// and hence the operation should be performed.  The remaining amount of time to wait for is returned on an output
        /// parameter.
        /// </summary>
        /// <param name="runningStartTime">time since the job transitioned to the running state.</param>
        /// <param name="controller">controller object specifying timings.</param>
        /// <param name="timeRemaining">the running time remaining.</param>
        /// <returns>true if the time has elapsed and we want to proceed now.</returns>
        private static bool AfterRunningTimeCheck(DateTime runningStartTime, TestJobController controller, out TimeSpan timeRemaining)
        {
            // The value stays zero for an immediate run, which the caller overwrites with the
            // default poll interval.
            timeRemaining = TimeSpan.Zero;

            DateTime nowTime = DateTime.Now;

            switch (controller.TimingOption)
            {
                // these cases don't support queries that will start at the running state, they do special operations before, or don't do special ops at all.
                case TestJobActionTiming.None:
                case TestJobActionTiming.DuringSubmit:
                case TestJobActionTiming.AfterSubmit:
                case TestJobActionTiming.AfterPending:
                    // Earlier timings are handled before the running loop, so reaching here means
                    // the caller's checks are wrong.
                    throw new InvalidOperationException("Runtime option is being incorrectly handled, it has the incorrect value used here.");
                // these are the cases we are dealing with for WaitForRunning and then trying to match the running status/operation of cancel or exit correctly.
                default:
                    // For example, with ClientAfterRunningTime set to 10 and 4 seconds elapsed,
                    // this returns false and the remaining time is 6 seconds.
                    TimeSpan targetRuntime = TimeSpan.FromSeconds(controller.ClientAfterRunningTime);
                    TimeSpan timeElapsed = nowTime - runningStartTime;

                    if (timeElapsed >= targetRuntime)
                    {
                        // time has already elapsed, so do the actual operation now.
                        return true;
                    }

                    // time still elapsing, get remaining time in method return and wait that long 
                    // on the next check in the file, before further processsing.
                    timeRemaining = targetRuntime - timeElapsed;
                    return false;
            }
        }

        /// <summary>
        /// Perform the special operation at the defined point in the cycle, which is validation of job File download, sizing, content etc.
        /// </summary>
        /// <param name="clientDirectory">the client directory where the operation is being conducted</param>
        /// <param name="client">the interaction client for the running job.</param>
        /// <param name="actionInfo">the extra information about the action to perform.</param>
        /// <returns>true if the operation succeeds or if for some reason we aren't even testing the classifier path of code, false if the
        /// operation should be considered a failure.</returns>
        private bool PerformSpecialOperationAndValidate(string clientDirectory, IInteractionClient client, object actionInfo)
        {
            MockSolverTestingClient.WriteMessage(this, false, 0, true, "Intermediate call starting now.");  // do not localize
            
            // A delegate returning false marks the whole test as failed, but the job still runs to
            // its end.
            bool opSuccess = _performAndValidateIntermediateAction(clientDirectory, client, actionInfo);

            if (!opSuccess)
            {
                MockSolverTestingClient.WriteMessage(this, true, 1, true, "Intermediate operation testing failed.");  // do not localize
            }

            return opSuccess;
        }

        /// <summary>
        /// Cleans up the given interaction client (if non-null), via releasing the job and 
        /// finally cleaning up the client side temporary directory that was passed in.
        /// </summary>
        /// <param name="interactionClient">the possibly null interaction client to be released.</param>
        /// <param name="exceptionAlreadyOccurred">if an exception has occurred, so we don't mask it with another directory deletion
        /// related exception as appropriate.</param>
        private void Cleanup(IInteractionClient interactionClient, bool exceptionAlreadyOccurred)
        {
            try
            {
                if (interactionClient != null)
                {
                    // Release can throw. The folder is still removed in the finally block.
                    interactionClient.ReleaseAndWait();
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception Releasing job after failed Submission"); //Do not localize
                          
                // The release error is rethrown only if no earlier exception exists, so the
                // original error is never hidden.
                if (!exceptionAlreadyOccurred)
                {
                    // report exception otherwise
                    exceptionAlreadyOccurred = true;
                    throw;
                }
            }
            finally
            {
                // always cleanup client directory
                CleanupDirectory(exceptionAlreadyOccurred);
            }
        }

        /// <summary>
        /// Cleans up the given finalization client (if non-null), via releasing the job and 
        /// finally cleaning up the client side temporary directory that was passed in.
        /// </summary>
        /// <param name="finalizationClient">the possibly null interaction client to be released.</param>
        /// <param name="exceptionAlreadyOccurred">if an exception has occurred, so we don't mask it with another directory deletion
        /// related exception as appropriate.</param>
        private void Cleanup(IFinalizationClient finalizationClient, bool exceptionAlreadyOccurred)
        {
            try
            {
                if (finalizationClient != null)
                {
                    // This is the finalization counterpart of the Release call, with the same
                    // rethrow rule.
                    finalizationClient.Release();
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception Releasing job"); //Do not localize

                if (!exceptionAlreadyOccurred)
                {
                    // report exception otherwise
                    exceptionAlreadyOccurred = true;
                    throw;
                }
            }
            finally
            {
                // always cleanup client directory
                CleanupDirectory(exceptionAlreadyOccurred);
            }
        }

        /// <summary>
        /// Cleanup the client directory specified (by the caller of <see cref="ITestingClient.BasicTestAndWait(string,string)"/>, 
        /// etc methods.
        /// </summary>
        /// <param name="exceptionAlreadyOccurred">if an exception has already occurred, don't report exceptions here.</param>
        private void CleanupDirectory(bool exceptionAlreadyOccurred)
        {
            try
            {
                // With Never, the folder is kept, even though the job was released.
                if (_jobController.CleanupOption == TestJobCleanupOption.Never)
                {
                    return;
                }

                if( Directory.Exists( _clientDirectory ) )
                {
                    // This is a recursive delete, which removes the downloaded results as well.
                    Directory.Delete(_clientDirectory, true);
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception cleaning up client directory"); //Do not localize

                // A deletion error is reported only if nothing else failed first.
                if (!exceptionAlreadyOccurred)
                {
                    throw;
                }
            }
        }
        #endregion

        #region TaskBasedAsyncResult Implementation

        /// <summary>
        /// Conversion routine used to go from T=bool to the FinalResult here bool which is a 1:1 mapping, just casting
        /// boolean values here as appropriate on the given result from the operation task.
        /// </summary>
        /// <param name="taskResult">The task result.</param>
        /// <returns>the task result itself, directly mapping to the result we need, no custom processing.</returns>
        protected override bool CreateFinalResultFromTaskResult(bool taskResult)
        {
            return taskResult;
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Dispose test client async result.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // The submission result and the event are owned here and disposed only once.
                _submissionAsyncResult.Dispose();
                _submissionCompletEvent.Dispose();
            }
            _disposed = true;

            base.Dispose(disposing);
        }
        #endregion
    }
}
