/*
 * Serves messages from execution nodes on a master port, dispatching on the intent byte at the end
 * of each payload. A load update is written to the load database, the machine is added to the
 * default queue, and the node gets a success or failure reply. A job status update is written to
 * the job database and answered with the job number or a failure string. When a multi-machine job
 * reaches a terminal state, each assigned node after the first is asked to unload. Their load
 * entries are removed, and the job is flagged as reclaimed only if every unload succeeded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Locale;
using MessageIntent = Melmedex.Rsm.Arc.Core.MessageIntent;
using IJobDatabase = Melmedex.Rsm.Arc.Core.Managers.IExtendedJobDatabaseInteractor;
using ILoadDatabase = Melmedex.Rsm.Arc.Core.Managers.IExtendedLoadDatabaseInteractor;
using IQueueDatabase = Melmedex.Rsm.Arc.Core.Managers.IQueueDatabaseInteractor;

namespace Melmedex.Rsm.Arc.Master
{
    #region Master Handlers

    /// <summary>
    /// Represents a data handler that is used for listening to open master socket ports
    /// </summary>
    public class MasterHandler : Core.SocketDataHandler.AbstractDataHandler<Tuple<IJobDatabase, ILoadDatabase, IQueueDatabase>>
    {
        /// <summary>
        /// Fixed at construction and exposed through Port.
        /// </summary>
        private readonly int _portNumber;

        /// <summary>
        /// An integer representing the port that this handler will respond on in the form of an integer.
        /// </summary>
        public override int Port
        {
            get
            {
                return _portNumber;
            }
        }

        /// <summary>
        /// Creates a new instance of the master handler for the given port number
        /// </summary>
        /// <param name="port">The port nubmer which the master handler will respond on.</param>
        public MasterHandler(int port)
        {
            _portNumber = port;
        }

        /// <summary>
        /// Takes an actionable process based on a packet from the SocketDataHandler.
        /// </summary>
        /// <param name="dataGatherer">A StreamPacketInfo instance that contains all the envelope of data for the current operation.</param>
        /// <param name="databaseInteractors">Holds database interfaces as a tuple in which Item1 is the Job database, Item2 is the load database and Item3 is the queue database.</param>
        public override void PerformOperationBasedOnStreamData(StreamPacketInfo dataGatherer, Tuple<IJobDatabase, ILoadDatabase, IQueueDatabase> databaseInteractors)
        {
            var bytesReceived = dataGatherer.Bytes;
            var sslStream = dataGatherer.CurrentStream;

            // An empty payload has no intent byte to read, so it is rejected before Last() is
            // called.
            if (bytesReceived.Count == 0)
            {
                LogService.Error(SystemMessage.Format("Got an invalid (Zero length) Data Stream from the Execution node."));
                return;
            }

            // The last byte holds the message intent.
            switch (bytesReceived.Last())
            {
                case (byte)MessageIntent.SlaveUpdateLoad:
                    var receivedDataObject = Utilities.Communication.Utilities.ConstructObjectFromRawData<DataEntityPair<MachineResources>>(bytesReceived);
                    try
                    {
                        // If either step throws, the node gets a failure reply; a load update
                        // applied before the queue step fails is not undone.
                        databaseInteractors.Item2.UpdateClusterLoad(receivedDataObject);
                        databaseInteractors.Item3.AddMachineToDefaultQueue(receivedDataObject.Key);
                    }
                    catch (Exception ex)
                    {
                        LogService.Error("Failed to Update Execution node load with loadEntry: " + receivedDataObject.Key);
                        LogService.LogException(ex);
                        // The break skips the success reply, so the node receives exactly one
                        // answer.
                        Utilities.Communication.Utilities.ReturnMessageToStreamCallingCommand(sslStream, "remote_operation_failed", (byte)MessageIntent.SlaveUpdatedLoad);
                        break;
                    }
                    Utilities.Communication.Utilities.ReturnMessageToStreamCallingCommand(sslStream, "no_response", (byte)MessageIntent.SlaveUpdatedLoad);
                    break;
                case (byte)MessageIntent.SlaveUpdateJobStatus:
                    var receivedJob = Utilities.Communication.Utilities.ConstructObjectFromRawData<JobEntry>(bytesReceived);

                    // Update the job status in the database
                    var jobIsUpdated = UpdateJobInDatabase(receivedJob, databaseInteractors.Item1);
                    // The reply goes out before any resource unloading, so the node's
                    // acknowledgment does not wait on the unload round trips.
                    Utilities.Communication.Utilities.ReturnMessageToStreamCallingCommand(sslStream, jobIsUpdated ? receivedJob.JobNumber.ToString(CultureInfo.InvariantCulture) : "remote_operation_failed",
                        (byte)MessageIntent.SlaveUpdatedJobStatus);

                    // Unloading is attempted only for a job the database accepted, that is
                    // terminal and that spans several machines.
                    if (jobIsUpdated && receivedJob.IsTerminal && receivedJob.IsDistributedToMultipleMachines)
                    {
                        var valueHasBeenReclaimed = UnloadDistributedJobResources(receivedJob, databaseInteractors.Item2);
                        if (valueHasBeenReclaimed)
                        {
                            // The reclaimed flag is set only when every remote unload succeeded; a
                            // partial failure is logged instead.
                            if (!databaseInteractors.Item1.SetAllResourcesReclaimed(receivedJob.JobNumber, true))
                            {
                                LogService.Error(SystemMessage.Format("Couldn't set resources as reclaimed for job {0}", receivedJob.JobNumber));
                            }
                        }
                        else
                        {
                            LogService.Error(SystemMessage.Format("Resources were not reclaimed for job {0}", receivedJob.JobNumber));
                        }
                        // The job database is saved in both outcomes.
                        databaseInteractors.Item1.Save();
                    }

                    
                    break;
                default:
                    // This is the wrong stream
                    var logMsg = SystemMessage.Format("Got an invalid Data Stream from the Execution node.");
                    LogService.Error(logMsg);
                    // The raw payload is logged as UTF-8 text to help diagnose the unknown intent.
                    LogService.Error(System.Text.Encoding.UTF8.GetString(bytesReceived.ToArray()));
                    break;
            }
        }

        /// <summary>
        /// Saves the job database even when the update was refused, and returns whether the status
        /// was applied.
        /// </summary>
        private static bool UpdateJobInDatabase(IJobEntry jobToUpdate, IJobDatabase jobDatabase)
        {
            LogService.Debug(SystemMessage.Format("Job status updated from Execution node: {0} is {1}", jobToUpdate.JobNumber, jobToUpdate.Status));
            var jobIsUpdated = jobDatabase.TryUpdateJobStatus(jobToUpdate.JobNumber, jobToUpdate.Status, jobToUpdate.ErrorMessage);
            jobDatabase.Save();
            return jobIsUpdated;
        }
        /// <summary>
        /// Sends an unload request to each assigned machine after the first. On success it removes
        /// that machine's load entries; on failure it records the error and moves on. The load
        /// database is saved once after the loop. With one or zero resources nothing is sent and
        /// the result is true.
        /// </summary>
        private static bool UnloadDistributedJobResources(IJobEntry jobToUpdate, ILoadDatabase loadDatabase)
        {
            bool hasError = false;


            foreach (var resource in jobToUpdate.AssignedResources.Skip(1)) // skip the Master
            {
                
                var communicator = new Communicator<JobEntry, ConvertibleString>(
                    (jobEntry, returnedText, commString) => Validater(jobEntry, returnedText, commString, resource.Key),
                    (job, ex, callingCommand, operationName, nodeName) => Core.Utilities.OnLoggedCommunicationFailure(job, ex, callingCommand, operationName, nodeName, "master")
                    );

               
                if (communicator.SendObjectToRemoteMachine(resource.Key, ConfigurationSettings.MasterToSlavePort, (JobEntry)jobToUpdate,
                       (byte)MessageIntent.SubmitResourceUnloadToSlave, (byte)MessageIntent.SubmittedResourceUnloadFromSlave,
                       "UnloadDistributedJobResources", "unload resource request for Job #" + jobToUpdate.JobNumber))
                {
                    // Every assigned entry that MachinesAreTheSame matches to this node is
                    // removed, not only the current one.
                    loadDatabase.RemoveClusterJobLoad(jobToUpdate.AssignedResources.Where(x => Core.Utilities.MachinesAreTheSame(resource.Key, x.Key)));
                }
                else
                {
                    hasError = true;
                }
            }


            loadDatabase.Save();

            return !hasError;
        }

        /// <summary>
        /// Both a reply equal to the job number and a communication result of
        /// "operation_already_completed" count as unloaded, so a repeated unload is not an error.
        /// </summary>
        private static bool Validater(IProcessInfo processInfo, ConvertibleString returnedText, string communicationResult, String nodeName)
        {
            if ((string)returnedText == processInfo.JobNumber.ToString(CultureInfo.InvariantCulture))
            {
                LogService.Debug("Execution node Job distributed resources for job {0} were successfully unloaded on node {1}", processInfo.JobNumber, nodeName);
                return true;
            }

            if (communicationResult == "operation_already_completed")
            {
                LogService.Warn("Execution node Job distributed resources for job {0} were already unloaded on node {1}", processInfo.JobNumber, nodeName);
                return true;
            }

            LogService.Error("Execution node job distributed resources for job {0} were not unloaded on {1}. Error: {2}", processInfo.JobNumber, nodeName, returnedText);
            return false;
        }



    }

    #endregion


}
