using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Melmedex.Rsm.GeneralUtilities.FileSystem
{
    public static class PathUtilities
    {
        /// <summary>
        /// Returns the network path for the supplied <paramref name="directory"/>.  This
        /// supports Linux and Windows.
        /// </summary>
        /// <param name="directory">The path to determine the network location of.</param>
        /// <returns>The network paths supporting the supplied path.</returns>
        public static IEnumerable<string> GetNetworkPathsForDirectory(string directory)
        {
            // This only supports a single machine (Linux/Unix) or Window type machine
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // On Unix the local path is returned unchanged as its own network path. Mac OS X
                // reports Unix in .NET as well.
                return new List<string>{ directory };
            }

            // Either this is a Windows machine or some OS that does not support Unix/Linux. i.e.
            // We can assume that it should look like \\ComputerName\ShareName\SubFolder
            return WindowsPathUtilities.GetUncPathsForPath(directory);
        }

        /// <summary>
        /// Try and find the drive letter of the supplied path.
        /// </summary>
        /// <param name="path">The path to try and parse the drive letter from.</param>
        /// <param name="driveLetter">The required drive letter.</param>
        /// <returns>True if found, false if could not parse</returns>
        public static bool TryParseDriveLetter(string path, out string driveLetter)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            // Any character before a colon counts, e.g. "1:" yields "1"; the colon is not included
            // in the result.
            if (path.Length >= 2 && path[1] == ':')
            {
                driveLetter = path[0].ToString();
                return true;
            }

            driveLetter = null;
            return false;
        }

        public static string ReplaceIllegalCharactersInFileOrDirectoryName(string fileOrDirectoryName, char replaceWith)
        {
            if (String.IsNullOrEmpty(fileOrDirectoryName))
            {
                throw new ArgumentNullException("fileOrDirectoryName");
            }

            var invalidChars = Path.GetInvalidFileNameChars();

            // Prevents the replacement from reintroducing an illegal character.
            if (invalidChars.Contains(replaceWith))
            {
                throw new ArgumentException("replaceWith character is invalid filename character.");
            }
            // Characters are replaced one invalid char at a time; e.g. "a:b?c" with '_' gives
            // "a_b_c".
            return invalidChars.Aggregate(fileOrDirectoryName, (current, illegal) => current.Replace(illegal, replaceWith));
        }

        public static string ParseHostNameFromUncPath(string uncPath)
        {
            if (string.IsNullOrEmpty(uncPath))
            {
                throw new ArgumentNullException("uncPath");
            }

            if (!IsUncPath(uncPath))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} is not a UNC path", uncPath));
            }

            // Doubled backslashes are dropped, so "\\\\host\\\\share" still parses host then
            // share; forward slashes are not separators.
            string[] pathComponents = uncPath.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            if (pathComponents.Length < 1)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "UNC path {0} does not contain hostname.", uncPath));
            }
            return pathComponents[0];
        }

        public static string ParseShareNameFromUncPath(string uncPath)
        {
            if (string.IsNullOrEmpty(uncPath))
            {
                throw new ArgumentNullException("uncPath");
            }

            if (!IsUncPath(uncPath))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} is not a UNC path", uncPath));
            }

            string[] pathComponents = uncPath.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            if (pathComponents.Length < 2)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "UNC path {0} does not contain share name.", uncPath));
            }
            return pathComponents[1];
        }

        public static string ParseBaseUncPath(string fullUncPath)
        {
            // Example: @"\\srv\data\x\y" gives @"\\srv\data"; throws when no share name is
            // present.
            return string.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}", ParseHostNameFromUncPath(fullUncPath), ParseShareNameFromUncPath(fullUncPath));
        }

        public static bool IsUncPath(string uncPath)
        {
            // Throws on null; forward-slash forms such as "//host/share" are not treated as UNC.
            return uncPath.StartsWith(@"\\", StringComparison.Ordinal);
        }
    }
}
