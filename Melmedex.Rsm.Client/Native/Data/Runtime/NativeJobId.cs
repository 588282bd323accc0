/*
 * Wraps a JobManagement Id and caches its persistable string, which is built once in the
 * constructor. Equality, the hash code and ToPersistableFormat all use that cached string, so two
 * instances whose Ids give the same string are equal and hash alike. The architecture is always
 * reported as Native.
 */
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Native.Utilities;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.Client.Native.Data.Runtime
{
    /// <summary>
    /// Internal JobManagement Job Id based IJobId implementation.
    /// </summary>
    internal class NativeJobId : IPersistableIdInternal
    {
        private readonly Id _jobManagementJobId;
        private readonly string _persistableId;

        internal NativeJobId(Id jobManagementJobId)
        {
            _jobManagementJobId = jobManagementJobId;
            // Computed once here and reused by every later comparison and hash.
            _persistableId = NativeUtilities.CreatePersistableId(jobManagementJobId);
        }

        internal Id JobManagementJobId
        {
            get { return _jobManagementJobId; }
        }

        #region IEquatable<IPersistableId> Members

        public override bool Equals(object obj)
        {
            // Only another NativeJobId can be equal, and the wrapped Id objects are never compared
            // directly.
            NativeJobId other = obj as NativeJobId;
            if (other == null)
                return false;
            return _persistableId.Equals(other._persistableId);
        }

        public bool Equals(IPersistableId other)
        {
            // Any other IPersistableId implementation compares as unequal, even if its persistable
            // string matches.
            NativeJobId otherInternal = other as NativeJobId;
            if (otherInternal == null)
                return false;

            return _persistableId.Equals(otherInternal._persistableId);
        }
        #endregion

        #region GetHashCode
        /// <summary>
        /// Hashing the same string that Equals compares keeps equal instances in the same hash
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            // Just delegating to the string version should be fine.
            return _persistableId.GetHashCode();
        }
        #endregion


        #region Spoofed Properties (to keep from growing IJobId beyond everyone's control)

        public string ToPersistableFormat()
        {
            return _persistableId;
        }

        /// <summary>
        /// Implemented explicitly, so this property is reachable only through
        /// IPersistableIdInternal.
        /// </summary>
        ClientArchitecture IPersistableIdInternal.Architecture
        {
            get { return ClientArchitecture.Native; }
        }
        #endregion
    }
}
