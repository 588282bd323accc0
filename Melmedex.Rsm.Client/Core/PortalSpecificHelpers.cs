namespace Melmedex.Rsm.Client.Core
{
  using System;

  using Melmedex.Rsm.Client.Portal.Utilities;

  /// <summary>
  /// The portal specific helpers provide additional portal integration points that may be required for certain
  /// portal usages.
  /// </summary>
  public static class PortalSpecificHelpers
  {
    /// <summary>
    /// The about to open existing connection callback.
    /// </summary>
    private static Func<string, bool> _aboutToOpenExistingConnectionCallback;

    #region public methods
    
    /// <summary>
    /// Sets the AboutToOpenExistingConnection callback.  See <see cref="AboutToOpenExistingConnectionCallback"/>
    /// </summary>
    /// <param name="callback">The callback to be used if an existing connection is about to be opened.</param>
    public static void SetAboutToOpenExistingConnectionCallback(Func<string, bool> callback)
    {
      // Only one callback is held, so each call replaces the previous one. Passing null has the
      // same effect as clearing it.
      _aboutToOpenExistingConnectionCallback = callback;
    }

    /// <summary>
    /// Removes the assigned AboutToOpenExistingConnection callback.
    /// </summary>
    public static void ClearAboutToOpenExistingConnectionCallback()
    {
      // After this, the internal property returns null, so readers must check for null before
      // invoking it.
      _aboutToOpenExistingConnectionCallback = null;
    }

    /// <summary>
    /// Gets a reference to a connection name by performing the portal id parsing on the supplied persistable id.
    /// </summary>
    /// <param name="persistableId">The persistable id to extract the connection name from.</param>
    /// <returns>The connection name for the supplied persistable id.</returns>
    public static string GetReferencedConnection(string persistableId)
    {
      // The id string goes to the portal parser unchanged, with no null or format check here.
      return PortalUtilities.PeekConnectionName(persistableId);
    }
    #endregion

    #region internal properties
    
    /// <summary>
    /// Gets the value of the AboutToOpenExistingConnection callback.
    /// </summary>
    internal static Func<string, bool> AboutToOpenExistingConnectionCallback
    {
      get
      {
        // This returns whatever was last set or cleared, null included; nothing here guards access
        // across threads.
        return _aboutToOpenExistingConnectionCallback;
      }
    }
    #endregion
  }
}
