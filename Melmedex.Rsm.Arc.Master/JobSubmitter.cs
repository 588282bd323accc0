/*
 * Takes every job in the Submitted state and sends it to each machine in its assigned resources.
 * The master node gets the credential-wrapped job; every other node gets a resource request
 * carrying only the job. The reply callbacks (Validater) move the job to Running or ResourcesHeld
 * as each send is confirmed, and OnCommunicationFailure can mark it CouldntStart on invalid data.
 * When a send fails, the failing machine is marked unavailable and nodes that already accepted are
 * told to unload. Unless the job is CouldntStart, it then returns to Queued with no resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using MessageIntent = Melmedex.Rsm.Arc.Core.MessageIntent;

namespace Melmedex.Rsm.Arc.Master
{
    /// <summary>
    /// Implements functionality to submit jobs to execution nodes
    /// </summary>
    public static class JobSubmitter
    {
        /// <summary>
        /// Submits jobs which are designated as ready to run to their respective execution nodes
        /// </summary>
        /// <param name="jobDatabase">A job database for the operations required by this function</param>
        /// <param name="loadDatabase">A load database for the operations required by this function</param>
        internal static void RunManagerIteration(IJobDatabaseInteractor jobDatabase, ILoadDatabaseInteractor loadDatabase)
        {
            // Only Submitted jobs are read; a job requeued below waits for a new assignment before
            // it appears here again.
            IEnumerable<CredentialEntityInfo<JobEntry>> readyJobs = jobDatabase.GetJobsInState(JobStatus.Submitted);

            foreach (var secureJobEntry in readyJobs)
            {
                var jobEntry = secureJobEntry.InternalObject;
                var clusterJobLoadInfo = new List<DataEntityPair<MachineResources>>();

                // Set only by MarkResourceAvailability, which returns true or throws, so this is
                // true exactly when one send failed.
                bool valueHasFailed = false;

                if (jobEntry.AreResourcesReclaimed)
                {
                    LogService.Debug("Job {0} has been attempted before, and failed cleanly.  Retrying now.", jobEntry.JobNumber);
                    // The flag is cleared for the new attempt; MasterHandler sets it again through
                    // SetAllResourcesReclaimed after a distributed job's remote resources are
                    // unloaded.
                    jobEntry.AreResourcesReclaimed = false;
                }

                // MasterHandler treats the first assigned resource as the master, so walking in
                // reverse sends to the other nodes before the first entry. Example: [A, B, C] is
                // sent C, B, A; if B fails, C is rolled back and A is never contacted.
                foreach (var resources in jobEntry.AssignedResources.Reverse())
                {
                    // Stops at the first failure; machines after it in this order are never
                    // contacted, so they need no rollback.
                    if (!SendJobToExecutionNode(secureJobEntry, resources))
                    {
                        valueHasFailed = MarkResourceAvailability(jobEntry, loadDatabase, resources);
                        break;
                    }

                    // Only non-master nodes that accepted are tracked, since only they receive a
                    // rollback.
                    if (resources.Key != jobEntry.MasterNode)
                    {
                        // Add to a list to keep track
                        clusterJobLoadInfo.Add(resources);
                    }
                }

                // When every send succeeds, the Validater callbacks have already moved the job to
                // Running or ResourcesHeld. Nothing more is done here.
                if (!valueHasFailed)
                {
                    continue;
                }

                // Send rollback if one or more machines failed
                foreach (var machineToNotify in clusterJobLoadInfo)
                {
                    // One unload message goes to each node that accepted a resource request during
                    // this attempt.
                    RevokeResourceAssignment(jobEntry, machineToNotify);
                }

                // If the job is not in error, place it back into the queue.
                if (jobEntry.Status != JobStatus.CouldntStart)
                {
                    // Any Running or ResourcesHeld status set by earlier successful replies is
                    // overwritten here.
                    jobEntry.Status = JobStatus.Queued;

                    // An empty read-only list clears the old assignment so the next scheduling
                    // pass assigns resources from scratch.
                    jobEntry.AssignedResources = new List<DataEntityPair<MachineResources>>().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Sends the job to one node with the unload intent so it releases resources it held for
        /// this job. The reply is checked with the same Validater used for submission.
        /// </summary>
        private static void RevokeResourceAssignment(JobEntry jobEntry, DataEntityPair<MachineResources> machineToNotify)
        {
            LogService.Debug(SystemMessage.Format("Rolling back Resources for job {0} on {1}", jobEntry.JobNumber, machineToNotify.Key));
            new Communicator<JobEntry, ConvertibleString>(
                (entry, returnedText, commString) =>
                {
                    // A rollback reply is only logged; the job keeps the status it already has.
                    var previousStatus = entry.Status;
                    bool confirmed = Validater(entry, returnedText, commString, machineToNotify.Key, "failed submission resource rollback");
                    // Without this restore, a confirmed rollback would make Validater set the job
                    // to ResourcesHeld after it had failed to start.
                    entry.Status = previousStatus;
                    return confirmed;
                },
                OnCommunicationFailure
            ).SendObjectToRemoteMachine(machineToNotify.Key, ConfigurationSettings.MasterToSlavePort, jobEntry, (byte)MessageIntent.SubmitResourceUnloadToSlave,
                (byte)MessageIntent.SubmittedResourceUnloadFromSlave, "job submittor", "failed submission resource rollback");
        }

        /// <summary>
        /// Marks the failing machine unavailable in the load database. It returns true when that
        /// succeeds and throws otherwise, so the caller's failure flag is always set.
        /// </summary>
        private static bool MarkResourceAvailability(JobEntry jobEntry, ILoadDatabaseInteractor loadDatabase, DataEntityPair<MachineResources> resources)
        {
            LogService.Info("Marking execution node machine: {0} as Unavailable since it failed to accept a job",
                resources.Key);

            // Mark the machine as in an erroneous state
            if (!loadDatabase.SetMachineAvailability(resources.Key, false))
            {
                // The exception leaves RunManagerIteration, so any remaining Submitted jobs wait
                // for a later iteration.
                var ex = new InvalidOperationException(SystemMessage.Format("Fatal: Couldn't find machine name {0} in master loadDb", resources.Key));
                LogService.LogException(ex);
                throw ex;
            }

            return true;
        }

        /// <summary>
        /// Chooses the message by the machine's role and returns whether the send succeeded. Job
        /// status is changed only by the reply or failure callbacks.
        /// </summary>
        private static bool SendJobToExecutionNode(CredentialEntityInfo<JobEntry> secureJobEntry, DataEntityPair<MachineResources> resources)
        {
            string friendlyOperationName;
            MessageIntent intentToSendMessage;
            MessageIntent intentToReceiveResponse;
            bool sent;

            var jobEntry = secureJobEntry.InternalObject;

            // The master node receives the full CredentialEntityInfo wrapper; other nodes receive
            // only the inner JobEntry.
            if (resources.Key == jobEntry.MasterNode)
            {
                friendlyOperationName = "submit job";
                intentToSendMessage = MessageIntent.SubmitJobToSlave;
                intentToReceiveResponse = MessageIntent.SubmittedJobFromSlave;

                LogService.Debug("Sending job {0} for {1} to {2}", jobEntry.JobNumber, friendlyOperationName, resources.Key);
                var communicator = new Communicator<CredentialEntityInfo<JobEntry>, ConvertibleString>(
                    (entry, returnedText, commString) => Validater(entry, returnedText, commString, resources.Key, friendlyOperationName),
                    OnCommunicationFailure
                );

                sent = communicator.SendObjectToRemoteMachine(resources.Key, ConfigurationSettings.MasterToSlavePort,
                    secureJobEntry, (byte)intentToSendMessage, (byte)intentToReceiveResponse, "job submitter",
                    String.Format(friendlyOperationName));
            }
            else
            {
                friendlyOperationName = "Job Resource Request";
                intentToSendMessage = MessageIntent.SubmitResourceRequestToSlave;
                intentToReceiveResponse = MessageIntent.SubmittedResourceRequestFromSlave;

                LogService.Debug("Sending job {0} for {1} to {2}", jobEntry.JobNumber, friendlyOperationName, resources.Key);
                var communicator = new Communicator<JobEntry, ConvertibleString>(
                    (entry, returnedText, commString) => Validater(entry, returnedText, commString, resources.Key, friendlyOperationName),
                    OnCommunicationFailure
                );

                sent = communicator.SendObjectToRemoteMachine(resources.Key, ConfigurationSettings.MasterToSlavePort,
                    secureJobEntry.InternalObject, (byte)intentToSendMessage, (byte)intentToReceiveResponse,
                    "job submitter", String.Format(friendlyOperationName));
            }

            if (!sent)
            {
                return false;
            }

            LogService.Debug("Successfully completed {0} to machine {1} for Job: {2}", friendlyOperationName, resources.Key, jobEntry.JobNumber);
            return true;
        }

        /// <summary>
        /// A reply equal to the job number in invariant culture confirms the send. Example: job 42
        /// with reply "42" from the master node becomes Running, or ResourcesHeld from any other
        /// node. Any other reply logs warnings, returns false and leaves the status unchanged.
        /// </summary>
        internal static bool Validater(JobEntry job, ConvertibleString returnedText, string communicationResult, string nodeName, string friendlyOperationName)
        {
            if (job.JobNumber.ToString(CultureInfo.InvariantCulture) == (string)returnedText)
            {
                job.Status = job.MasterNode == nodeName ? JobStatus.Running : JobStatus.ResourcesHeld;
                return true;
            }
            else
            {
                LogService.Warn("Problem when performing {0} on job {1} from {2}: {3}", friendlyOperationName, job.JobNumber, nodeName, returnedText);
                LogService.Warn("Job {0} was rejected by {1} and is being placed back into the queue.", job.JobNumber, nodeName);
                return false;
            }
        }

        /// <summary>
        /// Unwraps the credential envelope so the master-node path shares the JobEntry check.
        /// </summary>
        internal static bool Validater(CredentialEntityInfo<JobEntry> secureJob, ConvertibleString returnedText,
            string communicationResult, string nodeName, string friendlyOperationName)
        {
            var job = secureJob.InternalObject;
            return Validater(job, returnedText, communicationResult, nodeName, friendlyOperationName);
        }

        /// <summary>
        /// An InvalidDataException sets CouldntStart and stores the full trace as the error
        /// message, which keeps RunManagerIteration from requeuing the job. Other exceptions are
        /// only logged, so the job is requeued.
        /// </summary>
        internal static void OnCommunicationFailure(JobEntry job, Exception ex, string callingCommand, string operationName, string nodeName)
        {
            if (ex is InvalidDataException)
            {
                LogService.Warn("An Invalid Data Exception has caused Job {0} to be removed from the queue.", job.JobNumber);
                job.ErrorMessage = Diagnostics.FullExceptionTrace(ex);
                job.Status = JobStatus.CouldntStart;
            }
            else
            {
                LogService.Warn("Job {0} was rejected by {1} while performing {2} and is being placed back into the queue.", job.JobNumber, nodeName, operationName);
                LogService.Debug(Diagnostics.FullExceptionTrace(ex));
            }
        }

        /// <summary>
        /// Unwraps the credential envelope and delegates to the JobEntry overload.
        /// </summary>
        internal static void OnCommunicationFailure(CredentialEntityInfo<JobEntry> secureJob, Exception ex, string callingCommand, string operationName, string nodeName)
        {
            var job = secureJob.InternalObject;
            OnCommunicationFailure(job, ex, callingCommand, operationName, nodeName);
        }
    }
}
