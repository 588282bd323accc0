using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Core.Data
{
    /// <summary>
    /// Why a finished job failed, as far as it can be told.
    /// </summary>
    public interface IFailureCauseAnalysis
    {
        ReadOnlyCollection<int> CommandExitCodes { get; }
        bool WasJobAborted { get; }
        bool DidJobFail { get; }
        bool IsDefinitiveFailureCauseKnown { get; }
        string DefinitiveFailureCauseMessage { get; }
        ReadOnlyCollection<string> ExceptionMessages { get; }
        ReadOnlyCollection<string> ErrorMessages { get; }
        ReadOnlyCollection<string> WarningMessages { get; }
    }
}
