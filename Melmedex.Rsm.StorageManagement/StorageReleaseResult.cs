using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Storage release result.
    /// </summary>
    /// <seealso cref="Melmedex.Rsm.StorageManagement.IStorageReleaseResult" />
    [Serializable]
    public class StorageReleaseResult : OperationResult, IStorageReleaseResult
    {
        /// <summary>
        /// Creates a StorageReleaseResult with success flag set to false.
        /// </summary>
        public StorageReleaseResult()
            : base(false)
        {
        }

        /// <summary>
        /// Creates a StorageReleaseResult with success flag set to the specified value.
        /// </summary>
        /// <param name="success">Success flag to use in result.</param>
        public StorageReleaseResult(bool success)
            : base(success)
        {
        }
    }
}
