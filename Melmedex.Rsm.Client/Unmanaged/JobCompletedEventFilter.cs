/*
 * Makes the job-completed callback run at most once per job id across the whole process. It keeps
 * one static set guarded by a lock, and an id stays in the set until RemoveJobFromCache clears it.
 */
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.Client.Unmanaged
{
    internal class JobCompletedEventFilter
    {
        #region Fields

        private static readonly HashSet<IPersistableId> _jobCompletedFired = new HashSet<IPersistableId>();


        #endregion

        #region Internal methods

        internal static void FilterJobCompletedEvent(IPersistableId jobId, Action callback)
        {
            lock(_jobCompletedFired)
            {
                // Only fire the event if it's the first time
                if (_jobCompletedFired.Contains(jobId))
                {
                    return;
                }
                else
                {
                    // The id is recorded before the callback runs, so a callback that throws still
                    // counts as fired. The callback runs after the lock is released, so other
                    // threads are not held up while it executes.
                    _jobCompletedFired.Add(jobId);
                }
            }

            // Fire the event
            callback();
        }

        internal static void RemoveJobFromCache(IPersistableId jobId)
        {
            lock (_jobCompletedFired)
            {
                // Clearing the id lets the next FilterJobCompletedEvent call for that job fire the
                // callback again.
                _jobCompletedFired.Remove(jobId);
            }
        }


        #endregion
    }
}
