using System;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// Used to hold Resource Data for a job. (Data in .rsmq files)
    /// </summary>
    public struct ResourceData
    {
        /// <summary>
        /// Constructor to intialize values.
        /// </summary>
        public ResourceData(int cores, long memory, bool isDistributed, bool nodeExclusive, 
            string sgeParallelEnvironment, string nativeSettings, string clusterQueue, string configuredQueue)
            : this()
        {
            Cores = cores;
            Memory = memory;
            IsDistributed = isDistributed;
            IsNodeExclusive = nodeExclusive;
            SgeParallelEnvironment = sgeParallelEnvironment;
            // A null NativeSettings is stored as an empty string, so later checks and expansion
            // never see null here.
            NativeSettings = nativeSettings ?? string.Empty;
            // ClusterQueue and ConfiguredQueue are kept as given, null included.
            ClusterQueue = clusterQueue;
            ConfiguredQueue = configuredQueue;
        }

        /// <summary>
        ///  Task count
        /// </summary>
        public int Cores { get; private set; }
        
        /// <summary>
        ///  Minimum total memory requirement (in MB) for the job
        /// </summary>
        public long Memory { get; private set; }
        
        /// <summary>
        ///   True if job can be distributed in multiple nodes, else false.
        /// </summary>
        public bool IsDistributed { get; private set; }
        
        /// <summary>
        ///   True if job nodes are exclusive to scheduling(Set when isdistributed is true)
        /// </summary>
        public bool IsNodeExclusive { get; private set; }

        /// <summary>
        ///  Name of parallel environment(SGE only)
        /// </summary>
        public string SgeParallelEnvironment { get; private set; }
        
        /// <summary>
        ///  Native areguments for job submission
        /// </summary>
        public string NativeSettings { get; private set; }
        
        /// <summary>
        ///  Cluster queue for job scheduling
        /// </summary>
        public string ClusterQueue { get; private set; }
        
        /// <summary>
        /// Rsm configured queues name for job scheduling
        /// </summary>
        public string ConfiguredQueue { get; private set; }

        /// <summary>
        ///  Overloaded == operator
        /// </summary>
        public static bool operator ==(ResourceData leftData, ResourceData rightData)
        {
            // Equality is by value through Equals(ResourceData), so two default instances compare
            // equal.
            return leftData.Equals(rightData);
        }

        /// <summary>
        /// Overloaded != operator
        /// </summary>
        public static bool operator !=(ResourceData leftData, ResourceData rightData)
        {
            return !leftData.Equals(rightData);
        }

        /// <summary>
        /// Structure specific Equals method
        /// </summary>
        public bool Equals(ResourceData other)
        {
            // ConfiguredQueue takes no part in equality, so two values that differ only in it
            // compare equal.
            return Cores == other.Cores && Memory == other.Memory && IsDistributed.Equals(other.IsDistributed) &&
                   IsNodeExclusive.Equals(other.IsNodeExclusive) &&
                   string.Equals(SgeParallelEnvironment, other.SgeParallelEnvironment) &&
                   string.Equals(NativeSettings, other.NativeSettings) &&
                   string.Equals(ClusterQueue, other.ClusterQueue);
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
            return obj is ResourceData && Equals((ResourceData)obj);
        }

        /// <summary>
        /// OverridenGetHash code
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Combines fields with multiply by 397 and xor; unchecked lets the product wrap
                // instead of throwing on overflow.
                int hashCode = Cores;
                // Null strings add 0 to the hash, matching string.Equals treating two nulls as
                // equal.
                hashCode = (hashCode*397) ^ (ClusterQueue != null ? ClusterQueue.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ Memory.GetHashCode();
                hashCode = (hashCode*397) ^ IsDistributed.GetHashCode();
                hashCode = (hashCode*397) ^ IsNodeExclusive.GetHashCode();
                hashCode = (hashCode*397) ^ (SgeParallelEnvironment != null ? SgeParallelEnvironment.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (NativeSettings != null ? NativeSettings.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
