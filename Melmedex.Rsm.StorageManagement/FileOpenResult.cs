/*
 * Serializable value that pairs a FileOpenStatus with the Guid of the opened file and compares by
 * both fields.
 */
namespace Melmedex.Rsm.StorageManagement
{
    using System;

    [Serializable]
    public struct FileOpenResult
    {
        public FileOpenStatus Status { get; set; }

        public Guid FileId { get; set; }

        #region Equality

        public static bool operator ==(FileOpenResult leftArgument, FileOpenResult rightArgument)
        {
            return leftArgument.Equals(rightArgument);
        }

        public static bool operator !=(FileOpenResult leftArgument, FileOpenResult rightArgument)
        {
            return !leftArgument.Equals(rightArgument);
        }

        /// <summary>
        /// Two results are equal only when Status matches and the two FileId Guids compare equal;
        /// Status is checked first.
        /// </summary>
        public bool Equals(FileOpenResult other)
        {
            if (Status != other.Status)
            {
                return false;
            }

            return string.Equals(FileId, other.FileId);
        }

        public override bool Equals(object obj)
        {
            // Null and any object that is not a FileOpenResult compare unequal; a boxed
            // FileOpenResult is unboxed and compared field by field.
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            return obj is FileOpenResult && Equals((FileOpenResult)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets Status * 397 wrap on overflow instead of throwing; results that
                // are equal share Status and FileId and so get the same hash.
                return ((int)Status * 397) ^ FileId.GetHashCode();
            }
        }

        #endregion
    }
}
