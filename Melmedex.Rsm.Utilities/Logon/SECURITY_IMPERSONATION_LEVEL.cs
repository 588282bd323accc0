namespace Melmedex.Rsm.Utilities.Logon
{
    /// <summary>
    /// Mirrors the Windows SECURITY_IMPERSONATION_LEVEL enumeration passed to DuplicateTokenEx.
    /// </summary>
    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }
}
