namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Public interface to provide external access to the files of a job finalization.
    /// </summary>
    public interface IFinalizeResult : IFileTransferResult
    {
    }
}
