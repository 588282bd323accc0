using Melmedex.Rsm.Client.Core;
using System;

namespace Melmedex.Rsm.UI.Common
{
  /// <summary>
  /// Represents the application window for common RSM applications. This window should be the
  /// application's main window.
  /// </summary>
  public class ApplicationWindow : Melmedex.UI.Toolkit.Window
  {
    #region static members

    // The main application window.
    private static ApplicationWindow _appWindow;

    /// <summary>
    /// Checks if an RSM application is running.
    /// </summary>
    /// <param name="uiMode">The Rsm application mode.</param>
    /// <returns>A string with the name of the active UI (could be a window or a tray icon).
    /// Otherwise empty or null if none of the RSM user interfaces is running.</returns>
    public static string IsRsmApplicationRunning(UiAppMode uiMode)
    {
      return RsmAppHelper.IsRsmApplicationRunning(uiMode, true);
    }

    public Exception StartRsmApplication(UiAppMode uiMode)
    {
      return RsmAppHelper.StartRsmApplication(uiMode, UiToolkitMode.AutoDetermine, false);
    }

    #endregion

    private readonly bool _isRsmConfigApp;

    #region Constructor

    /// <summary>
    /// Creates the main RSM application window.
    /// </summary>
    public ApplicationWindow(bool isRsmConfigApp = true)
    {
      _isRsmConfigApp = isRsmConfigApp;

      // Set this as the application window.
      _appWindow = this;

      // Credential prompts are parented to this window.
      CredentialsHelper.SetParent(this);

      // Initialize the status bar
      StatusBarManager.InitializeStatusBar(
          this, AddStatusBarMessageCallback, ClearStatusBarMessageCallback);
    }

    internal bool IsRsmConfigApp
    {
      get { return _isRsmConfigApp; }
    }

    internal static ApplicationWindow AppWindow
    {
      get { return _appWindow; }
    }

    // callbacks: this methods should be implemented by the derived classes
    public virtual void AddStatusBarMessageCallback()
    {
      // default implementation is empty
    }

    public virtual void ClearStatusBarMessageCallback()
    {
      // default implementation is empty
    }

    #endregion

    #region Methods

    internal StatusBarMessage AddStatusBarMessage(string statusId, string statusText)
    {
      return StatusBarManager.AddMessage(statusId, statusText, true);
    }

    internal void StartRequestWatcher()
    {
      RsmRequestWatcher.Start(this);
    }

    internal void StopRequestWatcher()
    {
      RsmRequestWatcher.Stop();
    }

    internal virtual void ShowInFront()
    {
      if (this.TopMost)
      {
        // window is already in front
        this.Show();
      }
      else
      {
        // PlatformID.UNIX should be checked to avoid WYSIWYG-errors: window is shown, but not in front
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
          // On Unix the TopMost toggle is skipped and the window is only shown.
          this.Show();
        }
        else
        {
          // temporarily set the window to TopMost and show it
          this.TopMost = true;
          // Briefly setting TopMost brings the window to the front; it is reset so the window does
          // not stay above others.
          this.Show();

          // revert back to normal
          this.TopMost = false;
        }
      }
    }

    #endregion
  }
}
