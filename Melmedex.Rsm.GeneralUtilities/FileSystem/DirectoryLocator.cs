using System;
using System.IO;

namespace Melmedex.Rsm.GeneralUtilities.FileSystem
{
    /// <summary>
    /// Class that helps with search of relative paths of register directories
    /// </summary>
    public static class DirectoryLocator
    {
        /// <summary>
        /// Locates the config folder.
        /// </summary>
        /// <param name="currentDirectory">The current directory.</param>
        /// <param name="numberOfLevels">The number of levels.</param>
        /// <returns></returns>
        public static string LocateConfigFolder(string currentDirectory, int numberOfLevels)
        {
            return LocateTargetFolder(currentDirectory, "Config", numberOfLevels);
        }

        /// <summary>
        /// Locates the target folder.
        /// </summary>
        /// <param name="currentDirectory">The current directory.</param>
        /// <param name="targetDirectoryName">Name of the target directory.</param>
        /// <param name="numberOfLevels">The number of levels.</param>
        /// <returns></returns>
        public static string LocateTargetFolder(string currentDirectory, string targetDirectoryName, int numberOfLevels)
        {
            if (string.IsNullOrEmpty(currentDirectory))
            {
                throw new ArgumentNullException("currentDirectory");
            }
            if (string.IsNullOrEmpty(targetDirectoryName))
            {
                throw new ArgumentNullException("targetDirectoryName");
            }

            // only look upwards in the directory structure
            string path = "..";

            // Level 1 lists siblings of currentDirectory (children of ".."), level 2 children of
            // "../..", and so on; zero or negative levels return null at once.
            for (; 0 < numberOfLevels; numberOfLevels--)
            {
                var dirs = Directory.GetDirectories(Path.Combine(currentDirectory, path));

                foreach (var item in dirs)
                {
                    // heuristic to speed up the search
                    if (item.EndsWith(targetDirectoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        // make sure the directory name really matches the target name in any platform
                        var dir = new DirectoryInfo(item);

                        // Case-sensitive, so "config" does not match "Config" even where the file
                        // system ignores case.
                        if (dir.Name == targetDirectoryName)
                        {
                            // Collapses the ".." segments into an absolute path.
                            return Path.GetFullPath(item);
                        }
                    }
                }

                path = path + Path.DirectorySeparatorChar + "..";
            }
            return null;
        }

        /// <summary>
        /// Sometimes we want to stand up on our own, without MELMEDEX software.  In these
        /// situations, we have to fallback search to try and FIND the config directory.
        /// </summary>
        /// <param name="environmentVariableToTry">An additional environment variable naming a root directory to try</param>
        /// <returns>A new configuration directory, or null if can not be found</returns>
        public static string FindConfigDirectoryToFallbackOn(string environmentVariableToTry)
        {
            // Environment variables are tried in a fixed order, and the first one whose RSM/Config
            // folder exists wins.
            string rsmConfigSubDirectory = Path.Combine("RSM", "Config");
            string configDir = null;
            if (TryCheckRootEnvironmentVariableForConfig("AWP_ROOTDV_DEV", rsmConfigSubDirectory, out configDir))
            {
                return configDir;
            }

            // Doing some 'random' search in the installation directories of the MELMEDEX Helper apps
            // typically sets the ANSFRAMEWORK_ROOT[DEV]. If this is used instead of AWP_ROOT,
            // at least try to avoid crashing for running within development.
            if (TryCheckRootEnvironmentVariableForConfig("ANSFRAMEWORK_ROOTDV_DEV", rsmConfigSubDirectory, out configDir))
            {
                return configDir;
            }

            // Maybe the RSM ROOT env. var was supplied.  Lets try to stand up there!
            if (TryCheckRootEnvironmentVariableForConfig(environmentVariableToTry, rsmConfigSubDirectory, out configDir))
            {
                return configDir;
            }

            return null;
        }

        private static bool TryCheckRootEnvironmentVariableForConfig(string environmentVariableName, string configSubDirectory, out string configDirectory)
        {
            // A null or empty variable name is treated as unset rather than passed to the runtime.
            var awpRootDev = String.IsNullOrEmpty(environmentVariableName) ? null : Environment.GetEnvironmentVariable(environmentVariableName);

            if (!String.IsNullOrEmpty(awpRootDev))
            {
                var configDir = Path.Combine(awpRootDev, configSubDirectory);
                if (Directory.Exists(configDir))
                {
                    configDirectory = configDir;
                    return true;
                }
            }
            configDirectory = null;
            return false;
        }
    }
}
