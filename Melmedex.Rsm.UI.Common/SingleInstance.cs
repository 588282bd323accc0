/*
 * Holds process-wide UI state in static members: the cluster-configuration settings, optional
 * job-monitor settings, an image library, and two flags. The static constructor loads the
 * configuration settings, loads images only if the icon directory exists, and reads the quick-help
 * flag from the environment. Once monitor settings are loaded, through LoadSettings or the first
 * read of MonitorSettings, Settings, SaveSettings and GetAppIcon switch to monitor mode. AppTitle
 * is fixed at its first read, so monitor settings must be loaded before then for the title to
 * reflect monitor mode.
 */
using System;

using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities;

using Melmedex.Rsm.UI.Common.ClusterConfig;
using Melmedex.Rsm.UI.Common.JobMonitor;

using Melmedex.UI.Toolkit.Drawing;

using Message=Melmedex.Rsm.Utilities.Locale.Message;

using System.IO;

namespace Melmedex.Rsm.UI.Common
{
  /// <summary>
  /// UI singleton which contains settings and images.
  /// </summary>
  class SingleInstance
  {
    #region Static fields

      /// <summary>
      /// Configuration settings are loaded in every case, even when the class later switches to
      /// monitor mode.
      /// </summary>
      static private readonly ClusterConfigSettings ClusterConfigSettings;
      static private readonly Melmedex.UI.Toolkit.ImageLibrary Images;
      #endregion

      static SingleInstance()
    {
          ClusterConfigSettings = InitializeClusterConfigSettings();
          _monitorSettings = null;
          _appTitle = null;
          ActionImageSuffix = "-24x24";
        Images = null;

        // If the directory is missing, Images stays null and every image lookup returns null.
        string imagesDir = ApplicationConfiguration.RsmIconDirectoryPath;
        if (Directory.Exists(imagesDir))
        {
            Images = new Melmedex.UI.Toolkit.ImageLibrary();
            Images.AddImagesFromDirectory(imagesDir);
        }

        UseLiveJobInformation = false;
        // Any non-empty value of the variable turns the flag on.
        AddSaveQuickHelp = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MISALIX_SAVEJOBLOGQH"));

        QuickHelp.Load();
    }
      /// <summary>
      /// Passing true leaves monitor settings unloaded, keeping configuration mode; once loaded,
      /// monitor settings are never reloaded.
      /// </summary>
      internal static void LoadSettings(bool forConfigMode = false)
      {
          if (forConfigMode || _monitorSettings!=null)
              return;
          _monitorSettings = InitializeJobMonitorSettings();
      }
      /// <summary>
      /// Saves whichever settings object Settings currently returns.
      /// </summary>
      internal static void SaveSettings()
      {
          if (_monitorSettings == null)
              ClusterConfigSettings.Save();
          else
              _monitorSettings.Save();
      }

      #region Static initialization methods
      static private ClusterConfigSettings InitializeClusterConfigSettings()
      {
          var settings = new ClusterConfigSettings();
          settings.Load();

          return settings;
      }

      static private JobMonitorSettings InitializeJobMonitorSettings()
    {
        var settings = new JobMonitorSettings();
      settings.Load();

      return settings;
    }

    /// <summary>
    /// The title depends on whether monitor settings were loaded at the moment AppTitle is first
    /// read.
    /// </summary>
    private static string InitializeAppTitle()
    {
      if (_monitorSettings == null)
      {
        return Message.Format("RSM Configuration");
      }
      else
      {
        return Message.Format("RSM Job Monitoring");
      }
    }

    #endregion

    #region Public static properties

    /// <summary>
    /// Gets or sets a value indicating whether live job information is shown.
    /// </summary>
    public static bool UseLiveJobInformation { get; set; }


      /// <summary>
      /// Quick help to save the results
      /// </summary>
      internal static bool AddSaveQuickHelp { get; private set; }
      

    public static string AppTitle
    {
      get
      {
        // The title is cached, so loading monitor settings afterwards does not change it.
        if (_appTitle == null)
        {
          _appTitle = InitializeAppTitle();
        }
        return _appTitle;
      }
    }

    public static UiSettings Settings
    {
      get
      {
        if (_monitorSettings != null)
        {
            return _monitorSettings;
        }
        else
        {
            return ClusterConfigSettings;
        }
      }
    }

    public static ClusterConfigSettings ConfigSettings
    {
        get { return ClusterConfigSettings; }
    }

    private static JobMonitorSettings _monitorSettings = null;
    /// <summary>
    /// Reading this property loads monitor settings as a side effect, which switches Settings,
    /// SaveSettings and GetAppIcon to monitor mode.
    /// </summary>
    public static JobMonitorSettings MonitorSettings
    {
      get
      {
        if (_monitorSettings == null)
        {
            _monitorSettings = InitializeJobMonitorSettings();
        }
        return _monitorSettings;
      }
    }

    #region Fields
    private static string _appTitle;
    #endregion

    #region Images

    public static string ActionImageSuffix { get; private set; }

    #endregion

    #region Methods to get images and icons
    /// <summary>
    /// Builds the PNG path directly from the icon directory instead of using the image library, and
    /// returns null when the file does not exist.
    /// </summary>
    internal static string GetImageFile(string imageName)
    {
        string installDirPath = ApplicationConfiguration.RsmIconDirectoryPath;
        string iconPath = System.IO.Path.Combine(installDirPath, imageName + ".png");
        if (File.Exists(iconPath))
            return iconPath;

        return null;
    }
    internal static Melmedex.UI.Toolkit.Drawing.Icon GetAppIcon()
    {
        return GetIcon(GetAppImageName(_monitorSettings!=null));
    }
    internal static string GetAppImageName(bool monitor = false)
    {
        return monitor ? "RSM-JobMonitor-32x32" : "RSM-App-ClusterConfig-32x32";
    }

    /// <summary>
    /// Two names are mapped to renamed images; every other name is looked up unchanged.
    /// </summary>
    internal static Melmedex.UI.Toolkit.Image GetImageBySymbolName(string symbolOrImageName)
    {
        //there are some duplications in between the previous RSM.UI.Client project.  These names are different now.
        switch(symbolOrImageName)
        {
            case "Remove": return GetImage("RSM-Remove-16x16");
            case "ProgressPane": return GetImage("RSM-ShowHideView-16x16");
        }
      return GetImage(symbolOrImageName);
    }
    internal static Melmedex.UI.Toolkit.Image GetImage(string imageName)
    {
        // Any exception from the library's indexer is turned into null, the same result as a
        // missing library.
        if (Images == null)
            return null;
        Melmedex.UI.Toolkit.Image img=null;
        try
        {
            img = SingleInstance.Images[imageName];
        }
        catch(Exception)
        {
            return null;
        }
        return img;
    }

    internal static Melmedex.UI.Toolkit.Drawing.Icon GetIcon(string icoName)
    {
        // A null image gives a null icon; otherwise a new Icon wraps the image.
        Melmedex.UI.Toolkit.Image img = GetImage(icoName);
        if (img == null)
            return null;

        return new Icon(img);
    }

    #endregion

    #endregion
  }
}
