using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement.Azure
{
  /// <summary>
  /// Azure Cloud storage management.
  /// </summary>
  partial class AzureStorageManagement : AbstractStorageManagement, IStorageManagement
  {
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
      return StorageArchitecture.Azure;
    }
  }
}
