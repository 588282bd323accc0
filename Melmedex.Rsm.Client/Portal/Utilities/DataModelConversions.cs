/*
 * Converts between client data types and the web portal's data types. In one direction it builds
 * the submit data, file search definitions, log request data and finalize data sent to the portal.
 * In the other it turns portal results (job information, statuses, queues, log state and job ids)
 * into client forms. The collection conversions of IWebResult check for an exception and then for
 * failure before reading Data, turning a failure into JobClientException. Job ids rely on
 * PortalUtilities.ResumePersistableId to recover the architecture and connection name stored in
 * the web id's WebData.
 */
using System.Collections.ObjectModel;
using System.Linq;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Portal.Data.Runtime;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;

using IJobInformation = Melmedex.Rsm.Web.Data.Results.IJobInformation;
using IQueueInformation = Melmedex.Rsm.Web.Data.Results.IQueueInformation;
using IConfiguredQueue = Melmedex.Rsm.Web.Data.Results.IConfiguredQueue;

namespace Melmedex.Rsm.Client.Portal.Utilities
{
    /// <summary>
    /// Utility methods for the conversion of the different data models.
    /// </summary>
    internal static class DataModelConversions
    {
        /// <summary>
        /// The configured queue is sent as-is; no lookup happens here. The input and output lists
        /// are converted immediately with ToList. Environment variables are copied into a new
        /// dictionary, so the submit data does not share the definition's collection.
        /// </summary>
        internal static RsmSubmitData ToPortalForm(this FullJobDefinition fullJobDefinition)
        {
            return new RsmSubmitData
            {
                ClientDirectory = fullJobDefinition.Data.ClientDirectory,
                DisplayName = fullJobDefinition.Data.DisplayName,
                JobType = fullJobDefinition.Data.JobType,
                TemplateFileName = fullJobDefinition.Data.TemplateFileName,
                JobName = fullJobDefinition.Data.JobName,
                ConfiguredQueue = fullJobDefinition.Destination.ConfiguredQueue,
                AutomaticInputs = fullJobDefinition.FileHandling.AutomaticInputs,
                AutomaticOutputs = fullJobDefinition.FileHandling.AutomaticOutputs,
                Inputs = fullJobDefinition.FileHandling.InputFiles.Select(
                    d => d.ToPortalForm()).ToList(),
                Outputs = fullJobDefinition.FileHandling.OutputFiles.Select(
                    d => d.ToPortalForm()).ToList(),
                CommandsXmlFileName = fullJobDefinition.CommandsXmlFileName,
                EnvironmentVariables = new System.Collections.Generic.Dictionary<string,string>(fullJobDefinition.EnvironmentVariables)
            };
        }

        internal static FileSearchDefinition ToPortalForm(this JobFileDefinition jobFileDefinition)
        {
            // The portal form carries no transfer direction. Direction is implied by whether the
            // definition sits in the Inputs or the Outputs list.
            return new FileSearchDefinition(jobFileDefinition.SearchPattern, jobFileDefinition.Tag);
        }

        internal static GetJobLogData ToPortalForm(this GetLogResultState logResult)
        {
            // The three log-state values are passed in the same order as the native log conversion
            // uses.
            return new GetJobLogData(
                logResult.LastWriteTime, logResult.LastSize, logResult.LastPosition);
        }

        /// <summary>
        /// Maps client flags to a portal job status, checked in the order pending, active,
        /// terminal. A status matching none of them stays Unknown, and a terminal status that
        /// is not successful, failed or aborted also stays Unknown.
        /// </summary>
        internal static FinalizeData ToFinalizeData(this IJobStatus clientJobStatus)
        {
            // Because the checks run in order, a status that is both Pending and IsTerminal maps
            // to New. One that is IsTerminal with Failed and Aborted both set maps to Failed.
            var jobStatus = JobStatus.Unknown;

            if (clientJobStatus.Pending)
            {
                jobStatus = JobStatus.New;
            }
            else if (clientJobStatus.IsActive)
            {
                jobStatus = JobStatus.Running;
            }
            else if (clientJobStatus.IsTerminal)
            {
                if (clientJobStatus.Successful)
                {
                    jobStatus = JobStatus.Finished;
                }
                else if (clientJobStatus.Failed)
                {
                    jobStatus = JobStatus.Failed;
                }
                else if (clientJobStatus.Aborted)
                {
                    jobStatus = JobStatus.Aborted;
                }
            }

            return new FinalizeData(jobStatus);
        }

