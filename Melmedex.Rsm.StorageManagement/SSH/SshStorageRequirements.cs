using System.Collections.ObjectModel;

namespace Melmedex.Rsm.StorageManagement.SSH
{
   /// <summary>
   /// Class containing the settings which will be used to
   /// generate a storage file path using \\machine\folder.
   /// </summary>
   internal class SshStorageRequirements : IStorageRequirements
   {
      /// <summary>
      /// Gets/sets the machine name to use in the path.
      /// </summary>
      internal string Machine { get; set; }

      /// <summary>
      /// Gets or sets the OS account name under which to create the storage, in form of DOMAIN\Account
      /// </summary>
      internal string Account { get; set; }

      /// <summary>
      /// Gets/sets the preferred path for the storage.
      /// </summary>
      internal string Directory { get; set; }

      /// <summary>
      /// The drive mappings for the package
      /// </summary>
      internal ReadOnlyCollection<string> Mappings { get; set; }
   }
}
