/*
 * Builds file handlers for a source, destination, machine and port, optionally with a callback
 * that receives log messages and an explicit transfer protocol, and also creates a storage
 * management client.
 */
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.JobManagement.Factories
{
    internal interface IFileHandlerFactory
    {
        IFileHandler CreateFileHandler(string source, string destination, string machine, int remotePort);
        IFileHandler CreateFileHandler(string source, string destination, string machine, int remotePort, AddMessagesCallback messageCallback);
        /// <summary>
        /// Only this overload lets the caller choose the FileTransferOption.
        /// </summary>
        IFileHandler CreateFileHandler(FileTransferOption protocol, string source, string destination, string machine, int remotePort, AddMessagesCallback messageCallback);
        IStorageManagementClient CreateStorageManagementClient();
    }
}
