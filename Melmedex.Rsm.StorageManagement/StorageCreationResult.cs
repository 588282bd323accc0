namespace Melmedex.Rsm.StorageManagement
{
    using System;

    using Melmedex.Rsm.ManagementUtilities;
    using Melmedex.Rsm.Utilities;

    /// <summary>
    /// Result type for storage management creation operation.
    /// </summary>
    [Serializable]
    public class StorageCreationResult : OperationResult, IStorageCreationResult
    {
        public StorageCreationResult(
            bool success,
            Id storageId)
            : base(success)
        {
            StorageId = storageId;
        }

        /// <summary>
        /// Special ctor for serialization. *DO NOT USE*.
        /// </summary>
        public StorageCreationResult()
            : base(false)
        {

        }

        /// <summary>
        /// Storage id associated with the result.
        /// </summary>
        public Id StorageId { get; set; }
    }
}
