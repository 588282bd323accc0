/*
 * Builds and parses persistable portal job ids, and adds extension helpers that drive an
 * IPortalService to release jobs, read and add log messages, and save job reports. An id is the
 * client architecture prefix followed by connection name, '|', portal architecture name, '#' and
 * web job id. CreatePersistableId writes that form; ResumePersistableId, PeekWebDetails and
 * PeekConnectionName read it back by locating the first '@', '|' and '#'. Connections are opened
 * or reopened through the portal factory, and CreateService wraps the resulting service in
 * PortalServiceWrapper so later calls get its reopen-on-failure handling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melmedex.Rsm.Client.Common;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;
using Locale = Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Client.Portal.Utilities
{
    /// <summary>
    /// ID format: [{ConnectionName}@]{ConnectionName}|{PortalArchitecture}#{WebJobId}
    /// </summary>
    internal static class PortalUtilities
    {
        /// <summary>
        /// When parsing, the first occurrence of each token marks a field boundary, so a connection
        /// name must contain neither '|' nor '#'.
        /// </summary>
        internal const string EndConnectionNameToken = "|";
        internal const string EndOfPortalArchitectureToken = "#";

        /// <summary>
        /// Only the Exception outcome throws; Cancelled and failed outcomes pass through for the
        /// caller to inspect. A null result throws ArgumentNullException.
        /// </summary>
        internal static void ThrowIfWebResultHasException(IWebResult webResult)
        {
            if (webResult == null)
            {
                throw new ArgumentNullException("webResult");
            }

            if (webResult.Outcome == ServiceCallOutcome.Exception)
            {
                // Because from client's perspective receiving "ServiceCallOutcome.HasException" means the job was aborted, then let's create the
                // corresponding class of exception and wrap the previous exception into it. This means that when the client receives this form of
                // exception, it can treat it the same whether it came from the standard client or the portal client.
                throw new JobClientException(
                    Locale.Message.Format(webResult.FailureMessage),
                    new ClientWebException(webResult.StackTrace));
            }
        }

        /// <summary>
        /// The job leaves the global active-submit cache before the release call is made, so the
        /// entry is gone even if that call throws.
        /// </summary>
        internal static IWebResult ReleaseJob(this IPortalService portalService, PortalJobId jobId, bool immediately,
            bool finalizeWasSuccessful, IClientJobEventsListener jobCallbacks)
        {
            try
            {
                ActiveSubmitCache.GlobalActiveSubmitCache.Remove(jobId.ToPersistableFormat());

                // The caller's immediately and finalizeWasSuccessful flags travel to the portal
                // inside ReleaseData.
                var releaseResult = portalService.ReleaseJob(
                    "", jobId.WebJobId,
                    new ReleaseData(finalizeWasSuccessful, immediately));

                // Only an Exception outcome throws here; a failed release result is returned to
                // the caller as it is.
                releaseResult.ThrowIfException();

                return releaseResult;
            }
            finally
            {
                // Make sure we tell the user that the job has been released even if the finalize failed.
                if (null != jobCallbacks)
                {
                    jobCallbacks.JobReleased(new JobReleasedEventArgs(jobId));
                }
            }
        }

        /// <summary>
        /// Example: webJobId "42", connectionName "conn" and an architecture named A give the
        /// Portal prefix from JobIdUtilities followed by "conn|A#42".
        /// </summary>
        internal static string CreatePersistableId(string webJobId, PortalArchitecture portalArchitecture,
            string connectionName)
        {
            var prefix = JobIdUtilities.GetPersistableArchitecturePrefix(ClientArchitecture.Portal);

            var portalSpecificPortion = CreatePortalSpecificPortionOfPersistableId(
                webJobId,
                portalArchitecture,
                connectionName);

            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", prefix, portalSpecificPortion);
        }

        /// <summary>
        /// Reconstructs a portal job Id from the given persistable id.
        /// </summary>
        /// <param name="persistableId">ID to be parsed.</param>
        internal static PortalJobId ResumePersistableId(this string persistableId)
        {
            if (string.IsNullOrEmpty(persistableId))
            {
                throw new ArgumentNullException("persistableId");
            }

            // PeekWebDetails throws on an id with no '|' or '#' before the web job id is cut out,
            // so the parse below always finds a '#'.
            var webDetails = PeekWebDetails(persistableId);
            var webJobId = ParseWebJobIdFromPersistableId(persistableId);

            return new PortalJobId(webJobId, webDetails.Item1, webDetails.Item2);
        }

        /// <summary>
        /// Peeks the web details (eg, architecture and connection name) from the persistable id, without fully parsing it.
        /// </summary>
        /// <param name="persistableId">Id to peek</param>
        /// <returns>Tuple: Item1 is PortalArchitecture, Item2 is connection name</returns>
        /// <remarks>Full format of persistable ID: xxx@yyy|PortalArchitecture[...].  xxx@ portion is optional.</remarks>
        internal static Tuple<PortalArchitecture, string> PeekWebDetails(string persistableId)
        {
            if (string.IsNullOrEmpty(persistableId))
            {
                throw new ArgumentNullException("persistableId");
            }

            // Text before the first '@' is skipped. When '@' is missing (IndexOf returns -1) or is
            // the first character, the name is taken from index 0, and in the latter case it
            // includes that '@'.
            var startPosConnectionName = persistableId.IndexOf(
                "@",
                StringComparison.Ordinal);

            var offset = 1;

            if (startPosConnectionName <= 0)
            {
                startPosConnectionName = 0;
                offset = 0;
            }

            var endPosConnName = persistableId.IndexOf(
                EndConnectionNameToken,
                StringComparison.Ordinal);

            var endPosArch = persistableId.IndexOf(
                EndOfPortalArchitectureToken,
                StringComparison.Ordinal);

            // A token that is missing (-1) or sits at index 0 makes the id invalid.
            if (endPosConnName <= 0 || endPosArch <= 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid format : {0}",
                    persistableId));
            }

            // Extract connection name
            var connName = persistableId.Substring(
                startPosConnectionName + offset, endPosConnName - startPosConnectionName - offset);

            // Extract architecture
            var archStr = persistableId.Substring(endPosConnName + 1, endPosArch - endPosConnName - 1);

            // Enum.Parse throws ArgumentException when the text names no PortalArchitecture value.
            return new Tuple<PortalArchitecture, string>(
                (PortalArchitecture) Enum.Parse(typeof (PortalArchitecture), archStr), connName);
        }

        /// <summary>
        /// Peeks the connection name used by the persistable id.
        /// </summary>
        /// <param name="persistableId">Id to peek</param>
        /// <returns>Connection name.</returns>
        /// <remarks>Full format of persistable ID: xxx@yyy|PortalArchitecture[...].  xxx@ portion is optional.</remarks>
        internal static string PeekConnectionName(string persistableId)
        {
            // Same scan as PeekWebDetails, but a malformed id yields null instead of an exception,
            // and the architecture text is never parsed, so an unknown architecture name is not an
            // error here.
            if (string.IsNullOrEmpty(persistableId))
            {
                throw new ArgumentNullException("persistableId");
            }

            var startPosConnectionName = persistableId.IndexOf(
                "@",
                StringComparison.Ordinal);

            var offset = 1;

            if (startPosConnectionName <= 0)
            {
                startPosConnectionName = 0;
                offset = 0;
            }

            var endPosConnName = persistableId.IndexOf(
                EndConnectionNameToken,
                StringComparison.Ordinal);

            var endPosArch = persistableId.IndexOf(
                EndOfPortalArchitectureToken,
                StringComparison.Ordinal);

            if (endPosConnName <= 0 || endPosArch <= 0)
            {
                // Job Id isn't in the correct format; we can't extract the connection name
                return null;
            }

            // Extract connection name
            var connName = persistableId.Substring(
                startPosConnectionName + offset, endPosConnName - startPosConnectionName - offset);

            return connName;
        }

        internal static IEnumerable<ILogMessage> GetLog(this IPortalService portalService, PortalJobId jobId,
            GetLogResultState lastState, out GetLogResultState newState)
        {
            // The previous state is converted to portal request inputs, and the state built from
            // this response goes back through newState for the caller's next call.
            var inputs = DataModelConversions.ToPortalForm(lastState);

            var getJobLogResult = portalService.GetJobLog("", jobId.WebJobId, inputs);

            // An Exception outcome becomes JobClientException through ThrowIfException; any other
            // result reported as failed is then raised as JobClientException carrying its failure
            // message.
            getJobLogResult.ThrowIfException();

            if (getJobLogResult.Failed())
            {
                throw new JobClientException(getJobLogResult.FailureMessage);
            }

            // Convert the portal format into clientobject model format.
            newState = DataModelConversions.ToClientGetLogResultState(getJobLogResult.Data);

            return getJobLogResult.Data.Messages;
        }

        /// <summary>
        /// Adds the given log messages (as paraphrased text only, not message catalog keys) to the logs on the portal.
        /// </summary>
        internal static void AddLogMessages(this IPortalService portalService, PortalJobId portalJobId,
            LogMessageType msgType,
            IEnumerable<string> messages)
        {
            // The messages are copied into a list before being wrapped read-only, so the incoming
            // sequence is enumerated once.
            portalService.AddLogMessages(portalJobId.WebJobId, msgType, messages.ToList().AsReadOnly());
        }

        /// <summary>
        /// The job log and the job information must both return Success before anything is written;
        /// any other outcome throws InvalidOperationException with that result's failure message.
        /// The submit time is converted to local time before it is handed to the report writer.
        /// </summary>
        internal static void SaveJobReport(this IPortalService portalService, PortalJobId jobId, IJobStatus jobStatus,
            string outputFilePath, JobReportType reportType, bool includeDebug, bool includeTimestamp,
            bool includeLineNumber)
        {
            if (string.IsNullOrEmpty(outputFilePath))
            {
                throw new ArgumentNullException("outputFilePath");
            }

            // Log message retrieval

            var inputs = new GetJobLogData(DateTime.MinValue, 0, 0);

            var getJobLogResult = portalService.GetJobLog("", jobId.WebJobId, inputs);

            if (getJobLogResult.Outcome != ServiceCallOutcome.Success)
            {
                throw new InvalidOperationException(getJobLogResult.FailureMessage);
            }

            // Other job info

            var jobInfoResult = portalService.GetJobInformation(jobId.WebJobId);

            if (jobInfoResult.Outcome != ServiceCallOutcome.Success)
            {
                throw new InvalidOperationException(jobInfoResult.FailureMessage);
            }

            // Create report
            JobClientUtilities.SaveJobReport(
                outputFilePath,
                reportType,
                includeDebug,
                includeTimestamp,
                includeLineNumber,
                getJobLogResult.Data.Messages,
                jobInfoResult.Data.Name,
                jobInfoResult.Data.ConfiguredQueue,
                jobInfoResult.Data.ClusterConfiguration,
                jobInfoResult.Data.Owner,
                jobInfoResult.Data.SubmitTime.ToLocalTime(),
                jobStatus);
        }

        #region Extension methods

        /// <summary>
        /// Extension form of ThrowIfWebResultHasException, so a result can be checked in place.
        /// </summary>
        internal static void ThrowIfException(this IWebResult webResult)
        {
            ThrowIfWebResultHasException(webResult);
        }

        #endregion

        #region Support methods

        /// <summary>
        /// Opens a connection and returns the real service wrapped in PortalServiceWrapper, which
        /// keeps the factory so it can reopen the connection after a failure.
        /// </summary>
        internal static IPortalService CreateService(this IPortalFactory portalFactory, PortalClientRequirements requirements)
        {
            var connectionToken = OpenConnection(portalFactory, requirements);
            var realPortalService = portalFactory.CreateService(connectionToken);
            return new PortalServiceWrapper(realPortalService, portalFactory);
        }

        /// <summary>
        /// Reopens by connection name alone; nothing else is taken from the old token. The
        /// close-existing flag is read from client settings on every call.
        /// </summary>
        internal static ConnectionToken ReopenConnection(IPortalFactory portalFactory, ConnectionToken connectionToken)
        {
            var closeExisting =
                AppSettingsConfiguration.ClientSettings.Get<bool>("PortalCloseExistingConnectionOnOpen");

            return portalFactory.OpenExistingConnection(connectionToken.Connection.Name, closeExisting,
                PortalSpecificHelpers.AboutToOpenExistingConnectionCallback);
        }

        /// <summary>
        /// When the requirements hold only a connection name, that existing connection is reopened;
        /// otherwise a new connection is opened from the URI, credentials, workspace and name.
        /// </summary>
        internal static ConnectionToken OpenConnection(IPortalFactory portalFactory, PortalClientRequirements requirements)
        {
            var closeExisting =
                AppSettingsConfiguration.ClientSettings.Get<bool>("PortalCloseExistingConnectionOnOpen");

            if (requirements.IsExistingConnectionNameOnly)
            {
                return portalFactory.OpenExistingConnection(requirements.ConnectionName, closeExisting,
                    PortalSpecificHelpers.AboutToOpenExistingConnectionCallback);
            }

            return portalFactory.OpenConnection(requirements.Uri, requirements.UserName,
                requirements.Password, requirements.Workspace, requirements.ConnectionName,
                closeExisting);
        }

        /// <summary>
        /// Produces the part of the id after the client prefix,
        /// connectionName|architecture#webJobId; PeekWebDetails and ParseWebJobIdFromPersistableId
        /// take it apart again.
        /// </summary>
        private static string CreatePortalSpecificPortionOfPersistableId(string webJobId,
            PortalArchitecture portalArchitecture, string connectionName)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}{4}", connectionName, EndConnectionNameToken,
                portalArchitecture, EndOfPortalArchitectureToken, webJobId);
        }

        /// <summary>
        /// Returns everything after the first '#', so a web job id may itself contain '#'. With no
        /// '#', IndexOf gives -1 and the whole string is returned.
        /// </summary>
        private static string ParseWebJobIdFromPersistableId(string persistableId)
        {
            var posEndOfArchitecture = persistableId.IndexOf(
                EndOfPortalArchitectureToken,
                StringComparison.Ordinal);

            return persistableId.Substring(posEndOfArchitecture + 1);
        }

        #endregion
    }
}
