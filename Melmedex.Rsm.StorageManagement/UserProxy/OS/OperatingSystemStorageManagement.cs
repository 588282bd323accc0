using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement.UserProxy.OS
{
   /// <summary>
   /// Implementation of the IStorageManagement interface for the Local OS
   /// </summary>
   internal class OperatingSystemStorageManagement : AbstractStorageManagement, IStorageManagement
   {
      /// <summary>
      /// Gets the architecture that supports ./temp storage - LocalOS
      /// </summary>
      /// <returns>The LocalOS architecture</returns>
      protected override StorageArchitecture GetArchitecture()
      {
         // This value tags the providers and persistable ids made by this class as local OS
         // storage.
         return StorageArchitecture.LocalOS;
      }

      /// <summary>
      /// Requests that storage be created on the specified platform, using the
      /// settings in the requirements object.
      /// </summary>
      /// <param name="requirements">Settings indicating how to create the file location.</param>
      /// <returns>ICreationResult object containing the results of the creation request.</returns>
      public ICreationResult Create(IStorageRequirements requirements)
      {
         // convert the IStorageRequirements interface to a UserProxyStorageRequirements class
         // we hand FQPN and machine at this interface
         // internally, we break them up into location and machine

         UserProxyStorageRequirements reqs = requirements as UserProxyStorageRequirements;
         // Only UserProxyStorageRequirements carry the machine, port and directory used below, so
         // any other requirements type is refused.
         if (reqs == null)
            throw new System.ArgumentException("Invalid requirements");

         // A non-zero port means a remote UserProxy, so a non-local machine or any port other than
         // zero is refused here.
         if( !NetworkUtilities.IsLocalMachine(reqs.Machine) || reqs.Port != 0 )
            throw new System.ArgumentException("Attempting OS copy to remote machine.");

         // No thread id or callbacks are given because creation runs synchronously on the calling
         // thread.
         IStorageProvider storage = StorageProviderFactory.CreateStorageProvider(
            new TransferTarget(this.GetArchitecture(), reqs.Machine, reqs.Port), null);
         // The created path may differ from the requested directory when the provider makes it
         // unique, so the returned path is the one persisted.
         string fqpnToCreate = storage.CreateStorage(reqs.Directory);

         // convert the possibly non-unique directory and machine to the (possibly different) fqpn
         string fqpn = StorageIdUtilities.CreatePersistableId(this.GetArchitecture(), fqpnToCreate);
         // Success is always reported here, since creation errors surface as exceptions and never
         // as a false result.
         return new CreationResult(true, fqpn, storage.Messages);
      }

      /// <summary>
      /// Transfers files to or from the locally specified storage
      /// </summary>
      /// <param name="id">The FQPN (fully qualified path name) to the storage.</param>
      /// <param name="package">Object containing a list of files, their location, and the intended exclusions, plus a platform.</param>
      /// <param name="addMessagesCallback">Callback method to asynchronously send feedback from the I/O operation.</param>
      /// <param name="cancelHandle">Handle that can be set to abort the transfer.</param>
      /// <returns>ITransferResult object containing the results of the transfer operation.</returns>
      public ITransferResult Transfer(string id, TransferPackage package, AddMessagesCallback addMessagesCallback, WaitHandle cancelHandle)
      {
         // convert whatever we were sent to the platform-specific file access method.
         package.Target = new TransferTarget(this.GetArchitecture(), "localhost", 0);
         package.RemotePath = StorageIdUtilities.PlatformDependentId(id);

         // create a provider
         IStorageProvider storage = StorageProviderFactory.CreateStorageProvider(
            999, package, addMessagesCallback, null); // we won't use the callback method because we will return the results directly, synchronously

         // find the matching files to return by name
         ReadOnlyCollection<string> transferredFiles = storage.FindMatchingFiles(package);

         // perform transfer (managing the asynchronous operation synchronously)
         storage.StartAndWaitUntilComplete(cancelHandle);

         // The reported file list is the one matched before the transfer started, not a record of
         // what actually copied.
         return new TransferResult(true, transferredFiles, storage.Messages); 
      }

      /// <summary>
      /// Releases the locally specified storage.
      /// </summary>
      /// <param name="id">The FQPN (fully qualified path name) to the storage to be released.</param>
      /// <returns>IReleaseResult object containing the results of the release operation.</returns>
      public IReleaseResult Release(string id)
      {
         // The persisted id is turned back into the local path before deletion.
         string location = StorageIdUtilities.PlatformDependentId(id);

         IStorageProvider storage = StorageProviderFactory.CreateStorageProvider(
            new TransferTarget(this.GetArchitecture(), "localhost", 0), null);
         storage.DeleteStorage(location);
         // Success is always true; failures reach the caller as exceptions from DeleteStorage.
         return new ReleaseResult(true, storage.Messages);
      }

      /// <summary>
      /// return the name of the folder that is accessible on the Solver machine, given the full path on this machine
      /// because local folders can be accessed with the same path on all machines running on the same OS, we only
      /// find the non-unique (what is called local) storage and return it
      /// </summary>
      /// <param name="id">was uniqueID of result of getContents</param>
      /// <returns>for OS version, it is just the path to remote storage</returns>
      public override string PlatformDependentPath(string id)
      {
         // A local folder has the same path on every machine with this OS, so the id only needs
         // unwrapping.
         return StorageIdUtilities.PlatformDependentId(id);
      }

      /// <summary>
      /// Gets the contents of the specified location by executing a UserProxy direct (copy) transfer
      /// to an empty file list.
      /// </summary>
      /// <param name="id">The id of the storage to list</param>
      /// <returns>Object containing the file names (including paths), log messages, and completion StatusCode</returns>
      public override IContentsResult Contents(string id)
      {
         // get the path (to an already-existing location) suitable to be the Source parameter of the copy command
         string location = this.PlatformDependentPath(id);

         // do the copy - set up the step to do it and execute it locally
         TransferPackage package = new TransferPackage(TransferDirection.Undefined, GetArchitecture());
         package.Files = new List<string>() { "*" }; // meaningless
         package.RemotePath = location;

         // The provider is bound to localhost because this class handles only local storage.
         IStorageProvider storage = StorageProviderFactory.CreateStorageProvider(
            new TransferTarget(this.GetArchitecture(), "localhost", 0), null);
         ReadOnlyCollection<string> files = storage.FindMatchingFiles(package);

         List<ILogMessage> messages = new List<ILogMessage>();
         // The header and one indented line per file give a readable listing in the returned
         // messages.
         messages.Add(new LogMessage(LogMessageType.Information, LogMessageSource.All, 0, "Storage contents:"));
         messages.AddRange((from file in files select(new LogMessage(LogMessageType.Information, LogMessageSource.All, 0, "    " + file)) ));

         return new ContentsResult(true, files, messages);
      }
   }
}
