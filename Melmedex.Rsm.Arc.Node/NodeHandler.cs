/*
 * Serves requests from the master on an execution node: the last byte of each incoming packet
 * picks a handler that submits and monitors a job, kills a job's processes, reserves or releases
 * resources, reads or writes the node's configuration, or launches an extra process inside a job
 * already held here. A submitted job goes through the load database (reservation), then the job
 * database (status, process ids, stop event), then a Mono or Windows launcher that polls the
 * process until it exits or is cancelled. Launch and kill code lock on a per-job object taken from
 * a static dictionary. Cancellation reaches running loops through the job's ManualResetEvent,
 * wrapped in a JobKillHandle. Final statuses are pushed to the master with retries, and a
 * confirmed push moves the local record to History.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Logon;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Arc.Core.SocketDataHandler;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logon;
using Melmedex.Rsm.Utilities.ProcessUtils;
using MessageIntent = Melmedex.Rsm.Arc.Core.MessageIntent;

namespace Melmedex.Rsm.Arc.Node
{
    /// <summary>
    /// The three database interactors arrive with each call as a tuple: Item1 is the job database
    /// and Item2 the load database. Every helper below is static, so the only per-instance state is
    /// the port, the node configuration store and the encryption flag.
    /// </summary>
    public class NodeHandler : AbstractDataHandler<Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor>>
    {
        /// <summary>
        /// Static, so every NodeHandler instance shares it. It maps a job number to the object that
        /// launch and kill code lock on, and GetLockObjectForJobId fills it on demand.
        /// </summary>
        private static readonly Dictionary<int, object> ProcessLaunchAndCancelLocks = new Dictionary<int, object>();

        /// <summary>
        /// Read once in the constructor and passed to every credential re-encryption, so this
        /// instance does not see a later change in availability.
        /// </summary>
        readonly bool _userLevelEncryptionAvailable;
        /// <summary>
        /// Holds this node's own configuration, including the master machine name and port used by
        /// the status pushes. Each request reads it before dispatching.
        /// </summary>
        private readonly ISlaveConfigDatabaseInteractor _slaveNodeDatabase;
        private readonly int _port;

        public NodeHandler(int portToWatch, ISlaveConfigDatabaseInteractor slaveInteractor)
        {
            _port = portToWatch;
            _slaveNodeDatabase = slaveInteractor;
            _userLevelEncryptionAvailable = EncryptionUtilities.CanUseUserLevelEncryption;
        }

        public override int Port => _port;

        /// <summary>
        /// Using the message signal, and message data, and the available 3 databases, decide best course of action.  Updating the databases as necessary.
        /// </summary>
        /// <param name="dataGatherer"></param>
        /// <param name="databaseInteractors"></param>
        public override void PerformOperationBasedOnStreamData(StreamPacketInfo dataGatherer, Tuple<IExtendedJobDatabaseInteractor, IExtendedLoadDatabaseInteractor, IQueueDatabaseInteractor> databaseInteractors)
        {
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
            var rawData = dataGatherer.Bytes;
            var stream = dataGatherer.CurrentStream;
            // An empty packet has no last byte to carry the intent, so it is logged and dropped
            // without a reply and without closing the stream.
            if (rawData.Count == 0)
            {
                LogService.Error(SystemMessage.Format("Got an invalid (Zero length) Data Stream from the Master."));
                return;
            }
            Exception ex;
            // Every branch needs a readable node configuration first, including the ones that
            // later overwrite slaveInfo. When it cannot be read, the stream is closed and nothing
            // is answered.
            if (!_slaveNodeDatabase.TryGetSlaveNodeConfigInfo(out var slaveInfo, out ex))
            {
                LogService.Error("Error getting execution node info. {0}", Diagnostics.FullExceptionTrace(ex));
                stream.Close();
                return;
            }

            // The message intent travels as the final byte of the packet, and each case parses the
            // payload into the type that intent carries. For example, a packet ending in the
            // SubmitJobToSlave byte is parsed as a credentialed JobEntry.
            switch (rawData.Last())
            {
                case (byte) MessageIntent.SubmitJobToSlave:
                    var secureJob = rawData.ConstructObjectFromRawData<CredentialEntityInfo<JobEntry>>();
                    // Credentials arrive encrypted for transport, with the AES key sent alongside
                    // the packet, and are re-encrypted for this machine before anything runs. A
                    // failure is answered with failed_to_decrypt_data and no job is recorded or
                    // reserved.
                    if (!secureJob.Credentials.TryChangeEncryptionFromTransportToLocalMachine(
                        dataGatherer.CryptographicStoreName, dataGatherer.EncryptedAesKeyBytes, _userLevelEncryptionAvailable))
                    {
                        stream.ReturnMessageToStreamCallingCommand("failed_to_decrypt_data", (byte) MessageIntent.SubmittedJobFromSlave);
                        return;
                    }
                    // Runs synchronously. The submission acknowledgement goes out early inside
                    // this call, but the call returns only after the job has finished, been
                    // cancelled or failed to start.
                    SubmitAndMonitorJob(secureJob, stream, databaseInteractors.Item1, databaseInteractors.Item2, slaveInfo);
                    break;
                case (byte) MessageIntent.KillJobToSlave:
                    var signalKillJob = rawData.ConstructObjectFromRawData<CredentialEntityInfo<ProcessRequest>>();
                    if (!signalKillJob.Credentials.TryChangeEncryptionFromTransportToLocalMachine(
                        dataGatherer.CryptographicStoreName, dataGatherer.EncryptedAesKeyBytes, _userLevelEncryptionAvailable))
                    {
                        // The kill reply carries a readable message as its payload and
                        // failed_to_decrypt_data as its result code.
                        stream.ReturnMessageToStreamCallingCommand(new ConvertibleString("Credentials could not be decrypted."), (byte) MessageIntent.KilledJobFromSlave, "failed_to_decrypt_data");
                        return;
                    }
                    // SignalKillJob sets ex on every false return, so the failure branch always
                    // has a trace to send. A success reply is the job number in invariant text,
                    // for example "42" for job 42, with result success. The job database is saved
                    // after the reply in both cases.
                    var killSucceeded = SignalKillJob(signalKillJob, databaseInteractors.Item1, slaveInfo, out ex);
                    var killResponse = killSucceeded ? "success" : "remote_operation_failed";
                    var killReturn = killSucceeded
                        ? new ConvertibleString(signalKillJob.InternalObject.JobNumber.ToString(CultureInfo.InvariantCulture))
                        : new ConvertibleString(ex.ToFullStackTrace());
                    stream.ReturnMessageToStreamCallingCommand(killReturn, (byte) MessageIntent.KilledJobFromSlave, killResponse);
                    databaseInteractors.Item1.Save();
                    break;
                case (byte)MessageIntent.SubmitResourceRequestToSlave:
                    // Resource requests carry a bare JobEntry with no credentials, because nothing
                    // is started; only a reservation is made and recorded.
                    var jobLoad = rawData.ConstructObjectFromRawData<JobEntry>();
                    TryLoadRequestedResources(stream, jobLoad, databaseInteractors.Item1, databaseInteractors.Item2);
                    break;
                case (byte)MessageIntent.SubmitResourceUnloadToSlave:
                    var jobUnload = rawData.ConstructObjectFromRawData<JobEntry>();
                    TryUnLoadRequestedJob(stream, jobUnload, databaseInteractors.Item1, databaseInteractors.Item2);
                    break;
                case (byte) MessageIntent.SetSlaveInfoToSlave:
                    // Replaces the local configuration with the master's copy and stores it. The
                    // reply always carries this host's name, with no_response as the result code
                    // when storing worked and remote_operation_failed when it did not.
                    slaveInfo = rawData.ConstructObjectFromRawData<SlaveNodeConfigInfo>();
                    var trySetInfo = _slaveNodeDatabase.TrySetSlaveNodeConfigInfo(slaveInfo, out ex);
                    stream.ReturnMessageToStreamCallingCommand(new ConvertibleString(Core.Utilities.GetHostName()),
                        (byte) MessageIntent.SetSlaveInfoFromSlave, trySetInfo ? "no_response" : "remote_operation_failed");
                    break;
                case (byte) MessageIntent.GetSlaveInfoToSlave:
                    // The payload is parsed as a ConvertibleString and discarded. The stored
                    // configuration is re-read, so the reply reflects what is stored at this
                    // moment, marked no_response on success.
                    rawData.ConstructObjectFromRawData<ConvertibleString>();
                    var tryGet = _slaveNodeDatabase.TryGetSlaveNodeConfigInfo(out slaveInfo, out ex);
                    stream.ReturnMessageToStreamCallingCommand(slaveInfo, (byte) MessageIntent.GetSlaveInfoFromSlave,
                        tryGet ? "no_response" : "remote_operation_failed");
                    break;
                case (byte) MessageIntent.LaunchSecondaryProcessToSlave:
                    // Adds a process to a job this node already holds;
                    // SubmitSecondaryProcessWithJob does the work after the credentials are
                    // re-encrypted.
                    var secureLaunch = rawData.ConstructObjectFromRawData<CredentialEntityInfo<ProcessRequest>>();
                    if (!secureLaunch.Credentials.TryChangeEncryptionFromTransportToLocalMachine(
                        dataGatherer.CryptographicStoreName, dataGatherer.EncryptedAesKeyBytes, _userLevelEncryptionAvailable))
                    {
                        stream.ReturnMessageToStreamCallingCommand("failed_to_decrypt_data", (byte)MessageIntent.LaunchSecondaryProcessFromSlave);
                        return;
                    }
                    SubmitSecondaryProcessWithJob(secureLaunch, stream, databaseInteractors.Item1, slaveInfo);
                    break;
                default:
                    // Unknown intents get no reply: the packet is logged as a whole, decoded as
                    // UTF-8 text, next to the error line.
                    var message = SystemMessage.Format("Got an invalid Data Stream from the Master.");
                    LogService.Error(message);
                    LogService.Error(Encoding.UTF8.GetString(rawData.ToArray()));
                    break;
            }
        }

        /// <summary>
        /// Marks the job as unloaded and frees the resources it held on this machine
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="processInfo"></param>
        /// <param name="jobDatabase"></param>
        /// <param name="loadDatabase"></param>
        private static void TryUnLoadRequestedJob(Stream stream, IProcessInfo processInfo, IExtendedJobDatabaseInteractor jobDatabase,
            IExtendedLoadDatabaseInteractor loadDatabase)
        {
            // There are three outcomes, each sent with intent SubmittedResourceUnloadFromSlave. A
            // job not yet in History is moved there, its reservation on this machine is released
            // and success is sent with the job number. A job already in History gets
            // operation_already_completed and nothing is released twice. A failed status update or
            // a missing job gets remote_operation_failed. Because of the &&, the status update is
            // attempted only when the job is not already History.
            if (jobDatabase.TryGetJobByNumber(processInfo.JobNumber, out var job))
            {
                // The job's own ErrorMessage is passed along, so moving it to History keeps the
                // recorded error text.
                if (job.Status != JobStatus.History && jobDatabase.TryUpdateJobStatus(processInfo.JobNumber, JobStatus.History, job.ErrorMessage))
                {
                    // The load is released only after the status change succeeded, so a job that
                    // could not be marked History keeps its reservation.
                    RemoveLoadFromDatabase(loadDatabase, job);
                    stream.ReturnMessageToStreamCallingCommand((ConvertibleString)processInfo.JobNumber.ToString(CultureInfo.InvariantCulture),
                        (byte)MessageIntent.SubmittedResourceUnloadFromSlave, "success");
                    return;
                }
                if (job.Status == JobStatus.History)
                {
                    var alreadyUnloadedMessage = SystemMessage.Format("Attempting to Unload a job that was already unloaded. Job {0}: Status {1}",
                        processInfo.JobNumber, job.Status);
                    LogService.Warn(alreadyUnloadedMessage);
                    stream.ReturnMessageToStreamCallingCommand(new ConvertibleString(alreadyUnloadedMessage), (byte)MessageIntent.SubmittedResourceUnloadFromSlave,
                        "operation_already_completed");
                    return;
                }
                var statusFailedMessage = SystemMessage.Format("Attempting to Unload a job that failed to update its status to history. Job {0}: Status {1}",
                    processInfo.JobNumber, job.Status);
                LogService.Error(statusFailedMessage);
                stream.ReturnMessageToStreamCallingCommand(new ConvertibleString(statusFailedMessage), (byte)MessageIntent.SubmittedResourceUnloadFromSlave,
                    "remote_operation_failed");
                return;
            }
            var missingJobMessage = SystemMessage.Format("Attempting to Unload a job that failed to be retrieved. Job {0}", processInfo.JobNumber);
            LogService.Error(missingJobMessage);
            stream.ReturnMessageToStreamCallingCommand(new ConvertibleString(missingJobMessage), (byte)MessageIntent.SubmittedResourceUnloadFromSlave,
                "remote_operation_failed");
        }

        /// <summary>
        /// Reserves the resources of the job on this machine and records the job as loaded
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="job"></param>
        /// <param name="jobDatabase"></param>
        /// <param name="loadDatabase"></param>
        private static void TryLoadRequestedResources(Stream stream, JobEntry job, IExtendedJobDatabaseInteractor jobDatabase, ILoadDatabaseInteractor loadDatabase)
        {
            // The reservation comes first. If the load database refuses the resources,
            // host_too_busy is sent and no job record is created.
            if (!TryToAddJobToLoadDatabaseAndCommunicateOnFailure(stream, MessageIntent.SubmittedResourceRequestFromSlave, loadDatabase, job))
            {
                return;
            }
            // The load-only record gets placeholder credentials: a fixed marker string, the job's
            // user name, an empty encrypted password and MachineScope.NotApplicable, because no
            // process is launched for it.
            var loadedJob = new CredentialEntityInfo<JobEntry>(new PasswordEntry("NotUsed", job.UserName, new byte[0], MachineScope.NotApplicable), job);
            // Recorded as ResourcesHeld rather than Submitted; the reply is the job number.
            AddJobToSlaveDatabaseAndCommunicate(stream, MessageIntent.SubmittedResourceRequestFromSlave, JobStatus.ResourcesHeld, loadedJob, jobDatabase);
        }

        private static void RemoveLoadFromDatabase(IExtendedLoadDatabaseInteractor loadDatabase, IJobEntry job)
        {
            // Only the AssignedResources entries whose key names this machine are released, the
            // same filter used when reserving. A job spread over hosts A and B therefore frees
            // only B's share when handled on B.
            loadDatabase.RemoveClusterJobLoad(job.AssignedResources.Where(x => Core.Utilities.SameAsThisMachine(x.Key)));
        }

        private static bool TryToAddJobToLoadDatabaseAndCommunicateOnFailure(Stream stream, MessageIntent intentOnFailure, ILoadDatabaseInteractor loadDatabase,
            IJobEntry job)
        {
            // AddClusterJobLoad decides whether this machine can take the job's local share. A
            // false result is answered with host_too_busy under the caller's intent, and the
            // caller must stop there.
            if (!loadDatabase.AddClusterJobLoad(job.AssignedResources.Where(x => Core.Utilities.SameAsThisMachine(x.Key))))
            {
                stream.ReturnMessageToStreamCallingCommand("host_too_busy", (byte)intentOnFailure);
                return false;
            }
            return true;
        }

        private static void AddJobToSlaveDatabaseAndCommunicate(Stream stream, MessageIntent intentForReturn, JobStatus localJobStatus,
            CredentialEntityInfo<JobEntry> secureJob, IExtendedJobDatabaseInteractor jobDatabase)
        {
            // The status and a fresh unsignalled stop event are set before the record is stored.
            // SignalKillJob later sets that event; when a record has none, it logs a warning
            // instead.
            secureJob.InternalObject.Status = localJobStatus;
            secureJob.InternalObject.JobStopEvent = new ManualResetEvent(false);
            jobDatabase.AddJobToSlaveDatabase(secureJob);
            // The acknowledgement is the job number in invariant text, sent before any process is
            // started.
            stream.ReturnMessageToStreamCallingCommand(secureJob.InternalObject.JobNumber.ToString(CultureInfo.InvariantCulture), (byte)intentForReturn);
        }

        /// <summary>
        /// Tries to cancel the process on the machine if it is running with the requested jobId
        /// </summary>
        /// <param name="secureProcessRequest"></param>
        /// <param name="jobDatabase"></param>
        /// <param name="slaveInfo"></param>
        /// <param name="returnEx"></param>
        /// <returns></returns>
        private static bool SignalKillJob(CredentialEntityInfo<ProcessRequest> secureProcessRequest, IExtendedJobDatabaseInteractor jobDatabase,
            SlaveNodeConfigInfo slaveInfo, out Exception returnEx)
        {
            // Returns true when the requested machine had no tracked processes, or when the kill
            // tree command ran and was not itself killed. On every false return, returnEx explains
            // why; on success it is null.
            returnEx = null;
            bool returnValue = false;
            var request = secureProcessRequest.InternalObject;
            var credentials = secureProcessRequest.Credentials;

            // Holding the job's lock keeps the kill from interleaving with a launch for the same
            // job. Launches check the stop event and record their process id under this same lock.
            lock (GetLockObjectForJobId(request.JobNumber))
            {
                // The status is switched to Cancelled before any process is touched. Code that
                // reads the database status, such as UpdateLoadAndJobStatus, therefore treats the
                // job as cancelled even if the kill command fails. A missing job or a refused
                // status update goes to the else branch.
                if (jobDatabase.TryGetJobByNumber(request.JobNumber, out var job)
                    && jobDatabase.TryUpdateJobStatus(request.JobNumber, JobStatus.Cancelled, null))
                {
                    try
                    {
                        var hostProcessIDsToBeCanceled = job.JobProcessIds;
                        // Process ids are grouped per machine, and only the group whose key equals
                        // the request's MachineName is killed. The ids are stored as strings and
                        // go through int.Parse, so a non-numeric entry throws into the catch
                        // below.
                        var selectedProcessIdsForm =
                            hostProcessIDsToBeCanceled.FirstOrDefault(x => x.Key == request.MachineName);
                        if (selectedProcessIdsForm != null && !selectedProcessIdsForm.Equals(null))
                        {
                            // The handle given to the kill runner wraps a new event that nothing
                            // here sets, so the kill command itself is never cancelled. The event
                            // is disposed once the kill has finished.
                            using (var handle = new ManualResetEvent(false))
                            {
                                var jobStopAndKillHandle = new JobKillHandle(handle);
                                var processIdsAsList = selectedProcessIdsForm.Data.ListData.Select(int.Parse);
                                AddProcessRequiredEnvironmentVariables(request, slaveInfo, new Dictionary<string, string>());
                                // Environment entries are added, and the working directory and
                                // _kill-suffixed output and error names are taken from the job
                                // when the request has none. The kill command's output then lands
                                // beside the job's own files.
                                SetProcessWorkdirAndFileNamesBasedOnJob(request, job, "_kill");
                                // Item1 of the returned pair is the executable and Item2 is its
                                // argument list, built from the parsed process ids.
                                var killCommandExe = ProcessUtilities.GetKillTreeCommandAndArguments(processIdsAsList);

                                LogService.Info("Killing process using {0} {1} in {2}", killCommandExe.Item1,
                                    killCommandExe.Item2.ToString("\"{0}\""),
                                    request.WorkingDirectory);
                                // The kill runs one of three ways, matching how jobs are launched.
                                // It runs directly when the requesting user, the platform user
                                // name and the service identity all match. Otherwise it runs as a
                                // user process on Mono, or as a token-based process on Windows.
                                // The Mono call passes false to skip the separate logon test. The
                                // Windows call passes false so the plain argument format is used.
                                if (credentials.UserNameAsLaunched == credentials.GetUserNameForThisPlatform()
                                    && credentials.UserNameAsLaunched == IdentityHelper.CurrentIdentity)
                                {
                                    var operationRunner = DefaultExternalOperationRunnerFactory.DefaultInstance
                                        .CreateExternalOperationRunner(ExternalOperationType.Process);
                                    var application = killCommandExe.Item1;
                                    var arguments = killCommandExe.Item2.ToString("\"{0}\"");
                                    // The operation name is Job_Kill followed by a colon and the
                                    // job number, for example Job_Kill:42.
                                    var operationData = new ExternalCommandData($"{"Job_Kill"}:{job.JobNumber}", application, arguments);
                                    var callback = new ProcessCallback(request.OutputFile, request.ErrorFile);
                                    // Runs with the job's environment and writes to the request's
                                    // output and error files.
                                    var killProcess = operationRunner.Run(jobStopAndKillHandle, operationData, request.WorkingDirectory,
                                        job.Environment.ToDictionary(), callback);
                                    var results = killProcess.WaitForFinish();
                                    // When the kill fails only because a target is already gone,
                                    // its stderr contains the text No such process. That result is
                                    // rewritten as a started, unkilled, successful run, so the job
                                    // can still be cleaned up.
                                    if (results.Failed && ((IExternalCommandResults) results).Stderr.Any(errors=> errors.Contains("No such process")))
                                    {
                                        // If the process ids are no more running we are fine and can ignore the error
                                        results = new DummyExternalOperationResults(results)
                                        {
                                            Failed = false, // It is fine if the process is not running anymore and was not killed.  It is not a failure, we just need to clean the database
                                            WasStarted = true,
                                            WasKilled = false
                                        };
                                    }
                                    // Here WasKilled means the kill command itself was stopped,
                                    // which also counts as failure.
                                    returnValue = !results.Failed && !results.WasKilled;
                                }
                                else if (PlatformHelper.IsOnMono)
                                {
                                    // With checkLogon false, TryLoginAndStartLinuxProcess skips
                                    // its LoginUser test and goes straight to starting the process
                                    // as the user.
                                    if (TryLoginAndStartLinuxProcess(request, credentials, killCommandExe.Item1, killCommandExe.Item2, false,
                                        out var commandExpectProcessLaunch, out var processResults))
                                    {
                                        // The result is copied into a settable
                                        // DummyExternalOperationResults so the wait helper can set
                                        // WasKilled or Failed from the exit code.
                                        var processResultsDummy = new DummyExternalOperationResults(processResults);
                                        WaitForProcessToFinishOrBeCancelled(job, request, commandExpectProcessLaunch.Process, jobStopAndKillHandle,
                                            processResultsDummy);
                                        returnValue = !processResultsDummy.Failed && !processResultsDummy.WasKilled;
                                    }
                                }
                                else if (TryLoginAndStartWindowsProcess(request, credentials, killCommandExe, false,
                                    out var commandLineCommand, out var processResultsTwo))
                                {
                                    var processResultsTwoDummy = new DummyExternalOperationResults(processResultsTwo);
                                    WaitForProcessToFinishOrBeCancelled(job, request, commandLineCommand.Process, jobStopAndKillHandle, processResultsTwoDummy);
                                    returnValue = !processResultsTwoDummy.Failed && !processResultsTwoDummy.WasKilled;
                                }
                            }
                        }
                        else
                        {
                            // No recorded ids for that machine means nothing tracked is running
                            // there. The job is already marked Cancelled, so this counts as
                            // success.
                            LogService.Debug("No tracked processes on {0} to be canceled.", Core.Utilities.GetHostName());
                            returnValue = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception, such as a bad process id or a launcher error, returns
                        // false at once, and the finally block still signals the stop event.
                        var message = SystemMessage.Format("Process runner for the kill command generated an error: {0}", e.ToFullStackTrace());
                        LogService.Error(message);
                        returnEx = e;
                        return false;
                    }
                    finally
                    {
                        // Setting the job's stop event is how launch code learns of the cancel,
                        // through JobKillHandle and JobStopEvent.WaitOne(0). It runs whether or
                        // not the kill command worked.
                        if (job.JobStopEvent != null)
                        {
                            job.JobStopEvent.Set();
                        }
                        else
                        {
                            LogService.Warn("The job {0} was run with a previous service, and thus can only be killed via the command.", request.JobNumber);
                        }
                    }
                }
                else
                {
                    var message = SystemMessage.Format("Couldn't locate job Number: " + request.JobNumber + " in Execution node Job Database.");
                    LogService.Error(message);
                    returnEx = new Exception(message);
                    return false;
                }
            }

            // Reached only when the job was found and no exception was thrown. returnValue then
            // chooses between the success log and a warning whose exception points at the node log
            // and the _kill files.
            if (returnValue)
            {
                LogService.Info("Successfully stopped job number: " + request.JobNumber);
                returnEx = null;
            }
            else
            {
                var message = SystemMessage.Format("Kill process returned unsuccessful for job number: {0} on machine {1}.  See the node log file and _kill file in the working directory for more information.",
                    request.JobNumber, request.MachineName);
                LogService.Warn("Kill process returned an error for job number: " + request.JobNumber);
                returnEx = new Exception(message);
            }
            return returnValue;
        }

        /// <summary>
        /// The dictionary itself is locked, so two threads asking for the same job number always
        /// get one shared object. For example, a kill and an arclaunch for job 42 arriving together
        /// both lock the single object stored under 42.
        /// </summary>
        private static object GetLockObjectForJobId(int jobNumber)
        {
            lock (ProcessLaunchAndCancelLocks)
            {
                if (!ProcessLaunchAndCancelLocks.ContainsKey(jobNumber))
                {
                    ProcessLaunchAndCancelLocks[jobNumber] = new object();
                }
                return ProcessLaunchAndCancelLocks[jobNumber];
            }
        }

        /// <summary>
        /// Submits an arclaunch request for an already-assigned job
        /// </summary>
        /// <param name="secureLaunch"></param>
        /// <param name="stream"></param>
        /// <param name="jobDatabase"></param>
        private static void SubmitSecondaryProcessWithJob(CredentialEntityInfo<ProcessRequest> secureLaunch, Stream stream, 
            IExtendedJobDatabaseInteractor jobDatabase, SlaveNodeConfigInfo slaveInfo)
        {
            var request = secureLaunch.InternalObject;
            var credentials = secureLaunch.Credentials;
            // -1 stands for no process started. The finally block passes whatever value is current
            // to RemoveProcessIdFromJob.
            var processId = -1;
            try
            {
                // Reading GetPasswordIndex serves only as a probe. It throws
                // InvalidCredentialException when the credentials do not suit this platform, and
                // that is answered with improper_password_platform and the exception text.
                var index = credentials.GetPasswordIndex;
            }
            catch (InvalidCredentialException e)
            {
                stream.ReturnMessageToStreamCallingCommand((ConvertibleString)e.Message, (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "improper_password_platform");
                return;
            }

            // Only jobs already recorded on this node can host an extra process; any other job
            // number is answered with requested_operation_missing_job.
            if (!jobDatabase.TryGetJobByNumber(request.JobNumber, out var job))
            {
                stream.ReturnMessageToStreamCallingCommand((ConvertibleString) "Arcluanch can only be used to launch processes on machines which were assigned through ARC_NODES", (byte)MessageIntent.LaunchSecondaryProcessFromSlave,
                    "requested_operation_missing_job");
                return;
            }
            
            try
            {
                request.ErrorMessage = string.Empty;
                // Default output and error names get a suffix of _arclaunch_, the target machine
                // name, an underscore and the sub-job id. For example, machine nodeB and sub-job 3
                // give _arclaunch_nodeB_3, so separate launches in one job write separate files.
                SetProcessWorkdirAndFileNamesBasedOnJob(request, job, "_arclaunch_" + request.MachineName+"_"+request.SubJobId);
                AddProcessRequiredEnvironmentVariables(request, slaveInfo, new Dictionary<string, string>());
                var commandArgumentsWithApplicationRooted = RootApplicationIfNotRooted(request);
                // Built from the job's own stop event, so killing the whole job also stops this
                // extra process.
                var jobKillHandle = new JobKillHandle(job.JobStopEvent);
                var stdOutAndErrorPaths = RootStdOutputAndErrorPaths(request);
                if (PlatformHelper.IsOnMono)
                {
                    DummyExternalOperationResults processResults = new DummyExternalOperationResults();
                    CommandExpectProcess commandExpectProcessLaunch;
                    lock (GetLockObjectForJobId(request.JobNumber))
                    {
                        // An already set stop event means the job was cancelled. Checking it under
                        // the per-job lock, which SignalKillJob also holds, refuses a launch into
                        // a cancelled job.
                        if (job.JobStopEvent.WaitOne(0))
                        {
                            stream.ReturnMessageToStreamCallingCommand((ConvertibleString) "Failed trying use arc launch on an already canceled job",
                                (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "requested_operation_on_cancelled_job");
                            return;
                        }

                        if (!TryLoginAndStartLinuxProcess(request, credentials, commandArgumentsWithApplicationRooted.Item1, commandArgumentsWithApplicationRooted.Item2,
                            true, out commandExpectProcessLaunch, out var processResultsTemp))
                        {
                            stream.ReturnMessageToStreamCallingCommand((ConvertibleString)request.ErrorMessage, (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "remote_operation_failed");
                            return;
                        }
                        processResults = new DummyExternalOperationResults(processResultsTemp);
                        processId = commandExpectProcessLaunch.Process.Id;
                        jobDatabase.AddProcessIdToJob(job.JobNumber, request.MachineName, processId);
                        // The success reply is the process id and the machine name joined by a
                        // fixed separator. It is sent while the lock is still held and before the
                        // wait starts.
                        stream.ReturnMessageToStreamCallingCommand((ConvertibleString)(processId.ToString(CultureInfo.InvariantCulture) + "/\\/\\/" + request.MachineName), (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "success");
                    }

                    // Waiting and copying output happen outside the lock, so a kill can take it in
                    // the meantime. On Mono the cached output is written to files once, after the
                    // process ends.
                    var stdOutAndErrorUserPaths = GetServiceUserPathsBasedOnVisibility(stdOutAndErrorPaths, request);
                    WaitForProcessToFinishOrBeCancelled(job, request, commandExpectProcessLaunch.Process, jobKillHandle, processResults);
                    TryWriteStandardOutputAndErrorToAFile(commandExpectProcessLaunch, stdOutAndErrorUserPaths, request);
                }
                else
                {
                    var processResults = new DummyExternalOperationResults();
                    CommandLineCommand commandLineCommand;
                    lock (GetLockObjectForJobId(request.JobNumber))
                    {
                        if (job.JobStopEvent.WaitOne(0))
                        {
                            // Same refusal as in the Mono branch, sent through the overload that
                            // takes only the result text and intent.
                            stream.ReturnMessageToStreamCallingCommand("requested_operation_on_cancelled_job", (byte)MessageIntent.LaunchSecondaryProcessFromSlave);
                            return;
                        }

                        if (!TryLoginAndStartWindowsProcess(request, credentials, commandArgumentsWithApplicationRooted, true,
                            out commandLineCommand, out var processResultsTemp))
                        {
                            stream.ReturnMessageToStreamCallingCommand((ConvertibleString)request.ErrorMessage, (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "remote_operation_failed");
                            return;
                        }
                        processResults = new DummyExternalOperationResults(processResultsTemp);
                        processId = commandLineCommand.Process.Id;
                        jobDatabase.AddProcessIdToJob(job.JobNumber, request.MachineName, processId);
                        stream.ReturnMessageToStreamCallingCommand((ConvertibleString)(processId.ToString(CultureInfo.InvariantCulture) + "/\\/\\/" + request.MachineName), (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "success");
                    }

                    // The Windows wait writes output to files on every poll as well as after exit.
                    WaitForProcessToFinishOrBeCancelled(job, commandLineCommand, stdOutAndErrorPaths, request, jobKillHandle, processResults);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while preparing, starting or waiting is reported with its
                // full trace under remote_operation_failed.
                request.ErrorMessage = Diagnostics.FullExceptionTrace(ex);
                stream.ReturnMessageToStreamCallingCommand((ConvertibleString)request.ErrorMessage, (byte)MessageIntent.LaunchSecondaryProcessFromSlave, "remote_operation_failed");
            }
            finally
            {
                // Removes this machine's entry for the current process id from the job record,
                // whether the process completed, was killed or never started.
                jobDatabase.RemoveProcessIdFromJob(job.JobNumber, request.MachineName, processId);
            }
        }

        private static void WaitForProcessToFinishOrBeCancelled(IJobEntry job, CommandLineCommand command,
            Tuple<string, string> stdOutAndErrorPaths, ILaunchProcess processRequest, JobKillHandle stopHandle, DummyExternalOperationResults results)
        {
            // Worked out once before the loop, so every periodic write goes to the same paths,
            // redirected or original.
            var stdOutAndErrorUserPaths = GetServiceUserPathsBasedOnVisibility(stdOutAndErrorPaths, job);
            // Polls every 500 ms. Each tick writes the output collected so far to files, and a
            // cancel request kills the process and marks WasKilled.
            while (!command.Process.WaitForExit(500))
            {
                TryWriteStandardOutputAndErrorToAFile(command, stdOutAndErrorUserPaths, processRequest);
                if (stopHandle.CancelRequested)
                {
                    command.Process.Kill();
                    results.WasKilled = true;
                    break;
                }
            }
            TryWriteStandardOutputAndErrorToAFile(command, stdOutAndErrorUserPaths, processRequest);
            // After exit, a zero exit code leaves the flags as they are. A non-zero code counts as
            // killed rather than failed when a cancel was requested or the in-memory job status is
            // already Cancelled. For example, exit 137 after a kill gives WasKilled, while exit 2
            // with no cancel gives Failed.
            if (command.Process.ExitCode != 0)
            {
                if (stopHandle.CancelRequested || job.Status == JobStatus.Cancelled)
                {
                    results.WasKilled = true;
                    return;
                }
                results.Failed = true;
            }
        }

        /// <summary>
        /// If the process has no working directory or output/error file names, this takes them from the associated job, appending the given text to the file names
        /// </summary>
        /// <param name="process"></param>
        /// <param name="associatedJob"></param>
        /// <param name="textToAppend"></param>
        private static void SetProcessWorkdirAndFileNamesBasedOnJob(ProcessRequest process, IJobEntry associatedJob, string textToAppend)
        {
            // Each field is filled on its own, so a request that sets only its working directory
            // still gets the job's suffixed output and error names. Non-blank values are kept as
            // given.
            if (string.IsNullOrWhiteSpace(process.WorkingDirectory))
            {
                process.WorkingDirectory = associatedJob.WorkingDirectory;
            }
            if (string.IsNullOrWhiteSpace(process.OutputFile))
            {
                process.OutputFile = Core.Utilities.AppendTextToFileName(associatedJob.OutputFile, textToAppend);
            }
            if (string.IsNullOrWhiteSpace(process.ErrorFile))
            {
                process.ErrorFile = Core.Utilities.AppendTextToFileName(associatedJob.ErrorFile, textToAppend);
            }
        }

        /// <summary>
        /// Executes the response operation to the node.  Adds a JobRunner (and related meta data) to local database, and fires an Jobrunner, which will run the job as necessary
        /// </summary>
        /// <param name="secureJob"></param>
        /// <param name="stream"></param>
        /// <param name="jobDatabase"></param>
        /// <param name="loadDatabase"></param>
        private static void SubmitAndMonitorJob(CredentialEntityInfo<JobEntry> secureJob, Stream stream, 
            IExtendedJobDatabaseInteractor jobDatabase, IExtendedLoadDatabaseInteractor loadDatabase, SlaveNodeConfigInfo slaveNodeConfig)
        {
            var submittedJob = secureJob.InternalObject;
            var credentials = secureJob.Credentials;

            try
            {
                // Same probe as in SubmitSecondaryProcessWithJob. Credentials unfit for this
                // platform are answered with improper_password_platform before any resources are
                // reserved.
                var index = credentials.GetPasswordIndex;
            }
            catch (InvalidCredentialException e)
            {
                stream.ReturnMessageToStreamCallingCommand("improper_password_platform", (byte)MessageIntent.SubmittedJobFromSlave);
                return;
            }
            // Order matters here. Resources are reserved before the record is added and
            // acknowledged, so a busy host never acknowledges. After the acknowledgement, the
            // finally block releases the reservation and sends a final status whatever happens.
            if (!TryToAddJobToLoadDatabaseAndCommunicateOnFailure(stream, MessageIntent.SubmittedJobFromSlave, loadDatabase, submittedJob))
            {
                return;
            }
            AddJobToSlaveDatabaseAndCommunicate(stream, MessageIntent.SubmittedJobFromSlave, JobStatus.Submitted, secureJob, jobDatabase);

            IExternalOperationResults results = null;
            JobKillHandle jobKillHandleToSave = null;
            try
            {
                // Wraps the stop event that AddJobToSlaveDatabaseAndCommunicate just created and
                // that SignalKillJob sets.
                jobKillHandleToSave = new JobKillHandle(submittedJob.JobStopEvent);
                submittedJob.ErrorMessage = string.Empty;
                // Adds ARC_MASTER_MACHINE and the Python home handling to the job's environment
                // before launch.
                AddProcessRequiredEnvironmentVariables(submittedJob, slaveNodeConfig, new Dictionary<string, string>());
                // A relative command is resolved against the working directory, for example run.sh
                // in /work becomes /work/run.sh.
                var commandArgumentsWithApplicationRooted = RootApplicationIfNotRooted(submittedJob);
                if (PlatformHelper.IsOnMono)
                {
                    results = RunLinuxProcessAndWait(jobDatabase, submittedJob, commandArgumentsWithApplicationRooted,
                        credentials, jobKillHandleToSave, slaveNodeConfig);
                }
                else
                {
                    results = RunWindowsProcessAndWait(jobDatabase, submittedJob, commandArgumentsWithApplicationRooted,
                        credentials, jobKillHandleToSave, slaveNodeConfig);
                }
            }
            catch (Exception ex)
            {
                // When starting or waiting throws, the job is marked CouldntStart with the full
                // trace. results stays null, so UpdateLoadAndJobStatus also settles on
                // CouldntStart unless the database already holds Cancelled.
                submittedJob.Status = JobStatus.CouldntStart;
                submittedJob.ErrorMessage = Diagnostics.FullExceptionTrace(ex);
            }
            finally
            {
                // Runs on every path after the acknowledgement: release the reservation, settle
                // the status, push it as final with retries, and save the load database. The push
                // can block for about two minutes when the master does not confirm it.
                UpdateLoadAndJobStatus(loadDatabase, jobDatabase, submittedJob, results, jobKillHandleToSave);

                PushStatusToMaster(submittedJob, slaveNodeConfig, true, jobDatabase); 
                loadDatabase.Save();
            }
        }

        /// <summary>
        /// Abbreviated method to remove job from database, and then update the job and load statuses to handle the standard job lifetime status updates.
        /// </summary>
        /// <param name="loadDatabase"></param>
        /// <param name="jobDatabase"></param>
        /// <param name="job"></param>
        /// <param name="opeResults"></param>
        /// <param name="handle"></param>
        private static void UpdateLoadAndJobStatus(IExtendedLoadDatabaseInteractor loadDatabase, IExtendedJobDatabaseInteractor jobDatabase, IJobEntry job,
            IExternalOperationResults opeResults, JobKillHandle handle)
        {
            // The reservation is released first, whatever the outcome.
            RemoveLoadFromDatabase(loadDatabase, job);

            // A Cancelled status in the database wins over the process results, because
            // SignalKillJob writes it before killing. The stored message is then Cancelled.
            if (jobDatabase.TryGetJobStatus(job.JobNumber, out var status) && status == JobStatus.Cancelled)
            {
                job.Status = JobStatus.Cancelled;
                jobDatabase.TryUpdateJobStatus(job.JobNumber, job.Status, "Cancelled");
                return;
            }
            // Otherwise the first matching rule sets the status. Missing results, or a run that
            // never started, give CouldntStart. A killed run gives Cancelled. A failed run gives
            // Failed, with error and output file text added. Anything else gives Finished.
            if (opeResults == null)
            {
                job.Status = JobStatus.CouldntStart;
            }
            else if (!opeResults.WasStarted)
            {
                job.Status = JobStatus.CouldntStart;
            }
            else if (opeResults.WasKilled)
            {
                job.Status = JobStatus.Cancelled;
            }
            else if (opeResults.Failed)
            {
                job.Status = JobStatus.Failed;
                TryGetErrorOutputAndAddToJobErrors(job);
            }
            else
            {
                job.Status = JobStatus.Finished;
            }
            // The job's ErrorMessage is stored, except that a cancelled job gets the text
            // Cancelled.
            jobDatabase.TryUpdateJobStatus(job.JobNumber, job.Status, job.Status == JobStatus.Cancelled ? "Cancelled" : job.ErrorMessage);
        }

        /// <summary>
        /// Run and monitor the job process, updating the job status as it happens.  
        /// </summary>
        /// <param name="jobDatabase"></param>
        /// <param name="job"></param>
        /// <param name="applicationAndArguments"></param>
        /// <param name="credentials"></param>
        /// <param name="stopHandle"></param>
        /// <param name="slaveNodeConfig"></param>
        /// <returns></returns>
        private static IExternalOperationResults RunWindowsProcessAndWait(IExtendedJobDatabaseInteractor jobDatabase, JobEntry job, Tuple<string, ConvertibleList> applicationAndArguments,
            PasswordEntry credentials, JobKillHandle stopHandle, SlaveNodeConfigInfo slaveNodeConfig)
        {
            // The rooted output and error paths are worked out once and used by both branches.
            var stdOutAndErrorPaths = RootStdOutputAndErrorPaths(job);
            // Under the system account the service logs the user on, starts the process with the
            // token and polls it here. Any other service identity hands the launch to the external
            // operation runner.
            if (IdentityHelper.IsCurrentIdentitySystemAccount)
            {
                LogService.Info("RunWindowsProcess Is System Account");
                var results = new DummyExternalOperationResults();
                try
                {
                    CommandLineCommand commandLineCommand;
                    lock (GetLockObjectForJobId(job.JobNumber))
                    {
                        // A cancel that arrived before launch returns a not-started result marked
                        // killed. UpdateLoadAndJobStatus reports it as Cancelled only when the
                        // database already holds Cancelled, and as CouldntStart otherwise.
                        if (stopHandle.CancelRequested)
                        {
                            return new DummyExternalOperationResults() { WasKilled = true,Failed = false,WasStarted = false};
                        }
                        if (!TryLoginAndStartWindowsProcess(job, credentials, applicationAndArguments, true,
                            out commandLineCommand, out var processResults))
                        {
                            return processResults;
                        }
                        results = new DummyExternalOperationResults(processResults);
                        // The process id is recorded under the job's MasterNode key. The Running
                        // status is written to the database and to the in-memory job before the
                        // lock is released.
                        jobDatabase.AddProcessIdToJob(job.JobNumber, job.MasterNode, commandLineCommand.Process.Id);
                        jobDatabase.TryUpdateJobStatus(job.JobNumber, JobStatus.Running, "");
                        job.Status = JobStatus.Running;
                    }
                    // A non-final push: one attempt, no retries and no move to History.
                    PushStatusToMaster(job, slaveNodeConfig, false, jobDatabase); // Push status

                    var stdOutAndErrorUserPaths = GetServiceUserPathsBasedOnVisibility(stdOutAndErrorPaths, job);
                    // Polls every second. Each tick copies output to files, and a cancel request
                    // kills the process.
                    while (!commandLineCommand.Process.WaitForExit(1000))
                    {
                        TryWriteStandardOutputAndErrorToAFile(commandLineCommand, stdOutAndErrorUserPaths, job);
                        if (stopHandle.CancelRequested)
                        {
                            commandLineCommand.Process.Kill();
                            results.WasKilled = true;
                            break;
                        }
                    }
                    TryWriteStandardOutputAndErrorToAFile(commandLineCommand, stdOutAndErrorUserPaths, job);
                    // A non-zero exit after a cancel counts as killed. Otherwise it is a failure,
                    // and the code is appended to the error text, for example Exitcode: 3 followed
                    // by a carriage return and line feed.
                    if (commandLineCommand.Process.ExitCode != 0)
                    {
                        if (stopHandle.CancelRequested)
                        {
                            results.WasKilled = true;
                        }
                        else
                        {
                            results.Failed = true;
                            job.ErrorMessage += "Exitcode: " + commandLineCommand.Process.ExitCode + "\r\n";
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions during launch or wait are appended to the job's error text and
                    // reported as a failed run. WasStarted keeps whatever value it had already.
                    var errorMessage = Diagnostics.FullExceptionTrace(e);
                    LogService.Warn(errorMessage);
                    job.ErrorMessage += errorMessage;
                    results.Failed = true;
                }
                return results;
            }
            var failMessage = string.Empty;
            var runner =
                DefaultExternalOperationRunnerFactory.DefaultInstance.CreateExternalOperationRunner(
                    ExternalOperationType.Process);
            // The runner operation name is Job followed by a colon and the job number, for example
            // Job:42. The arguments use the plain {0} pattern here rather than the quoted one of
            // the token path.
            var operationData = new ExternalCommandData($"{"Job"}:{job.JobNumber}", applicationAndArguments.Item1,
                applicationAndArguments.Item2.ToString("{0}"));
            var callback = new ProcessCallback(stdOutAndErrorPaths.Item1, stdOutAndErrorPaths.Item2);
            IExternalOperationResults asUserResults = null;
            try
            {
                LogService.Info("Starting Job with Domain: {0} from {1}", credentials.GetUserNameForThisPlatform(), IdentityHelper.CurrentIdentity);
                if (stopHandle.CancelRequested)
                {
                    return new DummyExternalOperationResults(){WasKilled = true,Failed = false,WasStarted = false};
                }
                // Once the runner has started the process, this callback records its id, marks the
                // job Running, pushes that status to the master and saves.
                Action<IExternalOperationWaitHandle> postJobSubmit = waitHandle => UpdateJobStatusRunning(jobDatabase, job, slaveNodeConfig, waitHandle);
                asUserResults = RunWindowsProcessAsUserAndWait(job, credentials, stopHandle, runner, operationData, callback, postJobSubmit);
                var errorResults = asUserResults as IExternalCommandResults;
                // The exit code is added only for a run that started, was not killed and failed,
                // so a cancellation leaves no exit code line.
                if (errorResults != null && errorResults.WasStarted && !errorResults.WasKilled && errorResults.Failed)
                {
                    job.ErrorMessage += "Exitcode: " + errorResults.ExitCode + "\r\n";
                }
            }
            catch (Win32Exception ex)
            {
                // A Win32 error that mentions a password, or mentions both locked and account, is
                // logged as a warning with only the lowercased message. Any other Win32 error
                // stores and logs the full trace as an error.
                failMessage = ex.Message.ToLowerInvariant();
                if (failMessage.Contains("password") || (failMessage.Contains("locked") && failMessage.Contains("account")))
                {
                    LogService.Warn(failMessage);
                }
                else
                {
                    failMessage = Diagnostics.FullExceptionTrace(ex);
                    LogService.Error(failMessage);
                }
            }
            catch (Exception e)
            {
                // Other exceptions go to the console rather than the log. In every case the text
                // is appended to ErrorMessage in the finally block. asUserResults stays null when
                // the launch threw, which UpdateLoadAndJobStatus reports as CouldntStart.
                failMessage = Diagnostics.FullExceptionTrace(e);
                Console.WriteLine(failMessage);
            }
            finally
            {
                job.ErrorMessage += failMessage;
            }
            return asUserResults;
        }

        /// <summary>
        /// Given an original command line process to run, check the validity of the stdOutput/Error paths of an executable from the service user
        /// </summary>
        /// <param name="stdOutAndErrorPaths"></param>
        /// <param name="job"></param>
        /// <returns></returns>
        private static Tuple<string, string> GetServiceUserPathsBasedOnVisibility(Tuple<string, string> stdOutAndErrorPaths, ILaunchProcess job)
        {
            var copiedPaths = stdOutAndErrorPaths;
            // Only the output file's directory is checked. If the service cannot check it or finds
            // it read-only, both streams move to a location the service can write: the writable
            // data directory on Windows, the user temp directory elsewhere. For example, job 42
            // then writes 42.Output and 42.Error there. Otherwise the paths come back unchanged.
            if (!PathHelper.TryCheckIsReadOnly(Path.GetDirectoryName(stdOutAndErrorPaths.Item1), out var isReadOnly) || isReadOnly)
            {
                LogService.Warn("stdOut Path {0} could not be validated from the service user {1}.",
                    Path.GetDirectoryName(stdOutAndErrorPaths.Item1), IdentityHelper.CurrentIdentity);
                string locationToWrite = null;
                if (PlatformHelper.IsOnWindows)
                {
                    locationToWrite = ApplicationConfiguration.WriteableDataDirectoryPath;
                }
                else
                {
                    locationToWrite = ApplicationConfiguration.UserTempDirectory;
                }
                LogService.Warn("Service is redirecting stdout/stderr to {0}", locationToWrite);
                copiedPaths = new Tuple<string, string>(Path.Combine(locationToWrite, job.JobNumber + ".Output"),
                    Path.Combine(locationToWrite, job.JobNumber + ".Error"));
            }
            return copiedPaths;
        }

        private static IExternalOperationResults RunWindowsProcessAsUserAndWait(JobEntry job, PasswordEntry credentials, JobKillHandle stopHandle,
            IExternalOperationRunner runner, IExternalOperationData opData, ITopLevelCommandCallbacks callback, Action<IExternalOperationWaitHandle> postJobSubmit)
        {
            IExternalOperationResults results = null;
            IExternalOperationWaitHandle waitHandle = null;
            var wasDirectToProcess = false;
            string domain, userName;
            // The platform user name is split into domain and user parts for the run-as call.
            IdentityHelper.SplitIdentity(credentials.GetUserNameForThisPlatform(), out domain, out userName);
            try
            {
                LogService.Info("AsLaunched {0}, UserName {1}, ServiceUser {2}",
                    credentials.UserNameAsLaunched,
                    credentials.GetUserNameForThisPlatform(),
                    IdentityHelper.CurrentIdentity);
                // When the requesting user, the platform user name and the service identity all
                // match, the process runs directly with no password. Otherwise the stored
                // encrypted password is decrypted and used to run as that user.
                if (credentials.UserNameAsLaunched == credentials.GetUserNameForThisPlatform() 
                    && credentials.UserNameAsLaunched == IdentityHelper.CurrentIdentity)
                {
                    waitHandle = runner.Run(stopHandle, opData, job.WorkingDirectory, 
                        job.Environment.DictionaryData.ToDictionary(x => x.Key.ToString(), x => x.Value.ToString()), callback);
                    wasDirectToProcess = true;
                }
                else
                {
                    SecureStringWrapper securePassword = null;
                    try
                    {
                        // The decrypted password exists only for the Run call and is disposed in
                        // finally, even when Run throws.
                        securePassword = EncryptionUtilities.GetPassword(credentials.GetUserNameForThisPlatform(), credentials.GetEncryptedPasswordForThisPlatform(), 
                            EncryptionUtilities.CanUseUserLevelEncryption);

                        waitHandle = runner.Run(domain, userName, securePassword, stopHandle, opData, job.WorkingDirectory, 
                            job.Environment.ToDictionary(), callback);
                    }
                    finally
                    {
                        if (securePassword != null)
                        {
                            securePassword.Dispose();
                        }
                    }
                }

                // Called right after launch and before waiting, so the Running status reaches the
                // master while the job is still going.
                postJobSubmit(waitHandle);

                results = waitHandle.WaitForFinish();
                // Copied into a settable result so a cancel can be recorded. A cancel request
                // turns the result into killed and not failed, whatever the exit code.
                results = new DummyExternalOperationResults(results);
                if (stopHandle.CancelRequested)
                {
                    LogService.Info("Job Cancelled via Handle");
                    ((DummyExternalOperationResults)results).WasKilled = true;
                    ((DummyExternalOperationResults)results).Failed = false;
                }
            }
            finally
            {
                if (waitHandle != null)
                {
                    waitHandle.Dispose();
                }
                // After a run-as launch, a wrapper script named from the job number, for example
                // arcScript42.cmd, is deleted from the working directory, or from the writable
                // data directory when no working directory is set. A failed delete only logs a
                // warning.
                if (!wasDirectToProcess)
                {
                    var fileName = Path.Combine(job.WorkingDirectory ?? ApplicationConfiguration.WriteableDataDirectoryPath, SystemMessage.Format("arcScript{0}.cmd", job.JobNumber));
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception ex)
                    {
                        LogService.Warn("Could not delete the Arc Wrapper {0} : {1}",fileName, ex.ToFullStackTrace());
                    }
                }               
            }
            return results;
        }

        private static bool TryLoginAndStartWindowsProcess(ILaunchProcess processData, PasswordEntry credentials, Tuple<string, ConvertibleList> applicationAndArguments,
            bool quoteArguments, out CommandLineCommand command, out IExternalOperationResults externalOperationResults)
        {
            // Starts out not killed and not failed. WasStarted is set only if a process object
            // exists after AsyncRun.
            var results = new DummyExternalOperationResults {WasKilled = false, Failed = false};
            var logon = LogonFactory.CreateLogonForCurrentPlatform();
            var userToken = IntPtr.Zero;
            try
            {
                // A logon failure returns false with the trace in the request's ErrorMessage and a
                // failed, not-started result. Callers hand that result back or report it as
                // remote_operation_failed.
                userToken = LogonUtilities.LoginUser(credentials, logon, ApplicationConfiguration.WriteableDataDirectoryPath,
                    processData.Environment.ToDictionary());
            }
            catch (Exception e)
            {
                results.WasStarted = false;
                results.Failed = true;
                processData.ErrorMessage = Diagnostics.FullExceptionTrace(e);
                command = null;
                externalOperationResults = results;
                return false;
            }
            LogService.Info("Running job {0} as {1} from {2}", processData.JobNumber, credentials.GetUserNameForThisPlatform(), IdentityHelper.CurrentIdentity);

            // quoteArguments picks the format handed to ConvertibleList.ToString: the quoted
            // pattern for job and arclaunch launches, the plain one for kill commands.
            var finalQuotes = quoteArguments ? "\"{0}\"" : "{0}";
            // If the service cannot check the working directory, or finds it read-only, the job
            // starts through ArcJobRunner.exe in the Arc bin folder, from the writable data
            // directory. The runner gets -w, -o and -e with the real directory and files, then --,
            // the application and its arguments. Arguments containing spaces are quoted.
            if (!PathHelper.TryCheckIsReadOnly(processData.WorkingDirectory, out var isReadOnly) || isReadOnly)
            {
                var newWorkingDirectory = ApplicationConfiguration.WriteableDataDirectoryPath;
                LogService.Info("Service user {0} could not status directory {1} so running job {2} via a wrapper from {3}",
                    IdentityHelper.CurrentIdentity, processData.WorkingDirectory, processData.JobNumber, newWorkingDirectory);
                var processRunnerArguments = new ConvertibleList { "-w", processData.WorkingDirectory, "-o", processData.OutputFile, "-e", processData.ErrorFile,"--",
                    applicationAndArguments.Item1, applicationAndArguments.Item2.ToString(finalQuotes)};
                command = new CommandLineCommand(
                    Path.Combine(Core.Utilities.GetArcRootDirectory(), "bin", "ArcJobRunner.exe"),
                    processRunnerArguments.GetQuotedStringForArgumentsWithSpaces("\""), newWorkingDirectory, true);
            }
            else
            {
                command = new CommandLineCommand(
                    applicationAndArguments.Item1,
                    applicationAndArguments.Item2.ToString(finalQuotes),
                    processData.WorkingDirectory, true);
            }
            // The request's environment is merged into the command's environment before the
            // asynchronous start with the user token.
            EnvironmentVariableUtilities.AddDictionaryToDictionary(command.EnvironmentVariables, processData.Environment.ToDictionary(), true, false);
            command.AsyncRun(userToken);
            if (command.Process != null)
            {
                results.WasStarted = true;
            }
            externalOperationResults = results;
            // Returns true even when no process object appeared; in that case the result's
            // WasStarted stays false.
            return true;
        }

        private static void UpdateJobStatusRunning(IExtendedJobDatabaseInteractor jobDatabase, JobEntry job, SlaveNodeConfigInfo slaveNodeConfig, 
            IExternalOperationWaitHandle waitHandle)
        {
            // The process id is read from the runner's handle as an ExternalCommandWaitHandle and
            // recorded under the job's MasterNode key.
            jobDatabase.AddProcessIdToJob(job.JobNumber, job.MasterNode, ((ExternalCommandWaitHandle)waitHandle).ProcessId);
            jobDatabase.TryUpdateJobStatus(job.JobNumber, JobStatus.Running, "");
            job.Status = JobStatus.Running;
            PushStatusToMaster(job, slaveNodeConfig, false, jobDatabase); // Push status
            jobDatabase.Save();
        }

        private static IExternalOperationResults RunLinuxProcessAndWait(IExtendedJobDatabaseInteractor jobDatabase, JobEntry job, Tuple<string, ConvertibleList> applicationAndArguments,
            PasswordEntry credentials, JobKillHandle stopHandle, SlaveNodeConfigInfo slaveNodeConfig)
        {
            // Same shape as the Windows path. Under the per-job lock it checks for a cancel,
            // starts the process, records its id and marks the job Running. It then pushes the
            // status and waits outside the lock.
            var results = new DummyExternalOperationResults();
            IExternalOperationWaitHandle handle = null;
            CommandExpectProcess commandExpectProcessLaunch = null;
            try
            {
                var stdOutAndErrorPaths = RootStdOutputAndErrorPaths(job);
                var useExternalRunner = false;
                string domain, userName;
                IdentityHelper.SplitIdentity(credentials.GetUserNameForThisPlatform(), out domain, out userName);
                LogService.Info("Starting Job with Domain: {0} and UserName {1} from {2}", domain, userName, IdentityHelper.CurrentIdentity);
                lock (GetLockObjectForJobId(job.JobNumber))
                {
                    if (stopHandle.CancelRequested)
                    {
                        return new DummyExternalOperationResults(){WasKilled = true, Failed = false, WasStarted = false};
                    }

                    // Launches directly through the external runner when the requesting user, the
                    // platform user name and the service identity match. Otherwise it logs on as
                    // the user through TryLoginAndStartLinuxProcess.
                    if (credentials.UserNameAsLaunched == credentials.GetUserNameForThisPlatform()
                        && credentials.UserNameAsLaunched == IdentityHelper.CurrentIdentity)
                    {
                        var runner =
                            DefaultExternalOperationRunnerFactory.DefaultInstance.CreateExternalOperationRunner(
                                ExternalOperationType.Process);
                        string application, arguments;
                        // Any application path containing .sh is run through /bin/sh, with the
                        // script inserted as the first argument. For example, /work/run.sh with
                        // arguments a and b becomes /bin/sh with /work/run.sh, a and b.
                        if (applicationAndArguments.Item1.Contains(".sh"))
                        {
                            application = "/bin/sh";
                            applicationAndArguments.Item2.Insert(0, applicationAndArguments.Item1);
                            arguments = applicationAndArguments.Item2.GetQuotedStringForArgumentsWithSpaces("\"");
                        }
                        else
                        {
                            application = applicationAndArguments.Item1;
                            arguments = applicationAndArguments.Item2.GetQuotedStringForArgumentsWithSpaces("\"");
                        }
                        var operationData = new ExternalCommandData($"{"Job"}:{job.JobNumber}", application, arguments);
                        var callback = new ProcessCallback(stdOutAndErrorPaths.Item1, stdOutAndErrorPaths.Item2);
                        handle = runner.Run(stopHandle, operationData, job.WorkingDirectory, job.Environment.ToDictionary(), callback);
                        useExternalRunner = true;
                    }
                    else if (!TryLoginAndStartLinuxProcess(job, credentials, applicationAndArguments.Item1, applicationAndArguments.Item2,
                        true, out commandExpectProcessLaunch, out var processResults))
                    {
                        return processResults;
                    }
                    else
                    {
                        results = new DummyExternalOperationResults(processResults);
                    }
                    LogService.Info("Getting process Id");
                    // The process id comes from whichever launcher was used.
                    var processId = useExternalRunner ? ((ExternalCommandWaitHandle)handle).ProcessId : commandExpectProcessLaunch.Process.Id;
                    jobDatabase.AddProcessIdToJob(job.JobNumber, job.MasterNode, processId);
                    jobDatabase.TryUpdateJobStatus(job.JobNumber, JobStatus.Running, "");
                    job.Status = JobStatus.Running;
                }
                PushStatusToMaster(job, slaveNodeConfig, false, jobDatabase); // Push status
                if (useExternalRunner)
                {
                    // The runner's result decides the outcome, but a cancel request overrides it
                    // as killed and not failed.
                    var processResults = handle.WaitForFinish();
                    var errorResults = processResults as IExternalCommandResults;
                    if (errorResults != null && errorResults.WasStarted && !errorResults.WasKilled && errorResults.Failed)
                    {
                        job.ErrorMessage += "Exitcode: " + errorResults.ExitCode + "\r\n";
                    }
                    results = new DummyExternalOperationResults(processResults);
                    if (stopHandle.CancelRequested)
                    {
                        LogService.Info("Job Cancelled via Handle");
                        results.WasKilled = true;
                        results.Failed = false;
                    }
                }
                else
                {
                    // On the logon path the CommandExpectProcess gathers the output, and it is
                    // written to files once after exit rather than during the 500 ms polling.
                    var stdOutAndErrorUserPaths = GetServiceUserPathsBasedOnVisibility(stdOutAndErrorPaths, job);
                    while (!commandExpectProcessLaunch.Process.WaitForExit(500))
                    {
                        if (stopHandle.CancelRequested)
                        {
                            commandExpectProcessLaunch.Process.Kill();
                            results.WasKilled = true;
                            break;
                        }
                    }
                    TryWriteStandardOutputAndErrorToAFile(commandExpectProcessLaunch, stdOutAndErrorUserPaths, job);
                    if (commandExpectProcessLaunch.Process.ExitCode != 0)
                    {
                        if (stopHandle.CancelRequested)
                        {
                            results.WasKilled = true;
                        }
                        else
                        {
                            results.Failed = true;
                            job.ErrorMessage += "Exitcode: " + commandExpectProcessLaunch.Process.ExitCode + "\r\n";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var errorMessage = Diagnostics.FullExceptionTrace(e);
                LogService.Warn(errorMessage);
                // Replaces, rather than appends to, any earlier error text. The result is marked
                // failed, with WasStarted as already set.
                job.ErrorMessage = errorMessage;
                results.Failed = true;
            }
            finally
            {
                // The runner's wait handle, when one was created, is disposed on every path,
                // including the early returns inside the lock.
                if (handle != null)
                {
                    handle.Dispose();
                }
            }
            return results;
        }

        private static bool TryLoginAndStartLinuxProcess(ILaunchProcess processData, PasswordEntry credentials, string command, ConvertibleList arguments, bool checkLogon,
            out CommandExpectProcess commandExpectProcess, out IExternalOperationResults externalOperationResults)
        {
            var results = new DummyExternalOperationResults();
            var logon = new LinuxLogon();
            // Adds the Arc environment profile under tools/linx64 of the Arc root to the logon's
            // list of profiles to source before the command runs.
            logon.ProfilePathsToSource.Add(Path.Combine(Core.Utilities.GetArcRootDirectory(), "tools", "linx64", "arc_env_profile"));
            // With checkLogon true, the credentials are first tested through LoginUser, and a
            // failure returns false with the trace in ErrorMessage. The kill path passes false and
            // skips this test.
            if (checkLogon)
            {
                try
                {
                    LogonUtilities.LoginUser(credentials, logon, processData.WorkingDirectory, processData.Environment.ToDictionary());
                }
                catch (Exception e)
                {
                    results.WasStarted = false;
                    results.Failed = true;
                    processData.ErrorMessage = Diagnostics.FullExceptionTrace(e);
                    externalOperationResults = results;
                    commandExpectProcess = null;
                    return false;
                }
            }

            string domain, userName;
            IdentityHelper.SplitIdentity(credentials.GetUserNameForThisPlatform(), out domain, out userName);
            LogService.Debug(SystemMessage.Format("Starting Process as {0}: {1}", credentials.GetUserNameForThisPlatform(), command));
            var stdOutAndErrorPaths = RootStdOutputAndErrorPaths(processData);
            // Starts the command as the user part of the platform user name, in the request's
            // working directory and environment, with the rooted output and error paths.
            commandExpectProcess = logon.GetRunAsProcess(command, arguments, userName, credentials, processData.WorkingDirectory, true, processData.Environment.ToDictionary(), stdOutAndErrorPaths);
            if (commandExpectProcess.Process != null)
            {
                results.WasStarted = true;
            }
            externalOperationResults = results;
            return true;
        }

        /// <summary>
        /// Same polling interval and exit-code rules as the CommandLineCommand overload, but no
        /// output is written during the wait.
        /// </summary>
        private static void WaitForProcessToFinishOrBeCancelled(IJobEntry job, ILaunchProcess processRequest, IProcess process, JobKillHandle stopHandle, DummyExternalOperationResults results)
        {
            while (!process.WaitForExit(500))
            {
                if (stopHandle.CancelRequested)
                {
                    process.Kill();
                    results.WasKilled = true;
                    break;
                }
            }
            if (process.ExitCode != 0)
            {
                if (stopHandle.CancelRequested || job.Status == JobStatus.Cancelled)
                {
                    results.WasKilled = true;
                    return;
                }
                results.Failed = true;
            }
        }

        /// <summary>
        /// Use the job's input data to attempt to retrieve the error in the job.  Attempt the output file (failures occur if permissions are blocked by the OS), and update message making it clear output file was blocked
        /// </summary>
        /// <param name="job"></param>
        private static void TryGetErrorOutputAndAddToJobErrors(IJobEntry job)
        {
            // Looks at the job's own files and at the service-side copies from
            // GetServiceUserPathsBasedOnVisibility, skipping a copy whose path matches the
            // original. The whole error file text is appended, but only the last 15 lines of the
            // output file. A note is added for each kind where nothing could be read.
            var stdOutAndErrorPaths = RootStdOutputAndErrorPaths(job);
            var stdOutAndErrorUserPaths = GetServiceUserPathsBasedOnVisibility(stdOutAndErrorPaths, job);

            bool wroteErrorFile = false;
            bool wroteOutputFile = false;

            if (!String.IsNullOrWhiteSpace(stdOutAndErrorPaths.Item2) && File.Exists(stdOutAndErrorPaths.Item2) &&
                TryReadFileAndAddToErrorMessages(stdOutAndErrorPaths.Item2, job))
            {
                wroteErrorFile = true;
            }
            if (!String.IsNullOrWhiteSpace(stdOutAndErrorUserPaths.Item2) && (stdOutAndErrorUserPaths.Item2 != stdOutAndErrorPaths.Item2) && File.Exists(stdOutAndErrorUserPaths.Item2) &&
                TryReadFileAndAddToErrorMessages(stdOutAndErrorUserPaths.Item2, job))
            {
                wroteErrorFile = true;
            }
            if (!wroteErrorFile)
            {
                job.ErrorMessage += SystemMessage.Format("\r\n Error files were empty or were in a protected location. Check output file for misdirected errors.");
            }


            if (!String.IsNullOrWhiteSpace(stdOutAndErrorPaths.Item1) && File.Exists(stdOutAndErrorPaths.Item1) &&
                TryAddLastLinesOfFileToJobErrorLog(job, stdOutAndErrorPaths.Item1, 15))
            {
                wroteOutputFile = true;
            }
            if (!String.IsNullOrWhiteSpace(stdOutAndErrorUserPaths.Item1) && (stdOutAndErrorUserPaths.Item1 != stdOutAndErrorPaths.Item1) && File.Exists(stdOutAndErrorUserPaths.Item1) &&
                TryAddLastLinesOfFileToJobErrorLog(job, stdOutAndErrorUserPaths.Item1, 15))
            {
                wroteOutputFile = true;
            }

            if (!wroteOutputFile)
            {
                job.ErrorMessage += SystemMessage.Format("\r\n Output files were empty or were in a protected location. Check any associated job logs for additional information.");
            }
        }

        private static bool TryReadFileAndAddToErrorMessages(string filename, IJobEntry job)
        {
            try
            {
                // Appends the whole file. Any read error is swallowed and reported as false, so
                // the caller adds its note instead.
                job.ErrorMessage += "\r\n Error File: " + File.ReadAllText(filename);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryAddLastLinesOfFileToJobErrorLog(IJobEntry job, string fileName, int numberOfLinesToAdd)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch
            {
                return false;
            }
            job.ErrorMessage += SystemMessage.Format("\r\n Last {0} lines of Output File: \r\n ", numberOfLinesToAdd);
            var startIndex = (lines.Length - numberOfLinesToAdd);
            if (startIndex < 0)
            {
                startIndex = 0;
            }
            for (var i = startIndex; i < lines.Length; i++)
            {
                job.ErrorMessage += lines[i];
                // ReadAllLines strips line endings, so each line normally gets a carriage return
                // and line feed appended.
                if (!lines[i].Contains("\n"))
                {
                    job.ErrorMessage +=  "\r\n";
                }
            }
            return true;
        }

        private static void TryWriteStandardOutputAndErrorToAFile(CommandExpectProcess commandExpect, Tuple<string, string> stdOutAndErrorPaths, ILaunchProcess job)
        {
            // A missing CommandExpectProcess only logs a warning naming the job number.
            if (commandExpect != null)
            {
                TryWriteFileFromCommandExpectProcessOutputSource(commandExpect, stdOutAndErrorPaths.Item1, CommandExpectProcess.OutputSource.Stdout, job);
                TryWriteFileFromCommandExpectProcessOutputSource(commandExpect, stdOutAndErrorPaths.Item2, CommandExpectProcess.OutputSource.Stderr, job);
            }
            else
            {
                LogService.Warn(SystemMessage.Format("CommandExpect Process was unavailable when trying to get standard Output/Error for job {0}.", job.JobNumber));
            }
        }

        private static void TryWriteFileFromCommandExpectProcessOutputSource(CommandExpectProcess commandExpect, 
            string filename, CommandExpectProcess.OutputSource source, ILaunchProcess job)
        {
            try
            {
                var cachedCommandExpect = commandExpect.GetLinesFromCache(source);
                // Nothing is written when the cache for that stream is empty, so an existing file
                // is left alone; otherwise File.WriteAllLines replaces the file. Non-blank stderr
                // lines are also appended to the job's ErrorMessage, one per line.
                if (cachedCommandExpect.Count > 0)
                {
                    File.WriteAllLines(filename, cachedCommandExpect);
                    if (source == CommandExpectProcess.OutputSource.Stderr)
                    {
                        foreach (var line in cachedCommandExpect.Where(x => !String.IsNullOrWhiteSpace(x)))
                        {
                            job.ErrorMessage += line + "\r\n";
                        }
                    }
                }
            }
            catch (IOException e)
            {
                LogService.Warn("IO Exception writing file: {0}. {1}", filename, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                LogService.Warn("Unauthorized Access when writing file: {0}. {1}", filename, e.Message);
            }
            catch (SecurityException e)
            {
                LogService.Warn("Security Exception when writing file: {0}. {1}", filename, e.Message);
            }
        }

        private static void TryWriteStandardOutputAndErrorToAFile(CommandLineCommand command, Tuple<string, string> stdOutAndErrorPaths, IPostRequestEntry job)
        {
            // When no process object exists, it only warns. Around both writes, the same three
            // file error kinds are logged and swallowed.
            if (command.Process != null)
            {
                try
                {
                    command.WriteStdOut(stdOutAndErrorPaths.Item1, true);
                    command.WriteStdErr(stdOutAndErrorPaths.Item2, true);
                }
                catch (IOException e)
                {
                    LogService.Warn("IO Exception writing file: {0}", e.Message);
                }
                catch (UnauthorizedAccessException e)
                {
                    LogService.Warn("Unauthorized Access when writing file: {0}", e.Message);
                }
                catch (SecurityException e)
                {
                    LogService.Warn("Security Exception when writing file: {0}", e.Message);
                }
            }
            else
            {
                LogService.Warn(SystemMessage.Format("Command Process was unavailable when trying to get standard Output for job {0}.", job.JobNumber));
            }
        }

        private static Tuple<string, string> RootStdOutputAndErrorPaths(ILaunchProcess process)
        {
            var outputFile = process.OutputFile;
            var errorFile = process.ErrorFile;
            // Relative names are combined with the working directory, for example out.txt in /work
            // gives /work/out.txt. Rooted paths pass through unchanged.
            if (!Path.IsPathRooted(outputFile))
            {
                outputFile = Path.Combine(process.WorkingDirectory, outputFile);
            }
            if (!Path.IsPathRooted(errorFile))
            {
                errorFile = Path.Combine(process.WorkingDirectory, errorFile);
            }
            return new Tuple<string, string>(outputFile, errorFile);
        }

        private static Tuple<string, ConvertibleList> RootApplicationIfNotRooted(ILaunchProcess process)
        {
            var command = process.CommandLine; 
            var arguments = process.Arguments;
            // Only the command is rooted; the arguments come back as they were.
            if (!Path.IsPathRooted(command))
            {
                command = Path.Combine(process.WorkingDirectory, command);
            }
            return new Tuple<string, ConvertibleList>(command, arguments);
        }

        private static void AddProcessRequiredEnvironmentVariables(ILaunchProcess process, SlaveNodeConfigInfo slaveInfo, Dictionary<string, string> additionalVariables)
        {
            PathHelper.SetPythonHomeInDictionary(process.Environment.ToDictionary());
            // ARC_MASTER_MACHINE is set to the configured master name, replacing any value the
            // request brought.
            process.Environment.DictionaryData[new ConvertibleString("ARC_MASTER_MACHINE")] = new ConvertibleString(slaveInfo.MasterMachineName);
            // Every caller in this class passes an empty dictionary here.
            EnvironmentVariableUtilities.AddDictionaryToDictionary(process.Environment.ToDictionary(), additionalVariables, true);
        }

        /// <summary>
        /// Reports the local job status to the master controller
        /// </summary>
        /// <param name="job"></param>
        /// <param name="slaveNodeConfig"></param>
        /// <param name="finalStatus"></param>
        /// <param name="jobDatabase"></param>
        private static void PushStatusToMaster(JobEntry job, SlaveNodeConfigInfo slaveNodeConfig, bool finalStatus, IJobDatabaseInteractor jobDatabase)
        {
            // Sends the job to the master's communication port with intent SlaveUpdateJobStatus.
            // StatusValidater accepts the exchange only when the master replies with the job
            // number. Failures are logged through OnLoggedCommunicationFailure.
            var pushRemoteJobSystem = new Communicator<JobEntry, ConvertibleString>(StatusValidater,
                (failedJob, exception, commandName, operationName, machineName) =>
                    Core.Utilities.OnLoggedCommunicationFailure(failedJob, exception, commandName, operationName, machineName, "master"));
            bool pushBackSuccess = pushRemoteJobSystem.SendObjectToRemoteMachine(slaveNodeConfig.MasterMachineName,
                slaveNodeConfig.MasterCommunicationPortNumber, job, (byte)MessageIntent.SlaveUpdateJobStatus, (byte)MessageIntent.SlaveUpdatedJobStatus,
                "PushStatusToMaster", $"job #{job.JobNumber} status update");
            // A failed final push is retried up to twice, 60 seconds apart: at most three sends
            // and about two minutes of waiting on the calling thread. Only a confirmed final push
            // moves the local record to History; non-final pushes never retry.
            if (finalStatus)
            {
                int retryPush = 0;
                while (!pushBackSuccess && retryPush < 2)
                {
                    Thread.Sleep(60000);
                    retryPush++;
                    pushBackSuccess = pushRemoteJobSystem.SendObjectToRemoteMachine(slaveNodeConfig.MasterMachineName,
                        slaveNodeConfig.MasterCommunicationPortNumber, job, (byte) MessageIntent.SlaveUpdateJobStatus,
                        (byte) MessageIntent.SlaveUpdatedJobStatus,
                        "PushStatusToMaster", $"retry job #{job.JobNumber} status update");
                }
                if (pushBackSuccess)
                {
                    jobDatabase.TryUpdateJobStatus(job.JobNumber, JobStatus.History, null);
                }
            }
            // The job database is saved after every push, final or not.
            jobDatabase.Save();
        }

        private static void PushProcessStatusToMaster(JobEntry associatedJob, SlaveNodeConfigInfo slaveNodeConfig)
        {
            // A single attempt with the same intents, checked by ProcessValidater against the job
            // number, with no retry.
            var pushRemoteSystem = new Communicator<JobEntry, ConvertibleString>(ProcessValidater,
                (failedJob, exception, commandName, operationName, machineName) =>
                    Core.Utilities.OnLoggedCommunicationFailure(failedJob, exception, commandName, operationName, machineName, "master"));
            var pushBackSuccess = pushRemoteSystem.SendObjectToRemoteMachine(slaveNodeConfig.MasterMachineName,
                slaveNodeConfig.MasterCommunicationPortNumber, associatedJob, (byte)MessageIntent.SlaveUpdateJobStatus,
                (byte)MessageIntent.SlaveUpdatedJobStatus, "PushProcessStatusToMaster",
                $"job #{associatedJob.JobNumber} update subprocess status");
        }

        /// <summary>
        /// Checks to ensure the job returned corresponds to the one sent.
        /// </summary>
        /// <param name="slaveJob"></param>
        /// <param name="returnedText"></param>
        /// <param name="communicationResult"></param>
        /// <returns></returns>
        private static bool StatusValidater(JobEntry slaveJob, ConvertibleString returnedText, string communicationResult)
        {
            // The master's reply must equal the job number in invariant text, for example "42" for
            // job 42. Anything else, including an empty reply, counts as a failed update. The
            // outcome is written to the console.
            if ((string)returnedText == slaveJob.JobNumber.ToString(CultureInfo.InvariantCulture))
            {
                Console.WriteLine("Master Job Status was Successfully Updated: " + (string)returnedText);
                return true;
            }
            Console.WriteLine("Invalid Message was returned for job {0}.  Master Status Not Updated: {1}", slaveJob.JobNumber, returnedText);
            return false;
        }

        private static bool ProcessValidater(JobEntry slaveJob, ConvertibleString returnedText, string communicationResult)
        {
            if ((string)returnedText == slaveJob.JobNumber.ToString(CultureInfo.InvariantCulture))
            {
                Console.WriteLine("Master Job Process was Successfully Updated: " + (string)returnedText);
                return true;
            }
            Console.WriteLine("Invalid Message was returned for job {0}.  Master Job Process Not Updated: {1}", slaveJob.JobNumber, returnedText);
            return false;
        }
    }
}
