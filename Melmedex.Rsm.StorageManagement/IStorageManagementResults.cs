using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Result of <see cref="IStorageManagement.Transfer"/>: success, messages and the files transferred.
    /// </summary>
    public interface ITransferResult : IOperationResultWithFiles
    {
    }

    /// <summary>
    /// Result of <see cref="IStorageManagement.Release"/>: nothing on top of the operation result.
    /// </summary>
    public interface IReleaseResult : IOperationResult
    {
    }

    /// <summary>
    /// Result of <see cref="IStorageManagement.Contents"/>: the files held in the storage.
    /// </summary>
    public interface IContentsResult : IOperationResultWithFiles
    {
    }
}
