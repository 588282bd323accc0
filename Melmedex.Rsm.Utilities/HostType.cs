/*
 * Kinds of host process, with Unknown as the zero default.
 */
namespace Melmedex.Rsm.Utilities
{
    public enum HostType
    {
        Unknown,
        Console,
        Service,
        WebService,
        UserProxy,
        RSMLauncher,
    }
}
