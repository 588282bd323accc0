using System;
using System.Threading;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.JobManagement.Client;
// NOTE: MUST NOT HAVE dependencies on concrete implementations outside of Native here(i.e. Client or Wrapper).

namespace Melmedex.Rsm.Client.Native
{
    //*****************************************************
    //Inquire
    //*****************************************************
    /// <summary>
    /// Native implementation of the <see cref="Core.IDownloadAsyncResult"/> interface.
    /// </summary>
    internal class NativeInquireAsyncResult : AbstractJobManagementAsyncResultWrapper<IInquireResult, Core.Data.Runtime.IDownloadResult>,
        Core.IDownloadAsyncResult, IDisposable
    {
        private readonly Core.IInteractionClient _interactionClient;
        private readonly Core.IClientJobEventsListener _jobCallbacks;

        /// <summary>
        /// Created already signalled: this result is only made once the inquiry has begun, so
        /// waiters never block on it.
        /// </summary>
        readonly ManualResetEvent _downloadStarted = new ManualResetEvent(true);

        internal NativeInquireAsyncResult(
            IInquireAsyncResult asyncResult, 
            Core.IInteractionClient interactionClient,
            Core.IClientJobEventsListener jobCallbacks) : base(asyncResult)
        {
            _interactionClient = interactionClient;
            _jobCallbacks = jobCallbacks;
        }

        #region IDownloadAsyncResult Members

        /// <inheritdoc/>
        public WaitHandle DownloadStarted
        {
            // Our download start synchronization is equivalent to our complete syncronization so it's always "started" at finish.
            get { return _downloadStarted; }
        }

        /// <inheritdoc/>
        public bool StartedSuccessfully
        {
            // Always true, because any failure to start the inquiry surfaces as an exception in
            // the underlying call.
            get { return true;} // an exception will be thrown in the native underlying code if this fails.
        }

        #endregion

        /// <inheritdoc/>
        protected override Core.Data.Runtime.IDownloadResult CreateClientResultFromJobManagementResult(IInquireResult jobManagementResult)
        {
            // The listener is notified each time a result is converted, before the client result
            // is returned.
            _jobCallbacks.JobInquireComplete(new JobInquireCompleteEventArgs(_interactionClient.PersistableId, _interactionClient, 
                jobManagementResult.TagsOrNames,
                StartedSuccessfully, jobManagementResult.Success));

            // The result reports the download as started and as requested, whatever the inquiry's
            // own success.
            return new Native.Data.Runtime.NativeDownloadResult(
                    true, true,
                    jobManagementResult.Success,
                    jobManagementResult.FilesTransferred);
        }

        #region IDisposable

        bool _disposed;

        /// <summary>
        /// Wait for any pending async operation and dispose.
        /// </summary>
        /// <param name="disposing">Flag to determine if we are actively disposing of async objects or finalizing</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                // Closed only on the first explicit dispose; a finalizer run leaves the handle
                // alone.
                _downloadStarted.Close();
            }
            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion
    }
}
