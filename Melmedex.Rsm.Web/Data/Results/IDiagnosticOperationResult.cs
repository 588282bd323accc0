namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Result of a diagnostic operation.
    /// </summary>
    public interface IDiagnosticOperationResult
    {
    }
}
