namespace Melmedex.Rsm.Client.Core
{
  using System;

  using Melmedex.Rsm.Client.Core.Data.Runtime;
  using Melmedex.Rsm.Client.Core.Utilities;

  /// <summary>
  /// The pending submit tracker allows listeners to understand the state of the submits performed by this process.
  /// Interoperating processes will not be tracked (Included in pending submits).
  /// </summary>
  public static class PendingSubmitTracker
  {
    #region public methods
    
    /// <summary>
    /// Returns true if there is currently a submit actively in progress in the current process.
    /// </summary>
    /// <returns>True if there is an active submit in the process, false otherwise.</returns>
    public static bool AreSubmitsPending()
    {
      // Both conditions must hold, so with background submission switched off this reports false
      // even when the cache still counts active submits.
      return ClientApplicationSettings.AllowBackgroundSubmission && ActiveSubmitCache.GlobalActiveSubmitCache.ActiveCount > 0;
    }

    /// <summary>
    /// Returns true if there is currently a submit actively in progress in the current process.
    /// </summary>
    /// <param name="includeSubmitsFromChildProcesses">Ignored in this version.</param>
    /// <returns>True if there is an active submit in the process, false otherwise.</returns>
    public static bool AreSubmitsPending(bool includeSubmitsFromChildProcesses)
    {
      // We do not support including child process submits currently.
      throw new NotImplementedException("Including child processes will not be implemented");
    }

    /// <summary>
    /// Returns true if any of the submitted jobs referenced by the specified collection
    /// are currently being submitted in the process.
    /// </summary>
    /// <param name="submittedJobs">The jobs to check for pending submits.</param>
    /// <returns>True if any of the specified submitted jobs are currently being submitted by this process.</returns>
    public static bool AreSubmitsPending(System.Collections.ObjectModel.ReadOnlyCollection<string> submittedJobs)
    {
      // A null or empty list is answered before the setting is read, so it always yields false and
      // never touches the cache.
      if (submittedJobs == null || submittedJobs.Count == 0)
      {
        return false;
      }

      // When background submission is disabled, no id is looked up and the answer is false,
      // matching the parameterless overload.
      if (!ClientApplicationSettings.AllowBackgroundSubmission)
      {
        return false;
      }

      // The first id the cache reports as active ends the scan, so later ids are never checked;
      // duplicates cost only repeated lookups.
      foreach (var persistableFormat in submittedJobs)
      {
        if (ActiveSubmitCache.GlobalActiveSubmitCache.IsActive(persistableFormat))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Cancels all submits that are active in the current process.
    /// </summary>
    public static void CancelAllPendingSubmissions()
    {
      // This aborts through the process-wide cache and does not read the background submission
      // setting.
      ActiveSubmitCache.GlobalActiveSubmitCache.AbortAll();
    }

    /// <summary>
    /// Returns true if the specified submitted job is in a pending submit state in an external process.
    /// </summary>
    /// <param name="idToCheck">The submit job to determine if it is pending in an external process</param>
    /// <returns>True if the specified submitted job is in a pending submit state in an external process, false otherwise.</returns>
    public static bool IsSubmissionPendingInExternalProcess(IPersistableId idToCheck)
    {
      // Submits of other processes are not tracked (see the class summary), and an id missing from
      // the local cache says nothing about them, so no id is known to be pending elsewhere.
      return false;
    }
    #endregion

  }
}