        internal static Client.Core.Data.Runtime.IJobInformation ToClientForm(
            this IJobInformation jobInformation)
        {
            // WebData is resumed here only to obtain the connection name. The job id itself goes
            // through the IWebJobId conversion, which resumes WebData a second time.
            PortalJobId portalJobId = PortalUtilities.ResumePersistableId(jobInformation.JobId.WebData);

            return new Client.Core.Data.Runtime.JobInformation(
                jobInformation.JobId.ToClientForm(), jobInformation.Name, jobInformation.Owner,
                jobInformation.SubmitTime, jobInformation.ConfiguredQueue,
                jobInformation.ClusterConfiguration, jobInformation.ClusterQueue,
                jobInformation.ClusterJobId, jobInformation.ClientDirectory, portalJobId.ConnectionName);
        }

        internal static IDownloadResult ToClientDownloadResult(
            this IWebResult<IFileTransferResult> webFileTransferResult, bool startedSuccessfully)
        {
            // The file-transfer and finalize overloads both delegate to
            // PortalDownloadResult.CreateFrom, passing along whether the operation started
            // successfully.
            return PortalDownloadResult.CreateFrom(webFileTransferResult, startedSuccessfully);
        }

        internal static IDownloadResult ToClientDownloadResult(
            this IWebResult<IFinalizeResult> webFinalizeResult, bool startedSuccessfully)
        {
            return PortalDownloadResult.CreateFrom(webFinalizeResult, startedSuccessfully);
        }

        internal static IJobStatus ToClientForm(
            this IJobState statusResult)
        {
            // A plain job state and a conclusion both become a PortalJobStatus built from a status
            // and the released flag. The web-result form instead goes through
            // PortalJobStatus.CreateFrom.
            return new PortalJobStatus(
                statusResult.JobStatus, statusResult.IsReleased);
        }

        internal static IJobStatus ToClientForm(this IWebResult<IJobState> webStatusResult)
        {
            return PortalJobStatus.CreateFrom(webStatusResult);
        }

        internal static IJobStatus ToClientForm(this IJobConclusionInformation conclusionInformation)
        {
            return new PortalJobStatus(
                conclusionInformation.FinalStatus, conclusionInformation.IsReleased);
        }

        internal static Client.Core.Data.IQueueInformation ToClientForm(
            this IQueueInformation webQueueInformation)
        {
            return new Client.Core.Data.QueueInformation(
                webQueueInformation.Name, webQueueInformation.Enabled);
        }

        internal static Client.Core.Data.IConfiguredQueue ToClientForm(
            this IConfiguredQueue webConfiguredQueue)
        {
            // The portal's queue type is passed as its ToString text, matching the string slot
            // used by the native queue conversion.
            return new Client.Core.Data.ConfiguredQueue(
                webConfiguredQueue.Name, webConfiguredQueue.Enabled, webConfiguredQueue.ClusterConfigurationName,
                webConfiguredQueue.QueueName, webConfiguredQueue.Type.ToString());
        }

        internal static GetLogResultState ToClientGetLogResultState(
            this IGetJobLogResult webGetLogResult)
        {
            // The portal's Size and Position fill the client's last-size and last-position slots.
            return new GetLogResultState(
                webGetLogResult.LastWriteTime, webGetLogResult.Size, webGetLogResult.Position);
        }

        internal static ReadOnlyCollection<Client.Core.Data.Runtime.IJobInformation> ToClientForm(
            this IWebResult<ReadOnlyCollection<IJobInformation>> webJobInformation)
        {
            // The exception check comes first, then the failure check. Data is read only after
            // both pass, and a failed result becomes a JobClientException carrying the portal's
            // failure message.
            webJobInformation.ThrowIfException();

            if (webJobInformation.Failed())
            {
                throw new JobClientException(webJobInformation.FailureMessage);
            }

            // Each entry is converted in order and materialized at once; an empty result gives an
            // empty read-only collection.
            var clientInformation = webJobInformation.Data.Select(
                wInfo => wInfo.ToClientForm()).ToList();

            return clientInformation.AsReadOnly();
        }

        internal static IPersistableId ToClientForm(this IWebJobId webJobId)
        {
            var origId = PortalUtilities.ResumePersistableId(webJobId.WebData);
            // The numeric job id comes from the web id, but the architecture and connection name
            // come from the persistable form decoded from WebData.
            return new PortalJobId(webJobId.JobId, origId.PortalArchitecture, origId.ConnectionName);
        }

        internal static ReadOnlyCollection<IPersistableId> ToClientForm(
            this IWebResult<ReadOnlyCollection<IWebJobId>> webJobIds)
        {
            // This uses the same exception-then-failure order as the job information conversion
            // before Data is touched.
            webJobIds.ThrowIfException();

            if (webJobIds.Failed())
            {
                throw new JobClientException(webJobIds.FailureMessage);
            }

            // Ids keep their order, and each one resumes its own WebData.
            var result = webJobIds.Data.Select(webJobId => webJobId.ToClientForm()).ToList();
            return result.AsReadOnly();
        }
    }
}
