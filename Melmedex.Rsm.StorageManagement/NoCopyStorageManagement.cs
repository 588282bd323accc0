/*
 * Storage back end for the LocalNoCopy architecture, where no files are moved: creation, transfer
 * and release succeed at once and only log an info message. Each result is given the instance's
 * LogMessages, which keep growing with every call on the same instance.
 */
namespace Melmedex.Rsm.StorageManagement
{
    using System.Collections.Generic;

    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;
    using Melmedex.Rsm.Utilities.Logging;

    internal class NoCopyStorageManagement : AbstractStorageManagement, IStorageManagement
    {
        protected override StorageArchitecture GetArchitecture()
        {
            return StorageArchitecture.LocalNoCopy;
        }

        public ICreationResult Create(IStorageRequirements requirements)
        {
            AddLogMessage(new LogMessage(LogMessageType.Info, SystemMessage.Format("Created No-Copy Storage.")));
            // The id is the architecture prefix plus a fixed portion, for example LocalNoCopy#no
            // copy, so it is never empty.
            return new CreationResult(true, StorageIdUtilities.CreatePersistableId(GetArchitecture(), "no copy"), LogMessages);
        }

        public ITransferResult Transfer(string id, TransferPackage package, AddMessagesCallback addMessagesCallback, System.Threading.WaitHandle cancelHandle)
        {
            AddLogMessage(new LogMessage(LogMessageType.Info, SystemMessage.Format("No-Copy Storage. Upload not required.")));
            // Reports success with an empty file list; the id, package, callback and cancel handle
            // are not used.
            return new TransferResult(true, new List<string>(), LogMessages);
        }

        public IReleaseResult Release(string id)
        {
            AddLogMessage(new LogMessage(LogMessageType.Info, SystemMessage.Format("No-Copy Storage Released.")));
            return new ReleaseResult(true, LogMessages);
        }

        public override string PlatformDependentPath(string id)
        {
            // Strips everything up to the first #, so LocalNoCopy#no copy gives no copy.
            return StorageIdUtilities.PlatformDependentId(id);
        }

        public override IContentsResult Contents(string id)
        {
            return new ContentsResult(true, null, null);
        }
    }
}
