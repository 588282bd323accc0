using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement.EKM
{
  /// <summary>
  /// EKM Portal cloud storage management. The user name, workspace, connection name and
  /// job space information is embedded in the ID string, so the ID string format is
  /// "url|username|workspacename|connectionname|jobspaceid".
  /// </summary>
  class EkmStorageManagement : AbstractStorageManagement, IStorageManagement
  {
    // The separator in the cloud storage ID. The '|' char cannot be included in the URL,
    // username and password.
    internal const char Separator = '|';

    #region IStorage implementation

    /// <summary>
    /// Architecture of the storage access component.
    /// <remarks>
    /// This value should not be stored with the storage ID as it cannot be changed for a storage ID.
    /// </remarks>
    /// </summary>
    protected override StorageArchitecture GetArchitecture()
    {
      // This fixed value identifies the storage type for this class and does not depend on any
      // storage ID.
      return StorageArchitecture.Portal;
    }

    /// <summary>
    /// Create a storage using the requirement.
    /// </summary>
    /// <param name="requirements"></param>
    /// <returns></returns>
    public ICreationResult Create(IStorageRequirements requirements)
    {
      EkmStorageRequirements req = requirements as EkmStorageRequirements;
      if (req == null)
      {
        throw new ArgumentException("Invalid requirements");
      }
      if (string.IsNullOrEmpty(req.UserName))
      {
        throw new ArgumentException("No account specified.");
      }

      // Construct identifier
      string identifier = CreateEkmStorageId(req.Uri.OriginalString, req.UserName, req.Workspace, req.ConnectionName, "undefined");

      // Create storage, receive the job space id back, generate final ID in same way
      IStorageProvider provider = StorageProviderFactory.CreateStorageProvider(new TransferTarget(GetArchitecture(), req.UserName, req.Uri.OriginalString, 0), null);
      string jobSpaceId = provider.CreateStorage(identifier);
      // The final ID is built with the same five-part layout, now with the returned job space id,
      // and is then made persistable.
      string storageId = StorageIdUtilities.CreatePersistableId(GetArchitecture(), CreateEkmStorageId(req.Uri.OriginalString, req.UserName, req.Workspace, req.ConnectionName, jobSpaceId));

      return new CreationResult(true, storageId, provider.Messages);
    }

    /// <summary>
    /// Release the storage.
    /// </summary>
    /// <param name="id">The storage name</param>
    /// <returns></returns>
    public IReleaseResult Release(string id)
    {
      IStorageProvider provider;

      string urlStr, userName, workspace, connectionName, jobSpaceId;
      // Parsing validates the ID's five-part shape and supplies the target user and URL.
      ParseEkmStorageId(StorageIdUtilities.PlatformDependentId(id), out urlStr, out userName, out workspace, out connectionName, out jobSpaceId);    
    
      // Create package
      TransferPackage package = new TransferPackage(TransferDirection.Undefined, GetArchitecture());
      package.Target = new TransferTarget(GetArchitecture(), userName, urlStr, 0);
      package.RemotePath = jobSpaceId;

      // Create provider
      provider = StorageProviderFactory.CreateStorageProvider(999, package, null, null);
      // DeleteStorage receives the full platform-dependent ID and not only the parsed job space
      // id.
      string storageId = StorageIdUtilities.PlatformDependentId(id);
      provider.DeleteStorage(storageId);

      return new ReleaseResult(true, provider.Messages);
    }

    /// <summary>
    /// Transfers the files to/from the storage to/from local storage.
    /// <para>The local storage details are embedded inside the TransferPackage object.</para>
    /// </summary>
    /// <param name="id">The storage name</param>
    /// <param name="package">Package containing the files to transfer</param>
    /// <param name="cancelHandle">The wait handle</param>
    /// <returns></returns>
    /// <remarks>
    /// 1. The values of 'RemotePath' and 'RemoteOutputPath' are ignored. The root of the storage
    /// is used as the remote directory for transferring the files.
    /// 2. The method blocks until the transfer is complete.
    /// </remarks>
    public ITransferResult Transfer(string id, TransferPackage package, AddMessagesCallback addMessagesCallback, System.Threading.WaitHandle cancelHandle)
    {      
      IStorageProvider provider;

      // Get job space id
      string urlStr, userName, workspace, connectionName, jobSpaceId;
      ParseEkmStorageId(StorageIdUtilities.PlatformDependentId(id), out urlStr, out userName, out workspace, out connectionName, out jobSpaceId);               

      // Adjust incoming package
      package.Target = new TransferTarget(GetArchitecture(), userName, urlStr, 0);
      package.RemotePath = StorageIdUtilities.PlatformDependentId(id);

      provider = StorageProviderFactory.CreateStorageProvider(999, package, addMessagesCallback, null);
     
      // Get names of files relative to job space folder
      var files = provider.FindMatchingFiles(package);

      // Transfer files
      provider.StartAndWaitUntilComplete(cancelHandle);

      return new TransferResult(true, files, provider.Messages);
    }

    /// <summary>
    /// Get the list of files in the storage.
    /// </summary>
    /// <param name="id">The storage name</param>
    /// <returns></returns>
    public override IContentsResult Contents(string id)
    {
      // Get storage id
      string jobSpaceId;
      string urlStr, userName, workspace, connectionName;
      ParseEkmStorageId(StorageIdUtilities.PlatformDependentId(id), out urlStr, out userName, out workspace, out connectionName, out jobSpaceId);
      string storageId = StorageIdUtilities.PlatformDependentId(id);

      // Create package
      TransferPackage package = new TransferPackage(TransferDirection.Undefined, GetArchitecture());
      package.Target = new TransferTarget(GetArchitecture(), userName, urlStr, 0);
      package.Files = new List<string> { "*" };
      package.RemotePath = storageId;

      // Create provider
      var provider = StorageProviderFactory.CreateStorageProvider(999, package, null, null);
      // The "*" pattern returns every file in the storage. The package target is set here,
      // as in Release and Transfer.
      var list = provider.FindMatchingFiles(package); 

      // Get files
      List<ILogMessage> messages = new List<ILogMessage>();
      messages.Add(new LogMessage(LogMessageType.Information, LogMessageSource.RsmFramework, 0,
                                  "Storage contents:"));
      messages.AddRange(list.Select(file => new LogMessage(LogMessageType.Information,
                                                           LogMessageSource.RsmFramework, 0,
                                                           "    " + file)));
      return new ContentsResult(true, list, messages);
    }
    
    #endregion    

    /// <summary>
    /// Create a storage ID from a url, user name, workspace, connectionname and jobspaceid. 
    /// jobspace ID will be created by the Ekm storage implementation
    /// </summary>
    /// <param name="url">The cloud platform url</param>
    /// <param name="userName">User name</param>
    /// <param name="workspace">The workspace name</param>
    /// <param name="connectionName">The connection name</param>
    /// <param name="jobSpaceId">The job space id</param>
    /// <returns>The generated storage id</returns>
    internal static string CreateEkmStorageId(string url, string userName, string workspace, string connectionName, string jobSpaceId)
    {
      // Argument {0} is the separator, so the fields appear in the order
      // url|user|workspace|connection|jobspace. A field that contains '|' would break parsing.
      return string.Format(CultureInfo.InvariantCulture, "{1}{0}{2}{0}{3}{0}{4}{0}{5}", Separator, url, userName, workspace, connectionName, jobSpaceId);
    }

    /// <summary>
    /// Parse a storage ID into its url, user name, workspace, connection name and job space id
    /// </summary>
    /// <param name="id">The cloud storage ID</param>
    /// <param name="url">Url part</param>
    /// <param name="userName">User name part</param>
    /// <param name="jobSpaceId">JobSpace id part</param>
    /// <param name="workspace">Workspace part</param>
    /// <param name="connectionName">The connection name</param>
    internal static void ParseEkmStorageId(string id, out string url, out string userName, out string workspace, out string connectionName, out string jobSpaceId)
    {
      // Empty parts are removed, so an empty field shifts the later fields and usually fails the
      // count check of exactly five.
      string[] parts = id.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
      if (parts.Length != 5)
      {
        throw new InvalidOperationException(SystemMessage.Format("Could not parse storage ID {0}", id));
      }

      url = parts[0];
      userName = parts[1];
      workspace = parts[2];
      connectionName = parts[3];
      jobSpaceId = parts[4];
    }
  }
}
