namespace Melmedex.Rsm.Arc.Core.Commands
{
    /// <summary>
    /// Outcome of an arcconfig operation; the value is the tool's exit code.
    /// </summary>
    public enum OperationResult
    {
        OperationCompleteNoErrors = 0,
        OperationCommandCommunicationError = 1,
        OperationPermissionDenied = 2
    }
}
