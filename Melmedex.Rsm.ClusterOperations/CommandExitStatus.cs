/*
 * Internal set of five command outcomes, including not run and not required.
 */
namespace Melmedex.Rsm.ClusterOperations
{
    internal enum CommandExitStatus
    {
        Success,
        Killed,
        Failure,
        NotRun,
        NotRequired
    } // CommandExitStatus
} // Melmedex.Rsm.ClusterOperations
