namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// A job status with the finer running/queued states.
    /// </summary>
    public interface IJobStatusAdvanced : IJobStatus
    {
        bool Running { get; }
        bool Queued { get; }
        bool RunningOrLaterState { get; }
    }
}
