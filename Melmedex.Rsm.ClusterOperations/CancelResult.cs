/*
 * The two results a cancel hook can return: Handled or Ignored.
 */
namespace Melmedex.Rsm.ClusterOperations
{
    public enum CancelResult
    {
        Handled,
        Ignored
    }
} // CancelResult
