/*
 * Describes a file by its path, UTC modification time and size, with two kinds of equality.
 * BasicFileInfo itself is equal only when all three fields match, while BasicFileInfoComparer
 * treats entries with the same FileName as equal regardless of time or size. Both hash on FileName
 * alone, so each stays consistent with its own equality.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Melmedex.Rsm.Utilities
{
    public class BasicFileInfoComparer : IEqualityComparer<BasicFileInfo>
    {
        public bool Equals(BasicFileInfo x, BasicFileInfo y)
        {
            // The name comparison is ordinal and case-sensitive, so a.txt and A.txt are different
            // entries.
            return x.FileName.Equals(y.FileName);
        }

        public int GetHashCode(BasicFileInfo obj)
        {
            return obj.FileName.GetHashCode();
        }
    }

    [Serializable]
    public class BasicFileInfo : IEquatable<BasicFileInfo>
    {
        #region Constructors
        private BasicFileInfo()
        {
            FileName = string.Empty;
            LastModifiedTime = DateTime.MinValue;
            FileSizeInBytes = 0;
        }

        public BasicFileInfo(string fileName, DateTime lastModifiedUtc, long fileLength)
        {
            FileName = fileName;
            LastModifiedTime = lastModifiedUtc;
            FileSizeInBytes = fileLength;
        }
        #endregion

        /// <summary>
        /// File name including the path.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// UTC last modified time.
        /// </summary>
        public DateTime LastModifiedTime { get; private set; }

        /// <summary>
        /// File size in bytes
        /// </summary>
        public long FileSizeInBytes { get; private set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Because the types must match exactly, a subclass instance never equals a base
            // instance with the same values.
            return obj.GetType() == GetType() && Equals((BasicFileInfo)obj);
        }

        public bool Equals(BasicFileInfo other)
        {
            return FileName == other.FileName && LastModifiedTime == other.LastModifiedTime &&
                FileSizeInBytes == other.FileSizeInBytes;
        }

        public override int GetHashCode()
        {
            // Two entries with the same name but different sizes share a hash and are still
            // unequal, which is allowed; equal objects always share a name and therefore a hash.
            return FileName.GetHashCode();
        }
    }
}
