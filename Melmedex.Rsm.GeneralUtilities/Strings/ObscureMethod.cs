namespace Melmedex.Rsm.GeneralUtilities.Strings
{
    /// <summary>
    /// Provides simple options for obscuring text. Note that none of these methods
    /// are cryptographically sound - this is used to prevent the casual observer from 
    /// reading e.g. passwords from configuration files but not for cryptographic security.
    /// </summary>
    public enum ObscureMethod
    {
        /// <summary>
        /// No encryption is applied
        /// </summary>
        None,

        /// <summary>
        /// The credential is encoded to base64
        /// </summary>
        Encode,

        /// <summary>
        /// The credential is compressed using gzip
        /// </summary>
        Compress
    }
}
