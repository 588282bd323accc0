#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.CredentialManagement;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;

#endregion

namespace Melmedex.Rsm.JobManagement.Core
{
    internal static class OperationTracker
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Keyed by job id. A list may hold the same operation more than once, and RemoveOperation
        /// may leave a list empty.
        /// </summary>
        private static readonly Dictionary<Id, List<JobOperation>> JobOperations =
            new Dictionary<Id, List<JobOperation>>();


        /// <summary>
        /// Add job operation for the specified job
        /// * If not existing, creates a list of operations associated with the job id.
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="operation"></param>
        internal static void AddOperation(Id jobId, JobOperation operation)
        {
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));

            lock (SyncRoot)
            {
                // The first operation for a job creates its list, and later ones are appended,
                // duplicates included.
                if (JobOperations.TryGetValue(jobId, out List<JobOperation> existing))
                {
                    existing.Add(operation);
                    return;
                }

                JobOperations.Add(jobId, new List<JobOperation> { operation });
            }
        }

        /// <summary>
        /// Remove the specified operation for the specified job
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="operation"></param>
        internal static void RemoveOperation(Id jobId, JobOperation operation)
        {
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));

            lock (SyncRoot)
            {
                if (!JobOperations.TryGetValue(jobId, out List<JobOperation> existing))
                {
                    return;
                }

                // Removes only the first equal entry. An emptied list stays in the dictionary, so
                // ActiveOperations keeps returning true until RemoveAllOperations is called.
                existing.Remove(operation);
            }
        }

        /// <summary>
        /// Removes all operations for the specified job (completed operations) but 
        /// do not cancel any remaining operations)
        /// </summary>
        /// <param name="jobId"></param>
        internal static void RemoveAllOperations(Id jobId)
        {
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));

            lock (SyncRoot)
            {
                JobOperations.Remove(jobId);
            }
        }


        internal static void CancelAllOperations(Id jobId)
        {
            List<JobOperation> operations;

            lock (SyncRoot)
            {
                // The snapshot is taken under the lock, which GetOperations re-enters;
                // GetOperations also rejects a null id for this method. Abort and Release
                // operations are filtered out and are not cancelled.
                operations = GetOperations(jobId).Where(op =>
                    !(op.Item1 == OperationType.Abort || op.Item1 == OperationType.Release)).ToList();
            }

            // Cancelling happens outside the lock, so waiting for an operation to stop does not
            // block other tracker calls. A failure on one operation is ignored, so the rest are
            // still cancelled.
            foreach (var operation in operations)
            {
                try
                {
                    // Keeps one registry of in-progress operations for the whole process, as a
                    // list per job id, with every access guarded by a single lock. Operations are
                    // added and removed as they run. GetOperations hands out copies so callers
                    // never iterate the shared lists. CancelAllOperations uses such a copy to
                    // cancel a job's operations, except Abort and Release ones. A job stays
                    // registered until RemoveAllOperations drops its entry.
                    operation.Item3.CancelAndWait();
                }
                catch (Exception)
                {
                }
            }
        }

        internal static ReadOnlyCollection<JobOperation> GetOperations(Id jobId)
        {
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));

            lock (SyncRoot)
            {
                // Returns a copy, so later changes to the job's list do not show in the caller's
                // collection. An unknown id gives an empty collection rather than null.
                return JobOperations.TryGetValue(jobId, out List<JobOperation> existing)
                    ? existing.ToList().AsReadOnly()
                    : new List<JobOperation>().AsReadOnly();
            }
        }

        internal static bool ActiveOperations(Id jobId)
        {
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));

            lock (SyncRoot)
            {
                // True while the job has an entry, even if its list is empty.
                return JobOperations.ContainsKey(jobId);
            }
        }

        internal static bool HasOperation(Id jobId, JobOperation operation)
        {
            if (jobId == null)
                throw new ArgumentNullException(nameof(jobId));

            lock (SyncRoot)
            {
                // Uses the operation's equality, so an equal but distinct instance also counts as
                // present.
                return JobOperations.TryGetValue(jobId, out List<JobOperation> existing)
                    ? existing.Contains(operation)
                    : false;
            }
        }
    }
}
