/*
 * Wraps a real portal service so that every call goes through the same guard: reopen the
 * connection if an earlier call failed, forward the call to the wrapped service, and on any
 * exception mark the connection for reopening, log the exception and rethrow it. The shared state
 * is _realPortalService plus the _reopenRequired flag. A failed call sets the flag, and the next
 * guarded call replaces the wrapped service with one built on a reopened connection before doing
 * its own work. Calls that take a unique call id reject a null id first. CancelCall and
 * CompleteCall log and rethrow but never set the flag.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal.Utilities
{
    /// <summary>
    /// Class which exposes only the classes of IPortalService that we want to make
    /// available to the rest of the clientobject-model portal assembly.  More importantly
    /// it performs a standard try/catch block to catch exceptions and log them.
    /// </summary>
    internal class PortalServiceWrapper : IPortalService, IPortalCancellationSupport
    {
        /// <summary>
        /// Used only to reopen the connection and create a replacement service after a failure; it
        /// is never reassigned.
        /// </summary>
        private readonly IPortalFactory _portalFactory;
        /// <summary>
        /// Not readonly because ReopenConnectionIfNeeded swaps in a new service; every member reads
        /// this field at call time, so after a reopen all calls go to the new instance.
        /// </summary>
        private IPortalService _realPortalService;
        /// <summary>
        /// Set by any failing IPortalService call and cleared only after a reopen succeeds. If the
        /// reopen itself throws, the flag stays set and the next call tries again.
        /// </summary>
        private bool _reopenRequired;

        internal PortalServiceWrapper(IPortalService realPortalService, IPortalFactory portalFactory)
        {
            _realPortalService = realPortalService;
            _portalFactory = portalFactory;
        }

        #region IPortalService members

        /// <summary>
        /// Forwarded without the guard, so reading this property does not trigger a pending reopen.
        /// </summary>
        public PortalArchitecture Architecture
        {
            get
            { return _realPortalService.Architecture; }
        }

        /// <summary>
        /// Reads the token of whichever service is wrapped right now; ReopenConnectionIfNeeded
        /// takes the connection name to reopen from it.
        /// </summary>
        public Web.Data.ConnectionToken ConnectionToken
        {
            get { return _realPortalService.ConnectionToken; }
        }

        /// <summary>
        /// Every IPortalService method below has this shape. The reopen runs inside the try, so a
        /// failure while reopening is also logged, leaves the flag set and propagates to the
        /// caller.
        /// </summary>
        public IWebResult<bool> CheckClientDirectoryVisibility(string clientDirectory)
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.CheckClientDirectoryVisibility(clientDirectory);
            }
            catch (Exception ex)
            {
                // The flag is set before logging, so the next call still reopens even if logging
                // throws.
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                // A bare throw keeps the original stack trace; no exception is turned into a
                // failed web result anywhere in this wrapper.
                throw;
            }
        }

        public IWebResult<ReadOnlyCollection<string>> GetClusterConfigurations()
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetClusterConfigurations();
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<ReadOnlyCollection<IClusterConfigurationInformation>> GetClusterConfigurationsWithInformation()
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetClusterConfigurationsWithInformation();
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<ReadOnlyCollection<IQueueInformation>> GetQueues(string clusterConfiguration)
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetQueues(clusterConfiguration);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<ReadOnlyCollection<IConfiguredQueue>> GetConfiguredQueues()
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetConfiguredQueues();
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IJobInformation> GetJobInformation(string jobId)
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetJobInformation(jobId);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<ReadOnlyCollection<IJobInformation>> GetAllJobInformation()
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetAllJobInformation();
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<ReadOnlyCollection<IWebJobId>> GetJobs()
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetJobs();
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IWebVersionInfo> GetRsmVersion()
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetRsmVersion();
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike the submit and job-state calls below, this call takes no unique call id, so no
        /// null check is made.
        /// </summary>
        public IWebResult<string> CreateJob(RsmSubmitData rsmSubmitData)
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.CreateJob(rsmSubmitData);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// The call id check sits inside the try, so a null id also sets the reopen flag and is
        /// logged before the ArgumentNullException propagates.
        /// </summary>
        public IWebResult<string> SubmitJob(string uniqueCallId, string jobId, RsmSubmitData rsmSubmitData,
            Action uploadCompleteCallback, WaitHandle cancelHandle)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                // The callback and cancel handle are passed straight through; the wrapper does not
                // watch for cancellation itself.
                return _realPortalService.SubmitJob(uniqueCallId, jobId, rsmSubmitData, uploadCompleteCallback,
                    cancelHandle);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Overload that takes an event listener instead of a plain upload-complete callback; the
        /// guard is identical.
        /// </summary>
        public IWebResult<string> SubmitJob(string uniqueCallId, string jobId, RsmSubmitData rsmSubmitData,
            IPortalSubmitJobEventListener eventListener, WaitHandle cancelHandle)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.SubmitJob(uniqueCallId, jobId, rsmSubmitData, eventListener, cancelHandle);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IJobState> GetJobStatus(string uniqueCallId, string jobId)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.GetJobStatus(uniqueCallId, jobId);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// jobIds and shallowQuery are forwarded unchanged; only the call id is validated here.
        /// </summary>
        public IWebResult<ReadOnlyCollection<Tuple<IWebJobId, IJobState>>> GetJobStatuses(string uniqueCallId, IEnumerable<string> jobIds, bool shallowQuery)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.GetJobStatuses(uniqueCallId, jobIds, shallowQuery);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IGetJobLogResult> GetJobLog(string uniqueCallId, string jobId, GetJobLogData getJobLogData)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.GetJobLog(uniqueCallId, jobId, getJobLogData);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// No call id is involved; the AddLogMessages extension in PortalUtilities reaches this
        /// method with the job's web id and a read-only copy of the messages.
        /// </summary>
        public IWebResult AddLogMessages(string jobId, LogMessageType msgType, ReadOnlyCollection<string> messages)
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.AddLogMessages(jobId, msgType, messages);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult AbortJob(string uniqueCallId, string jobId)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.AbortJob(uniqueCallId, jobId);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult InterruptJob(string uniqueCallId, string jobId)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.InterruptJob(uniqueCallId, jobId);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IFileTransferResult> InquireJobByName(string uniqueCallId, string jobId, ReadOnlyCollection<string> names, WaitHandle cancelHandle)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.InquireJobByName(uniqueCallId, jobId, names, cancelHandle);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IFileTransferResult> InquireJobByTag(string uniqueCallId, string jobId, ReadOnlyCollection<string> tags, WaitHandle cancelHandle)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.InquireJobByTag(uniqueCallId, jobId, tags, cancelHandle);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IFinalizeResult> FinalizeJob(string uniqueCallId, string jobId, FinalizeData finalizeData,
            WaitHandle cancelHandle)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.FinalizeJob(uniqueCallId, jobId, finalizeData, cancelHandle);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// PortalUtilities.ReleaseJob passes an empty string as the call id; only null is rejected,
        /// so that call passes the check.
        /// </summary>
        public IWebResult ReleaseJob(string uniqueCallId, string jobId, ReleaseData releaseData)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return _realPortalService.ReleaseJob(uniqueCallId, jobId, releaseData);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        public IWebResult<IJobConclusionInformation> GetJobConclusionInformation(string jobId)
        {
            try
            {
                ReopenConnectionIfNeeded();
                return _realPortalService.GetJobConclusionInformation(jobId);
            }
            catch (Exception ex)
            {
                FlagReopenConnectionRequired();
                Logging.LogException(ex);
                throw;
            }
        }

        #endregion

        #region IPortalCancellationSupport members

        /// <summary>
        /// The wrapped service must also implement IPortalCancellationSupport, or the cast throws
        /// InvalidCastException, which is logged and rethrown. A pending reopen still runs first,
        /// but a failure here does not set the reopen flag.
        /// </summary>
        public IWebResult CancelCall(string uniqueCallId)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return ((IPortalCancellationSupport) _realPortalService).CancelCall(uniqueCallId);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Handled like CancelCall: reopens if one is pending, casts the wrapped service, and
        /// leaves the flag as it is on failure.
        /// </summary>
        public IWebResult CompleteCall(string uniqueCallId)
        {
            try
            {
                ThrowIfUniqueCallIdNull(uniqueCallId);
                ReopenConnectionIfNeeded();
                return ((IPortalCancellationSupport) _realPortalService).CompleteCall(uniqueCallId);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
                throw;
            }
        }

        #endregion

        #region Support methods

        /// <summary>
        /// Only records that a reopen is needed. The work waits for the next guarded call, so the
        /// failing call's exception is rethrown as it is.
        /// </summary>
        private void FlagReopenConnectionRequired()
        {
            _reopenRequired = true;
        }

        /// <summary>
        /// Reopens by the name held in the current connection token, builds a new real service on
        /// the returned token and then clears the flag. If either step throws, the flag stays true
        /// and the old service remains in place.
        /// </summary>
        private void ReopenConnectionIfNeeded()
        {
            if (!_reopenRequired)
            {
                return;
            }

            // ConnectionToken still comes from the old service here, because the field is replaced
            // only on the next line.
            var newConnectionToken =
                PortalUtilities.ReopenConnection(_portalFactory, ConnectionToken);
            _realPortalService = _portalFactory.CreateService(newConnectionToken);
            _reopenRequired = false;
        }

        /// <summary>
        /// Checks for null only; an empty string passes.
        /// </summary>
        private static void ThrowIfUniqueCallIdNull(string uniqueCallId)
        {
            if (uniqueCallId == null)
            {
                throw new ArgumentNullException("uniqueCallId");
            }
        }
        #endregion
    }
}
