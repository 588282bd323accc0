namespace Melmedex.Rsm.StorageManagement.Azure
{
  /// <summary>
  /// Provider for sending files to and from an Azure storage location.
  /// </summary>
  partial class AzureProvider : AbstractStorageProvider
  {
    /// <summary>
    /// Construct new provider object.
    /// </summary>
    /// <param name="id">Transfer id</param>
    /// <param name="package">Transfer files package</param>
    /// <param name="addMessagesCallback">Callback for messages</param>
    /// <param name="threadDoneCallback">Callback when transfer done</param>
    public AzureProvider(int id, TransferPackage package, AddMessagesCallback addMessagesCallback, ThreadDoneCallback threadDoneCallback)
      : base(id, package, addMessagesCallback, threadDoneCallback)
    {
    }
  }
}
