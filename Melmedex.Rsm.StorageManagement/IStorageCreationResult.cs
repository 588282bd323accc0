using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Provides the results of Create(Id ticket, DirectoryCreationRequirements requirements), notably
    /// an <see cref="Melmedex.Rsm.ManagementUtilities.Id"/> to uniquely identify the remote directory
    /// and <see cref="Melmedex.Rsm.Utilities.IOperationResult"/> to indicate success or failure and report messages.
    /// </summary>
    public interface IStorageCreationResult : IOperationResult
    {
        /// <summary>
        /// The <see cref="Melmedex.Rsm.ManagementUtilities.Id"/> of the remote directory that was created
        /// </summary>
        Id StorageId { get; }
    }
}
