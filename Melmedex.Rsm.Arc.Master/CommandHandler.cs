/*
 * Serves command requests on the master: the last byte of each incoming packet picks an operation,
 * the operation runs, and the reply is written back on the same stream. The operations are job
 * submit, cancel and status, listing all jobs, queue list/add/modify/remove, node load lookup,
 * database directory lookup and launching a secondary process. The interactor tuple supplies the
 * job database (Item1), the load database (Item2) and the queue database (Item3). Requests that
 * carry credentials first have those credentials re-encrypted from transport form to local-machine
 * form; if that fails, the reply is failed_to_decrypt_data. Cancel, load and launch reach
 * execution nodes through a Communicator, whose validator callbacks copy each node's reply into
 * locals that the caller reads afterwards.
 */
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Arc.Core.SocketDataHandler;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CommunicationUtilities = Melmedex.Rsm.Utilities.Communication.Utilities;
using ArcUtilities = Melmedex.Rsm.Arc.Core.Utilities;
using MessageIntent = Melmedex.Rsm.Arc.Core.MessageIntent;

namespace Melmedex.Rsm.Arc.Master
{
    /// <summary>
    /// Handler bound to one port that takes the three database interactors as its per-packet
    /// context.
    /// </summary>
    public class CommandHandler : AbstractDataHandler<Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor>>
    {
        /// <summary>
        /// Set once in the constructor and returned through the Port override.
        /// </summary>
        private readonly int _portNumber;
        public override int Port { get { return _portNumber; } }

        /// <summary>
        /// Read once when the handler is built and passed to every credential conversion, so it
        /// does not change for the handler's lifetime.
        /// </summary>
        private readonly bool _userLevelEncryptionAvailable;

        public CommandHandler(int port)
        {
            _portNumber = port;
            _userLevelEncryptionAvailable = EncryptionUtilities.CanUseUserLevelEncryption;
        }

