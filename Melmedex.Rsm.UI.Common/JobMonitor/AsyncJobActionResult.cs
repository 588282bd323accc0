namespace Melmedex.Rsm.UI.Common.JobMonitor
{
  /// <summary>
  /// <para>
  /// An instance of this class is the event args sent back upon the action progress changed event
  /// that is fired by the invoker's background worker.<br/>
  /// This class provides the status of the action.
  /// </para>
  /// </summary>
  public class AsyncJobActionResult
  {
    /// <summary>
    /// Read from the invoker's completion handler; Failed when the background worker reported an
    /// error, otherwise the status the action thread last set.
    /// </summary>
    public AsyncJobActionStatus Status { get; set; }
  }
}
