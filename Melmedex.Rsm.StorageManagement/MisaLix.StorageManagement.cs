using System;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Enum to describe external operations used
    /// </summary>
    [Serializable]
    public enum TransferDirection
    {
        /// <summary>
        /// Uninitialized value, error case
        /// </summary>
        Undefined,

        /// <summary>
        /// Copy Files to a remote directory
        /// </summary>
        Upload,

        /// <summary>
        /// Copy Files from a remote directory
        /// </summary>
        Download
    }

    /// <summary>
    /// Update status of the compression
    /// </summary>
    public enum CompressionResult
    {
        /// <summary>
        /// Compression completed successfully
        /// </summary>
        Success,

        /// <summary>
        /// File does not exist, or is already compressed
        /// </summary>
        NotNeededOrAlreadyCompressed,

        /// <summary>
        /// The resulting 'compressed' file is bigger than the original
        /// </summary>
        ResultIsLarger,

        /// <summary>
        /// The work has been Cancelled
        /// </summary>
        Cancelled,

        /// <summary>
        /// Exception occurred while compressing
        /// </summary>
        Exception
    }
}
