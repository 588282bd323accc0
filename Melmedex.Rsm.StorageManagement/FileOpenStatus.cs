using System;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Possible outcomes from trying to open a file
    /// </summary>
    [Serializable]
    public enum FileOpenStatus
    {
        /// <summary>
        /// File opened correctly
        /// </summary>
        Success,

        /// <summary>
        /// File has been compressed before transfer
        /// </summary>
        FileCompressed,

        /// <summary>
        /// File already exists
        /// </summary>
        FileAlreadyExists,

        /// <summary>
        /// File indicated to open for read does not exist
        /// </summary>
        FileDoesNotExist,

        /// <summary>
        /// Some other failure
        /// </summary>
        Failure
    }
}
