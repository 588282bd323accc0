/*
 * Runs one inquire call against the portal service and converts its web result into an
 * IDownloadResult. The caller supplies the call as a function, which is how inquire by tag and
 * inquire by name share this class. DoTaskOperation marks the download as started, invokes the
 * function with the call id and the cancellation handle, and fires an inquire-complete event with
 * the result's tags or names. On any exception it clears the started flag, fires a failure event
 * with an empty list and rethrows. CreateFinalResultFromTaskResult reads the same flag when
 * building the download result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
    internal class PortalInquireAsyncResult : AbstractPortalOperationAsyncResult<IWebResult<IFileTransferResult>, IDownloadResult>, IDownloadAsyncResult
    {
        private readonly ManualResetEvent _downloadStarted = new ManualResetEvent(false);

        /// <summary>
        /// Receives the unique call id and the cancellation wait handle and returns the web result
        /// of the inquire.
        /// </summary>
        private readonly Func<string, WaitHandle, IWebResult<IFileTransferResult>> _portalServiceInquireFunc;
        private readonly IClientJobEventsListener _jobCallbacks;
        private readonly IInteractionClient _interactionClient;
        /// <summary>
        /// Volatile because StartedSuccessfully may be read on another thread while DoTaskOperation
        /// changes it.
        /// </summary>
        private volatile bool _downloadedStartedSuccessfully;
        private bool _disposed;
 
        /// <summary>
        /// portalService goes to the base class. The other three arguments are required and throw
        /// ArgumentNullException when null.
        /// </summary>
        internal PortalInquireAsyncResult(IPortalService portalService, IInteractionClient interactionClient, IClientJobEventsListener jobCallbacks, Func<string, WaitHandle, IWebResult<IFileTransferResult>> portalServiceInquireFunc)
            : base(portalService)
        {
            if (portalServiceInquireFunc == null) { throw new ArgumentNullException("portalServiceInquireFunc"); }
            if (jobCallbacks == null) { throw new ArgumentNullException("jobCallbacks"); }
            if (interactionClient == null) { throw new ArgumentNullException("interactionClient"); }

            _jobCallbacks = jobCallbacks;
            _interactionClient = interactionClient;
            _portalServiceInquireFunc = portalServiceInquireFunc;
        }

        public WaitHandle DownloadStarted
        {
            get { return _downloadStarted; }
        }

        /// <summary>
        /// True from the start of DoTaskOperation, and false again if that operation threw.
        /// </summary>
        public bool StartedSuccessfully
        {
            get { return _downloadedStartedSuccessfully; }
        }

        #region AbstractPortalOperationAsyncResult Implementation

        /// <summary>
        /// Only reached after DoTaskOperation returned normally, so the flag passed here is true.
        /// </summary>
        protected override IDownloadResult CreateFinalResultFromTaskResult(IWebResult<IFileTransferResult> taskResult)
        {
            return taskResult.ToClientDownloadResult(_downloadedStartedSuccessfully);
        }

        protected override IWebResult<IFileTransferResult> DoTaskOperation()
        {
            try
            {
                // Set before the inquire call; cleared again if the call later throws, so the
                // failure event reports it that way.
                _downloadedStartedSuccessfully = true;
                // The handle is signalled before the call and never reset. A waiter must check
                // StartedSuccessfully to learn whether the inquire later failed.
                _downloadStarted.Set();
                var result = _portalServiceInquireFunc(UniqueCallId, CancellationTokenSource.Token.WaitHandle);
                result.ThrowIfException();
                ReadOnlyCollection<string> tagsOrNames;
                // A failed result may carry no data, in which case an empty list is used. A
                // successful result's Data is read directly.
                if (!result.Successful())
                {
                    tagsOrNames = result.Data != null
                        ? result.Data.TagsOrNames
                        : new ReadOnlyCollection<string>(new List<string>());
                }
                else
                {
                    tagsOrNames = result.Data.TagsOrNames;
                }
                if (tagsOrNames == null)
                {
                    throw new InvalidOperationException("tagsOrNames should not be null at this point");
                }
                // The lambda reads the started flag and the result when the event arguments are
                // built, not when the lambda is created.
                EventFiringHelper.FireInquireCompleteInTheBackground(_jobCallbacks, () => new JobInquireCompleteEventArgs(_interactionClient.PersistableId, _interactionClient, tagsOrNames, _downloadedStartedSuccessfully, result.Successful()));

                return result;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                // Cleared before the failure event is fired, so that event and any later
                // StartedSuccessfully read report false.
                _downloadedStartedSuccessfully = false;
                EventFiringHelper.FireInquireCompleteInTheBackground(_jobCallbacks,
                    () =>
                        new JobInquireCompleteEventArgs(_interactionClient.PersistableId, _interactionClient,
                            new ReadOnlyCollection<string>(new List<string>()), _downloadedStartedSuccessfully, false));
                throw;
            }
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// The handle is closed only on an explicit dispose and at most once.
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

        #endregion

    }
}
