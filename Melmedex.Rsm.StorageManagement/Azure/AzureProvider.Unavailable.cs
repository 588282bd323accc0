// Plain stand-in for the Azure half of AzureProvider: the Azure cloud storage service is not
// reachable from here, so a transfer fails.
namespace Melmedex.Rsm.StorageManagement.Azure
{
  using System;

  partial class AzureProvider
  {
    protected override long DoTransfer()
    {
      throw new NotSupportedException("Azure storage is not available.");
    }

    protected override string DoGetRemoteExpandedPath(string remotePath)
    {
      throw new NotSupportedException("Azure storage is not available.");
    }
  }
}
