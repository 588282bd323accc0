/*
 * Builds DefaultFileHandler instances for a source, destination, machine and remote port,
 * optionally with a message callback, and creates storage management clients.
 */
namespace Melmedex.Rsm.JobManagement.Factories
{
    using Core;
    using ManagementUtilities;
    using StorageManagement;

    internal class DefaultFileHandlerFactory : IFileHandlerFactory
    {
        public IFileHandler CreateFileHandler(string source, string destination, string machine, int remotePort) =>
            new DefaultFileHandler(source, destination, machine, remotePort);

        /// <summary>
        /// The callback goes straight to the handler; the protocol overload below builds the same
        /// handler as this one.
        /// </summary>
        public IFileHandler CreateFileHandler(string source, string destination, string machine, int remotePort, AddMessagesCallback messageCallback) =>
            new DefaultFileHandler(source, destination, machine, remotePort, messageCallback);

        // DefaultFileHandler takes the protocol per transfer, in TransferFiles.
        public IFileHandler CreateFileHandler(FileTransferOption protocol, string source, string destination, string machine, int remotePort, AddMessagesCallback messageCallback) =>
            new DefaultFileHandler(source, destination, machine, remotePort, messageCallback);

        /// <summary>
        /// Each call returns a new client.
        /// </summary>
        public IStorageManagementClient CreateStorageManagementClient() => new StorageManagementClient();
    }
}
