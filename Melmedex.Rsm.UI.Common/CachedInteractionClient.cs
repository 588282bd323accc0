/*
 * Holds a watched job's client together with its last-known information and status. It also
 * records when the status was stored, so the polling thread can decide whether to query it again.
 */
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using System;

namespace Melmedex.Rsm.UI.Common
{
  internal class CachedInteractionClient
  {
    public CachedInteractionClient(IInteractionClient interactionClient, IJobInformationAdvanced info = null, IJobStatusAdvanced status = null)
    {
      InteractionClient = interactionClient;
      Information = info;
      Status = status;
    }

    public IInteractionClient InteractionClient { get; private set; }
    public IJobInformationAdvanced Information { get; private set; }
    public IJobStatusAdvanced Status { get; private set; }

    public void UpdateJobInformation(IJobInformationAdvanced info)
    {
      Information = info;
    }

    public void UpdateJobStatus(IJobStatusAdvanced status)
    {
      Status = status;
      _statusTime = DateTime.Now;
    }

    public bool IsReleased
    {
      get { return Status != null && Status.IsReleased; }
    }

    #region internals

    internal bool IsFullLogExpected()
    {
      return IsReleased;
    }

    internal bool IsStatusUpdateNeeded()
    {
      // An unknown or non-terminal status is always refreshed and a released one never is. Any
      // other terminal status is refreshed only after five minutes: one stored six minutes ago
      // qualifies, one stored four minutes ago does not.
      if (Status == null || !Status.IsTerminal) return true;
      if (Status.IsReleased) return false;
      return _statusTime == null || DateTime.Now - _statusTime.Value > StatusUpdateInterval;
    }
    #endregion

    #region members
    private static readonly TimeSpan StatusUpdateInterval = TimeSpan.FromMinutes(5);
    private DateTime? _statusTime;
    #endregion
  }
}
