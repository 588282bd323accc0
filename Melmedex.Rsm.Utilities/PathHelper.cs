using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Unix;

namespace Melmedex.Rsm.Utilities
{
  /// <summary>
  /// Contains helper methods for dealing with specific directories associated 
  /// with the application.
  /// </summary>
  [Obfuscation(Exclude = true)]
  public static class PathHelper
  {
    private const string FrameworkWindows64Dir = "Win64";
    private const string FrameworkLinux64Dir = "Linux64";
    private const string WorkbenchWindows64Dir = "winx64";
    private const string WorkbenchLinux64Dir = "linx64";
    private const string DotNetFrameworkPath64 = "C:\\Windows\\Microsoft.NET\\Framework64\\v4.0.30319";
    private const string PythonHomeEnvironmentVariableName = "RSM_PYTHON_HOME";
    private const string IronPythonHomeEnvironmentVariableName = "RSM_IRON_PYTHON_HOME";
    private const string PythonExeEnvironmentVariableName = "RSM_PYTHON_EXE";
    public const string CurrentPythonVersionDirectoryName = "2_7_13";
    private const string LinuxVariableDelimiters = "~`@#$%^&*()-+=|\\}{][\"':;?/.,>< ";
    public const string AppSettingsFileName = "MisaLix.AppSettings.config";

    private static readonly string _installDirectory;
    private static readonly string _addinsBaseDirectory;
    private static readonly string _frameworkBinDirectory;
    private static readonly string _workbenchBinDirectory;
    private static readonly string _rsmBinDirectory;
    private static readonly string _rsmConfigDirectory;
    private static readonly string _melmedexBinDirectory;
    private static readonly bool _runningFromInstallStructure;


    static PathHelper()
    {
      // An install root taken from the environment wins; otherwise the root is two levels above
      // this assembly's folder.
      _installDirectory = Environment.GetEnvironmentVariable(ApplicationConfiguration.AwpRootEnvironmentVariableName);
      if (string.IsNullOrEmpty(_installDirectory))
      {
        _installDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        _installDirectory = Path.Combine(_installDirectory, "..");
        _installDirectory = Path.Combine(_installDirectory, "..");
        _installDirectory = Path.GetFullPath(_installDirectory);

      }
      // Separators are made native before the other directories are derived from the root.
      _installDirectory = ConvertPathSeparator(_installDirectory);
      // These run in order: the helpers read _installDirectory and _rsmBinDirectory, so those must
      // be set first. GetRSMConfigDirectory needs _rsmBinDirectory, and RSMBinDirectory must exist
      // before the install-structure check.
      _frameworkBinDirectory = GetFrameworkBinDirectory();
      _workbenchBinDirectory = GetWorkbenchBinDirectory();
      _addinsBaseDirectory = GetAddinsBaseDirectory();
      _rsmBinDirectory = GetRSMBinDirectory();
      _rsmConfigDirectory = GetRSMConfigDirectory();
      _melmedexBinDirectory = GetMelmedexBinDirectory();
      _runningFromInstallStructure = GetRunningFromInstallStructure();
    }



    /// <summary>
    /// Returns the framework platform (e.g. Win64), used to
    /// identify the machine type when creating file paths.
    /// </summary>
    public static string FrameworkPlatform
    {
      get
      {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
          // Any 32-bit process gets a placeholder directory name in place of throwing an error.
          if (IntPtr.Size != 8)
          {
            return "No32Bit";
          }
          return FrameworkWindows64Dir;
        }
        else if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
          if (IntPtr.Size != 8)
          {
            return "No32Bit";
          }
          return FrameworkLinux64Dir;
        }