        /// <summary>
        /// Decodes one packet and writes exactly one reply for each recognised intent; an empty
        /// packet gets no reply, and an unknown intent closes the stream instead of replying.
        /// </summary>
        public override void PerformOperationBasedOnStreamData(StreamPacketInfo dataGatherer, Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor> databaseInteractors)
        {
            // This method runs once per packet, so the handler is removed before it is added to
            // keep a single subscription; a plain += would stack one more subscription on every
            // call.
            AppDomain.CurrentDomain.UnhandledException -= ArcUtilities.CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.UnhandledException += ArcUtilities.CurrentDomain_UnhandledException;

            var dataByteList = dataGatherer.Bytes;
            var stream = dataGatherer.CurrentStream;

            // An empty list has no intent byte, and Last() would throw on it, so the packet is
            // logged and dropped without writing anything to the stream.
            if (dataByteList.Count == 0)
            {
                LogService.Error(SystemMessage.Format("Got an invalid (Zero length) Data Stream from the Command."));
                return;
            }

            Exception dbEx;
            bool issuccessfulDbOp;
            string queryOp;
            ConvertibleString responseString;
            // The intent is the trailing byte; the whole list, including that byte, is then handed
            // to ConstructObjectFromRawData.
            var intent = dataByteList.Last();
            switch (intent)
            {
                // A job submission carries the job plus the submitter's credentials; the
                // credentials must be converted before SubmitNewJobToQueue can read the user name.
                case (byte)MessageIntent.SubmitJobToMaster:
                    var submitRequest = CommunicationUtilities.ConstructObjectFromRawData<CredentialEntityInfo<JobEntry>>(dataByteList);
                    var submitDecrypted = submitRequest.Credentials.TryChangeEncryptionFromTransportToLocalMachine(dataGatherer.CryptographicStoreName, dataGatherer.EncryptedAesKeyBytes, _userLevelEncryptionAvailable);
                    if (submitDecrypted)
                    {
                        // The job database (Item1) creates the entry and the queue database
                        // (Item3) checks the target queue.
                        var result = SubmitNewJobToQueue(submitRequest.InternalObject, submitRequest.Credentials, databaseInteractors.Item1, databaseInteractors.Item3);

                        // Maps SubmitNewJobToQueue's codes: a positive job number means success, 0
                        // an unknown queue, -1 an unauthorized user, and anything else (-2) a
                        // disabled queue; e.g. 57 is sent as "57" with "success", and -2 as "-2"
                        // with "queue_disabled".
                        var passthroughText =  result > 0 ? "success" :
                                                result == 0 ? "invalid_queue_name" :
                                                result == -1 ? "user_not_authorized_for_queue" :
                                                "queue_disabled";
                        CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, (ConvertibleString)result.ToString(CultureInfo.InvariantCulture), (byte)MessageIntent.SubmittedJobFromMaster, passthroughText);
                    }
                    else
                    {
                        CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, "failed_to_decrypt_data", (byte)MessageIntent.SubmittedJobFromMaster);
                    }
                    return;
                // Cancel uses the same credential conversion as submit; CancelJob needs the
                // credentials to build the kill requests it sends to the nodes.
                case (byte)MessageIntent.CancelJobToMaster:
                    var cancelRequest = CommunicationUtilities.ConstructObjectFromRawData<CredentialEntityInfo<ProcessRequest>>(dataByteList);
                    var cancelDecrypted = cancelRequest.Credentials.TryChangeEncryptionFromTransportToLocalMachine(dataGatherer.CryptographicStoreName, dataGatherer.EncryptedAesKeyBytes, _userLevelEncryptionAvailable);
                    if (cancelDecrypted)
                    {
                        issuccessfulDbOp = CancelJob(cancelRequest.InternalObject, cancelRequest.Credentials, databaseInteractors.Item1, out dbEx);

                        // On success the body is the job number; on failure it is the exception
                        // that CancelJob produced, with its full stack trace.
                        ConvertibleString cancelResponse = issuccessfulDbOp ? new ConvertibleString(cancelRequest.InternalObject.JobNumber.ToString(CultureInfo.InvariantCulture)) : new ConvertibleString(SystemMessage.Format("An error occurred trying to cancel the job. {0}", dbEx.ToFullStackTrace()));
                        queryOp = (issuccessfulDbOp) ? "success" : "remote_operation_failed";
                        CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, cancelResponse, (byte)MessageIntent.CanceledJobFromMaster, queryOp);
                    }
                    else
                    {
                        CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, new ConvertibleString("Credentials could not be decrypted."), (byte)MessageIntent.CanceledJobFromMaster, "failed_to_decrypt_data");
                    }

                    return;
                // The request object is used only for its JobNumber.
                case (byte)MessageIntent.StatusJobToMaster:
                    //Get Job by id
                    var jobInfo = CommunicationUtilities.ConstructObjectFromRawData<JobEntry>(dataByteList);  //ConstructObjectFromRawData converts dataByteList to the given type

                    issuccessfulDbOp = databaseInteractors.Item1.TryGetJobByNumber(jobInfo.JobNumber, out var jobEntry);
                    queryOp = issuccessfulDbOp ? "success" : "remote_operation_failed";

                    // Status and error message are joined with the separator /\/\/, so a running
                    // job with no error gives e.g. "Running/\/\/", and the caller must split on
                    // that separator.
                    responseString = issuccessfulDbOp ? new ConvertibleString(jobEntry.Status + "/\\/\\/" + jobEntry.ErrorMessage) : new ConvertibleString(SystemMessage.Format("An error occurred while trying to get the job."));
                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, responseString, (byte)MessageIntent.StatusedJobFromMaster, queryOp);
                    return;
                case (byte)MessageIntent.GetAllJobsStatusToMaster:

                    //Get All Jobs
                    issuccessfulDbOp = databaseInteractors.Item1.TryGetAllJobsList(out var jobs, out dbEx);
                    // Three outcomes: a failed query gives remote_operation_failed, a blank list
                    // gives no_response, and anything else gives success; the body is the list, or
                    // an empty string when it is null.
                    queryOp = !issuccessfulDbOp ? "remote_operation_failed" : (string.IsNullOrWhiteSpace(jobs)) ? "no_response" : "success";

                    responseString = issuccessfulDbOp ? new ConvertibleString(jobs ?? "") : new ConvertibleString(SystemMessage.Format("An error occurred while trying to get all the jobs. {0}", dbEx.ToFullStackTrace()));
                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, responseString, (byte)MessageIntent.GetAllJobsStatusFromMaster, queryOp);

                    return;
                case (byte)MessageIntent.GetQueuesToMaster:

                    //Get All Queues
                    issuccessfulDbOp = databaseInteractors.Item3.TryGetAllQueuesList(out var queues);
                    // On success the queue list text itself is the reply body; no separate
                    // passthrough code is sent with it.
                    queryOp = issuccessfulDbOp ? queues : "remote_operation_failed";

                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, queryOp, (byte)MessageIntent.GetQueuesFromMaster);

                    return;

                // The queueAlreadyExists flag from TryAddQueue lets the reply tell a duplicate
                // name apart from any other failure.
                case (byte)MessageIntent.AddQueuesToMaster:
                    var addedQueue = CommunicationUtilities.ConstructObjectFromRawData<DataEntityPair<QueueEntry>>(dataByteList);

                    issuccessfulDbOp = databaseInteractors.Item3.TryAddQueue(addedQueue, out dbEx, out var queueAlreadyExists);

                    // The body is the QueueException message when there is one, otherwise the
                    // exception's full stack trace; a successful add is signalled by the
                    // no_response code.
                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, (ConvertibleString)((dbEx is QueueException) ? dbEx.Message : dbEx.ToFullStackTrace()),
                        (byte)MessageIntent.SetQueuesFromMaster, issuccessfulDbOp ? "no_response" : (queueAlreadyExists ? "queue_already_exists" : "remote_operation_failed"));
                    break;

                // Modify replies the same way as add, but it has no duplicate case, so every
                // failure is remote_operation_failed.
                case (byte)MessageIntent.ModQueuesToMaster:
                    var modifiedQueue = CommunicationUtilities.ConstructObjectFromRawData<DataEntityPair<QueueEntry>>(dataByteList);

                    issuccessfulDbOp = databaseInteractors.Item3.TryModifyQueue(modifiedQueue, out dbEx);

                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, (ConvertibleString)((dbEx is QueueException) ? dbEx.Message : 
                        dbEx.ToFullStackTrace()), (byte)MessageIntent.SetQueuesFromMaster, issuccessfulDbOp ? "no_response" : "remote_operation_failed");
                    break;

                case (byte)MessageIntent.RemQueuesToMaster:
                    var removedQueue = CommunicationUtilities.ConstructObjectFromRawData<DataEntityPair<QueueEntry>>(dataByteList);

                    // Removal looks up the queue by its Key only; the rest of the pair is not
                    // used.
                    issuccessfulDbOp = databaseInteractors.Item3.TryRemoveQueue(removedQueue.Key, out dbEx);

                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, (ConvertibleString)((dbEx is QueueException) ? dbEx.Message : dbEx.ToFullStackTrace()),
                        (byte)MessageIntent.SetQueuesFromMaster, issuccessfulDbOp ? "no_response" : "remote_operation_failed");
                    break;

                // A blank node name in DataStore.Data means every known node. Nodes that fail to
                // answer are left out, so the reply can be an empty dictionary, and the code is
                // always no_response.
                case (byte)MessageIntent.GetNodeLoadInformationToMaster:
                    //Get All Load
                    var loadRequest = CommunicationUtilities.ConstructObjectFromRawData<DataStore>(dataByteList);
                    var results = new ConvertibleDictionary<DataEntityPair<MachineResources>, SlaveNodeConfigInfo>();

                    if (!string.IsNullOrWhiteSpace(loadRequest.Data))
                    {
                        var result = GetLoadInformationFromNode(loadRequest.Data, databaseInteractors.Item2);
                        if (result != null)
                        {
                            results.DictionaryData.Add(result.Item1, result.Item2);
                        }
                    }
                    else
                    {
                        results = GetLoadInformationFromAllNodes(databaseInteractors.Item2);
                    }

                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, results, (byte)MessageIntent.GetNodeLoadInformationFromMaster, "no_response");
                    break;

                case (byte)MessageIntent.GetDatabaseDirectoryToMaster:
                    // Get Bootstrap Database Directory
                    var appConfig = new ApplicationSettingsConfiguration(ApplicationSettingsConfiguration.ApplicationSettingsFilePath(new VersionInfo().VersionString, true));
                    var masterSettings = appConfig.GetSection("MelmedexRSMCluster");

                    var userSetDatabaseDirectory = masterSettings.Get<string>("JobDatabaseDirectory");
                    var actualDatabaseDirectory = ApplicationConfiguration.DetermineArcDatabaseDirectory(userSetDatabaseDirectory, false, false,
                        ApplicationConfiguration.VersionInfo.VersionString);

                    CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, (ConvertibleString)actualDatabaseDirectory, (byte)MessageIntent.GetDatabaseDirectoryFromMaster, "no_response");
                    break;

                // Launch converts credentials the same way; on failure the reply goes out under
                // the SubmittedJobFromMaster intent.
                case (byte)MessageIntent.LaunchSecondaryProcessToMaster:
                    var launchRequest = CommunicationUtilities.ConstructObjectFromRawData<CredentialEntityInfo<ProcessRequest>>(dataByteList);
                    var launchDecrypted = launchRequest.Credentials.TryChangeEncryptionFromTransportToLocalMachine(dataGatherer.CryptographicStoreName, dataGatherer.EncryptedAesKeyBytes, _userLevelEncryptionAvailable);
                    if (launchDecrypted)
                    {
                        LogService.Info("Master accepted the launchProcess Call");
                        // The bool result is not used; the two out strings carry the reply body
                        // and the code whether or not the launch worked.
                        TryLaunchRemoteProcess(launchRequest, databaseInteractors.Item1, out var passthroughText, out var passthroughCommunicationString);
                        CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, (ConvertibleString)passthroughText, (byte)MessageIntent.LaunchSecondaryProcessFromMaster, passthroughCommunicationString);
                    }
                    else
                    {
                        CommunicationUtilities.ReturnMessageToStreamCallingCommand(stream, "failed_to_decrypt_data", (byte)MessageIntent.SubmittedJobFromMaster);
                    }
                    break;

                // For an unknown intent, the raw packet (as UTF-8) and the numeric intent are
                // logged, then the stream is closed without a reply.
                default:
                    LogService.Error(SystemMessage.Format("Got an invalid Data Stream from the Command."));
                    LogService.Error(Encoding.UTF8.GetString(dataByteList.ToArray()));
                    LogService.Error("Message Intent was {0}", (int)dataByteList.Last());
                    stream.Close();
                    break;
            }
        }

        /// <summary>
        /// Queries each machine registered in the load database one after another, so every round
        /// trip finishes before the next starts; nodes that return nothing are skipped.
        /// </summary>
        public static ConvertibleDictionary<DataEntityPair<MachineResources>, SlaveNodeConfigInfo> GetLoadInformationFromAllNodes(IExtendedLoadDatabaseInteractor loadDb)
        {
            var results = new ConvertibleDictionary<DataEntityPair<MachineResources>, SlaveNodeConfigInfo>();
            //Get execution node info
            foreach (var entry in loadDb.GetAllMachines())
            {
                // GetLoadInformationFromNode reads the machine list again and looks up this key in
                // it.
                var result = GetLoadInformationFromNode(entry.Key, loadDb);
                if (result != null)
                {
                    results.DictionaryData.Add(result.Item1, result.Item2);
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the node's load entry paired with the configuration the node reports, or null
        /// when the name is unknown, the send fails or the node sends back nothing.
        /// </summary>
        private static Tuple<DataEntityPair<MachineResources>, SlaveNodeConfigInfo> GetLoadInformationFromNode(string nodeName, IExtendedLoadDatabaseInteractor loadDb)
        {
            // Names are matched with ==, so the match is exact and case-sensitive.
            var info = loadDb.GetAllMachines().FirstOrDefault(x => x.Key == nodeName);
            if (info != null && !info.Equals(null))
            {
                var data = new ConvertibleString(info.Key);
                SlaveNodeConfigInfo returnObject = null;
                // The validator stores the node's reply in returnObject through its out parameter;
                // the failure callback logs the error with the label "execution node".
                var comm = new Communicator<ConvertibleString, SlaveNodeConfigInfo>(
                    (sentName, returnedConfig, communicationResult) => GetLoadValidater(sentName, returnedConfig, communicationResult, out returnObject),
                    (failedName, exception, commandName, operationName, machineName) => { ArcUtilities.OnLoggedCommunicationFailure(failedName, exception, commandName, operationName, machineName, "execution node"); });

                // The machine name is both the destination and the payload; the node is expected
                // to answer with GetSlaveInfoFromSlave.
                var success = comm.SendObjectToRemoteMachine((string)data, ConfigurationSettings.MasterToSlavePort, data, (byte)MessageIntent.GetSlaveInfoToSlave, (byte)MessageIntent.GetSlaveInfoFromSlave, "GetLoadInformationFromNode", "get execution node info for the command" + info.Data);
                // A successful send with no object is only logged as a warning; a failed send
                // returns null here, and its error is logged by the failure callback.
                if (success && returnObject != null)
                {
                    return new Tuple<DataEntityPair<MachineResources>, SlaveNodeConfigInfo>(info, returnObject);
                }
                else if (success && returnObject == null)
                {
                    LogService.Warn("Error, got null object from execution node info on: {0}", data);
                }

            }
            return null;
        }

        /// <summary>
        /// Returns true without doing anything for jobs that are already Finished or Failed. For a
        /// job in any state other than ResourcesHeld, Running or Lost, it marks the job Cancelled
        /// locally. Otherwise it sends a kill request to every assigned node and marks the job
        /// Cancelled only when all of them confirm. On a missing job, or when any node fails, ex
        /// describes the failure.
        /// </summary>
        public static bool CancelJob(IProcessInfo info, PasswordEntry credentials, IJobDatabaseInteractor jobDatabase, out Exception ex)
        {
            ex = null;
            if (!jobDatabase.TryGetJobByNumber(info.JobNumber, out var job))
            {
                var msg = SystemMessage.Format("Job: {0} was not found in the master database.  Job not canceled.", info.JobNumber.ToString(CultureInfo.InvariantCulture));
                LogService.Warn(msg);
                ex = new Exception(msg);
                return false;
            }

            // A job that has already ended counts as cancelled, so the caller replies success with
            // the job number and the status stays unchanged.
            if (job.Status == JobStatus.Finished || job.Status == JobStatus.Failed)
            {
                return true;
            }
            else if (job.Status != JobStatus.ResourcesHeld && job.Status != JobStatus.Running && job.Status != JobStatus.Lost)
            {
                //We can't send a message since no execution node is currently running the job, so instead
                //directly indicate that the job is canceled
                job.Status = JobStatus.Cancelled;
                return true;
            }

            // send message to the relevant execution nodes to both cancel the job and indicate that this job was initiated by the user
            bool fail = false;

            // Every assigned node is tried even after an earlier one fails, so ex ends up
            // describing the last node that failed.
            foreach (var entry in job.AssignedResources)
            {
                // These are new for each node because the lambdas below capture them; the
                // callbacks fill them in for this node's send only.
                Exception commException = null;
                ConvertibleString error = null;
                var comm = new Communicator<CredentialEntityInfo<ProcessRequest>, ConvertibleString>(
                    (request, returnedText, communicationResult) => CancelValidater(request, returnedText, communicationResult, out error),
                    (request, exception, commandName, operationName, machineName) => { ArcUtilities.OnLoggedCommunicationFailure(request, exception, commandName, operationName, machineName, "execution node", out commException); });

                // Each request names the job number and the target node; the credentials are
                // wrapped around it so the node receives them with the request.
                var processRequest = new ProcessRequest(job.JobNumber, entry.Key, "", new ConvertibleList());
                var secureProcessRequest = new CredentialEntityInfo<ProcessRequest>(credentials, processRequest);

                // The kill request gets twice the normal socket timeout.
                var success = comm.SendObjectToRemoteMachine(entry.Key, ConfigurationSettings.MasterToSlavePort, secureProcessRequest,
                    (byte)MessageIntent.KillJobToSlave, (byte)MessageIntent.KilledJobFromSlave, "cancelJob", "Kill job #" + info.JobNumber.ToString(CultureInfo.InvariantCulture),
                    CommunicationConfiguration.SocketTimeout * 2);
                if (!success)
                {
                    fail = true;
                    // When both the communication exception and the validator's error are set, the
                    // validator's error wins because it is assigned second.
                    if (commException != null)
                    {
                        ex = commException;
                    }
                    if (error != null)
                    {
                        ex = new Exception((string)error);
                    }
                }
            }
            // If the job has no assigned resources the loop does not run, fail stays false, and
            // the job is still marked Cancelled.
            if (!fail) job.Status = JobStatus.Cancelled;
            return !fail;
        }

        /// <summary>
        /// Checks that the job exists, has not ended and is assigned the requested machine, each
        /// failure giving its own code, then asks that machine to launch the process. On success
        /// the node's text and code are passed through; on failure a logged error message is
        /// returned.
        /// </summary>
        private static bool TryLaunchRemoteProcess(CredentialEntityInfo<ProcessRequest> secureLaunchProcessRequest, IJobDatabaseInteractor jobDatabase, out string outputText, out string communicationString)
        {
            var unsecureLaunchprocessInfo = secureLaunchProcessRequest.InternalObject;

            if (!jobDatabase.TryGetJobByNumber(unsecureLaunchprocessInfo.JobNumber, out var job))
            {
                var msg = SystemMessage.Format("Job: {0} was not found in the master database.  Launch process not completed.",
                    unsecureLaunchprocessInfo.JobNumber.ToString(CultureInfo.InvariantCulture));
                LogService.Warn(msg);
                outputText = msg;
                communicationString = "requested_operation_missing_job";
                return false;
            }

            // Jobs in a terminal state get requested_operation_on_completed_job, which the caller
            // can tell apart from a missing job.
            if (job.IsTerminal)
            {
                var msg = SystemMessage.Format("Job: {0} is already finished.  Launch process not completed.",
                    unsecureLaunchprocessInfo.JobNumber.ToString(CultureInfo.InvariantCulture));
                LogService.Warn(msg);
                outputText = msg;
                communicationString = "requested_operation_on_completed_job";
                return false;
            }

            // The launch target must be one of the machines in the job's AssignedResources.
            if (!ArcUtilities.IsMachineInList(unsecureLaunchprocessInfo.MachineName, job.AssignedResources.Select(x => x.Key)))
            {
                var msg = SystemMessage.Format("Job: {0} is not assigned machine {1}.  Launch process not completed.",
                    unsecureLaunchprocessInfo.JobNumber.ToString(CultureInfo.InvariantCulture), unsecureLaunchprocessInfo.MachineName);
                LogService.Warn(msg);
                outputText = msg;
                communicationString = "remote_operation_failed";
                return false;
            }

            // These defaults are what the caller gets if the validator never runs, for example
            // when the connection itself fails.
            string passthroughText = "Unknown error occurred.";
            string passthroughCommString = "remote_operation_failed";
            var comm = new Communicator<CredentialEntityInfo<ProcessRequest>, ConvertibleString>(
                (request, returnedText, communicationResult) => ProcessValidater(request, returnedText, communicationResult, out passthroughText, out passthroughCommString),
                (request, exception, commandName, operationName, machineName) => { ArcUtilities.OnLoggedCommunicationFailure(request, exception, commandName, operationName, machineName, "execution node"); });


            //This may cause a conflict due to multithreading but very low chance of occurring
            secureLaunchProcessRequest.InternalObject.SubJobId = job.GetSubJobIdAndIncrement();

            LogService.Debug("Starting Subjob #" + unsecureLaunchprocessInfo.SubJobId + "for job #" + job.JobNumber);
            // Sent to the requested machine with twice the normal socket timeout.
            var success = comm.SendObjectToRemoteMachine(unsecureLaunchprocessInfo.MachineName, ConfigurationSettings.MasterToSlavePort,
                secureLaunchProcessRequest, (byte)MessageIntent.LaunchSecondaryProcessToSlave, (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "tryLaunchRemoteProcess", "Launch Secondary Process #"
                    + secureLaunchProcessRequest.InternalObject.SubJobId + " for job #" + job.JobNumber,
                CommunicationConfiguration.SocketTimeout * 2);
            // On success the node's text and code from ProcessValidater are returned unchanged.
            if (success)
            {
                outputText = passthroughText;
                communicationString = passthroughCommString;
                return true;
            }
            // ProcessValidater fills ErrorMessage when the node answered with a non-success code;
            // if no answer arrived, a generic message naming the machine is used instead, and the
            // code stays remote_operation_failed.
            outputText = !string.IsNullOrWhiteSpace(secureLaunchProcessRequest.InternalObject.ErrorMessage) ? secureLaunchProcessRequest.InternalObject.ErrorMessage
                : SystemMessage.Format("Launch Process request Failed for machine: {0}", secureLaunchProcessRequest.InternalObject.MachineName);
            communicationString = passthroughCommString;
            return false;
        }

        /// <summary>
        /// Returns the new job number (positive) on success, 0 for an unknown queue, -1 for a user
        /// the queue does not allow, and -2 for a disabled queue; the queue list is read fresh for
        /// each submission.
        /// </summary>
        private static int SubmitNewJobToQueue(ISubmittableJobEntry jobEntry, PasswordEntry credentials, IJobDatabaseInteractor jobDatabase, IQueueDatabaseInteractor queueDatabase)
        {
            //we are guaranteed that all properties of jobEntry will be valid, except for the queue

            //get the latest queue before submitting
            var queueInQuestion = queueDatabase.GetAllQueues().FirstOrDefault(x => x.Key == jobEntry.Queue);
            // An unknown queue name returns 0 before any user or status check is made.
            if (queueInQuestion == null)
            {
                LogService.Info("Queue {0} was not found", jobEntry.Queue);
                return 0;
            }

            var userName = credentials.GetUserNameForThisPlatform();
            // An "ALL" entry matches after trimming and case-insensitively, e.g. " all "; other
            // entries are trimmed and compared case-sensitively, so an entry "Bob" rejects user
            // "bob" with -1.
            var isUserAllowed = queueInQuestion.Data.AllowedUserList.Select(x => x.ToUpperInvariant().Trim()).Contains("ALL");
            if (!isUserAllowed)
            {
                isUserAllowed = queueInQuestion.Data.AllowedUserList.Select(x => x.Trim()).Contains(userName);
                if (!isUserAllowed)
                {
                    LogService.Info("Unauthorized user '{0}' attempted to run on queue '{1}'", userName, queueInQuestion.Key);
                    return -1;
                }
            }

            // Authorization is checked first, so an unauthorized user on a disabled queue gets -1,
            // not -2.
            if (queueInQuestion.Data.Status == QueueStatus.Disabled)
            {
                LogService.Info("User '{0}' attempted to run on disabled queue '{1}'", userName, queueInQuestion.Key);
                return -2;
            }
            
            // The stored entry's environment gets ARC_JOBID set to the job number as text, e.g.
            // job 42 gets "42".
            var value = jobDatabase.CreateNewJobEntry((JobEntry)jobEntry, credentials).JobNumber;
            if (jobDatabase.TryGetJobByNumber(value, out var jobEntryOnMaster))
            {
                jobEntryOnMaster.Environment.DictionaryData[(ConvertibleString)"ARC_JOBID"] = (ConvertibleString)value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // If the new entry cannot be read back, the variable is not set, but the job
                // number is still returned as a success.
                LogService.Error(SystemMessage.Format("Failed to get Job ID on newly created job #{0}.", value));
            }
            return value;
        }

        /// <summary>
        /// Accepts the node's configuration only when the reply code is no_response; for any other
        /// code it returns false and leaves the output null.
        /// </summary>
        private static bool GetLoadValidater(ConvertibleString data, SlaveNodeConfigInfo returnedNodeConfigData,
            string communicationResult, out SlaveNodeConfigInfo nodeConfigData)
        {
            nodeConfigData = null;
            if (communicationResult == "no_response")
            {
                nodeConfigData = returnedNodeConfigData;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the success code counts as a cancellation; any other code produces a logged message
        /// naming the job, the node and the returned text, which CancelJob turns into its
        /// exception.
        /// </summary>
        private static bool CancelValidater(CredentialEntityInfo<ProcessRequest> processRequest, ConvertibleString returnedText,
            string communicationResult, out ConvertibleString passthroughError)
        {
            passthroughError = null;
            if (communicationResult == "success")
            {
                LogService.Info("Execution node Job {0} was Successfully Canceled on node {1}", processRequest.InternalObject.JobNumber, processRequest.InternalObject.MachineName);
                return true;
            }
            var result = SystemMessage.Format("Execution node job {0} was not Canceled on {1}. Error: {2}",
                processRequest.InternalObject.JobNumber, processRequest.InternalObject.MachineName, returnedText);
            LogService.Error(result);
            passthroughError = (ConvertibleString)result;
            return false;
        }

        /// <summary>
        /// Always passes the node's text and code back unchanged; on a non-success code it also
        /// writes an error message into the request, which TryLaunchRemoteProcess reads after a
        /// failed send.
        /// </summary>
        private static bool ProcessValidater(CredentialEntityInfo<ProcessRequest> secureLaunchProcessRequest,
            ConvertibleString returnedText, string communicationResult, out string passthroughText,
            out string passthroughCommResult)
        {
            passthroughText = (string)returnedText;
            passthroughCommResult = communicationResult;
            if ("success" == communicationResult)
            {
                return true;
            }

            secureLaunchProcessRequest.InternalObject.ErrorMessage = SystemMessage.Format(
                "Execution node failed to launch on node {0} with error {1}",
                secureLaunchProcessRequest.InternalObject.MachineName, (string)returnedText);
            LogService.Error(secureLaunchProcessRequest.InternalObject.ErrorMessage);
            return false;
        }
    }
}
