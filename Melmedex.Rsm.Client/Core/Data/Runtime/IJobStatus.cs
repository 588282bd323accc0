namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// The state of a job as last queried.
    /// </summary>
    public interface IJobStatus
    {
        bool IsTerminal { get; }
        bool IsActive { get; }
        bool Pending { get; }
        bool Failed { get; }
        bool Successful { get; }
        bool Aborted { get; }
        bool Exists { get; }
        bool IsReleased { get; }
    }
}
