using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement.SSH
{
    /// <summary>
    /// Storage ids take the form "account@machine|directory", for example "bob@node1|/scratch/j1".
    /// </summary>
    internal class SshStorageManagement : AbstractStorageManagement, IStorageManagement
    {
        internal const char MachineDirectorySeparator = '|';
        internal const char AccountMachineSeparator = '@';

        /// <summary>
        /// Architecture for this storage type.
        /// </summary>
        protected override StorageArchitecture GetArchitecture()
        {
            return StorageArchitecture.Ssh;
        }

        /// <summary>
        /// Creates a storage space using the given requirements.
        /// </summary>
        /// <param name="requirements">The storage requirement.</param>
        /// <returns>A creation result.</returns>
        public ICreationResult Create(IStorageRequirements requirements)
        {
            var sshRequirements = requirements as SshStorageRequirements;
            if (sshRequirements == null)
            {
                throw new ArgumentException("Invalid requirements");
            }

            // An account is required because it forms the part of the id before the '@'.
            if (string.IsNullOrEmpty(sshRequirements.Account))
            {
                throw new ArgumentException("Attempting SSH transfer but no account specified.");
            }

            // No messages callback is passed, so messages are gathered on the provider and
            // returned in the result.
            IStorageProvider provider = StorageProviderFactory.CreateStorageProvider(new TransferTarget(GetArchitecture(), sshRequirements.Account, sshRequirements.Machine, 0), null);
            string location = provider.CreateStorage(sshRequirements.Directory);
            string fullId = StorageIdUtilities.CreatePersistableId(GetArchitecture(),
                                                                   CreateSshStorageId(sshRequirements.Machine,
                                                                                      sshRequirements.Account, location));
            return new CreationResult(true, fullId, provider.Messages);
        }

        /// <summary>
        /// Transfers files to or retrieves files from the storage space.
        /// </summary>
        /// <param name="id">An identifier for the storage space.</param>
        /// <param name="package">A structure containing the transfer metadata.</param>
        /// <param name="addMessagesCallback">The delegated to call to send messages back to the caller.</param>
        /// <param name="cancelHandle">Handle which is signalled when the transfer is cancelled.</param>
        /// <returns>A transfer result.</returns>
        public ITransferResult Transfer(string id, TransferPackage package, AddMessagesCallback addMessagesCallback, WaitHandle cancelHandle)
        {
            string fullId = StorageIdUtilities.PlatformDependentId(id);
            
            string remote, account, remoteDirectory;
            ParseStorageId(fullId, out remote, out account, out remoteDirectory);
            package.Target = new TransferTarget(GetArchitecture(), account, remote, 0);
            package.RemotePath = remoteDirectory;
            
            // The provider uses a fixed id 999 and no completion callback.
            IStorageProvider provider = StorageProviderFactory.CreateStorageProvider(999, package, addMessagesCallback, null);
            // Matching runs before the transfer so the result lists the files that were chosen.
            ReadOnlyCollection<string> files = provider.FindMatchingFiles(package);
            provider.StartAndWaitUntilComplete(cancelHandle);
            return new TransferResult(true, files, provider.Messages);
        }

        /// <summary>
        /// Releases the storage space so it can be cleaned up.
        /// </summary>
        /// <param name="id">An identifier for the storage space to be released.</param>
        /// <returns>A release result.</returns>
        public IReleaseResult Release(string id)
        {
            string fullPath = StorageIdUtilities.PlatformDependentId(id);
            
            string remote, account, remoteDirectory;
            ParseStorageId(fullPath, out remote, out account, out remoteDirectory);
            
            var dummyPackage = new TransferPackage(TransferDirection.Undefined, GetArchitecture());
            dummyPackage.Target = new TransferTarget(GetArchitecture(), account, remote, 0);
            dummyPackage.RemotePath = remoteDirectory;

            IStorageProvider provider = StorageProviderFactory.CreateStorageProvider(999, dummyPackage, null, null);
            // The directory comes from the id, so a malformed id fails in parsing before anything
            // is deleted.
            provider.DeleteStorage(remoteDirectory);
            return new ReleaseResult(true, provider.Messages);
        }
        
        private static string CreateSshStorageId(string machine, string account, string directory)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}{4}", account, AccountMachineSeparator, machine, MachineDirectorySeparator, directory);
        }

        private static void ParseStorageId(string id, out string machine, out string account, out string directory)
        {
            // Empty parts are dropped, so "a@m|" gives one part and throws, and a directory
            // containing '|' gives three parts and also throws.
            string[] remoteDir = id.Split(new[] { MachineDirectorySeparator }, StringSplitOptions.RemoveEmptyEntries);
            if (remoteDir.Length != 2)
            {
                throw new InvalidOperationException(SystemMessage.Format("Could not parse storage ID {0}", id));
            }

            directory = remoteDir[1];

            // An account or machine containing '@' makes more than two parts and fails parsing.
            string[] remoteParts = remoteDir[0].Split(new[] { AccountMachineSeparator }, StringSplitOptions.RemoveEmptyEntries);
            if (remoteParts.Length != 2)
            {
                throw new InvalidOperationException(SystemMessage.Format("Could not parse account and machine {0}", remoteDir[0]));
            }

            account = remoteParts[0];
            machine = remoteParts[1];
        }

        /// <summary>
        /// Gets the path that should be used on the machine where the storage is allocated or underlying(?) files are.
        /// </summary>
        /// <param name="id">The storage ID.</param>
        /// <returns>A path suitable for the target machine.</returns>
        public override string PlatformDependentPath(string id)
        {
            string fullPath = StorageIdUtilities.PlatformDependentId(id);
            
            string remote, account, remoteDirectory;
            ParseStorageId(fullPath, out remote, out account, out remoteDirectory);
            
            return remoteDirectory;
        }

        /// <summary>
        /// Gets the files located in the specified storage location
        /// </summary>
        /// <param name="id">Storage location ID</param>
        public override IContentsResult Contents(string id)
        {
            string fullPath = StorageIdUtilities.PlatformDependentId(id);
            
            string remote, account, remoteDirectory;
            ParseStorageId(fullPath, out remote, out account, out remoteDirectory);
            
            var package = new TransferPackage(TransferDirection.Undefined, GetArchitecture());
            package.Files = new List<string> { "*" };
            package.RemotePath = remoteDirectory;
            // The package built above is given only to FindMatchingFiles; the provider itself is
            // built from the target alone.
            IStorageProvider provider = StorageProviderFactory.CreateStorageProvider(new TransferTarget(GetArchitecture(), account, remote, 0), null);

            ReadOnlyCollection<string> files = provider.FindMatchingFiles(package);
            var messages = new List<ILogMessage>();

            messages.Add(new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0, "Storage contents:"));
            // Each file is indented four spaces under the heading line.
            messages.AddRange(files.Select(file => new LogMessage(LogMessageType.Normal, LogMessageSource.Client, 0, "    " + file)).ToList());

            return new ContentsResult(true, files, messages);
        }
    }
}
