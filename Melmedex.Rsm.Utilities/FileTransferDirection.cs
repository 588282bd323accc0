namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Named from the client's side of the transfer.
    /// </summary>
    public enum FileTransferDirection
    {
        /// <summary>
        /// Data is transferred from client to server
        /// </summary>
        Upload,
        /// <summary>
        /// Data is transferred from server to client
        /// </summary>
        Download,
    }
}
