/*
 * Exposes a settable PasswordEntry that holds an object's credentials.
 */
namespace Melmedex.Rsm.Utilities.Credentials
{
    public interface IContainCredentials
    {
        PasswordEntry Credentials { get; set; }
    }
}
