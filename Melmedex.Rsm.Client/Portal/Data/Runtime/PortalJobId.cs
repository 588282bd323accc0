/*
 * Identifies a portal job by its web job id, portal architecture and connection name, which the
 * constructor folds once into a single persistable string through
 * PortalUtilities.CreatePersistableId. Equality, hashing and ToPersistableFormat all work from
 * that cached string, so two instances built from the same three values behave as the same key in
 * a set or dictionary. Only another PortalJobId can compare equal.
 */
using System;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal.Data.Runtime
{
    /// <summary>
    /// The portal's version of <see cref="IPersistableId"/>
    /// </summary>
    internal class PortalJobId : IPersistableId, IPersistableIdInternal
    {
        private readonly string _webJobId;
        private readonly PortalArchitecture _portalArchitecture;
        private readonly string _connectionName;
        private readonly string _persistableId;

        internal PortalJobId(string webJobId, PortalArchitecture portalArchitecture, string connectionName)
        {
            // Both null and empty strings are rejected with ArgumentNullException, while
            // portalArchitecture is not checked.
            if (string.IsNullOrEmpty(webJobId)) { throw new ArgumentNullException("webJobId"); }
            if (string.IsNullOrEmpty(connectionName)) { throw new ArgumentNullException("connectionName"); }

            _webJobId = webJobId;
            _portalArchitecture = portalArchitecture;
            _connectionName = connectionName;

            _persistableId = PortalUtilities.CreatePersistableId(webJobId, portalArchitecture, connectionName);
        }

        internal string WebJobId { get { return _webJobId; } }

        internal string ConnectionName { get { return _connectionName; } }

        internal PortalArchitecture PortalArchitecture { get { return _portalArchitecture; } }

        public override bool Equals(object obj)
        {
            var other = obj as PortalJobId;
            if (other == null)
            {
                return false;
            }

            // The comparison is ordinal, so two ids that differ only in letter case are different
            // jobs.
            return _persistableId.Equals(other._persistableId, StringComparison.Ordinal);
        }

        public bool Equals(IPersistableId other)
        {
            var otherPortalId = other as PortalJobId;
            if (otherPortalId == null)
            {
                return false;
            }

            return _persistableId.Equals(otherPortalId._persistableId, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so equal ids always produce equal hash
            // codes.
            return _persistableId.GetHashCode();
        }

        public string ToPersistableFormat()
        {
            return _persistableId;
        }

        /// <summary>
        /// Marks the id as belonging to the portal architecture for code that reads it through
        /// IPersistableIdInternal.
        /// </summary>
        ClientArchitecture IPersistableIdInternal.Architecture
        {
            get { return ClientArchitecture.Portal; }
        }
    }
}
