namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// The possible ways to transfer files to and from the cluster.
    /// </summary>
    public enum FileTransferOption
    {
        /// <summary>
        /// Undefined
        /// </summary>
        None = 0,
        /// <summary>
        /// RSM handles the file transfer using its own protocol.
        /// </summary>
        NativeRsm = 1,
        /// <summary>
        /// RSM uses the OS mechanism (ex Windows Explorer, NFS or in combination with Samba).
        /// </summary>
        NativeOS = 2,
        /// <summary>
        /// An external mechanism (not provided by RSM or the OS) is used.
        /// </summary>
        External = 3,
    }
}
