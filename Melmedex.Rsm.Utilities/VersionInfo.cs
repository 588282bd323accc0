/*
 * Reports version numbers and strings for the running assembly and for release-info files found
 * two directories above it. The constructor reads the assembly file version and two release-info
 * versions once. Every property then derives its value from those fields, taking major and minor
 * from the file version and the build part from a fixed field. Each string property prefers the
 * release-info version and falls back to the file version's major and minor when the release-info
 * version is 0.0.
 */
namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.IO;
    using System.Reflection;

    [Serializable]
    public class VersionInfo
    {
        /// <summary>
        /// Build part returned by Version and BuildVersion; it is not read from the assembly.
        /// </summary>
        private int _rsmBuildVersion = 141;
        private int _launcherMinimumVersion;
        private int _serverMinimumVersion;
        private readonly Version _rsmVersionInfo;
        private readonly Version _productVersionInfo;
        private readonly Version _serviceVersionInfo;

        public VersionInfo()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes( typeof( AssemblyFileVersionAttribute ), false );
            // Without a file-version attribute the version is 0.0; a malformed attribute string
            // makes the Version constructor throw.
            _rsmVersionInfo = attributes.Length > 0 ? new Version( ( attributes[ 0 ] as AssemblyFileVersionAttribute ).Version ) : new Version();
            _productVersionInfo = GetInternalVersion( string.Empty );
            Version defaultProfileReleaseVersion = GetInternalVersion( "RSM/Config/tools" );
            // GetInternalVersion yields 0.0 when the file is absent or its text does not parse, so
            // the service version then copies the product version.
            _serviceVersionInfo = defaultProfileReleaseVersion.Equals( new Version() ) ? _productVersionInfo : defaultProfileReleaseVersion;
        }

        public Version LauncherMinimumVersion
        {
            get
            {
               // Major and minor come from the assembly file version, not from the release-info
               // file.
               return new Version(MajorVersion, MinorVersion, _launcherMinimumVersion, 0);
                }
        }

        public Version ServerMinimumVersion
        {
            get
            {
               return new Version(MajorVersion, MinorVersion, _serverMinimumVersion, 0);
                }
        }

        public Version Version
        {
            get
            {
                return new Version(MajorVersion, MinorVersion, _rsmBuildVersion, 0);
            }
        }

        public int MajorVersion
        {
            get { return _rsmVersionInfo.Major; }
        }

        public int MinorVersion
        {
            get { return _rsmVersionInfo.Minor; }

        }

        public int BuildVersion
        {
            get { return _rsmBuildVersion; }
        }

        public int PrivateVersion
        {
            get { return _rsmVersionInfo.Revision; }
        }

        public string MajorVersionString
        {
            get { return string.Format("{0}", _rsmVersionInfo.Major); }
        }

        public Version ProductInternalVersion
        {
            get
            {
                return _productVersionInfo;
            }
        }

        public string DirectoryString
        {
            get 
            {
                // Major and minor are joined with no dot, so product version 12.3 gives "v123"; a
                // 0.0 product version means the file was missing or unparsable.
                return !_productVersionInfo.Equals(new Version()) ?
                    string.Format("v{0}{1}", _productVersionInfo.Major, _productVersionInfo.Minor) :
                    string.Format("v{0}{1}", _rsmVersionInfo.Major, _rsmVersionInfo.Minor);
            }
        }

        public string ServiceVersionString
        {
            get
            {
                return !_serviceVersionInfo.Equals(new Version()) ?
                    string.Format("{0}{1}", _serviceVersionInfo.Major, _serviceVersionInfo.Minor) :
                    string.Format("{0}{1}", _rsmVersionInfo.Major, _rsmVersionInfo.Minor);
            }
        }

        public string VersionString
        {
            get 
            {
                return !_productVersionInfo.Equals(new Version()) ?
                    string.Format("{0}{1}", _productVersionInfo.Major, _productVersionInfo.Minor) :
                    string.Format("{0}{1}", _rsmVersionInfo.Major, _rsmVersionInfo.Minor);
            }
        }

        public string DottedVersionString
        {
            get
            {
                return !_productVersionInfo.Equals(new Version()) ?
                    string.Format("{0}.{1}", _productVersionInfo.Major, _productVersionInfo.Minor) :
                    string.Format("{0}.{1}", _rsmVersionInfo.Major, _rsmVersionInfo.Minor);

            }
        }

        private static Version GetInternalVersion( string releaseInfoSubdirectory )
            {
            string productInternalVersion = string.Empty;
            // Release-info files are looked up relative to two levels above the directory holding
            // this assembly.
            string installationRootDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            installationRootDirectory = Path.Combine( installationRootDirectory, ".." );
            installationRootDirectory = Path.Combine( installationRootDirectory, ".." );
            installationRootDirectory = Path.GetFullPath( installationRootDirectory );
            if (!string.IsNullOrEmpty(installationRootDirectory))
            {
                if (string.IsNullOrEmpty(releaseInfoSubdirectory))
            {
                    // An empty argument selects the product release-info location; the constructor
                    // passes another subdirectory for the service version.
                    releaseInfoSubdirectory = "commonfiles/images";
                }
                string commonFilesDirectory = Path.Combine( installationRootDirectory, releaseInfoSubdirectory );
                string releaseInfoPath = Path.Combine( commonFilesDirectory, "relinfo.txt" );
                if (File.Exists(releaseInfoPath))
            {
                    using (StreamReader sr = new StreamReader(releaseInfoPath))
            {
                        // Only the first line is read; an empty file gives an empty string, which
                        // fails to parse below.
                        productInternalVersion = sr.ReadLine() ?? string.Empty;
                        if (productInternalVersion.Length > 2)
            {
                            // A dot goes before the last character, so "123" becomes "12.3"; a
                            // line of two characters or fewer stays undotted and fails to parse,
                            // since Version needs at least major and minor.
                            productInternalVersion = productInternalVersion.Insert( productInternalVersion.Length - 1, "." );
                        }
                    }
                }
            }
            Version parsedVersion;
            // Any unparsable text yields 0.0, the value the callers test for with Equals(new
            // Version()).
            return !Version.TryParse( productInternalVersion, out parsedVersion ) ? new Version() : parsedVersion;
        }
    }
}
