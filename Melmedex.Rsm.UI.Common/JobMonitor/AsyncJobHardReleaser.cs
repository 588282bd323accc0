namespace Melmedex.Rsm.UI.Common.JobMonitor
{
  /// <summary>
  /// <para>
  /// An action invoker for 'hard releasing' jobs.
  /// </para>
  /// </summary>
  internal class AsyncJobHardReleaser : AsyncJobActionInvoker
  {
    /// <inheritdoc />
    protected override void DoAction(Client.Core.Advanced.IInteractionClientAdvanced job)
    {
      // Passes true on every job; this is the only difference from the base invoker.
      job.ReleaseAndWait(true);
    }
  }
}
