/*
 * Runs the Portal failure cause analysis through the shared new-architecture analysis, using
 * command exit codes and a final status. These come either from web conclusion information, with
 * the status converted to client form, or are passed in directly.
 */
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Web.Data.Results;

namespace Melmedex.Rsm.Client.Portal
{
#pragma warning disable 1591
    internal class PortalFailureCauseAnalysis : NewArchitectureBasedFailureCauseAnalysis
    {
        internal PortalFailureCauseAnalysis(IJobConclusionInformation conclusionInformation)
            : base(conclusionInformation.CommandExitCodes, DataModelConversions.ToClientForm(conclusionInformation))
        {
        }

        internal PortalFailureCauseAnalysis(ReadOnlyCollection<int> commandExitCodes,
            Melmedex.Rsm.Client.Core.Data.Runtime.IJobStatus finalStatus)
            : base(commandExitCodes, finalStatus)
        {
        }
    }
#pragma warning restore 1591
}
