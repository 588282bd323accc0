/*
 * Keeps a process-wide map from a job's InternalId to the pair of its Id object and JobDefinition.
 * Each method first checks GlobalProperties.UseJobHistoryMemoryCache; when it is off, storing and
 * removing do nothing and both lookups return false. Entries get an empty CacheItemPolicy, so none
 * expires by time: each stays until removed, replaced by a later store under the same InternalId,
 * or trimmed by MemoryCache itself.
 */
using System;
using System.Runtime.Caching;
using Melmedex.Rsm.ManagementUtilities.Jobs;

namespace Melmedex.Rsm.ManagementUtilities.History
{
    internal static class JobHistoryMemoryCache
    {
        private static readonly MemoryCache Cache = new MemoryCache("JobIds");

        internal static void CacheJobIdAndDefinition(Id jobId, JobDefinition jobDefinition)
        {
            if (!GlobalProperties.UseJobHistoryMemoryCache)
            {
                return;
            }

            // store a tuple of the job id and its definition
            Cache.Set(jobId.InternalId, new Tuple<Id, JobDefinition>(jobId, jobDefinition), new CacheItemPolicy());
        }

        internal static void RemoveJobIdAndDefinition(Id jobId)
        {
            if (!GlobalProperties.UseJobHistoryMemoryCache)
            {
                return;
            }
            Cache.Remove(jobId.InternalId);
        }

        internal static bool GetJobDefinitionFromCache(Id jobId, out JobDefinition jobDefinition)
        {
            jobDefinition = null;

            if (!GlobalProperties.UseJobHistoryMemoryCache)
            {
                return false;
            }

            // A missing key gives null, so a miss falls through to false with jobDefinition left
            // null.
            var tup = Cache[jobId.InternalId] as Tuple<Id, JobDefinition>;
            if (tup != null)
            {
                jobDefinition = tup.Item2;
                return true;
            }

            return false;
        }

        internal static bool GetJobIdFromCache(Id jobId, out Id updatedId)
        {
            updatedId = jobId;

            if (!GlobalProperties.UseJobHistoryMemoryCache)
            {
                return false;
            }

            var tup = Cache[jobId.InternalId] as Tuple<Id, JobDefinition>;
            if (tup != null)
            {
                // This is the stored Id object, which can differ from the one passed in while
                // sharing its InternalId; on a miss the caller's Id is handed back.
                updatedId = tup.Item1;
                return true;
            }

            return false;
        }
    }
}
