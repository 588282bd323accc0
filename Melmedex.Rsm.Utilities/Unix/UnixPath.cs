using System;
using System.Diagnostics.CodeAnalysis;

namespace Melmedex.Rsm.Utilities.Unix
{
    /// <summary>
    /// Provides equivalents of <see cref="System.IO.Path"/> class, but consistenly assuming Unix style paths.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "unix")]
    [SuppressMessage("Microsoft.Performance", "CA1811")]
    public static class UnixPath
    {
        /// <summary>
        /// These limits match the classic Windows path lengths, not Unix limits.
        /// </summary>
        internal const int MAX_DIRECTORY_PATH = 248;
        internal const int MAX_PATH = 260;

        /// <summary>
        /// Provides a platform-specific alternate character used to separate directory levels in a path string that reflects a hierarchical file system organization.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1802", Justification = "Explicit naming for readability")]
        public static readonly Char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;

        /// <summary>
        /// Provides a platform-specific character used to separate directory levels in a path string that reflects a hierarchical file system organization.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1802", Justification = "Explicit naming for readability")]
        public static readonly Char DirectorySeparatorChar = '/';

        private static readonly Char[] _invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars();

        /// <summary>
        /// Provides an array containing the characters that are not allowed in path names.
        /// </summary>
        public static readonly Char[] InvalidPathChars = System.IO.Path.GetInvalidPathChars();

        /// <summary>
        /// A platform-specific separator character used to separate path strings in environment variables.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1802", Justification = "Explicit naming for readability")]
        public static readonly Char PathSeparator = System.IO.Path.PathSeparator;

        /// <summary>
        /// A platform-specific volume separator character.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1802", Justification = "Explicit naming for readability")]
        public static readonly Char VolumeSeparatorChar = System.IO.Path.VolumeSeparatorChar;

        internal static readonly int MaxPath = MAX_PATH;

        public static string ChangeExtension(string path, string extension)
        {
            string drive, folder, file, oldExt;
            SplitPath(path, out drive, out folder, out file, out oldExt);
            if (!string.IsNullOrEmpty(extension) && extension[0] != '.') extension = "." + extension;
            // The drive is not part of the result, and the extension replaces the old one, dot
            // included. Example: "a/b.txt" with ".log" gives "a/b.log".
            return folder + file + extension;
        }

        internal static void CheckInvalidPathChars(string path)
        {
        }

        public static string Combine(string path1, string path2)
        {
            var combinedAsIs = System.IO.Path.Combine(path1, path2);
            // Every backslash becomes '/', including any that were already inside path1 or path2.
            return combinedAsIs.Replace( '\\','/');
        }

        public static string GetDirectoryName(string path)
        {
            string drive, folder, file, ext;
            SplitPath(path, out drive, out folder, out file, out ext);
            // The folder keeps its trailing slash; "a/b/c.txt" gives "a/b/".
            return folder;
        }

        public static string GetExtension(string path)
        {
            string drive, folder, file, ext;
            SplitPath(path, out drive, out folder, out file, out ext);
            return ext;
        }

        public static string GetFileName(string path)
        {
            string drive, folder, file, ext;
            SplitPath(path, out drive, out folder, out file, out ext);
            return file + ext;
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            string drive, folder, file, ext;
            SplitPath(path, out drive, out folder, out file, out ext);
            return file;
        }

        public static string GetFullPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path", "Value cannot be null.");
            }
            if (path.Length == 0)
            {
                throw new ArgumentException("The path is not of a legal form.");
            }
            // Only invalid path characters are checked here; the result is not resolved against
            // any current directory.
            if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) != -1)
            {
                throw new ArgumentException("Illegal characters in path.");
            }
            string drive, folder, file, ext;
            SplitPath(path, out drive, out folder, out file, out ext);
            return (drive + folder + file + ext);
        }

        /// <summary>
        /// Splits on '/' only. All outputs start empty, and a null path returns them that way.
        /// </summary>
        public static void SplitPath(string path, out string drive, out string folder, out string fileName, out string extension)
        {
            drive = folder = fileName = extension = "";

            if (path == null) return;

            int folderBegin = -1, folderEnd = -1, fileBegin = -1, extBegin = -1;
            int folderStart;
            int partLength = 0;
            int separatorLength = 0;
            int position = 0;
            int length = path.Length;

            //find the slash positions from the end:
            for (position = length - 1; position >= 0; position--)
            {
                // Index 0 is handled like a separator, so a path with no slash is read as a bare
                // file name.
                if (position == 0 || DirectorySeparatorChar == path[position])
                {
                    if (-1 == fileBegin)
                    {
                        // separatorLength is 1 when the boundary is a slash, which keeps the
                        // slash out of the file name.
                        if (path[position] == DirectorySeparatorChar)
                            separatorLength = 1;
                        else
                            separatorLength = 0;
                        if (fileName != null)
                        {
                            if (extBegin > -1)
                            {
                                // The file name stops before the extension's dot; for "a/b.txt",
                                // position is 1, extBegin is 3 and separatorLength is 1, so
                                // partLength is 1 and the name is "b".
                                partLength = extBegin - position - separatorLength;
                            }
                            else
                            {
                                partLength = length - position - separatorLength;
                            }
                            fileName = path.Substring(separatorLength + position, partLength);
                        }
                        fileBegin = separatorLength + position;
                    }
                }

                // Only the last dot before any slash counts, so "a.b/c" has no extension; a
                // leading dot, as in ".rc", is read as the extension.
                if ('.' == path[position] && -1 == extBegin && -1 == fileBegin)
                {
                    if (extension != null)
                    {
                        extension = path.Substring(position);
                    }
                    extBegin = position;
                }
            }

            if (fileBegin != -1)
            {
                // folderBegin is never set, so the folder always runs from index 0 to fileBegin.
                folderStart = (folderBegin > -1 ? 2 : 0);
                partLength = (fileBegin > -1 ? fileBegin : 0) - folderStart;
                folderEnd = (folderBegin > -1 ? 2 : 0);
                if (folder != null)
                {
                    folder = path.Substring(folderEnd, partLength);
                }
            }
        }
    }
}
