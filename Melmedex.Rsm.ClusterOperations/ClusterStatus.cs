/*
 * Job states reported through Status's out parameter; serializable for runtime serialization.
 */
using System;

namespace Melmedex.Rsm.ClusterOperations
{
    [Serializable]
    public enum ClusterStatus
    {
        Unknown,
        Queued,
        Running,
        Finished,
        Failed,
        Cancelled
    }
} // ClusterStatus
