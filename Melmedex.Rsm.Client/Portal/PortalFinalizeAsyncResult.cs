/*
 * Finalizes a job once it has stopped running. DoTaskOperation waits for the interaction client to
 * report completion, aborting the job first if the wait was cancelled. It then signals
 * DownloadStarted, calls the portal service's FinalizeJob and returns the download result, final
 * status and web result as a tuple, which CreateFinalResultFromTaskResult turns into a
 * PortalFinalizationClient. On success a download-complete event fires in the background with the
 * result's tags or names. If anything throws, the exception is logged, a failure event with an
 * empty list fires, and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
    //A pretty complex async result class.
    internal class PortalFinalizeAsyncResult : AbstractPortalOperationAsyncResult<Tuple<IDownloadResult, IJobStatus, IWebResult<IFinalizeResult>>, IFinalizationClient>, IFinalizeAsyncResult
    {
        /// <summary>
        /// Set once the wait for completion is over and before FinalizeJob is called. Nothing
        /// resets it, so it stays signalled; Dispose closes it.
        /// </summary>
        private readonly ManualResetEvent _downloadStarted = new ManualResetEvent(false);

        private readonly IClientJobEventsListener _jobCallbacks;
        private readonly PortalJobId _jobId;
        private readonly IInteractionClient _interactionClient;
        /// <summary>
        /// Volatile so a thread reading DownloadStartedSuccessfully sees the write made in
        /// DoTaskOperation. This class only ever sets it to true.
        /// </summary>
        private volatile bool _downloadStartedSuccessfully;
        private bool _disposed;

        /// <summary>
        /// portalService goes to the base class. The other three arguments are required, and a null
        /// one throws ArgumentNullException before any field is assigned.
        /// </summary>
        internal PortalFinalizeAsyncResult(IPortalService portalService, PortalJobId jobId, IInteractionClient interactionClient,
            IClientJobEventsListener jobCallbacks)
            : base(portalService)
        {
            if (jobId == null) { throw new ArgumentNullException("jobId"); }
            if (jobCallbacks == null) { throw new ArgumentNullException("jobCallbacks"); }
            if (interactionClient == null) { throw new ArgumentNullException("interactionClient"); }

            _jobCallbacks = jobCallbacks;
            _jobId = jobId;
            _interactionClient = interactionClient;
        }

        /// <summary>
        /// Callers can wait on this handle to learn that the completion wait has ended and the
        /// finalize call is about to start.
        /// </summary>
        public WaitHandle DownloadStarted
        {
            get { return _downloadStarted; }
        }
        public bool DownloadStartedSuccessfully
        {
            get { return _downloadStartedSuccessfully; }
        }

        #region AbstractPortalOperationAsyncResult implementation

        /// <summary>
        /// Unpacks the tuple in the order DoTaskOperation builds it: download result, then status,
        /// then web result.
        /// </summary>
        protected override IFinalizationClient CreateFinalResultFromTaskResult(Tuple < IDownloadResult, IJobStatus,IWebResult< IFinalizeResult>> taskResult)
        {
            return CreateFinalizationClient(taskResult.Item1, taskResult.Item2, taskResult.Item3);
        }

        protected override Tuple<IDownloadResult, IJobStatus, IWebResult<IFinalizeResult>> DoTaskOperation()
        {
            IJobStatus finalStatus;

            // A false return is treated as meaning the wait ended through the cancellation handle
            // rather than through job completion; finalStatus is only usable when the return is
            // true.
            bool normalCompletion = _interactionClient.WaitForCompletion(CancellationTokenSource.Token.WaitHandle, out finalStatus);
            if (!normalCompletion)
            {
                // On user cancellation, aborting the job yields a real final status, so the
                // finalize call below still gets valid data. Any other early return is treated as
                // an internal error.
                if (CancellationTokenSource.IsCancellationRequested)
                {
                    //Since WaitForCompletion was cancelled by the user, abort the job before calling Finalize and 
                    //using it's final status.  Other clients rely on the finalization clients being able to return
                    //the job's completion status, so although this may seem odd, we're honoring the contract here...
                    finalStatus = _interactionClient.AbortAndWaitForCompletion();
                }
                else
                {
                    throw new InvalidOperationException(
                        "WaitForCompletion should not have returned unless our cancellation token was cancelled.  Something is broken, this should never be hit.");
                }

            }

            // The finalize data comes from whichever status was obtained, either the normal
            // completion or the abort.
            var data = finalStatus.ToFinalizeData();
            // The flag is written before the event is set, so a thread woken by DownloadStarted
            // already reads true.
            _downloadStartedSuccessfully = true;
            _downloadStarted.Set();

            IWebResult<IFinalizeResult> webResult = null;
            // Starts as a not-available result so the catch block has a download result to report
            // if FinalizeJob or ThrowIfException throws before it is replaced.
            IDownloadResult downloadResult = new NotAvailableDownloadResult();

            try
            {
                // The cancellation wait handle is passed so the web call can stop when this
                // operation is cancelled.
                webResult = PortalService.FinalizeJob(UniqueCallId, _jobId.WebJobId, data, CancellationTokenSource.Token.WaitHandle);
                webResult.ThrowIfException();
                downloadResult = webResult.ToClientDownloadResult(_downloadStartedSuccessfully);

                // A cancelled web result is turned into an OperationCanceledException when our
                // token was cancelled. That exception is caught below like any other, so the
                // failure event still fires.
                if (webResult.Cancelled())
                {
                    if (CancellationTokenSource.IsCancellationRequested)
                    {
                        CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            "Web API returned cancelled, but the async result was not cancelled.  Something is broken, this should never be hit.");
                    }
                } 

                ReadOnlyCollection<string> tagsOrNames;
                // A failed result may carry no data, so an empty list is used then. A successful
                // result's Data is read directly.
                if (!webResult.Successful())
                {
                    tagsOrNames = webResult.Data != null
                        ? webResult.Data.TagsOrNames
                        : new ReadOnlyCollection<string>(new List<string>());
                }
                else
                {
                    tagsOrNames = webResult.Data.TagsOrNames;
                }
                if (tagsOrNames == null)
                {
                    throw new InvalidOperationException("tagsOrNames should not be null at this point");
                }

                // The event arguments are built lazily through the lambda. It captures the local
                // download result, status and web result and builds a second finalization client
                // from them.
                EventFiringHelper.FireDownloadCompleteInTheBackground(_jobCallbacks, () => new JobFilesDownloadCompleteEventArgs(_jobId, CreateFinalizationClient(downloadResult, finalStatus, webResult), tagsOrNames, _downloadStartedSuccessfully, webResult.Successful()));

                // The tuple order must match what CreateFinalResultFromTaskResult unpacks.
                return new Tuple<IDownloadResult, IJobStatus, IWebResult<IFinalizeResult>>(downloadResult, finalStatus, webResult);
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace. The failure event reports an
                // empty name list and false for success, whatever the web result said.
                Logging.LogException(ex);
                EventFiringHelper.FireDownloadCompleteInTheBackground(_jobCallbacks,
                    () =>
                        new JobFilesDownloadCompleteEventArgs(_jobId,
                            CreateFinalizationClientWhenFinalizeThrew(downloadResult, finalStatus),
                            new ReadOnlyCollection<string>(new List<string>()), _downloadStartedSuccessfully, false));
                throw;
            }
        }

        #endregion

        /// <summary>
        /// The handle is closed only on an explicit dispose and only once. _disposed is set on both
        /// paths before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _downloadStarted.Close();
            }

            _disposed = true;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Used only on the exception path, where no web result may exist, so false is passed in
        /// its place.
        /// </summary>
        private IFinalizationClient CreateFinalizationClientWhenFinalizeThrew(IDownloadResult downloadResult, IJobStatus finalStatus)
        {
            return new PortalFinalizationClient(PortalService, _jobId,
                downloadResult, finalStatus, false, _jobCallbacks);
        }

        private IFinalizationClient CreateFinalizationClient(IDownloadResult downloadResult, IJobStatus finalStatus, IWebResult<IFinalizeResult> finalizeWebResult)
        {
            return new PortalFinalizationClient(PortalService, _jobId,
                downloadResult, finalStatus, finalizeWebResult, _jobCallbacks);
        }

    }
}
