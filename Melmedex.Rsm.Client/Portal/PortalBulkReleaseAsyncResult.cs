/*
 * Releases a list of portal jobs one after another as a single async operation with a time limit.
 * The IDs are copied at construction, and the timeout comes from the PortalGetStatusTimeout client
 * setting, parsed with the invariant culture. The release loop stops at the first job whose
 * release does not succeed and reports that outcome. Timeouts and other exceptions are logged and
 * turned into a false result rather than thrown.
 */
namespace Melmedex.Rsm.Client.Portal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Portal.Utilities;
    using Melmedex.Rsm.Utilities;
    using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
    using Melmedex.Rsm.Web.Data.Inputs;
    using Melmedex.Rsm.Web.Data.Results;
    using Melmedex.Rsm.Web.Data.Results.Generic;
    using Melmedex.Rsm.Web.Portal;

    /// <summary>
    /// Represents an asynchronous job release operation.
    /// </summary>
    internal class PortalBulkReleaseAsyncResult : AbstractPortalOperationAsyncResult<bool, bool>, IBulkReleaseAsyncResult
    {
        private readonly List<string> _jobIds;
        private readonly TimeSpan _timeout;
        private readonly bool _immediateRelease;
        internal PortalBulkReleaseAsyncResult(IPortalService portalService, IEnumerable<string> persistedIds, bool immediateRelease)
            : base(portalService)
        {
            _immediateRelease = immediateRelease;
            // ToList copies the sequence, so later changes to the caller's collection do not
            // affect the release.
            _jobIds = persistedIds.ToList();

            // TimeSpan.Parse throws if the setting value is not a valid time span, so a bad value
            // makes construction fail.
            _timeout =
                TimeSpan.Parse(
                    AppSettingsConfiguration.ClientSettings.Get<string>("PortalGetStatusTimeout"),
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        protected override bool CreateFinalResultFromTaskResult(bool taskResult)
        {
            return taskResult;
        }

        protected override bool DoTaskOperation()
        {
            IWebResult<bool> webResult;
            try
            {
                webResult = AsyncFunc.Invoke(() =>
                {
                    // One ReleaseData instance is shared by every job in the batch.
                    var releaseData = new ReleaseData(true, _immediateRelease);
                    foreach (var jobId in _jobIds)
                    {
                        IWebResult releaseResult = this.PortalService.ReleaseJob(this.UniqueCallId, jobId, releaseData);
                        if (releaseResult.Outcome != ServiceCallOutcome.Success)
                        {
                            // Jobs after the failing one are not released; the failure's outcome,
                            // message and stack trace are passed out with Data set to false.
                            return new WebResult<bool>(releaseResult.Outcome, releaseResult.FailureMessage, releaseResult.StackTrace, false);
                        }
                    }

                    return new WebResult<bool>(ServiceCallOutcome.Success, true);
                },
                _timeout);
            }
            catch (TimeoutException ex)
            {
                Logging.LogException(ex, "Timeout during bulk job release");
                return false;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception during bulk job release");
                return false;
            }

            // This call sits outside the try, so an exception raised from the web result
            // propagates instead of becoming false.
            PortalUtilities.ThrowIfException(webResult);
            return webResult.Data;
        }

        protected override void DoTaskOperationComplete()
        {
            try
            {
                base.DoTaskOperationComplete();
            }
            catch (Exception ex)
            {
                // A failure to mark the call complete is only logged, so it cannot fail an
                // operation whose release result is already known.
                Logging.LogException(ex);
            }
        }
    }
}
