/*
 * Privilege levels in ascending order, from NonAdmin (0) to Admin (3).
 */
namespace Melmedex.Rsm.Utilities
{
    public enum AdminLevel
    {
        NonAdmin = 0,
        NonElevatedAdmin = 1,
        RsmAdmin = 2,
        Admin = 3
    }
}
