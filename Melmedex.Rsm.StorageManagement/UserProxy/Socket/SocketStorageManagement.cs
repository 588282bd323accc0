/*
 * Creates, fills or drains, lists and deletes working directories on a machine reached through the
 * RSM socket storage provider. Create asks a provider for the directory and returns a persistable
 * id that encodes machine, port and directory as "machine:port|directory". Every other operation
 * turns the id back into its platform form, parses those three parts out, and builds a provider
 * for that machine and port. UpdatePersistedStorageId rewrites only the port part of such an id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Remoting;

namespace Melmedex.Rsm.StorageManagement.UserProxy.Socket
{
    using System.Threading;

    /// <summary>
    /// Provides a way to create and release local and remote working directories that the RSM client and server
    /// (as well as the desired users, if they are defined) can read and write to.
    /// </summary>
    internal class SocketStorageManagement : AbstractStorageManagement, IStorageManagement
    {
        #region Instance Creation
        #endregion Instance Creation

        #region Public API

        /// <summary>
        /// Separates the machine-and-port part from the directory in a storage id; ParseStorageId
        /// requires exactly one non-empty part on each side of it.
        /// </summary>
        internal const char MachineDirectorySeparator = '|';
        internal const char MachinePortSeparator = ':';

        protected override StorageArchitecture GetArchitecture()
        {
            return StorageArchitecture.RsmSocket;
        }

        /// <summary>
        /// On the specified machine, create a working directory that the specified accounts can read and write what they need to.
        /// </summary>
        public ICreationResult Create(IStorageRequirements requirements)
        {
            // Only UserProxyStorageRequirements carry the machine, port and directory; any other
            // requirements type is rejected.
            var options = requirements as UserProxyStorageRequirements;
            if (options == null)
                throw new ArgumentException("Invalid requirements");

            // A local machine may use port 0, but a remote one must name its port.
            if (!NetworkUtilities.IsLocalMachine(options.Machine) && options.Port == 0)
            {
                throw new ArgumentException(
                    "Attempting RSM socket-based transfer but remote machine port is zero.");
            }

            var target = new TransferTarget(GetArchitecture(), options.Machine, options.Port);
            var sp = StorageProviderFactory.CreateStorageProvider(target);
            var directory = sp.CreateStorage(options.Directory);

            var id = StorageIdUtilities.CreatePersistableId(GetArchitecture(), CreateSocketStorageId(options.Machine, options.Port, directory));
            return new CreationResult(true, id, sp.Messages);
        }

        /// <summary>
        /// Transfer the files specified in the transfer package in the specified direction between the local
        /// and remote working directories created during initialization.
        /// </summary>
        public ITransferResult Transfer(string id, TransferPackage package, AddMessagesCallback addMessagesCallback,
            WaitHandle cancelHandle)
        {
            // The package's Target and RemotePath are overwritten from the id, so any values the
            // caller set there are replaced.
            id = StorageIdUtilities.PlatformDependentId(id);
            int port;
            string machine;
            string directory;
            ParseStorageId(id, out machine, out port, out directory);

            package.Target = new TransferTarget(GetArchitecture(), machine, port);
            package.RemotePath = directory;

            var sp = StorageProviderFactory.CreateStorageProvider(999, package, addMessagesCallback);

            // Matching files are gathered before the transfer starts, and they are what the result
            // reports; the result flag is true whenever no exception escapes.
            var matches = sp.FindMatchingFiles(package);
            sp.StartAndWaitUntilComplete(cancelHandle);

            return new TransferResult(true, matches, sp.Messages);
        }

        /// <summary>
        /// Clean up the local and remote working directories
        /// </summary>
        public IReleaseResult Release(string id)
        {
            id = StorageIdUtilities.PlatformDependentId(id);
            int port;
            string machine;
            string directory;
            ParseStorageId(id, out machine, out port, out directory);

            var sp = StorageProviderFactory.CreateStorageProvider(new TransferTarget(GetArchitecture(), machine, port));
            sp.DeleteStorage(directory);

            return new ReleaseResult(true, sp.Messages);
        }

        #region Private methods

        private static string CreateSocketStorageId(string machine, int port, string directory)
        {
            // Machine "hostA", port 5000 and directory "/work/j1" give "hostA:5000|/work/j1";
            // InvariantCulture keeps the port digits free of culture formatting.
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}{4}",
                            machine, MachinePortSeparator, port, MachineDirectorySeparator, directory);
        }

        private static void ParseStorageId(string id, out string machine, out int port, out string directory)
        {
            // An empty directory, or one that contains '|' between other characters, yields a part
            // count other than two and throws. "hostA:5000|/work/j1" gives the directory
            // "/work/j1" and passes "hostA:5000" to ParseServerWithPort.
            var parts = id.Split(new[] { MachineDirectorySeparator }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                throw new InvalidOperationException(SystemMessage.Format("Could not parse storage ID {0}", id));
            }

            directory = parts[1];
            RemotingUtilities.ParseServerWithPort(parts[0], out machine, out port);
        }

        public override string PlatformDependentPath(string id)
        {
            id = StorageIdUtilities.PlatformDependentId(id);
            int port;
            string machine;
            string directory;
            ParseStorageId(id, out machine, out port, out directory);

            // Only the directory is returned, but parsing still throws on a malformed id.
            return directory;
        }

        public override string UpdatePersistedStorageId(string id, int port)
        {
            var platformId = StorageIdUtilities.PlatformDependentId(id);
            int currentPort;
            string machine;
            string directory;
            ParseStorageId(platformId, out machine, out currentPort, out directory);

            // When the port is unchanged, the caller's id is returned as given, not its platform
            // form. For example, "hostA:5000|/work/j1" with port 6000 is rebuilt as
            // "hostA:6000|/work/j1" and then made persistable.
            if (currentPort != port)
            {
                return StorageIdUtilities.CreatePersistableId(GetArchitecture(), CreateSocketStorageId(machine, port, directory));
            }

            return id;
        }

        #endregion Private methods

        public override IContentsResult Contents(string id)
        {
            id = StorageIdUtilities.PlatformDependentId(id);
            int port;
            string machine;
            string directory;
            ParseStorageId(id, out machine, out port, out directory);

            // The direction is Undefined because this package only drives a "*" match against the
            // remote directory; nothing is transferred.
            var package = new TransferPackage(TransferDirection.Undefined, GetArchitecture());
            package.Files = new List<string> {"*"};
            package.RemotePath = directory;

            var sp = StorageProviderFactory.CreateStorageProvider(new TransferTarget(GetArchitecture(), machine, port));
            var matches = sp.FindMatchingFiles(package);

            var messages = new List<ILogMessage>();
            // The messages hold a heading and then each matched name indented by four spaces, all
            // marked as client-sourced default messages.
            messages.Add(new LogMessage(LogMessageType.Default, LogMessageSource.Client, 0, "Storage contents:"));
            messages.AddRange(matches.Select(file => new LogMessage(LogMessageType.Default, LogMessageSource.Client, 0, "    " + file)));

            return new ContentsResult(true, matches, messages);
        }

        #endregion Public API
    }

}
