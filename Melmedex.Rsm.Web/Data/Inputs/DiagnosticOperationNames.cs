namespace Melmedex.Rsm.Web.Data.Inputs
{
    /// <summary>
    /// Names of the diagnostic operations a proxy can perform; sent serialized beside the
    /// operation's data.
    /// </summary>
    public enum DiagnosticOperationNames
    {
    }
}
