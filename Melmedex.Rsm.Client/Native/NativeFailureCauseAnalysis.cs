using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Common;
// NOTE: MUST NOT HAVE dependencies on concrete implementations outside of Native here(i.e. Client or Wrapper).

namespace Melmedex.Rsm.Client.Native
{
    /// <inheritdoc/>
    internal class NativeFailureCauseAnalysis : NewArchitectureBasedFailureCauseAnalysis
    {
        /// <inheritdoc/>
        internal NativeFailureCauseAnalysis(ReadOnlyCollection<int> commandExitCodes,
            Rsm.ManagementUtilities.Jobs.IStatusResult finalStatus)
            : base(commandExitCodes, Native.Utilities.DataModelConversions.ToClientForm(finalStatus))
        {
        }

        /// <inheritdoc/>
        internal NativeFailureCauseAnalysis(ReadOnlyCollection<int> commandExitCodes,
            Core.Data.Runtime.IJobStatus finalStatus)
            : base(commandExitCodes, finalStatus)
        {
        }
    }
}
