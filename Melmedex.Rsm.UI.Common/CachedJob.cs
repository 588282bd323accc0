using Melmedex.Rsm.Client.Core.Data.Runtime;
using System;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;

namespace Melmedex.Rsm.UI.Common
{
  /// <summary>
  /// Represents the cached information and status about a job.
  /// </summary>
  public class CachedJob
  {
    private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromMinutes(5);

    #region constructors

    /// <summary>
    /// Creates a new cached job
    /// </summary>
    /// <param name="info">The information of the job.</param>
    /// <param name="status">The status of the job.</param>
    /// <param name="connection">The persistable connection of the job.</param>
    public CachedJob(IJobInformationAdvanced info, IJobStatusAdvanced status, string connection = null)
    {
      Information = info;
      Status = status;
      Connection = connection;
    }
    #endregion

    #region properties

    /// <summary>
    /// Gets the information about the job.
    /// </summary>
    public IJobInformationAdvanced Information { get; private set; }

    /// <summary>
    /// Gets the last known status of job.
    /// </summary>
    /// <remarks>Can return a stale status for jobs not interactively watched.</remarks>
    public IJobStatusAdvanced Status { get; private set; }

    /// <summary>
    /// Gets the persistable job connection.
    /// </summary>
    public string Connection { get; private set; }

    #endregion

    #region internals
    internal bool IsReleased
    {
      get { return Status != null && Status.IsReleased; }
    }

    internal void SetStatus(IJobStatusAdvanced status)
    {
      Status = status;
      _statusTime = DateTime.Now;
    }

    internal bool IsFullLogExpected()
    {
      return IsReleased;
    }

    internal bool IsStatusUpdateNeeded(IJobInformationAdvanced info)
    {
      // Update locally
      if (!Information.Submitted && info.Submitted)
      {
        Information = info;
      }

      // Same rule as CachedInteractionClient: every poll until terminal, never once released,
      // otherwise at most once every 5 minutes.
      if (Status == null || !Status.IsTerminal) return true;
      if (Status.IsReleased) return false;
      return _statusTime == null || DateTime.Now - _statusTime.Value > StatusUpdateInterval;
    }
    #endregion

    #region members
    private DateTime? _statusTime;
    #endregion
  }
}
