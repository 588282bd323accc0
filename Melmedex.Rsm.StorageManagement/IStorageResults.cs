using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>Result of an upload or download through <see cref="StorageManagementClient"/>.</summary>
    public interface IStorageTransferResult : IOperationResultWithFiles
    {
    }

    /// <summary>Result of a storage release through <see cref="StorageManagementClient"/>.</summary>
    public interface IStorageReleaseResult : IOperationResult
    {
    }

    /// <summary>Result of a storage contents listing through <see cref="StorageManagementClient"/>.</summary>
    public interface IStorageContentsResult : IOperationResultWithFiles
    {
    }

    /// <summary>Asynchronous storage creation.</summary>
    public interface IStorageCreationAsyncResult : IOperationAsyncResult<IStorageCreationResult>
    {
    }

    /// <summary>Asynchronous upload or download.</summary>
    public interface IStorageTransferAsyncResult : IOperationAsyncResult<IStorageTransferResult>
    {
    }

    /// <summary>Asynchronous storage release.</summary>
    public interface IStorageReleaseAsyncResult : IOperationAsyncResult<IStorageReleaseResult>
    {
    }

    /// <summary>Asynchronous storage contents listing.</summary>
    public interface IStorageContentsAsyncResult : IOperationAsyncResult<IStorageContentsResult>
    {
    }
}
