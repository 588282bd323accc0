/*
 * Internal predicate signature that decides whether an integer exit code is acceptable.
 */
namespace Melmedex.Rsm.ClusterOperations
{
    internal delegate bool ExitCodeValidator(int exitCode);
} // Melmedex.Rsm.ClusterOperations
