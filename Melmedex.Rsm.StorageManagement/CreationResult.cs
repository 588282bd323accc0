namespace Melmedex.Rsm.StorageManagement
{
    using System.Collections.Generic;

    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    /// Result type for storage creation.
    /// </summary>
    internal class CreationResult : OperationResult, ICreationResult
    {
        internal CreationResult(
            bool success,
            string id,
            IEnumerable<ILogMessage> messages)
            : base(success, messages)
        {
            // Holds the persistable id, architecture prefix included, as returned by the storage
            // management object.
            StorageId = id;
        }

        /// <summary>
        /// Storage id of the created storage.
        /// </summary>
        public string StorageId { get; private set; }
    }
}
