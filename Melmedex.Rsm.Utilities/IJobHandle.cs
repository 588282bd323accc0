/*
 * Read-only kill and stop flags for a job; the asynchronous variant adds completion state and
 * AbortJob.
 */
namespace Melmedex.Rsm.Utilities
{
    public interface IJobHandle
    {
        bool HasBeenKilled { get; }

        bool ShouldStop { get; }
    }

    public interface IJobHandleForAsyncOperation : IJobHandle
    {
        bool JobComplete { get; }
        void AbortJob();
    }
}
