namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// The outcome of a download of job files (inquire or finalize).
    /// </summary>
    public interface IDownloadResult
    {
        bool Complete { get; }
        bool Successful { get; }
        bool Failed { get; }
    }
}
