/*
 * Chooses abort or interrupt when a stopper is created.
 */
namespace Melmedex.Rsm.JobManagement.Core
{
    public enum TerminateType { Abort, Interrupt }
}
