using System;
using System.IO;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// A class that locates the Mono bundle shipped with the RSM installation. It also allows users to overwrite
    /// the location of Mono by configuring their own paths.
    /// </summary>
    /// <seealso cref="OverrideMonoConfiguration">Our library of environment variables to override Mono detection.</seealso>
    public static class MonoLocator
    {
        private static readonly string _monoDirectory;

        private static readonly string _monoExePath;

        /// <summary>
        /// Both values are computed once per process; changes to environment variables afterwards
        /// have no effect.
        /// </summary>
        static MonoLocator()
        {
            _monoDirectory = LocateMonoDirectory();
            // Must run after the directory is located, because it reads _monoDirectory.
            _monoExePath = GetMonoExePath();
        }

        /// <summary>
        /// Gets the location of the Mono directory that is bundled into the RSM installation.
        /// </summary>
        /// <returns>The path to the root directory of the Mono bundle. This directory has the following
        /// structure:</returns>
        /// <remarks>
        /// Consult the <see cref="MonoDirectory"/> to determine whether or not it is a valid value.
        /// 
        /// The expected directory structure:
        /// <list type="bullet">
        ///     <item>
        ///         <see cref="MonoDirectory" />
        ///         <list type="bullet">
        ///             <item><description>bin</description></item>
        ///             <item><description>etc</description></item>
        ///             <item><description>include</description></item>
        ///             <item><description>lib</description></item>
        ///             <item><description>share</description></item>
        ///             <item><description>etc...</description></item>
        ///         </list>
        ///     </item>
        /// </list>
        /// </remarks>
        /// <exception cref="NotSupportedException" />
        public static string MonoDirectory
        {
            get
            {
                if (PlatformHelper.IsOnWindows)
                    throw new NotSupportedException();
                return _monoDirectory;
            }
        }

        /// <summary>
        /// A value indicating whether or not RSM found a mono location to use.
        /// </summary>
        /// <exception cref="NotSupportedException" />
        public static bool FoundKnownMonoDirectory
        {
            get
            {
                if (PlatformHelper.IsOnWindows)
                    throw new NotSupportedException();
                // A null directory means none of the search locations held a Mono bundle.
                return !(MonoDirectory == null);
            }
        }

        /// <summary>
        /// Gets the location of the mono executable file that RSM should use.
        /// 
        /// If RSM cannot find the mono location, output 'mono'
        /// </summary>
        public static string MonoExePath
        {
            get
            {
                if (PlatformHelper.IsOnWindows)
                    throw new NotSupportedException();
                return _monoExePath;
            }
        }

        /// <summary>
        /// Search order: install structure, then ALBION_THIRDPARTY, then the two development
        /// variables, then the install directory; the first hit wins.
        /// </summary>
        private static string LocateMonoDirectory()
        {
            if (PlatformHelper.IsOnWindows)
                return null;

            // When running from the install structure the bundled path is returned without
            // checking that it exists on disk.
            if (PathHelper.RunningFromInstallStructure)
            {
                return GetMonoDirectoryRelativeToLocation(PathHelper.InstallDirectory);
            }

            var thirdPartyDirectory = Environment.GetEnvironmentVariable("ALBION_THIRDPARTY");
            if (!string.IsNullOrEmpty(thirdPartyDirectory))
            {
                // This location is used as the Mono root itself, not joined with the Tools/mono
                // layout used elsewhere.
                string testPath = Path.Combine(thirdPartyDirectory, "mono_install_linux64");
                if (Directory.Exists(testPath))
                {
                    return testPath;
                }
            }

            string path;
            if (IsMonoUnderEnvironmentVariable("ANSFRAMEWORK_ROOTDV_DEV", out path))
            {
                return path;
            }
            if (IsMonoUnderEnvironmentVariable("AWP_ROOTDV_DEV", out path))
            {
                return path;
            }

            if (IsMonoUnderLocation(PathHelper.InstallDirectory, out path))
            {
                return path;
            }

            return null; // Unknown Mono directory
        }

        private static string GetMonoExePath()
        {
            if (PlatformHelper.IsOnWindows)
                return null;

            // With no known bundle, plain "mono" is returned so the executable is resolved through
            // the search path.
            if (string.IsNullOrEmpty(_monoDirectory))
                return "mono";

            return Path.Combine(_monoDirectory, "bin", "mono");
        }

        /// <summary>
        /// Gets the directory that the Mono should be located relative to some root directory.
        /// </summary>
        /// <param name="rootDirectory">The root directory of a given installation.</param>
        /// <returns>The relative path of the Mono installation.</returns>
        private static string GetMonoDirectoryRelativeToLocation(string rootDirectory)
        {
            // For example a root of "/opt/app" gives "/opt/app/Tools/mono/" followed by the
            // framework platform name.
            return Path.Combine(rootDirectory, "Tools", "mono", PathHelper.FrameworkPlatform);
        }

        /// <summary>
        /// Determines if an environment variable has a path to a Mono location as its value.
        /// </summary>
        /// <param name="environmentVariable">The environment variable to look at.</param>
        /// <param name="monoDirectoryPath">The value of the environment variable.</param>
        /// <returns>A value indicating whether or not the given environment variable has set a valid mono directory as its value.</returns>
        private static bool IsMonoUnderEnvironmentVariable(string environmentVariable, out string monoDirectoryPath)
        {
            var directory = Environment.GetEnvironmentVariable(environmentVariable);
            if (string.IsNullOrEmpty(directory))
            {
                monoDirectoryPath = null;
                return false;
            }

            return IsMonoUnderLocation(directory, out monoDirectoryPath);
        }


        /// <summary>
        /// Determines if the given directory has a Mono bundle.
        /// </summary>
        /// <param name="directory">The directory to search for a Mono location.</param>
        /// <param name="monoDirectoryPath">The mono directory within the given <paramref name="directory"/>.</param>
        private static bool IsMonoUnderLocation(string directory, out string monoDirectoryPath)
        {
            string prospectivePath = GetMonoDirectoryRelativeToLocation(directory);
            if (Directory.Exists(prospectivePath))
            {
                monoDirectoryPath = prospectivePath;
                return true;
            }

            monoDirectoryPath = null;
            return false;
        }
    }
}
