/*
 * Identifies a job by its persistable id string, computed once from the job information and kept
 * with it. Equality, ordering and ==/!= all use an ordinal comparison of that string, while the
 * hash code comes from the job information's Id. Empty and the parameterless constructor carry no
 * job information and use the empty GUID text.
 */
using System;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
    //////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Caches the persistable form of a job id
    /// </summary>
    //////////////////////////////////////////////////////////////////////////////////
    internal class ViewedJobId : IPersistableId, IEquatable<IPersistableId>, IComparable<ViewedJobId>
    {
        // Could be guid-based jobids or string based. Avoid converting back and forth
        private readonly string _persistableId;

        /// <summary>
        /// Two nulls are equal; a null left side never equals a non-null one, and a non-null left
        /// side defers to Equals.
        /// </summary>
        public static bool operator ==(ViewedJobId a, ViewedJobId b)
        {
            if (ReferenceEquals(null, a)) return ReferenceEquals(null, b);
            return a.Equals(b);
        }

        public static bool operator !=(ViewedJobId a, ViewedJobId b)
        {
            return !(a == b);
        }

        public IJobInformationAdvanced JobInformation { get; private set; }

        /// <summary>
        /// Shared instance with null JobInformation; its hash is the empty GUID's hash.
        /// </summary>
        public static readonly ViewedJobId Empty = new ViewedJobId();

        // NUnit use only. Avoid using otherwise
        public ViewedJobId()
        {
            JobInformation = null;
            _persistableId = Guid.Empty.ToString();
        }

        public ViewedJobId(ViewedJobId jobId)
        {
            JobInformation = jobId.JobInformation;
            // Shares the JobInformation reference and the cached string instead of recomputing
            // them.
            _persistableId = jobId._persistableId;
        }

        public ViewedJobId(CachedJob jobInfo)
        {
            JobInformation = jobInfo.Information;
            // The conversion runs once per id here; later comparisons reuse the string.
            _persistableId = JobInformation.Id.ToPersistableFormat(); // Done once here
        }

        public string ToPersistableFormat()
        {
            return _persistableId;
        }

        public int CompareTo(ViewedJobId other)
        {
            // Ordinal comparison, so ids differing only in letter case are different and sort by
            // character code.
            return string.Compare(_persistableId, other._persistableId, StringComparison.Ordinal);
        }

        public bool Equals(ViewedJobId other)
        {
            return !ReferenceEquals(null, other) && CompareTo(other) == 0;
        }

        public override bool Equals(object obj) { return Equals((ViewedJobId)obj); }
        public bool Equals(IPersistableId other) { return Equals((ViewedJobId)other); }

        public override int GetHashCode()
        {
            // Missing information or a missing Id falls back to the empty GUID's hash, so all such
            // ids share one hash value.
            return (JobInformation == null || JobInformation.Id == null)
                ? Guid.Empty.GetHashCode() : JobInformation.Id.GetHashCode();
        }
    }
}
