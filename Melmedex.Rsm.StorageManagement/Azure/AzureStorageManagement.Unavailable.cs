// Plain stand-in for the Azure half of AzureStorageManagement: the Azure cloud storage service is
// not reachable from here, so every storage operation fails with a message saying so.
namespace Melmedex.Rsm.StorageManagement.Azure
{
  using System.Collections.Generic;

  using Melmedex.Rsm.Utilities.Locale;
  using Melmedex.Rsm.Utilities.Logging;

  partial class AzureStorageManagement
  {
    public ICreationResult Create(IStorageRequirements requirements)
    {
      AddUnavailableMessage();
      return new CreationResult(false, null, LogMessages);
    }

    public ITransferResult Transfer(string id, TransferPackage package, AddMessagesCallback addMessagesCallback, System.Threading.WaitHandle cancelHandle)
    {
      AddUnavailableMessage();
      return new TransferResult(false, new List<string>(), LogMessages);
    }

    public IReleaseResult Release(string id)
    {
      AddUnavailableMessage();
      return new ReleaseResult(false, LogMessages);
    }

    private void AddUnavailableMessage()
    {
      AddLogMessage(new LogMessage(LogMessageType.Error, SystemMessage.Format("Azure storage is not available.")));
    }
  }
}
