using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// Used to hold Other Data
    /// </summary>
    public struct OtherData
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public OtherData(bool isLocalPlatformWindows, bool isTargetPlatformWindows,
            string stdoutFileName, string stderrFileName, string localInstallDirectory,
            string clusterStagingDirectory, string clusterScratchDirectory,
            string stdoutLiveFileName, string stderrLiveFileName,
            string submitHost)
            : this()
        {
            IsLocalPlatformWindows = isLocalPlatformWindows;
            IsTargetPlatformWindows = isTargetPlatformWindows;
            StdoutFileName = stdoutFileName;
            StderrFileName = stderrFileName;
            LocalInstallDirectory = localInstallDirectory;
            ClusterStagingDirectory = clusterStagingDirectory;
            ClusterScratchDirectory = clusterScratchDirectory;
            // Both script directories are resolved here at construction, so environment changes
            // made afterwards have no effect on this value.
            RsmScriptsDirectoryLocal = DetermineScriptsDirectoryLocal(localInstallDirectory);
            // The remote path does not depend on the local install directory, only on the target
            // platform and an override variable.
            RsmScriptsDirectory = DetermineScriptsDirectory(isTargetPlatformWindows);
            StdoutLiveFileName = stdoutLiveFileName;
            StderrLiveFileName = stderrLiveFileName;
            // SubmitHost is stored but left out of Equals and GetHashCode.
            SubmitHost = submitHost;
        }

        /// <summary>
        /// Local scripts directory. This bypasses a dev environment which means scripts will be found if not set.
        /// </summary>
        public string RsmScriptsDirectoryLocal { get; private set; }

        /// <summary>
        /// Remote scripts directory
        /// </summary>
        public string RsmScriptsDirectory { get; private set; }

        /// <summary>
        /// true if server is on Windows
        /// </summary>
        public bool IsLocalPlatformWindows { get; private set; }

        /// <summary>
        /// true if cluster is on Windows
        /// </summary>
        public bool IsTargetPlatformWindows { get; private set; }

        /// <summary>
        /// File name passed on by RSM, used by integration code so that stdout.txt is copied back to the client working directory
        /// </summary>
        public string StdoutFileName { get; private set; }

        /// <summary>
        /// File name passed on by RSM, used by integration code so that stderr.txt is copied back to the client working directory
        /// </summary>
        public string StderrFileName { get; private set; }

        /// <summary>
        /// Local MELMEDEX install directory
        /// </summary>
        public string LocalInstallDirectory { get; private set; }

        /// <summary>
        /// Cluster staging directory
        /// </summary>
        public string ClusterStagingDirectory { get; private set; }

        /// <summary>
        /// Cluster scratch directory
        /// </summary>
        public string ClusterScratchDirectory { get; private set; }

        /// <summary>
        /// File name passed on by RSM, used by integration code so that stdout stream captured on live logging
        /// </summary>
        public string StdoutLiveFileName { get; private set; }

        /// <summary>
        /// File name passed on by RSM, used by integration code so that stderr stream captured on live logging
        /// </summary>
        public string StderrLiveFileName { get; private set; }

        /// <summary>
        /// Submission host
        /// </summary>
        public string SubmitHost { get; private set; }

        /// <summary>
        ///  Overloaded == operator
        /// </summary>
        public static bool operator ==(OtherData leftData, OtherData rightData)
        {
            return leftData.Equals(rightData);
        }

        /// <summary>
        /// Overloaded != operator
        /// </summary>
        public static bool operator !=(OtherData leftData, OtherData rightData)
        {
            return !leftData.Equals(rightData);
        }

        private static string DetermineScriptsDirectoryLocal(string localInstallDirectory)
        {
            // An environment override wins even when it is an empty string, because only null
            // falls through.
            var overrideDir = Environment.GetEnvironmentVariable("RSM_HPC_SCRIPTS_DIRECTORY_LOCAL");
            if (overrideDir != null)
                return overrideDir;

            if (!string.IsNullOrEmpty(localInstallDirectory))
            {
                // The expanded path is only used for the config folder search; the
                // RSM/Config/scripts check below uses the unexpanded path.
                string expanded = Environment.ExpandEnvironmentVariables(localInstallDirectory);
                string installScriptsDirectory = Path.Combine(localInstallDirectory, "RSM", "Config", "scripts");
                // A scripts folder directly under the install directory is preferred to a config
                // folder search.
                if (Directory.Exists(installScriptsDirectory))
                {
                    return installScriptsDirectory;
                }

                // Searches from the install directory with a depth argument of 0.
                string configFolder = PathHelper.LocateConfigFolder(expanded, 0);
                if (!string.IsNullOrEmpty(configFolder))
                {
                    return Path.Combine(configFolder, "scripts");
                }
            }
            // Last resort: searches from the folder holding this assembly with a depth argument of
            // 4; throws if that finds nothing too.
            var defaultConfigFolder = PathHelper.LocateConfigFolder(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 4);
            if (string.IsNullOrEmpty(defaultConfigFolder))
            {
                throw new DirectoryNotFoundException(Message.Format("Scripts Directory could not be found in: {0}", Assembly.GetExecutingAssembly().Location));
            }
            return Path.Combine(defaultConfigFolder,"scripts");
        }

        private static string DetermineScriptsDirectory(bool isTargetPlatformWindows)
        {
            // Any value of the override, including an empty one, is returned unchanged.
            string overrideDir = Environment.GetEnvironmentVariable("RSM_HPC_SCRIPTS_DIRECTORY");
            if (overrideDir == null)
            {
                // create the variable based on platform specific syntax
                var format = isTargetPlatformWindows ? "%{0}%" : "${0}";

                // by default we rely on environment variables to construct the path.
                return String.Format(CultureInfo.InvariantCulture,
                    format + "/RSM/Config/scripts",
                    ApplicationConfiguration.AwpRootEnvironmentVariableName);
            }
            // When the variable is unset, the result is "%NAME%/RSM/Config/scripts" on Windows or
            // "$NAME/RSM/Config/scripts" otherwise, left for expansion on the cluster.
            return overrideDir;
        }

        /// <summary>
        /// Overriden Equals
        /// </summary>
        public bool Equals(OtherData other)
        {
            // SubmitHost is not compared, so values that differ only in submit host are equal.
            return string.Equals(RsmScriptsDirectoryLocal, other.RsmScriptsDirectoryLocal) && string.Equals(RsmScriptsDirectory, other.RsmScriptsDirectory) && IsLocalPlatformWindows.Equals(other.IsLocalPlatformWindows) && IsTargetPlatformWindows.Equals(other.IsTargetPlatformWindows) && string.Equals(StdoutFileName, other.StdoutFileName) && string.Equals(StderrFileName, other.StderrFileName) && string.Equals(LocalInstallDirectory, other.LocalInstallDirectory) && string.Equals(ClusterStagingDirectory, other.ClusterStagingDirectory) && string.Equals(ClusterScratchDirectory, other.ClusterScratchDirectory) && string.Equals(StdoutLiveFileName, other.StdoutLiveFileName) && string.Equals(StderrLiveFileName, other.StderrLiveFileName);
        }

        /// <summary>
        /// Overriden Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            return obj is OtherData && Equals((OtherData)obj);
        }

        /// <summary>
        /// Override Hashcode
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2303:Do not hardcode the locale..."
            , Justification = "This type is not serializable...")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:Avoid excessive complexity..."
            , Justification = "This is auto-generated code for GetHashCode")]
        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the repeated 397 multiply wrap silently; null strings add 0.
                int hashCode = RsmScriptsDirectoryLocal != null ? RsmScriptsDirectoryLocal.GetHashCode() : 0;
                hashCode = (hashCode*397) ^ (RsmScriptsDirectory != null ? RsmScriptsDirectory.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ IsLocalPlatformWindows.GetHashCode();
                hashCode = (hashCode*397) ^ IsTargetPlatformWindows.GetHashCode();
                hashCode = (hashCode*397) ^ (StdoutFileName != null ? StdoutFileName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (StderrFileName != null ? StderrFileName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (LocalInstallDirectory != null ? LocalInstallDirectory.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ClusterStagingDirectory != null ? ClusterStagingDirectory.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ClusterScratchDirectory != null ? ClusterScratchDirectory.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (StdoutLiveFileName != null ? StdoutLiveFileName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (StderrLiveFileName != null ? StderrLiveFileName.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