        // Any OS other than Windows NT or Unix makes this getter throw, and the static constructor
        // calls it, so the class fails to initialize on such an OS.
        throw new NotSupportedException(string.Format("The current OS is not supported!"));
      }
    }

    /// <summary>
    /// Returns the workbench platform (e.g. winx64), used to
    /// identify the machine type when creating file paths.
    /// </summary>
    public static string WorkbenchPlatform
    {
      get
      {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
          if (IntPtr.Size != 8)
          {
            return "No32Bit";
          }
          return WorkbenchWindows64Dir;
        }
        else if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
          if (IntPtr.Size != 8)
          {
            return "No32Bit";
          }
          return WorkbenchLinux64Dir;
        }

        throw new NotSupportedException(string.Format("The current OS is not supported!"));
      }
    }

    public static string DotNetFrameworkInstallPath
    {
      get
      {
        // Returns null on anything other than 64-bit Windows.
        return WorkbenchWindows64Dir.Equals(WorkbenchPlatform) ? DotNetFrameworkPath64 : null;
      }
    }

    /// <summary>
    /// Root path of the Melmedex install
    /// </summary>
    public static string InstallDirectory
    {
      get
      {
        return _installDirectory;
      }
    }

    /// <summary>
    /// Directory that contains the Addins for the current install
    /// </summary>
    public static string AddinsBaseDirectory
    {
      get 
      {
        return _addinsBaseDirectory;
      }
    }

    /// <summary>
    /// Directory that contains the framework binaries for the current install
    /// </summary>
    public static string FrameworkBinDirectory
    {
      get
      {
        return _frameworkBinDirectory;
      }
    }

    /// <summary>
    /// Directory that contains the workbench binaries
    /// </summary>
    public static string WorkbenchBinDirectory
    {
      get
      {
        return _workbenchBinDirectory;
      }
    }

    /// <summary>
    /// Directory that contains the RSM binaries for the current install
    /// </summary>
    public static string RSMBinDirectory
    {
      get
      {
        return _rsmBinDirectory;
      }
    }

    /// <summary>
    /// Path of the installed EKM-Connector
    /// </summary>
    public static string GetEkmConnectorPath
    {
      get
      {
        return Path.Combine(InstallDirectory, "EKM", "EKM-Connector", "bin", FrameworkPlatform);
      }
    }

    /// <summary>
    /// Directory that contains the RSM config files, custom actions etc. 
    /// in the current install
    /// </summary>
    public static string RSMConfigDirectory
    {
      get
      {
        return _rsmConfigDirectory;
      }
    }

    /// <summary>
    /// Directory that contains the custom RSM action scripts, in the current install
    /// </summary>
    public static string RsmScriptDirectory
    {
      get
      {
        return Path.Combine(RSMConfigDirectory, "tools", Environment.OSVersion.Platform != PlatformID.Unix
          ? "win"
          : "linux");
      }
    }

    /// <summary>
    /// Directory that contains the ARC binaries, next to the RSM binaries
    /// </summary>
    public static string ArcBinDirectory
    {
      get
      {
        // The path is resolved relative to the RSM bin folder, not the install root.
        var path = Path.Combine(_rsmBinDirectory, "..", "ARC", "bin");

        return Path.GetFullPath(path);
      }
    }

    /// <summary>
    /// Directory that contains the ARC scripts for the current platform
    /// </summary>
    public static string ArcScriptDirectory
    {
      get
      {
        var path = Path.Combine(ArcBinDirectory, "..", 
          "tools",
          Environment.OSVersion.Platform != PlatformID.Unix ? WorkbenchWindows64Dir : WorkbenchLinux64Dir);

        return Path.GetFullPath(path);
      }
    }

    /// <summary>
    /// Directory that contains the melmedex\bin\{platform} binaries
    /// </summary>
    public static string MelmedexBinDirectory
    {
      get
      {
        return _melmedexBinDirectory;
      }
    }

    /// <summary>
    /// Path to the workbench startup script
    /// </summary>
    public static string WorkBenchStartScriptPath
    {
      get
      {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
          return Path.Combine(FrameworkBinDirectory, "runwb2.bat");
        }
        else
        {
          return Path.Combine(FrameworkBinDirectory, "runwb2");
        }
      }
    }

    /// <summary>
    /// Path of the directory that contains the RSM xml files for the current install,
    /// Used when defining client jobs.
    /// </summary>
    public static string RSMConfigXmlDirectory
    {
      get
      {
        return Path.Combine(RSMConfigDirectory, "xml");
      }
    }

    /// <summary>
    /// Returns a boolean indicating whether RSM is running from the install structure
    /// (applies to Windows only)
    /// </summary>
    public static bool RunningFromInstallStructure
    {
      get 
      {
        return _runningFromInstallStructure; 
      }
    }

    /// <summary>
    /// Checks if a path is under a directory
    /// </summary>
    public static bool IsPathUnderDirectory(string path, string directory)
    {
      string fullDirectoryPath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      string fullPath = Path.GetFullPath(path);
      // The prefix must end at a separator, so C:\data2 does not count as under C:\data; the
      // comparison also depends on case.
      return fullPath == fullDirectoryPath || fullPath.StartsWith(fullDirectoryPath + Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The path under AWP_ROOT where the CPython executable can be found
    /// </summary>
    public static string GetCPythonPathUnderAwpRoot(CommandPlatform platform)
    {
      string osPlatformDir;

      var rsmPlatforms = PlatformHelper.GetRsmPlatforms(platform);

      // Index 1 of the platform list supplies the OS directory name used in the CPython path.
      osPlatformDir = rsmPlatforms[1].Value;


      string pythonExe;
      switch (platform)
      {
        case CommandPlatform.Win64:
          pythonExe = "python.exe";
          break;
        case CommandPlatform.Linux_x86_64:
          pythonExe = "runpython";
          break;
        default:
          throw new InvalidOperationException(String.Format("CPython not supported for platform : {0}", platform)); 
      }

      // The result is relative and always uses '/', whatever the current OS.
      return string.Format("commonfiles/CPython/{0}/{1}/Release/python/{2}", CurrentPythonVersionDirectoryName,
        osPlatformDir, pythonExe);
    }

    /// <summary>
    /// Determines whether the specified path (acting as a directory) has subdirectories
    /// beneath it.  If the fullPath is relative, it is assumed to be relative to baseDirectory
    /// </summary>
    public static bool PathHasSubdirectories(string baseDirectory, string fullPath)
    {
      // This is true when fullPath is not simply baseDirectory plus its own last name, for example
      // when it sits deeper or under another base. The test compares strings without regard to
      // case and does not touch the file system.
      return !Path.Combine(baseDirectory, Path.GetFileName(fullPath)).Equals(fullPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes a trailing \ or / (if any is present) on the end of the path
    /// </summary>
    public static string TrimTrailingPathSeparator(string directory)
    {
      if (String.IsNullOrEmpty(directory))
        throw new ArgumentNullException("directory");
      return directory.TrimEnd(new[] { '/', '\\' });
    }

    /// <summary>
    /// Bit of a grungy method. If the baseDirectory isn't actually a prefix to the fullPath, it will throw an exception
    /// since the SubString method will be out of range.
    /// </summary>
    public static string StripOffBaseDirectory(string baseDirectory, string fullPath)
    {
      baseDirectory = TrimTrailingPathSeparator(baseDirectory);
      // The +1 skips the separator between base and rest. A fullPath that does not begin with the
      // base gives a wrong slice, or throws ArgumentOutOfRangeException when it is too short.
      string relPath = fullPath.Substring(baseDirectory.Length + 1);
      relPath = relPath.Replace('\\', '/');
      return relPath;
    }

    /// <summary>
    /// Gets the bin directory for the specified add-in.  If this add-in doesn't exist, it returns null
    /// </summary>
    public static string GetAddinsBinDirectory(string addinDirectoryName)
    {
      string addinsBinDirectory = Path.Combine(_addinsBaseDirectory, addinDirectoryName);
      addinsBinDirectory = Path.Combine(addinsBinDirectory, "bin");
      addinsBinDirectory = Path.Combine(addinsBinDirectory, FrameworkPlatform);
      if (!Directory.Exists(addinsBinDirectory))
      {
        return null;
      }
      return addinsBinDirectory;
    }

    /// <summary>
    /// Sets the system environment variable RSM_PYTHON_HOME. 
    /// This variable specifies the directory containing the default install of CPython.
    /// Also sets RSM_IRON_PYTHON_HOME - directory containing the default install of IronPython
    /// Also sets RSM_PYTHON_EXE - full path of the default CPython executable
    /// </summary>
    public static void SetPythonHome()
    {
      var rsmCPythonRootDir = Path.Combine(InstallDirectory, "commonfiles" + Path.DirectorySeparatorChar + "CPython");
      var rsmIronPythonRootDir = Path.Combine(InstallDirectory, "commonfiles", "IronPython");

      // Each variable is set only when it is unset or empty, so values supplied from outside win.
      // The change applies to this process only.
      if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(PythonHomeEnvironmentVariableName)))
      {
        rsmCPythonRootDir = Path.Combine(rsmCPythonRootDir, CurrentPythonVersionDirectoryName,
          WorkbenchPlatform, "Release", "python");
        Environment.SetEnvironmentVariable(PythonHomeEnvironmentVariableName, rsmCPythonRootDir, EnvironmentVariableTarget.Process);
      }

      if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(IronPythonHomeEnvironmentVariableName)))
      {
        Environment.SetEnvironmentVariable(IronPythonHomeEnvironmentVariableName, rsmIronPythonRootDir, EnvironmentVariableTarget.Process);
      }

      // The exe path is built under the home in effect, whether set above or supplied from outside.
      rsmCPythonRootDir = Environment.GetEnvironmentVariable(PythonHomeEnvironmentVariableName);
      if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(PythonExeEnvironmentVariableName)))
      {
        var rsmPythonExe = Environment.OSVersion.Platform == PlatformID.Unix 
          ? Path.Combine(rsmCPythonRootDir, "runpython") 
          : Path.Combine(rsmCPythonRootDir, "python.exe");

        Environment.SetEnvironmentVariable(PythonExeEnvironmentVariableName, rsmPythonExe, EnvironmentVariableTarget.Process);
      }
    }

    public static void SetPythonHomeInDictionary(IDictionary<string, string> dictionary)
    {
      var rsmCPythonRootDir = Path.Combine(InstallDirectory, "commonfiles" + Path.DirectorySeparatorChar + "CPython");
      var rsmIronPythonRootDir = Path.Combine(InstallDirectory, "commonfiles", "IronPython");

      // Unlike SetPythonHome, this always builds the full versioned path.
      rsmCPythonRootDir = Path.Combine(rsmCPythonRootDir, CurrentPythonVersionDirectoryName, WorkbenchPlatform, "Release", "python");

      var rsmPythonExe = Environment.OSVersion.Platform == PlatformID.Unix
          ? Path.Combine(rsmCPythonRootDir, "runpython")
          : Path.Combine(rsmCPythonRootDir, "python.exe");

      EnvironmentVariableUtilities.AddVariableToEnvironment(dictionary, PythonHomeEnvironmentVariableName, rsmCPythonRootDir, false);
      EnvironmentVariableUtilities.AddVariableToEnvironment(dictionary, IronPythonHomeEnvironmentVariableName, rsmIronPythonRootDir, false);
      EnvironmentVariableUtilities.AddVariableToEnvironment(dictionary, PythonExeEnvironmentVariableName, rsmPythonExe, false);
    }

    /// <summary>
    /// Assumes that filePath is of the form searchSubdir/filenameOrRelativePath and looks for it
    /// in the RSM xml directory. The search pattern is as follows:
    /// 1. {directory}/{searchSubdir}/{filenameOrRelativePath}
    /// 2. {directory}/{filenameOrRelativePath}, only when no searchSubdir is given
    /// </summary>
    public static string GetFullPathForXmlFile(string filePath)
    {
      return GetFullPathForFile(filePath, new List<string> { ApplicationConfiguration.RsmXmlDirectoryPath });
    }

    /// <summary>
    /// Calls GetFullPathFile with allowCheckWithoutRelativePath set to false - 
    /// this implies, that a filePath of the form relativeDir/FilePath, will not be
    /// checked directly within the searchDirectory
    /// </summary>
    public static string GetFullPathForFile(string filePath, IList<string> searchDirectories)
    {
      return GetFullPathForFile(filePath, searchDirectories, false);
    }

    /// <summary>
    /// Finds the full path of the filePath inside of the searchDirectories 
    /// in the specified order.  If the filePath is already rooted, this method 
    /// simply returns that path without performing any look-ups
    /// </summary>
    /// <exception cref="FileNotFoundException">
    /// Thrown if the file cannot be found in any of the searchDirectories.
    /// </exception>
    /// <exception cref="ArgumentNullException">Thrown if filePath is null.</exception>
    /// <exception cref="InvalidOperationException">
    /// Thrown if operating on a relative path and the searchDirectories param
    /// is empty.
    /// </exception>
    public static string GetFullPathForFile(string filePath, IList<string> searchDirectories, bool allowCheckWithoutRelativePath)
    {
      if (string.IsNullOrEmpty(filePath))
      {
        throw new ArgumentNullException("filePath");
      }
      if (Path.IsPathRooted(filePath))
      {
        return filePath;
      }

      // A null searchDirectories throws ArgumentNullException from Any(), not the
      // InvalidOperationException below.
      if (!searchDirectories.Any())
      {
        throw new InvalidOperationException(String.Format("Empty list of searchDirectories is not allowed"));
      }

      string tempFilePath = null;
      string tempDir = Path.GetDirectoryName(filePath); //path relative to the searchDirectories
      string filename = Path.GetFileName(filePath); //kill off the relative path, if any

      foreach (string dir in searchDirectories)
      {
        // A relative path is tried under each directory before the bare file name is tried there,
        // and directories are searched in list order.
        if (!String.IsNullOrWhiteSpace(tempDir))
        {
          tempFilePath = Path.Combine(dir, tempDir, filename);
          if (File.Exists(tempFilePath))
          {
            return Path.GetFullPath(tempFilePath);
          }
        }

        if (allowCheckWithoutRelativePath || String.IsNullOrWhiteSpace(tempDir))
        {
          tempFilePath = Path.Combine(dir, filename);
          if (File.Exists(tempFilePath))
          {
            return Path.GetFullPath(tempFilePath);
          }
        }
      }

      // The message holds the last candidate path that was tried.
      throw new FileNotFoundException(tempFilePath);
    }



    /// <summary>
    /// This method searches the specified directory for any subdirectory named "Config" that contains RSM 
    /// configuration files (appsettings.config).  If no file is found it successively checks the parent directory.
    /// The search stops when numLevels is exhausted
    /// </summary>
    /// <param name="currentDirectory">Directory in which to look for a config folder</param>
    /// <param name="numLevels">Number of levels to search.  A level means that if the "Config" directory isn't 
    /// found it checks the parent directory.  Set to int.MaxValue if you want to search all the way to the 
    /// root</param>
    public static string LocateConfigFolder(string currentDirectory, int numLevels)
    {
      // if the directory doesn't exist just return null
      if (!Directory.Exists(currentDirectory))
      {
        return null;
      }

      currentDirectory = Path.GetFullPath(currentDirectory);
      string root = Directory.GetDirectoryRoot(currentDirectory);

      // Because the test is >= 0, numLevels 0 still searches the starting directory once. Each
      // step up to a parent lowers the count by one.
      while (numLevels >= 0)
      {
        // AllDirectories searches the whole subtree for folders named Config, not only the direct
        // children, so large trees can be slow to scan.
        var configDirs = Directory.GetDirectories(currentDirectory, "Config", SearchOption.AllDirectories);
        
        // A Config folder only counts when it holds the app settings file.
        var filteredConfigDirs = configDirs.Where(x=>File.Exists(Path.Combine(x, AppSettingsFileName)));

        var firstConfigDir = filteredConfigDirs.FirstOrDefault();
        if (!String.IsNullOrEmpty(firstConfigDir))
        {
          return firstConfigDir;
        }

        // if this dir is the root, stop lookup..
        if (currentDirectory != root)
        {
          // this might end in a trailing \ (when in root), and that will mess up GetDirectoryName
          currentDirectory = TrimTrailingPathSeparator(currentDirectory);
          // This moves to the parent directory; the root keeps its trailing separator, so the root
          // test above matches it.
          currentDirectory = Path.GetDirectoryName(currentDirectory);
          numLevels--;
        }
        else
          break;

      }
      return null;
    }

    /// <summary>
    /// Attempts to get the disk free space for the drive of a particular path.
    /// used by OS either to transfer files or store logic components
    /// </summary>
    /// <param name="isRunningOnWindows">On windows, we can use the windows API to find out file system info. Otherwise, it takes an exception
    /// to find out the drive properties (since the method internally throws an exception if the drive properties are unavailable).
    /// This argument makes it possible to conditionally use the windows API only when running on Windows</param>
    /// <param name="directoryPath">A directory path for which to query the free space</param>
    /// <param name="freeSpaceBytes">The number of bytes free in the specified path</param>
    /// <returns>true if the free space could be determined, false otherwise</returns>
    public static bool TryGetFreeDiskSpace(bool isRunningOnWindows, string directoryPath, out ulong freeSpaceBytes)
    {
      ulong availableFreeSpace;
      ulong totalSize;


      if (string.IsNullOrEmpty(directoryPath))
      {
        throw new ArgumentNullException("directoryPath");
      }

      try
      {
        string fullPath = Path.IsPathRooted(directoryPath) ? directoryPath : Path.GetFullPath(directoryPath);

        // A UNC path on a non-Windows machine is rejected, and the outer catch turns that
        // rejection into a false return.
        if (isRunningOnWindows || fullPath.StartsWith(@"\\"))
        {
          if (isRunningOnWindows)
          {
            //On Windows: Use the windows API.
            return NativeMethods.GetDiskFreeSpaceEx(fullPath, out availableFreeSpace,
              out totalSize, out freeSpaceBytes);
          }

          throw new NotSupportedException("Linux does not support UNC Paths");
        }

        DirectoryInfo fullPathRoot = new DirectoryInfo(Path.GetPathRoot(fullPath));
        // The ready drive with the longest root containing the path is chosen, so a path with no
        // such drive makes the method return false.
        DriveInfo driveInfo = DriveInfo.GetDrives()
          .Where(x => x.IsReady && IsPathUnderDirectory(fullPath, x.RootDirectory.FullName))
          .OrderByDescending(x => x.RootDirectory.FullName.Length)
          .FirstOrDefault();

        if (driveInfo != null)
        {
          //On Linux control to this point. Use the "unsafe" DriveInfo.
          freeSpaceBytes = (ulong)driveInfo.TotalFreeSpace;
          return true;
        }

        throw new InvalidOperationException("No matching Drive was found for the path given");
      }
      catch (ThreadAbortException)
      {
        throw;
      }
      catch (Exception)
      {
        freeSpaceBytes = 0;
        return false;
      }
    }

    /// <summary>
    /// Use this method when needing to convert a network path (drive not ending in : used by Windows) to a path on a remote server.
    /// For example, M:\machine_shared_cluster_directory -> /machinearea/shared_cluster_directory.
    /// Only works on Windows, since it assumes \ path separators. An alternative implementation for Unix would be welcome.
    /// </summary>
    public static string MappedPathToRemotePath(string networkPath, string baseRemotePath)
    {
      if (Environment.OSVersion.Platform == PlatformID.Unix)
      {
        throw new PlatformNotSupportedException("MappedPathToRemotePath can only be called from Windows.");
      }

      if (PathUtilities.IsUncPath(baseRemotePath))
      {
        throw new ArgumentException("baseRemotePath should not be a UNC path");
      }

      // An empty string, or one of a single character, throws IndexOutOfRangeException here before
      // any of the argument checks below run.
      if (networkPath[1] != ':')
      {
        throw new ArgumentException("networkPath does not appear to be a mapped drive path");
      }

      string drive = Path.GetPathRoot(networkPath); // empty if not rooted.
      // Only a root of three characters, such as "M:\", is accepted; that rules out "M:" and other
      // rooted forms.
      if (String.IsNullOrEmpty(drive) || drive.Length != 3) // throw exception below
      {
        throw new ArgumentException("networkPath does not appear to be a mapped drive path");
      }

      // Drops the three-character drive prefix and joins what remains to the remote base. Example:
      // M:\a\b with /data gives /data/a\b if UnixPath.Combine does not convert the separators.
      return UnixPath.Combine(baseRemotePath, networkPath.Substring(3));
    }

    /// <summary>
    /// Given a network path, adds that directory path (or filename) (just the filename, if
    /// given a file path) on to the specified mapping path.  The network path can be any directory or
    /// file on a mapped network drive or a UNC path
    /// such as the shared staging directory or the remote path in the execution
    /// node.  Used when converting
    /// a path on one OS to the other OS, where the mapping path is the base path
    /// to the shared staging directory or the remote path on the execution node.
    /// For example, if networkPath is \\share\shared_cluster_directory\jobName\InputFile.melviren and 
    /// mapping path is "/cluster/shared_cluster_directory", the result will be
    /// /cluster/shared_cluster_directory/jobName/InputFile.melviren
    /// </summary>
    public static string MapNetworkPath(string networkPath, string mappingPath)
    {
      if(PathUtilities.IsUncPath(networkPath))
      {
        return MapUncPath(networkPath, mappingPath);
      }
      else
      {
        return MapNonUncPath(networkPath, mappingPath);
      }
    }

    /// <summary>
    /// Given a mapping from a mapped path on the network, returns the local path
    /// on the remote server.
    /// Returns false if the network path cannot be mapped.
    /// </summary>
    public static bool TryMapNetworkPath(string networkPath, string mappingPath, out string newPath)
    {
      newPath = null;

      try
      {
        newPath = MapNetworkPath(networkPath, mappingPath);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Given a local mapped network path, adds that directory path  on to the specified mapping path.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown if networkPath or mappingPath args are null or empty</exception>
    public static string MapNonUncPath(string networkPath, string mappingPath)
    {
      if (string.IsNullOrEmpty(networkPath))
      {
        throw new ArgumentNullException("networkPath");
      }

      if (string.IsNullOrEmpty(mappingPath))
      {
        throw new ArgumentNullException("mappingPath");
      }

      networkPath = TrimTrailingPathSeparator(networkPath);
      // Only the last segment of networkPath is kept. Example: M:\stage\job1\ with /cluster gives
      // /cluster/job1, joined with '/'.
      return UnixPath.Combine(mappingPath, Path.GetFileName(networkPath));
    }


    /// <summary>
    /// Gets a new path for a UNC network path for the specified machine's file system\
    /// </summary>
    /// <param name="uncPath">e.g. \\machine\share_name\job_folder</param>
    /// <param name="mappingPath">e.g. /cluster/share_name/{WorkbenchJobGuid}.  If the path uses
    /// path seperators of another platform, it will be converted.</param>
    public static string MapUncPath(string uncPath, string mappingPath)
    {
      if (string.IsNullOrEmpty(uncPath))
      {
        throw new ArgumentNullException("uncPath");
      }

      if (string.IsNullOrEmpty(mappingPath))
      {
        throw new ArgumentNullException("mappingPath");
      }

      if (!PathUtilities.IsUncPath(uncPath))
      {
        throw new ArgumentException("uncPath does not start with \\\\.");
      }
      //remove the \\

      //now split along the slashes:
      string filePathAndMachine = uncPath.Replace(@"\\", "");
      string[] machineAndFilepath = filePathAndMachine.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

      // At least a machine and a share are required. \\srv\share alone maps to mappingPath
      // unchanged.
      if (machineAndFilepath.Length < 2)
      {
        throw new ArgumentException("uncPath must at least have \\\\machine\\shareName");

      }
      //localData shared path is now combined to the blade partition
      string resultPath = mappingPath;
      //Create the correct path for the transferring machine - notice the index of machineAndFilepath starts at two to skip
      //the machine name and the share name.
      for (int filePart = 2; filePart < machineAndFilepath.Length; ++filePart)
      {
        resultPath = UnixPath.Combine(resultPath, machineAndFilepath[filePart]);
      }
      return resultPath;
    }

    /// <summary>
    /// Attempts to convert a UNC path to the specified machine's file system.
    /// Returns false if the uncPath doesn't start with \\ or if the uncPath doesn't reference
    /// an actual machine and share.
    /// </summary>
    /// <param name="uncPath">e.g. \\machine\share_name\job_folder</param>
    /// <param name="mappingPath">e.g. /cluster/share_name/{WorkbenchJobGuid}.  If the path uses
    /// path seperators of another platform, it will be converted.</param>
    /// <param name="newPath">the new OS path (see examples above)</param>
    public static bool TryMapUncPath(string uncPath, string mappingPath, out string newPath)
    {
      newPath = null;

      try
      {
        newPath = MapUncPath(uncPath, mappingPath);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// For Transferring files between operating systems the network share name has to be determined
    /// on the machine where the transfer starts.  Once the machine name is determined it can be
    /// combined with the network share to look like ("\\" + machineName + "\" + networkShare)
    /// </summary>
    /// <param name="machineName">name of the machine where the transfer starts</param>
    /// <param name="networkShare">
    /// name of the network share which is being shared with the OS where the transfer is heading
    /// </param>
    public static string BaseUncForOSTransfer(string machineName, string networkShare)
    {
      if (Environment.OSVersion.Platform == PlatformID.Unix)
      {
        throw new PlatformNotSupportedException("UNC share format is only valid on Windows");
      }
      if (string.IsNullOrEmpty(machineName))
      {
        throw new ArgumentNullException("machineName");
      }
      if (string.IsNullOrEmpty(networkShare))
      {
        throw new ArgumentNullException("networkShare");
      }
      return string.Format(@"\\{0}\{1}", machineName, networkShare);
    }


    /// <summary>
    /// gets the root network share (in UNC format) for the user proxy.
    /// for example, if the server is "windows", this function returns  \\windows\rsmuserproxy
    /// </summary>
    public static string UserProxyNetworkShare(string server)
    {
      string hostSharePath = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.
        Get<string>("UserProxyShareName");
      return BaseUncForOSTransfer(server, hostSharePath);
    }

    /// <summary>
    /// Figures out the appropriate template file to use based on the different parameters.
    /// Normal scenario would be providing jobType e.g. WBExecute and determining the full path 
    /// to WBExecuteJob.xml for the current platform, but caller can also specify arbitrary file
    /// paths (absolute & relative) and template names with or without the Job.xml suffix.
    /// </summary>
    /// <remarks>
    /// The arguments "templateFile" and "jobType" are often confused. templateFile
    /// can be absolute or relative, which implies jobType should be ignored.  templateFile can also
    /// be just the name of a file.  templateFile is preferred over jobType.
    /// </remarks>
    /// <exception cref="InvalidOperationException">Thrown if templateFile and jobType are both null or empty.</exception>
    /// <exception cref="ArgumentNullException">Thrown if templateDir is null or empty</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown if templateDir doesn't exist.</exception>
    /// <exception cref="FileNotFoundException">Thrown if the determined templateFilePath doesn't exist</exception>
    public static string DetermineFullTemplateFilePath(string templateDir, string templateFile, string jobType, string clientDirectory, bool skipExistsCheck)
    {
      if (string.IsNullOrEmpty(templateDir))
      {
        throw new ArgumentNullException("templateDir");
      }
      if (String.IsNullOrEmpty(templateFile) && String.IsNullOrEmpty(jobType))
      {
        throw new InvalidOperationException("templateFile and jobType cannot both be empty");
      }
      var checkFilePath = templateFile;

      //don't mix it up with jobType, 'cause this is an absolute file path
      if (!String.IsNullOrEmpty(templateFile))
      {
        if (Path.IsPathRooted(checkFilePath))
        {
          if (Path.GetExtension(checkFilePath) == ".xml")
          {
            //user has specified full path to an xml file, no further resolution needed
            if (!(skipExistsCheck) && !(File.Exists(checkFilePath)))
            {
              throw new FileNotFoundException(
                String.Format("The job template file was not found: {0}", checkFilePath), checkFilePath);
            }
            return checkFilePath;
          }
        }
      }
      if (String.IsNullOrEmpty(checkFilePath))
      {
        checkFilePath = jobType;
      }
      else
      {
        // A rooted path that is not .xml is checked even when skipExistsCheck is true.
        if (Path.IsPathRooted(checkFilePath))
        {
          //if templateFile is set, it will be checked to determine the full path to the jobXml file,
          //if it's rooted and not an xml file we cannot handle that situation
          if (!File.Exists(checkFilePath))
          {
            throw new FileNotFoundException(
              String.Format("The job template file was not found : {0}", checkFilePath), checkFilePath);
          }
          return checkFilePath;
        }

      }

      // A bare job type gets "Job.xml" added. Example: "WBExecute" becomes "WBExecuteJob.xml", and
      // "WBExecuteJob" becomes "WBExecuteJob.xml".
      if (!Path.HasExtension(checkFilePath))
      {
        if (!(checkFilePath.EndsWith("Job")))
        {
          checkFilePath = checkFilePath + "Job";
        }
        checkFilePath = checkFilePath + ".xml";
      }

      //if the user is passing in a client specific template, then it should
      //be used insted of the RSM's common template.
      if (!string.IsNullOrEmpty(clientDirectory) && Directory.Exists(clientDirectory))
      {
        string fullPath = Path.Combine(clientDirectory, checkFilePath);
        if (File.Exists(fullPath))
          return fullPath;
      }

      if (!Directory.Exists(templateDir))
      {
        throw new DirectoryNotFoundException(templateDir);
      }
      string fullTemplateFilePath = Path.Combine(templateDir, checkFilePath);
      if (!skipExistsCheck && !File.Exists(fullTemplateFilePath))
      {
        throw new FileNotFoundException(string.Format("The job template file was not found: {0}", fullTemplateFilePath), fullTemplateFilePath);
      }
      return fullTemplateFilePath;

    }

    /// <summary>
    /// Replaces any variables that appear in <i>valueToExpand</i> that
    /// are keys in the <i>variables</i> dictionary.
    /// </summary>
    /// <param name="valueToExpand"></param>
    /// <param name="variables">Dictionary of variables to replace.</param>
    /// <returns></returns>
    public static string ExpandOnlyVariablesInDictionary(string valueToExpand, IDictionary<string,string> variables)
    {
      return ExpandOnlyEnvironmentVariablesStartingWith(valueToExpand, variables, null);
    }

    /// <summary>
    /// Expands only those environment variables that begin with "RSM_".
    /// </summary>
    /// <param name="valueToExpand"></param>
    /// <returns></returns>
    public static string ExpandRsmOnlyEnvironmentVariables(string valueToExpand)
    {
      return ExpandOnlyEnvironmentVariablesStartingWith(valueToExpand, null, "RSM_");
    }

    /// <summary>
    /// Replaces any variables that appear in <i>valueToExpand</i> that
    /// start with "RSM_" with the value in the <i>variables</i>
    /// dictionary.
    /// </summary>
    /// <param name="valueToExpand"></param>
    /// <param name="variables">Dictionary of variables that can be replaced.</param>
    /// <returns></returns>
    public static string ExpandRsmOnlyEnvironmentVariables(string valueToExpand, IDictionary<string,string> variables)
    {
      return ExpandOnlyEnvironmentVariablesStartingWith(valueToExpand, variables, "RSM_");
    }


    /// <summary>
    /// Expands only those variables that start with <i>prefix</i>.
    /// The search for variable values will look in the <i>variables</i>
    /// dictionary, if one is provided.  Otherwise the
    /// environment will be searched. If no value is found, the variable 
    /// will be left un-replaced.
    /// </summary>
    /// <param name="valueToExpand"></param>
    /// <param name="variables">Dictionary where variables can be found,
    /// or null to look only in the environment.</param>
    /// <param name="startsWith">String that variables must start with.  If null,
    /// all variables will be expanded.</param>
    /// <returns>Expanded string</returns>
    public static string ExpandOnlyEnvironmentVariablesStartingWith(string valueToExpand,
      IDictionary<string, string> variables, string startsWith)
    {
      if (startsWith == null)
      {
        startsWith = string.Empty;
      }

      bool useDictionary = (variables != null);

      // A null valueToExpand throws here, because Split is called on it.
      String[] tokens = valueToExpand.Split(new char[] { '%' });
      string newValue;

      string result = tokens[0]; //start with the first token
      bool skipNextToken = false;

      //there aren't any variables in the string
      if (tokens.Length == 1)
        return result;

      //if no token starts with the prefix we're looking for, there is no point
      //in continuing
      if (!valueToExpand.Contains(startsWith))
        return valueToExpand;

      // Tokens alternate between text and candidate names. When a name is replaced, skipNextToken
      // makes the following token plain text, so its opening % is not read as the start of another
      // variable. Example: "a%RSM_X%b" with RSM_X=1 gives "a1b".
      for (int i = 1; i < tokens.Length - 1; ++i)
      {

        if (skipNextToken)
        {
          //turn the next token into a string literal
          result += tokens[i];
          //don't skip another one!
          skipNextToken = false;
        }
        else if (tokens[i].StartsWith(startsWith))
        {
          //variable found, see if it's in the dictionary yet
          if (useDictionary)
          {
            // A name that is missing from the dictionary stays unexpanded, even when the
            // environment holds a value for it.
            if (!(variables.TryGetValue(tokens[i], out newValue)))
            {
              newValue = null;
            }
          }
          else
          {
            newValue = Environment.GetEnvironmentVariable(tokens[i]);
          }

          //if the variable exists, combine it with the result
          if (newValue != null)
          {
            result += newValue;
            skipNextToken = true;
          }
          else
          {
            //opps, variable doesn't exist after all; put the % back in
            result = result + '%' + tokens[i];
          }

        }
        else
        {
          //opps, variable doesn't belong - put the % back in
          result = result + '%' + tokens[i];
        }

      }
      //the last one is a little different because if it appears at the end
      //of the string, it should still get the trailing %
      result += (skipNextToken)
                  ? (tokens[tokens.Length - 1])
                  : ('%' + tokens[tokens.Length - 1]);

      return result;
    }

    /// <summary>
    /// If convertLinuxSyntax is set true, first expands all linux environment variables ($something) into their current values.
    /// Expands any windows environment variable contained in <paramref name="valueToExpand"/> into its current value.  
    /// E.g., "%PATH%;C:\MyDir" could be expanded into "C:\users\someuser\start_up;C:\MyDir"
    /// </summary>
    public static string ExpandEnvironmentVariables(string valueToExpand, bool convertLinuxSytax)
    {
      if (String.IsNullOrEmpty(valueToExpand))
        return valueToExpand;

      string valueToExpandPreped = (convertLinuxSytax)
        ? (ExpandEnvironmentVariablesLinuxSyntax(valueToExpand))
        : (valueToExpand);

      return Environment.ExpandEnvironmentVariables(valueToExpandPreped);
    }

    internal static string ExpandEnvironmentVariablesLinuxSyntax(string value)
    {
      var workingString = value;
      char[] delimiters = LinuxVariableDelimiters.ToCharArray();
      int dollarIndex;
      int lastMatch = 0;
      // Each search resumes at lastMatch, so text already substituted is not scanned again for
      // another $.
      while ((dollarIndex = workingString.IndexOf('$', lastMatch)) > -1)
      {
        // Any character in LinuxVariableDelimiters ends the name, so ${HOME} is not treated as a
        // braced name: the name found is empty and the text is kept as written.
        lastMatch = workingString.IndexOfAny(delimiters, dollarIndex + 1);

        //If no more delimiters are found in this string
        if (lastMatch == -1)
        {
          lastMatch = workingString.Length;
        }

        //Get the environment variable named inbetween $ and the delimiter not counting the $
        string varName = lastMatch - dollarIndex > 1 ? workingString.Substring(dollarIndex + 1, lastMatch - (dollarIndex + 1)) : null;
        string envString = !String.IsNullOrEmpty(varName) ? Environment.GetEnvironmentVariable(varName) : null;
        //If the environment variable exists replace it with its value inside the string
        if (!string.IsNullOrEmpty(envString))
        {
          workingString = string.Format("{0}{1}{2}",
              workingString.Substring(0, dollarIndex), //Pull out the first segment
              envString, //pull out the linux variable
              workingString.Substring(lastMatch)); //pull out the last segment

          //continue right after the inserted value
          lastMatch = dollarIndex + envString.Length;
        }

        //If the last match is the length of the string there is no need to continue.
        if (lastMatch >= workingString.Length)
        {
          break;
        }
      }

      return workingString;
    }

    /// <summary>
    /// chmodd expects to receive a string formatted like 777 (including the leading 0, e.g. 0777) for read/write/execute on everything.
    /// This method converts a "mask" string -- e.g. 022 -- to the corresponding value to pass to chmodd.  The returned string
    /// can then be used by a "chmod" command.
    /// </summary>
    /// <param name="maskString">A "mask" such as 022, which would result in a permission of 755 to be applied to anything using this
    /// method.</param>
    /// <param name="includeExecuteBits">If true each user and group will have execute permissions added to their file permission mask.
    /// On Windows a file is rendered "Executable" if the correct extension has been assigned, but on Linux files are not executable
    /// unless this permission is set.  If all directories and files will be chmod-ed to the same permission, this value should be true.
    /// Otherwise it should be false or else files that shouldn't be executable will end up with execute permissions</param>
    /// <returns></returns>
    public static string GetChmodString(string maskString, bool includeExecuteBits)
    {
      // 775 minus 666 = 111 so we take ALL_PERMISSIONS and xor it with the mask
      // to find which bit(s) need to be set
      const int ALL_PERMISSIONS = 511;
      // 438 is octal 666, read and write for owner, group and other; 511 above is octal 777.
      const int RW_PERMISSIONS = 438;

      int basePermission = includeExecuteBits ? ALL_PERMISSIONS : RW_PERMISSIONS;

      // Parses the text as octal, so "0777" and "777" both give 511; a digit 8 or 9 makes Convert
      // throw a FormatException.
      int mask = Convert.ToInt32(maskString, 8);

      if (mask > ALL_PERMISSIONS || mask < 0)
      {
        throw new ArgumentException("mask value out of range", "maskString");
      }
      if (!includeExecuteBits)
      {
        // Execute bits are dropped from the mask here, so the XOR below cannot set an execute bit
        // that the read/write base never had.
        mask = mask & RW_PERMISSIONS;
      }
      // XOR clears the mask bits from the base permission. Example: mask 022 with execute bits
      // gives 777 ^ 022 = 755; without them the mask becomes 022 & 666 = 022 and 666 ^ 022 = 644.
      int permission = (basePermission ^ mask);
      // The result has no leading zero. Example: 493 is returned as "755".
      return Convert.ToString(permission, 8);
    }

    /// <summary>
    /// On linux, recursively chmods the permissions of directories beneath this one using the passed-in mask.
    /// Makes a call to an actual chmod command so any argument chmod accepts is valid.  Where "777" means allow
    /// read, write, and execute for owner, group, and other.  On Windows, this method does nothing.
    /// </summary>
    /// <param name="directory">Directory on which to operate - the directory is quoted for the shell.</param>
    /// <param name="mask">Chmod argument for restricting access by user, group, and other.
    /// See http://en.wikipedia.org/wiki/Chmod for more details.  <b>This argument must be given as a string value, leading 0 included (i.e. 0777)</b></param>
    /// <exception cref="System.ArgumentException">Thrown if directory is not rooted (i.e., absolute).  Also thrown if the directory does not exist. </exception>
    public static void ChmodDirectoryLinux(string directory, string mask)
    {
      if (Environment.OSVersion.Platform != PlatformID.Unix)
      {
        return;
      }
      if (!Path.IsPathRooted(directory))
      {
        throw new ArgumentException("Path must be rooted", "directory");
      }
      if (!Directory.Exists(directory))
      {
        throw new ArgumentException("Directory does not exist", "directory");
      }

      string chmodValue = GetChmodString(mask, true);
      LogService.Log(LogLevel.DEBUG, "chmod {0} {1}", new object[] { chmodValue, directory });
      string errors;
      RunChmodOnDirectories(directory, chmodValue, out errors);
    }

    /// <summary>
    /// On linux, recursively chmods the permissions of files beneath this directory using the passed-in mask.
    /// The execute bits are removed from the mask.  On Windows, this method does nothing.
    /// </summary>
    /// <param name="directory">Directory on which to operate - the directory is quoted for the shell.</param>
    /// <param name="mask">Chmod argument for restricting access by user, group, and other.
    /// See http://en.wikipedia.org/wiki/Chmod for more details.  <b>This argument must be given as a string value, leading 0 included (i.e. 0777)</b></param>
    /// <exception cref="System.ArgumentException">Thrown if directory is not rooted (i.e., absolute).  Also thrown if the directory does not exist.</exception>
    public static void ChmodFilesLinux(string directory, string mask)
    {
      if (Environment.OSVersion.Platform != PlatformID.Unix)
      {
        return;
      }
      if (!Path.IsPathRooted(directory))
      {
        throw new ArgumentException("Path must be rooted", "directory");
      }
      if (!Directory.Exists(directory))
      {
        throw new ArgumentException("Directory does not exist", "directory");
      }

      string chmodValue = GetChmodString(mask, false);
      string errors;
      RunChmodOnFiles(directory, chmodValue, out errors);
    }

    /// <summary>
    /// On linux, chmods the permissions of <paramref name="file"/> in the given <paramref name="directory"/> using the passed-in mask. 
    /// The file name is quoted for the shell.
    /// </summary>
    /// <param name="directory"></param>
    /// <param name="file"></param>
    /// <param name="mask"></param>
    public static void ChmodFileLinux(string directory, string file, string mask)
    {
      if (Environment.OSVersion.Platform != PlatformID.Unix)
      {
        return;
      }
      if (!Path.IsPathRooted(directory))
      {
        throw new ArgumentException("Path must be rooted", "directory");
      }

      if (!Directory.Exists(directory))
      {
        throw new ArgumentException("Directory does not exist", "directory");
      }

      string chmodValue = GetChmodString(mask, false);

      string errors;
      RunChmodOnFile(directory, file, chmodValue, out errors);
    }


    /// <summary>
    /// On linux chmods the permissions of <paramref name="filePath"/> using the passed mask
    /// </summary>
    public static void ChmodFileLinux(string filePath, string mask)
    {
      if (Environment.OSVersion.Platform != PlatformID.Unix)
      {
        return;
      }
      if (!Path.IsPathRooted(filePath))
      {
        throw new ArgumentException("Path must be rooted: " + filePath, "filePath");
      }

      string directory = Path.GetDirectoryName(filePath);
      if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
      {
        throw new ArgumentException("Directory does not exist: " + directory, "filePath");
      }

      string file = Path.GetFileName(filePath);
      string errors;
      string chmodValue = GetChmodString(mask, false);

      if(RunChmodOnFile(directory, file, chmodValue, out errors) != 0)
      {
        throw new ApplicationException(SystemMessage.Format("Chmod failed to operate on {0} in {1} : {2}", file, directory, errors ?? ""));
      }
    }


    /// <summary>
    /// Examines the provided string (e.g. /cluster_shared_directory) to convert it into a partial UNC path
    /// of the form \cluster_shared_directory for use in constructing a remote job folder
    /// </summary>
    public static string ConvertSharedClusterDirectoryToPartialUncPath(string sharedClusterDirectory)
    {
      string partialUncPath = string.Empty;
      string[] splitParts = sharedClusterDirectory.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

      //if we see: ["cluster_shared_directory"] we return result irrespective.
      //if we see "/cluster_shared_directory", the empty leading part is already removed, so we start at index 0
      for (int i = 0; i < splitParts.Length; ++i)
      {
        partialUncPath = Path.Combine(partialUncPath, splitParts[i]);
      }

      return partialUncPath;
    }

    /// <summary>
    /// Returns a unique path name in <paramref name="baseDirectory"/> using a random file name generator.  
    /// No files are created.  <paramref name="useNeutralPathSeperator"/> tells us whether to convert
    /// file system delimiters between \ and / characters or not (e.g. \ for Windows and / for Linux).  If true, it will not switch on 
    /// the current platform and use the convention for that platform instead.
    /// </summary>
    /// <param name="baseDirectory"></param>
    /// <param name="useNeutralPathSeperator"></param>
    /// <returns></returns>
    public static string GetUniquePath(string baseDirectory, bool useNeutralPathSeperator)
    {
      // Linux $VAR syntax is expanded first, then Windows %VAR% syntax.
      string expandedBaseDirectory = ExpandEnvironmentVariables(baseDirectory, true);
      return PathHelper.Combine(useNeutralPathSeperator, expandedBaseDirectory, Path.GetRandomFileName());
    }

    /// <summary>
    /// Returns a unique path name in <paramref name="baseDirectory"/> using a random file name generator.  
    /// No files are created.  <paramref name="intendedPlatform"/> tells us whether to convert
    /// file system delimiters between \ and / characters or not (e.g. \ for Windows and / for Linux).
    /// Path seperators will be switched to that platform (if different than the current one) 
    /// based on the value of <paramref name="intendedPlatform"/>.  <paramref name="expandVariables"/> tells us if we should expand environment
    /// variables or not.
    /// </summary>
    public static string GetUniquePath(string baseDirectory, PlatformID intendedPlatform, bool expandVariables = false)
    {
      // Any $ is refused here, before the expandVariables flag is looked at.
      if (baseDirectory.Contains("$"))
      {
        throw new NotImplementedException("AlternateStagingDirectory with $VAR. Not being expanded on Linux side.");
      }

      string expandedBaseDirectory = expandVariables ? ExpandEnvironmentVariables(baseDirectory, true) : baseDirectory;
      return PathHelper.Combine(false, intendedPlatform, expandedBaseDirectory, Path.GetRandomFileName());
    }

    /// <summary>
    /// Attempts to combine several paths, converting path seperators from windows to linux and vice-versa if necessary.
    /// e.g., Combine("C:\users", "someuser", "my_stuff") becomes "/users/someuser/my_stuff"  (path delimiters used in Linux)
    /// Or when provided ("/bin/scratch", someuser", "my_stuff") Windows becomes "\bin\scratch\someuser\my_stuff"
    /// Use this method when conceptually delimiters don't matter but you want the delimiters to be cohesive with the
    /// path that starts the string.
    /// </summary>
    public static string Combine(params string[] pathsToCombine)
    {
      return Combine(false, Environment.OSVersion.Platform, pathsToCombine);
    }

    /// <summary>
    /// Attempts to combine several paths, with an option to maintain the switch of path seperators to the current platform if
    /// necessary or to user windows path seperators as a standard (which is more common accross platforms, thanks to Linux being able to handle either).
    /// An example: Combine("C:\users", "someuser", "my_stuff") becomes "/users/someuser/my_stuff" with
    /// useNeutralPathSeperator set to false on Windows (because local machine is windows and path given is windows). If useNeutralPathSeperator is set to true, then
    /// the result becomes "C:/users/someuser/my_stuff"
    /// </summary>
    public static string Combine(bool useNeutralPathSep, params string[] pathsToCombine)
    {
      return Combine(useNeutralPathSep, Environment.OSVersion.Platform, pathsToCombine);
    }

    /// <summary>
    /// Converts a windows-like path such as C:\blah to a linux-style path; i.e. /blah or vice-versa.
    /// </summary>
    public static string ConvertPathSeparator(string filePath)
    {
      return ConvertPathSeparator(filePath, Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// When the user is specifying that the database directory is to be user-specific *or* none has been provided by the user, 
    /// this method will compute the correct database directory based on the value of <paramref name="forceUserSpecific"/> and the
    /// current identity. If the current identity is system-based, we will use the ProgramData folder.  Otherwise we will use the
    /// %APPDATA%/Melmedex folder. In all cases, the database folder will be created if it doesn't exist
    /// In cases where forceUserSpecific is false and the databaseDirectory is non-empty, it will be honored
    /// as-is and we will never need the additionalDirectory parameter.
    /// </summary>
    /// <param name="databaseDirectory">The database directory determined using whatever specific needs need this information</param>
    /// <param name="forceUserSpecific">A flag to indicate to this method whether user-specific file locations are always required or not
    /// (<paramref name="databaseDirectory"/> will be ignored if this is true)</param>
    /// <param name="additionalDirectory">Additional directories to append to the user specific file locations (some parts of RSM
    /// save files in Program Data or APPDATA/Melmedex so we shouldn't need 2 or 3 different methods for this calculation).</param>
    /// <returns></returns>
    public static string DetermineDatabaseDirectory(string databaseDirectory, bool forceUserSpecific, string additionalDirectory)
    {
      if (forceUserSpecific)
      {
        //user has specified special directory or identity is always in user directory, in this case the
        //dbDirectory is ignored
        databaseDirectory = ApplicationConfiguration.MelmedexApplicationDataDirectoryPath;
        // When additionalDirectory is rooted, Path.Combine returns it in place of the application
        // data path.
        databaseDirectory = Path.Combine(databaseDirectory, additionalDirectory);
      }
      else if (string.IsNullOrWhiteSpace(databaseDirectory))
      {
        //No database directory provided -- check the identity of the current user
        databaseDirectory = IdentityHelper.IsCurrentIdentitySystemAccount
            ? ApplicationConfiguration.ProgramDataDirectoryPath //Identity is system account
            : ApplicationConfiguration.MelmedexApplicationDataDirectoryPath;  // ...it's someone or something else

        databaseDirectory = Path.Combine(databaseDirectory, additionalDirectory);
      }
      //if neither is the case, we simply return what the user provided

      if (!Directory.Exists(databaseDirectory))
      {
        // CreateDirectory also creates any missing parent folders.
        Directory.CreateDirectory(databaseDirectory);
      }

      return databaseDirectory;

    }

    /// <summary>
    /// Attempts to combine several paths, optionally keeping delimiters as-is or forcing override in delimiter will match the path on the overriden platform.
    /// Path seperators will be converted to the passed in platform otherwise.
    /// </summary>
    /// <param name="useNeutralPathSep">Determines whether or not to automatically convert path seperators for remote platform or always use '/' conventions for deliminated paths.</param>
    /// <param name="overridePlatform">Specify an override to the platform (useful for farming tasks to a different machine, since file paths are machine-specific).
    /// Pass Environment.OSVersion.Platform to force use of the current platform.</param>
    /// <param name="pathsToCombine"></param>
    /// <returns></returns>
    public static string Combine(bool useNeutralPathSep, PlatformID overridePlatform, params string[] pathsToCombine)
    {

      // Path.Combine drops every part before the last rooted part, so a rooted later argument
      // replaces everything in front of it.
      string newPath = Path.Combine(pathsToCombine);

      // A UNC result always keeps backslashes, even when Unix or neutral separators are asked for.
      if (!PathUtilities.IsUncPath(newPath) && (useNeutralPathSep || overridePlatform == PlatformID.Unix || overridePlatform == PlatformID.MacOSX))
      {
        return ConvertPathSeparator(newPath, '/');
      }
      else
      {
        return ConvertPathSeparator(newPath, '\\');
      }
    }

    /// <summary>
    /// If on a platform with path seperators \ that will automatically be converted to the current platform, does nothing.  Path separators will be replaced according to param
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="directorySeperatorChar"></param>
    /// <returns></returns>
    private static string ConvertPathSeparator(string filePath, char directorySeperatorChar)
    {
      if (String.IsNullOrEmpty(filePath))
        return filePath;

      // Both separator kinds are rewritten to the requested one. Example: "C:\a/b" with '/'
      // becomes "C:/a/b", and the drive letter stays.
      var builder = new StringBuilder(filePath);
      builder.Replace('/', directorySeperatorChar);
      builder.Replace('\\', directorySeperatorChar);

      return builder.ToString();
    }

    /// <summary>
    /// Makes a string disk-writable - may not be path-valid, won't contain / and \ blanked-out to accomodate path.combine.
    /// Characters replaced are: '/', '\\', ':','*','?','"','&lt;','&gt;','|'
    /// Characters replaced with replacementChar (default is _)
    /// </summary>
    /// <param name="name"></param>
    /// <param name="replacementChar"></param>
    /// <returns></returns>
    public static string ConvertNameToDiskWritableFileName(string name, char replacementChar = '_')
    {
      // all characters not supported in file system paths or windows file attributes.
      char[] unsupportedChars = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
      foreach (char c in unsupportedChars)
      {
        name = name.Replace(c, replacementChar);
      }
      return name;
    }

    /// <summary>
    /// Checks to see location (Directory or File) has ReadOnly attributes
    /// If Directory does not have ReadOnly attribute, a testReadOnlyDir will be created & deleted to test this behavior. 
    /// </summary>
    /// <param name="location">a string of either a directory or a file</param>
    /// <returns>true if ReadOnly is enabled, false otherwise</returns>
    public static bool IsReadOnly(string location)
    {
      bool isRO = false;
      bool created = true;
      // The check uses the text of the attribute flags, so a directory is recognized by the word
      // "Directory" appearing among the flag names.
      string attributes = File.GetAttributes(location).ToString();
      if (attributes.Contains("Directory"))
      {
        try
        {
          // A directory counts as read-only only when creating a test subfolder fails with
          // UnauthorizedAccessException; any other exception from the creation goes to the caller.
          Directory.CreateDirectory(Path.Combine(location, "testReadOnlyDir"));
        }
        catch (UnauthorizedAccessException)
        {
          isRO = true;
          created = false;
        }
        if (created)
        {
          string dir = Path.Combine(location, "testReadOnlyDir");
          try
          {
            // Directory.Delete fails if the folder is not empty. Such an IOException is swallowed,
            // so a folder named testReadOnlyDir that already existed with content stays in place.
            Directory.Delete(dir);
          }
          catch (Exception ex)
          {
            // Ignore exceptions
            if( !(ex is IOException || ex is UnauthorizedAccessException) )
            {
              throw;
            }
          }
        }
      }
      else if (attributes.Contains("ReadOnly"))
      {
        isRO = true;
      }

      return isRO;
    }

    /// <summary>
    /// Tries to determine if the location is readonly or not. 
    /// </summary>
    /// <param name="location">File or directory location</param>
    /// <param name="readOnly">true if ReadOnly is enabled, false otherwise</param>
    public static bool TryCheckIsReadOnly(string location, out bool readOnly)
    {
      // readOnly stays true when the check throws, so a caller that ignores the return value
      // assumes read-only.
      readOnly = true;

      try
      {
        readOnly = IsReadOnly(location);
        return true;
      }
      catch
      {
        return false;
      }
    }

    #region  methods used by ChmodFile, ChmodFiles, RunChmodOnDirectories

    private static int RunChmodOnFile(string directory, string file, string chmodValue, out string errors)
    {
      // Quote the file name so that the shell treats it as a single literal argument
      string fullCommand = string.Format("-c \"chmod {0} {1}\"", chmodValue, QuoteForShell(file));
      return RunCommand(directory, "/bin/sh", fullCommand, out errors);
    }

    /// <summary>
    /// Runs a chmod on all the files within a directory and each of its subdirectories
    /// </summary>
    private static int RunChmodOnFiles(string directory, string chmodValue, out string errors)
    {
      // -print0 with xargs -0 keeps file names that hold spaces or newlines as single arguments to
      // chmod.
      string fullCommand = string.Format("-c \"find {0} -type f -print0 | xargs -0 chmod {1}\"", QuoteForShell(directory), chmodValue);
      return RunCommand(directory, "/bin/sh", fullCommand, out errors);
    }

    /// <summary>
    /// Runs chmod on each directory and its subdirectories
    /// </summary>
    private static int RunChmodOnDirectories(string directory, string chmodValue, out string errors)
    {
      // The find starts at the directory itself, so the top directory is changed along with every
      // subdirectory beneath it.
      string fullCommand = string.Format("-c \"find {0} -type d -print0 | xargs -0 chmod {1}\"", QuoteForShell(directory), chmodValue);
      return RunCommand(directory, "/bin/sh", fullCommand, out errors);
    }

    /// <summary>
    /// Quotes a value as a literal for /bin/sh and escapes it for use inside the double-quoted -c argument
    /// </summary>
    private static string QuoteForShell(string value)
    {
      // Single-quotes the value for /bin/sh, turning each embedded ' into '\'' (close quote,
      // escaped quote, reopen), so spaces and $ in the name are not interpreted. Example: it's
      // becomes 'it'\''s'.
      string quoted = "'" + value.Replace("'", "'\\''") + "'";
      // The -c argument is itself wrapped in double quotes on the process command line, so
      // backslashes and double quotes are escaped a second time for that outer layer. The order
      // matters: backslashes are doubled before quotes gain their own backslash, otherwise the
      // added backslashes would be doubled too.
      return quoted.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static int RunCommand(string directory, string command, string args, out string errors)
    {
      var startInfo = new ProcessStartInfo(command, args);
      startInfo.WorkingDirectory = directory;
      startInfo.UseShellExecute = false;
      startInfo.RedirectStandardError = true;
      // Standard output is not redirected, so only the error text comes back to the caller.
      startInfo.RedirectStandardOutput = false;
      using (Process process = Process.Start(startInfo))
      {
        // Standard error is read to the end before WaitForExit, so a child that fills the
        // redirected pipe cannot block while this process waits for it to exit.
        errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    #endregion

    #region Path determination

    /// <summary>
    /// Gets the base directory for all the add-ins
    /// </summary>
    private static string GetAddinsBaseDirectory()
    {
      return Path.Combine(_installDirectory, "Addins");
    }

    /// <summary>
    /// Gets the rsmBinDirectory for the current install
    /// </summary>
    private static string GetRSMBinDirectory()
    {
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// Gets the Config directory for the current install
    /// </summary>
    private static string GetRSMConfigDirectory()
    {
      string configDirectory = Path.Combine(_rsmBinDirectory, "..");
      configDirectory = Path.Combine(configDirectory, "Config");

      // E.g. for Axial_alpha we expect the RSM install structure (no \bin directory under 
      // the addin directory)
      if (!Directory.Exists(configDirectory))
      {
        // Fallback used when there is no Config next to the bin folder: it goes three levels up.
        // The result is not checked for existence.
        configDirectory = Path.Combine(_rsmBinDirectory, "..", "..", "..", "Config");
      }

      return Path.GetFullPath(configDirectory);
    }

    /// <summary>
    /// Gets the melmedex\bin\{platform} directory for the current install
    /// </summary>
    private static string GetMelmedexBinDirectory()
    {
      string melmedexBinDir = Path.Combine(_installDirectory, "melmedex");
      melmedexBinDir = Path.Combine(melmedexBinDir, "bin");
      melmedexBinDir = Path.Combine(melmedexBinDir, WorkbenchPlatform);
      return melmedexBinDir;
    }

    /// <summary>
    /// Gets the Framewor/bin/{platform} directory for the current install
    /// </summary>
    private static string GetFrameworkBinDirectory()
    {
      string frameworkBinDir = Path.Combine(_installDirectory, "Framework");
      frameworkBinDir = Path.Combine(frameworkBinDir, "bin");
      frameworkBinDir = Path.Combine(frameworkBinDir, FrameworkPlatform);

      // Returns null when the folder is missing, so FrameworkBinDirectory and
      // WorkBenchStartScriptPath can then be null, and Path.Combine with a null part throws.
      if (!Directory.Exists(frameworkBinDir))
      {
        // This is not valid; fail gracefully
        return null;
      }

      return frameworkBinDir;
    }

    /// <summary>
    /// Gets the aisol/bin/{platform} directory for the current install
    /// </summary>
    private static string GetWorkbenchBinDirectory()
    {
      string workbenchBinDir = Path.Combine(_installDirectory, "aisol");
      workbenchBinDir = Path.Combine(workbenchBinDir, "bin");
      workbenchBinDir = Path.Combine(workbenchBinDir, WorkbenchPlatform);

      if (!Directory.Exists(workbenchBinDir))
      {
        // This is not valid; fail gracefully
        return null;
      }

      return workbenchBinDir;
    }

    /// <summary>
    /// Checks whether we're running from an install structure, for exaple winx64\RSM\38
    /// </summary>
    /// <returns></returns>
    private static bool GetRunningFromInstallStructure()
    {
      // True only when the assembly's folder is named exactly "bin"; the comparison is
      // case-sensitive.
      return (new DirectoryInfo(RSMBinDirectory).Name == "bin");
    }

    #endregion # Path determination
  }
}
