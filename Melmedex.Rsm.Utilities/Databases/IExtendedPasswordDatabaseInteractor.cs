/*
 * Adds to the password database two lookups that return read-only lists of entries for one
 * destination or for one account.
 */
using System.Collections.ObjectModel;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Utilities.Databases
{
    public interface IExtendedPasswordDatabaseInteractor : IPasswordDatabaseInteractor, IDatabaseInteractor
    {               
        ReadOnlyCollection<PasswordEntry> GetPasswordEntriesForDestination(string destination);

        ReadOnlyCollection<PasswordEntry> GetPasswordEntriesForAccount(string account);
    }
}
