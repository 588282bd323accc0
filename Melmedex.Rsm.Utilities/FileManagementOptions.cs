/*
 * How job files are handled: through a network share, through an external mechanism, or not
 * copied.
 */
namespace Melmedex.Rsm.Utilities
{
    public enum FileManagementOptions
    {
        NetworkShare,
        ExternalMechanism,
        NoCopy
    }
}
