/*
 * Identifies a storage area by wrapping a storage-management Id and caching that Id's persistable
 * string at construction. Equality, hashing and ToPersistableFormat all use the cached string, and
 * only another StorageId can compare equal.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.ManagementUtilities;
using System;

namespace Melmedex.Rsm.Client.Storage.Data
{
    internal class StorageId : IPersistableId
    {
        private readonly string _persistableId;

        internal StorageId(Id storageId)
        {
            StorageManagementId = storageId;
            _persistableId = StorageManagementId.PersistableId;
        }

        internal Id StorageManagementId { get; private set; }

        #region IEquatable<IPersistableId> overrides

        public override bool Equals(object obj)
        {
            var other = obj as StorageId;
            if (other == null)
            {
                return false;
            }

            // The comparison is ordinal, so two ids that differ only in letter case are different
            // storages.
            return _persistableId.Equals(other._persistableId, StringComparison.Ordinal);
        }

        public bool Equals(IPersistableId other)
        {
            var otherStorageId = other as StorageId;
            if (otherStorageId == null)
            {
                return false;
            }

            return _persistableId.Equals(otherStorageId._persistableId, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so equal ids land in the same hash
            // bucket.
            return _persistableId.GetHashCode();
        }

        public string ToPersistableFormat()
        {
            return _persistableId;
        }

        #endregion
    }
}
