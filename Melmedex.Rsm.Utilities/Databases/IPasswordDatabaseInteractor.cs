/*
 * Declares the operations on a store of PasswordEntry records. Entries are added with an encrypted
 * password and either a destination list or a MachineScope, or added-or-updated. Removal and
 * changes to the destination list or password are keyed by Guid, and lookups work with or without
 * a destination name. Because it extends IDatabaseInteractor, every implementation also provides
 * FileName, Load and Save.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Utilities.Databases
{
    public interface IPasswordDatabaseInteractor : IDatabaseInteractor
    {
        PasswordEntry AddPasswordEntry(string userName, byte[] encryptedPassword, IEnumerable<string> destinations);
        
        PasswordEntry AddPasswordEntry(string userName, byte[] encryptedPassword,
                                       MachineScope passwordScope);

        PasswordEntry AddOrUpdatePasswordEntry(string userName, byte[] encryptedPassword, IEnumerable<string> destinations);
        
        void RemovePasswordEntry(System.Guid entryId);
        
        PasswordEntry GetPasswordEntry();
        
        PasswordEntry GetPasswordEntry(string destinationName);
        
        ReadOnlyCollection<PasswordEntry> GetAllMachineLevelPasswordEntries();
        
        void ModifyDestinationList(System.Guid accountId, IEnumerable<string> newDestinationList);
        
        void ModifyPassword(System.Guid accountId, byte[] newEncryptedPassword);

        void ModifyPassword(System.Guid accountId, SecureStringWrapper password);
    }
}
