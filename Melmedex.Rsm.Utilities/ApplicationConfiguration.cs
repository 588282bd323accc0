/*
 * Gathers process-wide configuration in one static class: per-version data directories,
 * environment variable names, service names, default ports, install-relative paths, product
 * release details and the locale. The static constructor computes most values once, creates the
 * user data directories and sets an environment variable, and the matching properties then return
 * those cached fields. Other members, such as the config directory paths, ports and the
 * development flags, are worked out again on every access. Nearly everything is keyed by the
 * version string from VersionInfo, and install-relative paths start from GetAwpRoot, which uses an
 * environment variable or falls back to two levels above the application base.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.GeneralUtilities.Encryption;

namespace Melmedex.Rsm.Utilities
{
    public static class ApplicationConfiguration
    {
        #region Constructor

        static ApplicationConfiguration()
        {
            // This must be assigned first: every later step reads the version string, including
            // GetProductExternalVersion and GetProductStartMenuInfo, which go through GetAwpRoot
            // and AwpRootEnvironmentVariableName.
            _versionInfo = new VersionInfo();
            // Holds the same name that AwpLocaleEnvironmentVariableName returns, cached here for
            // GetMelmedexLocaleEnvironment.
            _localeEnv = "AWP_LOCALE" + _versionInfo.VersionString;
            _productExternalVersion = GetProductExternalVersion();
            // One read of relinfo.xml fills both start menu values: the folder name is returned
            // and the shortcut revision comes back through the out parameter.
            _productStartMenuFolderName = GetProductStartMenuInfo(out _productStartMenuShortcutAppendRevision);
            _userDataDir = UserDataDirectoryPathByVersion(_versionInfo.VersionString);
            _userLocalDataDir = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData
                ), ProductSubdirectories);
            // Creation failures are swallowed on purpose, because an exception escaping a static
            // constructor would surface as a TypeInitializationException on every later use of the
            // class. The directory may therefore still be missing afterwards.
            if( !Directory.Exists(_userDataDir) )
            {
                try
                {
                    Directory.CreateDirectory(_userDataDir);
                }
                catch( Exception ) { }
            }
            if( !Directory.Exists(_userLocalDataDir) )
            {
                try
                {
                    Directory.CreateDirectory(_userLocalDataDir);
                }
                catch( Exception ) { }
            }
            // Unlike the two user directories above, this path is only computed here and is not
            // created.
            _programDataDir = ProgramDataDirectoryPathByVersion(_versionInfo.VersionString);
            _melmedexPlatform = getMelmedexPlatformName();
            // Points the variable at the RSM subfolder of the roaming user data directory. Child
            // processes started later inherit it from this process.
            Environment.SetEnvironmentVariable("MISALIX_APPDATA", System.IO.Path.Combine(UserDataDirectoryPath, "RSM"));

            // Created last, so nothing earlier in this constructor can rely on the settings-backed
            // properties.
            _appSettingsConfig = new ApplicationSettingsConfiguration();
        }

        #endregion

        #region Application Public Constants

        public const string JobManagementRemotingServiceName = "JobManagementService";
        public const string LauncherRemotingServiceName = "LauncherService";
        public const string JobManagementClientRemotingChannelName = "JobManagementClient";
        public const string RootLanguageFolderName = "Language";
        
        #endregion

        #region Private Constants

        private const string LocaleFileName = "languagesettings.txt";
        private const string LocaleKeySep = "=";

        #endregion

        #region Development Functionality Methods

        /// <summary>
        /// Any non-empty value turns this on, including strings such as "0" or "false". It is read
        /// from the environment on every access, so it is never cached.
        /// </summary>
        public static bool EnableDevelopmentFunctionality
        {
            get
            {
                return !string.IsNullOrEmpty(
                    Environment.GetEnvironmentVariable("MELMEDEX_RSM_DEVELOPMENT")
                    );
            }
        }

        public static bool EnableXmlRpcInProcConnection
        {
            get
            {
                // The environment variable is checked first. Because of the short-circuit, the
                // launcher setting is read only when the variable is unset, and a missing setting
                // counts as false.
                return !string.IsNullOrEmpty(
                           Environment.GetEnvironmentVariable("MELMEDEX_RSM_XMLRPC_INPROC")
                       ) || AppSettingsConfiguration.LauncherServiceSettings.TryGet("EnableXmlRpcInProcConnection", false);
            }
        }

        public static bool EnablePortalAsClusterFeature
        {
            get
            {
                // Follows the same pattern: either a non-empty environment variable or the RSM UI
                // setting turns this on, and the setting defaults to false.
                return !string.IsNullOrEmpty(
                           Environment.GetEnvironmentVariable("MELMEDEX_RSM_PORTAL_CLUSTER")
                       ) || AppSettingsConfiguration.RsmUiSettings.TryGet("EnablePortalAsCluster", false);
            }
        }
        
        /// <summary>
        /// Flag the use of the provider proxy.
        /// </summary>
        public static bool UserProxyDevelopmentFunctionality
        {
            get
            {
                return !string.IsNullOrEmpty(
                    Environment.GetEnvironmentVariable("MELMEDEX_RSM_UPDEV")
                    );
            }
        }

        #endregion //Development Functionality Methods

        #region Launcher config

        public static int DefaultLauncherPort
        {
            get
            {
                // The port is "9" placed in front of the service version string, so a service
                // version of 180 gives 9180. int.Parse throws if that string holds anything other
                // than digits.
                string launcherPort = "9" + VersionInfo.ServiceVersionString;
                return int.Parse(launcherPort);
            }
        }

        
        public static int DefaultScriptHostPort
        {
            get
            {
                // This uses the same scheme with the prefix "8", so a service version of 180 gives
                // 8180.
                string scriptHostPort = "8" + VersionInfo.ServiceVersionString;
                return int.Parse(scriptHostPort);
            }
        }

        public static int LauncherPort
        {
            // Unlike DefaultLauncherPort, this comes from the launcher service settings, and
            // Get<int> is used with no fallback value.
            get { return AppSettingsConfiguration.LauncherServiceSettings.Get<int>("Port"); }
        }

        #endregion //Launcher config

        #region Melmedex Environment

        private static string UserDataDirectoryPathByVersion(string versionString)
        {
            // This sits under the roaming ApplicationData folder, for example
            // <roaming>\Melmedex\v180 for version "180".
            return System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData
                ), ProductSubdirectoriesByVersion(versionString));
        }

        public static string UserDataDirectoryPath
        {
            get { return _userDataDir; }
        }

        public static string UserLocalDataDirectoryPath
        {
            get { return _userLocalDataDir; }
        }

        public static string ProgramDataDirectoryPath
        {
            get { return _programDataDir; }
        }

        private static string ProgramDataDirectoryPathByVersion(string versionString)
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData
                ), ProductSubdirectoriesByVersion(versionString));
        }

        public static string WriteableDataDirectoryPathByVersion(string versionString)
        {
            // The current version returns the cached or derived properties, while any other
            // version rebuilds the same kind of path from its version string.
            if (_versionInfo.VersionString == versionString)
            {
                // This is a case-sensitive substring test on the identity name, so any identity
                // containing "SYSTEM" gets the machine-wide program data directory. Every other
                // identity gets its per-user application data directory.
                if (!IdentityHelper.CurrentIdentity.Contains("SYSTEM"))
                {
                    return MelmedexApplicationDataDirectoryPath;
                }
                else
                {
                    return ProgramDataDirectoryPath;
                }
            }
            else
            {
                if (!IdentityHelper.CurrentIdentity.Contains("SYSTEM"))
                {
                    return MelmedexApplicationDataDirectoryPathByVersion(versionString);
                }
                else
                {
                    return ProgramDataDirectoryPathByVersion(versionString);
                }
            }
        }

        public static string WriteableDataDirectoryPath
        {
            get { return ApplicationConfiguration.WriteableDataDirectoryPathByVersion(_versionInfo.VersionString); }
        }

        public static string ProductSubdirectories
        {
            get { return ProductSubdirectoriesByVersion(_versionInfo.VersionString); }
        }

        public static string ProductSubdirectoriesByVersion(string versionString)
        {
            // For example, version "180" gives Melmedex\v180 on Windows.
            return System.IO.Path.Combine("Melmedex", "v" + versionString);
        }

        public static string RsmSubDirectories
        {
            get { return System.IO.Path.Combine(ProductSubdirectories, "RSM"); }
        }

        public static string GetInstalledMelmedexLocale()
        {
            // Path.Combine rejects null, so an unset root is replaced with an empty string. The
            // file is then looked up at the relative path
            // commonfiles/language/languagesettings.txt.
            string awpRoot = AwpRootEnvironmentVariableValue;
            if( awpRoot == null ) awpRoot = string.Empty;
            string localfile = Path.Combine(awpRoot, "commonfiles", "language", LocaleFileName);
            return GetLocaleFromFile(localfile);
        }

        public static string GetMelmedexLocaleEnvironment()
        {
            // The first call with an empty cache resolves the locale, and later calls return the
            // cached value. Empty results count as missing at every step.
            if( string.IsNullOrEmpty(_currentLocaleSetting) )
            {
                // The first source is the user's own languagesettings.txt. BuildUserLocaleFilePath
                // creates the user data directory as a side effect, and any exception from that
                // creation reaches the caller.
                _currentLocaleSetting = GetLocaleFromFile(BuildUserLocaleFilePath());
                if( string.IsNullOrEmpty(_currentLocaleSetting) )
                {
                    _currentLocaleSetting = GetInstalledMelmedexLocale();
                }

                // When neither file gives a value, the version-specific environment variable is
                // looked up at user scope, then machine scope, and then in the process
                // environment.
                if( string.IsNullOrEmpty(_currentLocaleSetting) )
                {
                    string localEnv = Environment.GetEnvironmentVariable(_localeEnv, EnvironmentVariableTarget.User);
                    if( string.IsNullOrEmpty(localEnv) )
                    {
                        localEnv = Environment.GetEnvironmentVariable(_localeEnv, EnvironmentVariableTarget.Machine);
                        if( string.IsNullOrEmpty(localEnv) )
                        {
                            localEnv = Environment.GetEnvironmentVariable(_localeEnv);
                        }
                    }

                    _currentLocaleSetting = localEnv;
                }

                if( string.IsNullOrEmpty(_currentLocaleSetting) )
                {
                    // This is the final default, used when no file or variable supplies a locale.
                    _currentLocaleSetting = "en-us";
                }
            }

            return _currentLocaleSetting;
        }

        public static string UserTempDirectory
        {
            get
            {
                // Combining with "Temp" always gives a non-empty string, even when the folder
                // lookup returns empty. The directory is created if it is absent, and the chosen
                // path is written to the console on every access.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
                if( !String.IsNullOrEmpty(dir) )
                {
                    if( !Directory.Exists(dir) )
                        Directory.CreateDirectory(dir);
                    Console.WriteLine("Using SpecialFolder.LocalApplicationData for temporary files: {0}", dir);
                    return dir;
                }

                //
                // our default user environment setup script sets TEMP to locuser staging area in file sharing user case
                //
                dir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User);
                if( !String.IsNullOrEmpty(dir) )
                {
                    Console.WriteLine("Using TEMP for temporary files: {0}", dir);
                    return dir;
                }

                //
                // our default user environment setup script sets TMP to locuser staging area in file sharing user case
                //
                dir = Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User);
                if( !String.IsNullOrEmpty(dir) )
                {
                    Console.WriteLine("Using TMP for temporary files: {0}", dir);
                    return dir;
                }

                //
                // we fall back to the Windows temp dir which is typically "drive:\User\username\AppData\Local\Temp" and usually doesn't resolve a permission issue on obtaining file handles
                // but should work OK if the TEMP or TMP is pointing to the netshare location due to the inherited User-owned permissions attributes
                //
                dir = Path.GetTempPath();
                if( !String.IsNullOrEmpty(dir) )
                {
                    Console.WriteLine("Using Path.GetTempPath for temporary files: {0}", dir);
                    return dir;
                }

                Console.WriteLine("WARNING: Could not determine a path for temporary files!");
                return dir;
            }
        }

        public static string AwpLocaleEnvironmentVariable
        {
            get { return Environment.GetEnvironmentVariable(AwpLocaleEnvironmentVariableName); }
        }

        public static string AwpRootEnvironmentVariableValue
        {
            get { return Environment.GetEnvironmentVariable(AwpRootEnvironmentVariableName); }
        }

        public static string AwpRootEnvironmentVariableBase
        {
            get { return "AWP_ROOT"; }
        }

        public static string AwpRootEnvironmentVariableName
        {
            // The version is appended to the base name, so version "180" gives AWP_ROOT180.
            get { return AwpRootEnvironmentVariableBase + _versionInfo.VersionString; }
        }

        public static string AwpLocaleEnvironmentVariableName
        {
            get { return "AWP_LOCALE" + _versionInfo.VersionString; }
        }

        public static string MelmedexDirEnvironmentVariableName
        {
            // The version string sits between the prefix and the "_DIR" suffix.
            get { return "MELMEDEX" + _versionInfo.VersionString + "_DIR"; }
        }

        public static string MelmedexApplicationDataDirectoryPathByVersion(string versionString)
        {
            string dir;
            if( Environment.OSVersion.Platform == PlatformID.Unix )
            {
                // On Unix the path is $HOME/.melmedex/v<version>. If HOME is unset, it becomes a
                // path relative to the root.
                dir = Environment.GetEnvironmentVariable("HOME") + Path.DirectorySeparatorChar + ".melmedex"
                      + Path.DirectorySeparatorChar + "v" + versionString;
            }
            else
            {
                // On platforms other than Unix this is the same roaming path that
                // UserDataDirectoryPathByVersion builds.
                dir = ApplicationConfiguration.UserDataDirectoryPathByVersion(versionString);
            }
            return dir;
        }

        public static string MelmedexApplicationDataDirectoryPath
        {
            get { return ApplicationConfiguration.MelmedexApplicationDataDirectoryPathByVersion(_versionInfo.VersionString); }
        }

        #endregion //Melmedex Environment

        #region Service Names

        public static string LauncherServiceName
        {
            get
            {
                // All three service names follow this rule: a lowercase name on Unix and a
                // mixed-case name elsewhere, each with the service version string appended.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return "rsmlauncher" + VersionInfo.ServiceVersionString;
                }
                else
                {
                    return "RSMLauncherService" + VersionInfo.ServiceVersionString;
                }
            }
        }

        public static string ArcMasterServiceName
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return "rsmarcmaster" + VersionInfo.ServiceVersionString;
                }
                else
                {
                    return "RSMArcMasterService" + VersionInfo.ServiceVersionString;
                }
            }
        }
        public static string ArcNodeServiceName
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return "rsmarcnode" + VersionInfo.ServiceVersionString;
                }
                else
                {
                    return "RSMArcNodeService" + VersionInfo.ServiceVersionString;
                }
            }
        }

        #endregion //Service Names

        #region Install Information

        public static string MelmedexStartMenuFolder
        {
            get
            {
                // The value is read only once, in the static constructor. This throws if
                // relinfo.xml was missing, unreadable or lacked the attribute at that point, and
                // later edits to the file are not picked up.
                if (string.IsNullOrEmpty(_productStartMenuFolderName))
                {
                    throw new InvalidOperationException(string.Format("Product is not installed under unified build location or the content under commonfiles/globalsettings/relinfo.xml is empty, Melmedex start menu folder cannot be determined."));
                }
                return _productStartMenuFolderName;
            }
        }

        public static string MelmedexStartMenuShortcutAppendRevision
        {
            get
            {
                // This throws whenever the revision attribute was not read at startup, including
                // when only the folder name was missing.
                if (string.IsNullOrEmpty(_productStartMenuShortcutAppendRevision))
                {
                    throw new InvalidOperationException(string.Format("Product is not installed under unified build location or the content under commonfiles/globalsettings/relinfo.xml is empty, Melmedex start menu Shortcut append revision cannot be determined."));
                }
                return _productStartMenuShortcutAppendRevision;
            }
        }
        
        public static string MelmedexPlatform
        {
            get { return _melmedexPlatform; }
        }

        private static string getMelmedexPlatformName()
        {
            // The result depends on the process bitness (an IntPtr.Size of 8 means a 64-bit
            // process) and on the OS family, which gives four possible names.
            if( Environment.OSVersion.Platform == PlatformID.Unix )
            {
                if( IntPtr.Size == 8 ) return "linx64";
                else return "linia32";
            }

            if( IntPtr.Size == 8 ) return "winx64";
            else return "intel";
        }

        /// <summary>
        /// Gets the java path from the install location of the product (if it exists),
        /// in the aisol tree, otherwise returns the generic java executable.
        /// </summary>
        /// <returns>Full path to the product java runtime.</returns>
        public static string GetJREPath()
        {
            // Builds <root>/commonfiles/jre/<platform>/bin/java, adds ".exe" outside Unix, and
            // returns the bare name "java" when that file does not exist.
            string melmedexRuntime = GetAwpRoot()
                                  + Path.DirectorySeparatorChar + "commonfiles" + Path.DirectorySeparatorChar + "jre"
                                  + Path.DirectorySeparatorChar + MelmedexPlatform + Path.DirectorySeparatorChar + "bin"
                                  + Path.DirectorySeparatorChar + "java";
            if( Environment.OSVersion.Platform != PlatformID.Unix )
                melmedexRuntime += ".exe";

            if( File.Exists(melmedexRuntime) )
                return melmedexRuntime;
            else
                return "java";
        }

        public static string GetHelpServerClassPath()
        {
            return System.IO.Path.Combine(System.IO.Path.Combine(GetAwpRoot(), "commonfiles"), "help");
        }

        /// <summary>
        /// Reverse engineer the AWP_ROOT value correctly from an exe that is installed in the bin
        /// subdirectory of the AWP_ROOT.
        /// </summary>
        public static string GetAwpRoot()
        {
            string awpRoot = AwpRootEnvironmentVariableValue;
            // The string concatenation assumes ApplicationBase ends with a directory separator.
            // For example, <root>\bin\winx64\ plus "..\.." is normalized by GetFullPath to <root>.
            if( string.IsNullOrEmpty(awpRoot) )
            {
                awpRoot = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                awpRoot = awpRoot + ".." + Path.DirectorySeparatorChar + "..";
                awpRoot = Path.GetFullPath(awpRoot);
            }
            return awpRoot;
        }


        /// <summary>
        /// Locates install_help_about.txt file and reads its content (returns string.Empty if not found).
        /// </summary>
        public static string GetProductInfo()
        {
            string productInfo = string.Empty;

            // Path.Combine accepts the embedded forward slashes. Read errors are ignored and give
            // an empty string, just as a missing file does.
            string infoFile = Path.Combine(GetAwpRoot(), "commonfiles/globalsettings/install_help_about.txt");
            if( File.Exists(infoFile) )
            {
                try { productInfo = File.ReadAllText(infoFile); }
                catch( Exception ) { }
            }

            return productInfo;
        }

        /// <summary>
        /// Gets classic product external version from install content (returns null if not found).
        /// </summary>
        public static string ProductExternalVersion
        {
            get { return _productExternalVersion; }
        }

        /// <summary>
        /// Gets classic product external version (if not found uses internal dotted version string).
        /// </summary>
        public static string GetProductDisplayVersion()
        {
            // Only null triggers the fallback. GetProductExternalVersion already turns an empty
            // first line into null, so that case also falls back to the dotted version.
            return ProductExternalVersion ?? VersionInfo.DottedVersionString;
        }

        #endregion //Install Information

        #region Version Information

        public static VersionInfo VersionInfo
        {
            get { return _versionInfo; }
        }
        #endregion //Version Information

        #region Files and Directories

        #region Paths for specific Directories and Files

        /// <summary>
        /// Directory of the installed RSM configuration.
        /// Throws DirectoryNotFoundException when not found.
        /// </summary>
        public static string RsmConfigDirectoryPath
        {
            get
            {
                // The search starts from the directory of the executing assembly, with 4 passed as
                // the level limit. Nothing is cached, so every access, and every path property
                // built on this one, repeats the search and may throw.
                string configFolder = ApplicationConfiguration.LocateConfigFolder(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 4);
                if( !string.IsNullOrEmpty(configFolder) )
                {
                    return configFolder;
                }

                throw new DirectoryNotFoundException(string.Format("Config directory could not be located")); 
            }
        }

        public static string ClientUserPasswordPath
        {
            get
            {
                // The configured directory may contain environment variables, which are expanded
                // before it is resolved.
                string configValue = AppSettingsConfiguration.JobManagementSettings.Get<string>("ClientPasswordCachingDirectory");
                string passwordCachingDir = PathHelper.DetermineDatabaseDirectory(Environment.ExpandEnvironmentVariables(configValue), false, "RSM");
                string rsmInternalDir = PathHelper.DetermineDatabaseDirectory(passwordCachingDir, false, "RSM");

                // The subdirectory name is a Base64 hash of the current identity, so each account
                // gets its own folder without its name appearing in the path. Base64 can contain
                // '/', which is illegal in a directory name, so such characters are replaced with
                // '_'.
                string subDirectoryName = EncryptionHelper.HashStringToBase64(IdentityHelper.CurrentIdentity);
                return Path.Combine(rsmInternalDir, PathUtilities.ReplaceIllegalCharactersInFileOrDirectoryName(subDirectoryName, '_'));
            }
        }

        public static string RsmJobTemplateDirectoryPath
        {
            get
            {
                // This resolves to the same "xml" folder as RsmXmlDirectoryPath.
                return Path.Combine(RsmConfigDirectoryPath, "xml");
            }
        }

        public static string RsmXmlDirectoryPath
        {
            get
            {
                return Path.Combine(RsmConfigDirectoryPath, "xml");
            }
        }

        public static string RsmScriptsDirectoryPath
        {
            get
            {
                return Path.Combine(RsmConfigDirectoryPath, "scripts");
            }
        }

        public static string RsmIconDirectoryPath
        {
            get
            {
                return Path.Combine(RsmConfigDirectoryPath, "icons");
            }
        }
        #endregion //Paths for specific Directories and Files

        
        #region General File Utilities
        public static string LocateTargetFolder(string currentDirectory, string targetDirectoryName, int numLevels)
        {
            // This forwards directly to DirectoryLocator, whose search rules decide the result.
            return Melmedex.Rsm.GeneralUtilities.FileSystem.DirectoryLocator.LocateTargetFolder(currentDirectory, targetDirectoryName, numLevels);
        }

        public static string LocateConfigFolder(string currentDirectory, int numLevels)
        {
            return Melmedex.Rsm.GeneralUtilities.FileSystem.DirectoryLocator.LocateConfigFolder(currentDirectory, numLevels);
        }
        #endregion //File Utilities
        
        #endregion //Files and Directories

        #region Application settings (since 18.1)
        
        public static ApplicationSettingsConfiguration AppSettingsConfiguration
        {
            get { return _appSettingsConfig; }
        }

        #endregion

        #region Arc Utilities

            /// <summary>
            /// Determines which database directory to use and ensures that it exists
            /// Checks the following, in order:
            /// 1. User has chosen to force the use of a user-specific database
            /// 2. No directory was given, so the WriteableDataDirectoryPath for the version is used
            /// 3. A directory was explicitly given (example: via a command line argument);
            ///    for versions other than 180 a version subdirectory is appended
            /// 
            /// After constructing this path, creates the directory if it does not already exist.
            /// For example: this will create the folder path if the database is on a network drive.
            /// </summary>
            public static string DetermineArcDatabaseDirectory(string databaseDirectory, bool forceUserSpecific, bool printLocation, string version)
            {if (forceUserSpecific)
                {
                    // The user-specific choice takes precedence over any directory that was passed
                    // in.
                    databaseDirectory = MelmedexApplicationDataDirectoryPathByVersion(version);
                    databaseDirectory = Path.Combine(databaseDirectory, "ARC");
                }
                else if (string.IsNullOrWhiteSpace(databaseDirectory))
                {
                    // A null, empty or whitespace-only argument counts as no directory given.
                    databaseDirectory = WriteableDataDirectoryPathByVersion(version);
                    databaseDirectory = Path.Combine(databaseDirectory, "ARC");
                }
                else if (version != "180")
                {
                    // For example, "D:\db" with version "190" becomes D:\db\v190\ARC. With version
                    // "180" the given directory is used unchanged, without an ARC subfolder.
                    databaseDirectory = Path.Combine(databaseDirectory, "v" + version, "ARC");
                }

                // CreateDirectory also creates any missing parent folders. A failure, such as an
                // unreachable network path, is not caught and reaches the caller.
                if (!Directory.Exists(databaseDirectory))
                {
                    Directory.CreateDirectory(databaseDirectory);
                }
                if (printLocation)
                {
                    Console.WriteLine("Database Directory is: " + databaseDirectory);
                }
                return databaseDirectory;
            }

        public static string GetMachineSpecificArcDatabaseName(string baseDatabaseName, string version)
        {
            // Only version "180" keeps the base name. Any other version gets the host name as a
            // prefix, so host "node1" and base "arc" give "node1_arc".
            if (version == "180")
            {
                return baseDatabaseName;
            }
            else
            {
                return System.Net.Dns.GetHostName() + "_" + baseDatabaseName;
            }
        }

        #region Locale methods

            private static string GetLocaleFromFile(string filename)
            {
                string locale = string.Empty;
                // Only the first line is read. It is split on '=' and the part after the first
                // separator is kept, so "locale=ja-jp" gives "ja-jp" and "a=b=c" gives "b".
                try
                {
                    TextReader tr = new StreamReader(filename);
                    string firstLine = tr.ReadLine();
                    tr.Close();
                    // A missing file, an empty file (a null first line) or a line without '=' all
                    // raise exceptions here, and the catch turns each of them into an empty
                    // string.
                    string[] halves = firstLine.Split(LocaleKeySep.ToCharArray());
                    locale = halves[1];
                }
                catch (Exception)
                {
                }

                return locale;
            }
            private static string BuildUserLocaleFilePath()
            {
                string dataPath = MelmedexApplicationDataDirectoryPath;
                // The directory is created before the path is returned. This happens even when
                // only a read is intended.
                Directory.CreateDirectory(dataPath);
                return Path.Combine(dataPath, LocaleFileName);
            }

        #endregion

            //pull start menu info from relinfo.xml file (for later use to create start menu shortcuts)
        private static string GetProductStartMenuInfo(out string shortcutAppendRevision)
        {
            string startMenuFolderName = null;
            shortcutAppendRevision = null;
            // Both values stay null unless the file exists and parses. GetAwpRoot is evaluated
            // twice, once for this check and once for the path.
            if (!string.IsNullOrEmpty(GetAwpRoot()))
            {
                string relInfoFile = Path.Combine(GetAwpRoot(), "commonfiles/globalsettings/relinfo.xml");
                if (File.Exists(relInfoFile))
                {
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument() { XmlResolver = null };
                        xmlDoc.Load(relInfoFile);
                        var release = xmlDoc.DocumentElement;

                        // The revision attribute is read before the folder name. If only the
                        // folder attribute is missing, the resulting exception is swallowed after
                        // the revision is already set, so the method returns null while the out
                        // value is non-null.
                        shortcutAppendRevision = release.Attributes["startMenuShortcutAppendRevision"].Value;
                        startMenuFolderName = release.Attributes["startMenuFolderName"].Value;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return startMenuFolderName;
        }

            //from global \commonfiles\globalsettings\install_help_about.txt file, get classic product version; for example, "2019 R2"
        private static string GetProductExternalVersion()
        {
            string productExternalVersion = null;

            string productInfo=GetProductInfo();
            if (!string.IsNullOrEmpty(productInfo))
            {
                //first line has external product version, for example, 2019 R2 and remaining lines have the name of all products installed under the global settings folder
                string[] productsList = productInfo.Split(new[] { '\r', '\n' });
                if (productsList != null && productsList.Length > 0)
                {
                    productExternalVersion = productsList[0];
                }
            }

            if (string.IsNullOrEmpty(productExternalVersion))
            {
                productExternalVersion = null;
            }
            else
            {
                // A line longer than 25 characters is cut to 25 and " ..." is appended, giving 29
                // characters; for example, a 30-character line loses its last 5 characters.
                const int MaximumLength = 25; //this method is being used on the about screen, using a title size with max cahr allowed for a title version
                if (productExternalVersion.Length > MaximumLength)
                {
                    productExternalVersion = productExternalVersion.Substring(0, MaximumLength) + " ...";
                }
            }

            return productExternalVersion;
        }

        /// <summary>
        /// These readonly fields are set once in the static constructor and returned directly by
        /// their properties.
        /// </summary>
        private static readonly string _userDataDir;
        private static readonly string _userLocalDataDir;
        private static readonly string _programDataDir;

        private static readonly VersionInfo _versionInfo;

        private static readonly string _melmedexPlatform;
        /// <summary>
        /// This is the locale cache for GetMelmedexLocaleEnvironment. It starts empty, so the first
        /// call does the full lookup.
        /// </summary>
        private static string _currentLocaleSetting = "";
        private static readonly string _localeEnv;
        private static readonly string _productExternalVersion;

        private static readonly string _productStartMenuFolderName;
        private static readonly string _productStartMenuShortcutAppendRevision;

        /// <summary>
        /// This holds the settings object created at the end of the static constructor. The
        /// development flags, LauncherPort and ClientUserPasswordPath read their settings through
        /// it.
        /// </summary>
        private static ApplicationSettingsConfiguration _appSettingsConfig; 

        #endregion //Arc Utilities
    }
}
