/*
 * Adapts a raw Portal service, whose calls exchange serialized strings, into typed web results,
 * and moves job files between a local client directory and the Portal when the Portal cannot see
 * that directory. CreateJob creates a job space and a job, then packs the job space id, service
 * id, original and Portal client directories, cancel-file patterns and a transfer flag into a
 * serialized PortalServiceJobId string. Later per-job calls deserialize that string to get the ids
 * they send. SubmitJob uploads inputs when transfer is required, notifies its listener, then
 * submits; the inquire and finalize calls download result files back into the original client
 * directory under the same condition. Cancellation is polled through an optional WaitHandle
 * between files and after each transfer phase, and the submit data passed in is rewritten in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using FileSearchDefinition = Melmedex.Rsm.Web.Data.Inputs.FileSearchDefinition;

namespace Melmedex.Rsm.Web.Portal
{
    /// <summary>
    /// Holds no per-job state of its own; everything a job needs between calls travels inside the
    /// serialized job id strings that callers pass back in.
    /// </summary>
    internal class PortalService : IPortalService, IPortalCancellationSupport
    {
        #region private and internal
        /// <summary>
        /// Every remote operation goes through this object, and each one returns a string that
        /// Serializer turns into an IWebResult.
        /// </summary>
        private readonly IPortalServiceRaw _rawService;

        private readonly ConnectionToken _connectionToken;
        private readonly PortalArchitecture _architecture;

        /// <summary>
        /// Fails fast on a null raw service or connection token; the architecture value is stored
        /// as given and only exposed through the property.
        /// </summary>
        internal PortalService(IPortalServiceRaw rawService, ConnectionToken connectionToken, PortalArchitecture architecture)
        {
            if (rawService == null) throw new ArgumentNullException("rawService");
            if (connectionToken == null) throw new ArgumentNullException("connectionToken");
            _rawService = rawService;
            _connectionToken = connectionToken;
            _architecture = architecture;
        }

        public PortalArchitecture Architecture
        {
            get { return _architecture; }
        }

        public ConnectionToken ConnectionToken
        {
            get { return _connectionToken; }
        }

        /// <summary>
        /// Create list of files from the passed file definitions (e.g. tag is input, output, cancel)
        /// </summary>
        /// <param name="directory">Root directory containing the files.  We do not walk
        /// up the tree when searching for relative file names.</param>
        /// <param name="definitions">List of definitions</param>
        /// <param name="tag">Specific tag to query for</param>
        /// <param name="automatic">If no tag matches, do you want the contents of the whole directory?</param>
        /// <returns>File names (full paths) </returns>
        internal static ReadOnlyCollection<string> CreateFileListFromFileDefinitions(string directory,
            IEnumerable<FileSearchDefinition> definitions,
            string tag,
            bool automatic)
        {
            if (String.IsNullOrEmpty(directory)) throw new ArgumentNullException("directory");
            if (definitions == null)
            {
                throw new ArgumentNullException("definitions");
            }
            if (String.IsNullOrEmpty(tag)) throw new ArgumentNullException("tag");

            // Materialized once because the definitions are enumerated twice, once for tag matches
            // and once for excludes.
            List<FileSearchDefinition> fileDefinitionsList = definitions.ToList();

            List<FileSearchDefinition> tagMatches =
                fileDefinitionsList.Where(fd => fd.TagMatches(tag)).ToList();

            // Example: tag "cancel", no cancel definitions, automatic false gives an empty list
            // before the disk is touched, so a missing directory does not throw here; with
            // automatic true the method carries on.
            if (!tagMatches.Any() && !automatic)
            {
                return new List<string>().AsReadOnly(); // nothing matches
            }

            // make a list of all the excludes.  This is always automatic
            HashSet<string> excluded = new HashSet<string>();
            // Exclude patterns are expanded recursively with the same Directory.GetFiles call as
            // the find patterns, so the resulting strings compare equal to the matches removed
            // below; excludes apply whatever the tag and the automatic flag.
            foreach (string exclude in fileDefinitionsList.Where(fd => fd.IsExclude()).SelectMany(fd => Directory.GetFiles(directory, fd.SearchPattern, SearchOption.AllDirectories)))
            {
                excluded.Add(exclude);
            }

            List<string> findPatterns;
            // Only the pair automatic plus "normal" takes the whole tree. With automatic true and
            // another tag that matched nothing, findPatterns ends up empty and the result is an
            // empty list.
            if (automatic && tag == "normal")
            {
                findPatterns = new List<string> { "*" };
            }
            else
            {
                findPatterns = tagMatches.Select(fd => fd.SearchPattern).ToList();
            }

            HashSet<string> findMatches = new HashSet<string>(); // avoid duplicates
            // Each pattern is searched recursively under directory; overlapping patterns such as
            // "*" and "*.dat" yield the same file once because of the set.
            foreach (var newMatch in findPatterns.SelectMany(pattern => Directory.GetFiles(directory, pattern, SearchOption.AllDirectories)))
            {
                findMatches.Add(newMatch);
            }

            // Usually a small number, so just drop the excluded (rather than add back in)
            foreach (var match in findMatches.Where(excluded.Contains).ToList()) // make a list so we can delete during enumeration
            {
                // The set compares paths ordinally and case-sensitively, which works because both
                // sets are built from the same GetFiles output for the same directory.
                findMatches.Remove(match);
            }

            // Order follows HashSet enumeration, so callers should not rely on the files being
            // sorted.
            return findMatches.ToList().AsReadOnly();
        }

        #endregion

        /// <summary>
        /// Passes the raw version string straight to the serializer; no client directory or job id
        /// is involved.
        /// </summary>
        public IWebResult<IWebVersionInfo> GetRsmVersion()
        {
            string result = _rawService.GetRsmVersion();
            return Serializer.DeserializeWebResult<WebVersionInfo, IWebVersionInfo>(result);
        }

        /// <summary>
        /// Returns Success with the raw service's answer, or an exception result if the raw call
        /// fails; failures creating the temporary file are thrown instead.
        /// </summary>
        public IWebResult<bool> CheckClientDirectoryVisibility(string clientDirectory)
        {
            if (String.IsNullOrEmpty(clientDirectory))
                throw new ArgumentNullException("clientDirectory");

            // A fresh GUID names a file that exists in the client directory only for the duration
            // of the raw call, and the same GUID is handed to the raw service with the directory.
            string guid = Guid.NewGuid().ToString();
            string tempFile = Path.Combine(clientDirectory, guid);
            // File.Create runs outside the try, so a missing or unwritable directory throws out of
            // this method; Close releases the handle so the raw service and File.Delete can reach
            // the file.
            File.Create(tempFile).Close();
            try
            {
                // The third argument is the display name that CreateFrom receives.
                var jobSpaceCreationData = JobSpaceCreationData.CreateFrom(clientDirectory, guid, "JobSpace should not be created");
                return new WebResult<bool>(ServiceCallOutcome.Success, _rawService.CheckClientDirectoryVisibility(jobSpaceCreationData));
            }
            catch (Exception exception)
            {
                return WebResult.CreateException<bool>(SystemMessage.Format("Failed to determine if file transfer is required to Portal"), exception);
            }
            finally
            {
                // Runs on both the success and exception paths, so the probe file never outlives
                // the call unless Delete itself throws.
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Creates a job space, rewrites rsmSubmitData in place, creates the job, and returns a
        /// serialized PortalServiceJobId that SubmitJob and the later per-job calls expect. A null
        /// rsmSubmitData throws NullReferenceException at the first check.
        /// </summary>
        public IWebResult<string> CreateJob(RsmSubmitData rsmSubmitData)
        {
            if (String.IsNullOrEmpty(rsmSubmitData.PortalData))
            {
                // really hoping this exception gets through...I don't like doing this here, but we need the portal data to be present...
                throw new ArgumentException("RsmSubmitData.PortalData should not be null");
            }

            if (String.IsNullOrEmpty(rsmSubmitData.ClientDirectory))
                throw new ArgumentException("The client directory cannot be null or empty");

            if (!Directory.Exists(rsmSubmitData.ClientDirectory))
                throw new ArgumentException(SystemMessage.Format("The client directory doesn't exist : {0}", rsmSubmitData.ClientDirectory));

            // We need a guid, and we use an existing file in the EKM Client Directory as a unique indicator.  We'll use it's name as a guid.
            // if we're hosting Portal on C:\temp of client machine, this won't work...
            // We'll ignore 'the file left behind' exception issue for portal because that's a one shot thing. Besides, if
            //   it's there then we need to fail anyway.
            string inputFileGuid = Guid.NewGuid().ToString();
            string clientDirectoryTempCreatedFile = Path.Combine(rsmSubmitData.ClientDirectory, inputFileGuid);
            // Same probe-file technique as CheckClientDirectoryVisibility; the file is removed in
            // the finally below whether CreateJobSpace succeeds or throws.
            File.Create(clientDirectoryTempCreatedFile).Close();

            IJobSpaceCreationResult jobSpaceCreationResult = null;

            try
            {
                IJobSpaceCreationData jobSpaceCreationData = JobSpaceCreationData.CreateFrom(rsmSubmitData.ClientDirectory, inputFileGuid, rsmSubmitData.DisplayName);
                jobSpaceCreationResult = _rawService.CreateJobSpace(jobSpaceCreationData);
            }
            catch (Exception exception)
            {
                // Returning here happens before rsmSubmitData is modified, so the caller's object
                // is still as it was passed in.
                return WebResult.CreateException<string>(SystemMessage.Format("Submit failure due to exception during CreateJobSpace"), exception);
            }
            finally
            {
                File.Delete(clientDirectoryTempCreatedFile);
            }

            string clientDirectory = rsmSubmitData.ClientDirectory; // we'll replace this with the Portal's if we need to do file transfer...
            // Cancel patterns are chosen by exact Tag equality, unlike TagMatches in
            // CreateFileListFromFileDefinitions; they are stored in the job id and later drive
            // InterruptJob.
            List<string> cancelFilesRelative = ( from fileSearchDefinition in rsmSubmitData.Inputs where fileSearchDefinition.Tag == "cancel" select fileSearchDefinition.SearchPattern).ToList();

            // Wraps the caller's PortalData together with the job space id, visibility flag,
            // original directory, Portal directory and cancel patterns;
            // ConvertRawWebJobIdToPortalWebJobId later deserializes a WebSubmitData from a job's
            // WebData and reads these same fields back.
            rsmSubmitData.PortalData = Data.Inputs.WebSubmitData.CreateFrom(jobSpaceCreationResult.JobSpaceId, jobSpaceCreationResult.CanSeeClientWorkingDirectory, clientDirectory,
                jobSpaceCreationResult.PortalOverriddenClientWorkingDirectory, cancelFilesRelative, rsmSubmitData.PortalData).Serialize();

            // This overwrite has to follow the PortalData line, which still needs the original
            // directory held in clientDirectory.
            rsmSubmitData.ClientDirectory = jobSpaceCreationResult.PortalOverriddenClientWorkingDirectory;

            string createJobResult = null;
            try
            {
                // The raw call receives the whole serialized submit data, so the Portal sees the
                // rewritten ClientDirectory and PortalData; an exception here leaves rsmSubmitData
                // already modified.
                createJobResult = _rawService.CreateJob(jobSpaceCreationResult.JobSpaceId, rsmSubmitData.Serialize());
            }
            catch (Exception exception)
            {
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(exception));
                return WebResult.CreateException<string>(SystemMessage.Format("Job Create failure due to exception."), exception);
            }
            var wrCreateJob = Serializer.DeserializeWebResult<string>(createJobResult);
            // Built before the outcome is known so failure results can still carry an id; the
            // transfer flag is the inverse of CanSeeClientWorkingDirectory.
            PortalServiceJobId psJobId = new PortalServiceJobId(wrCreateJob.Data, jobSpaceCreationResult.JobSpaceId, clientDirectory,
                jobSpaceCreationResult.PortalOverriddenClientWorkingDirectory, cancelFilesRelative,
                !jobSpaceCreationResult.CanSeeClientWorkingDirectory);

            if (wrCreateJob.Successful())
            {
                // A successful outcome without a job id is thrown as InvalidOperationException
                // rather than returned as a result.
                if (String.IsNullOrEmpty(wrCreateJob.Data))
                {
                    throw new InvalidOperationException("We must get a job id back from a successful job creation to the portal service");
                }
                return WebResult.Create(psJobId.Serialize());
            }
            else
            {
                // Failures keep the Portal's outcome and message, add the stack trace only when
                // one came back, and attach the id only when Data was non-empty.
                if (!wrCreateJob.ContainsStackTrace())
                {
                    return new WebResult<string>(wrCreateJob.Outcome, wrCreateJob.FailureMessage, String.IsNullOrEmpty(wrCreateJob.Data) ? null : psJobId.Serialize());
                }
                else
                {
                    return new WebResult<string>(wrCreateJob.Outcome, wrCreateJob.FailureMessage, wrCreateJob.StackTrace, String.IsNullOrEmpty(wrCreateJob.Data) ? null : psJobId.Serialize());
                }
            }
        }

        /// <summary>
        /// Used by JobManager, JobSubmitter Threads (DO NOT CALL WHILE HOLDING ANY SYNCHRONIZED OBJECTS)
        /// Uploads files, then submits job.
        /// 
        /// Returns resultant service-specific job id string if successful
        /// </summary>
        /// <param name="uniqueCallId">Can be null</param>
        /// <param name="portalServiceJobId">portal service job id string (from CreateJob call)</param>
        /// <param name="rsmSubmitData">Client generated job details (why are paths relative vs absolute in some cases?)</param>
        /// <param name="uploadCompleteCallback">Func to call when uploads are complete (delegate should be short and non-blocking)</param>
        /// <param name="cancelHandle">Handle that will be set if cancel is called</param>
        /// <returns>If successful: A string representing the underlying service-specific job id.</returns>
        public IWebResult<string> SubmitJob(string uniqueCallId, string portalServiceJobId, RsmSubmitData rsmSubmitData, Action uploadCompleteCallback, WaitHandle cancelHandle)
        {
            // Adapts the Action into a listener; a null Action is allowed and simply does nothing
            // when uploads finish.
            return SubmitJob(uniqueCallId, portalServiceJobId, rsmSubmitData, new ActionSubmitJobEventsListener(uploadCompleteCallback), cancelHandle);
        }

        /// <summary>
        /// Used by JobManager, JobSubmitter Threads (DO NOT CALL WHILE HOLDING ANY SYNCHRONIZED OBJECTS)
        /// Uploads files, then submits job.
        /// 
        /// Returns resultant service-specific job id string if successful.
        /// 
        /// Callbacks are in IPortalSubmitJobEventListener.
        /// </summary>
        /// <param name="uniqueCallId">Can be null</param>
        /// <param name="portalServiceJobId">portal service job id string (from CreateJob call)</param>
        /// <param name="rsmSubmitData">Client generated job details (why are paths relative vs absolute in some cases?)</param>
        /// <param name="eventListener">Has method UploadToPortalComplete()</param>
        /// <param name="cancelHandle">Handle that will be set if cancel is called</param>
        /// <returns>If successful: A string representing the underlying service-specific job id.</returns>
        public IWebResult<string> SubmitJob(string uniqueCallId, string portalServiceJobId, RsmSubmitData rsmSubmitData, IPortalSubmitJobEventListener eventListener, WaitHandle cancelHandle)
        {
            // Like CreateJob, requires PortalData; portalServiceJobId must be the string CreateJob
            // returned.
            if (String.IsNullOrEmpty(rsmSubmitData.PortalData))
                throw new ArgumentException("RsmSubmitData.PortalData should not be null");

            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(portalServiceJobId);

            // This is the local directory captured by CreateJob before it replaced ClientDirectory
            // with the Portal one.
            string originalClientDirectory = webJobId.ClientDirectory;

            // EKM version transferred files based on an initialContents list in the submit data. EKM was configured by the user and
            //   only contents specified by that list was actually transferred.  This is now handled in the PortalJobSubmitter.cs file.

            try
            {
                // JobSpaceId
                //    will be passed to every method call
                // ServiceId
                //    maps to an underlying service-specific job id (never sent to client)

                if (webJobId.FileTransferRequired)
                {
                    // only if this transfers meaningful information
                    rsmSubmitData.CaptureClientDirectoryInitialContents = true;
                    // Uploads with tag "normal": with AutomaticInputs true the whole tree minus
                    // excludes goes up, otherwise only definitions matching "normal".
                    UploadFiles(webJobId, "normal", originalClientDirectory, rsmSubmitData.Inputs, rsmSubmitData.AutomaticInputs, cancelHandle);
                    // A cancel during upload returns Cancelled; the finally block still notifies
                    // the listener first.
                    if (WasCancelled(cancelHandle))
                    {
                        return WebResult.CreateCancelled<string>();
                    }
                }
                else
                {
                    // The shared-directory case only writes a log line; the raw call's result
                    // string is not inspected.
                    IEnumerable<string> logMessages = new List<string> { Message.Format("Client directory is shared with Portal.  File Upload not required") };
                    _rawService.AddLogMessages(webJobId.JobSpaceId, webJobId.ServiceId, (int)LogMessageType.FileHandling, Serializer.SerializeCollection(logMessages));
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the upload or the log call become an exception result, and the
                // listener is still notified by the finally block.
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(exception));
                return WebResult.CreateException<string>(SystemMessage.Format("Submit failure due to exception during file upload."), exception);
            }
            finally
            {
                // upload has completed
                eventListener.UploadToPortalComplete();
            }
            // well...the Commands.xml hack requires knowledge of the client directory, so if the portal service
            //    overrides this and we don't use it for call to CreateJob, then we might be screwed...
            if (WasCancelled(cancelHandle))
            {
                // This check also covers the shared-directory branch, which never polls earlier,
                // and a cancel set during the listener callback.
                return WebResult.CreateCancelled<string>();
            }

            // We transfered files over, so we can use the portal overridden client directory now.
            rsmSubmitData.ClientDirectory = webJobId.PortalOverriddenClientDirectory;

            // Cores come from the commands file in originalClientDirectory, because
            // rsmSubmitData.ClientDirectory now holds the Portal path; a missing file yields 1.
            int coresRequested = HackToReadCoresFromCommandsXml(originalClientDirectory, rsmSubmitData.CommandsXmlFileName);

            // The commands xml hack caused us to read from the original client directory...
            IPortalSubmitData portalSubmitData = PortalSubmitData.CreateFrom(webJobId.JobSpaceId, rsmSubmitData, coresRequested);
            // Recomputed the same way as in CreateJob, from rsmSubmitData.Inputs.
            List<string> cancelFilesRelative = (from fileSearchDefinition in rsmSubmitData.Inputs where fileSearchDefinition.Tag == "cancel" select fileSearchDefinition.SearchPattern).ToList();

            // Visibility is passed as !FileTransferRequired, matching the flag CreateJob derived
            // from CanSeeClientWorkingDirectory; ConvertRawWebJobIdToPortalWebJobId inverts it
            // back.
            rsmSubmitData.PortalData = Data.Inputs.WebSubmitData.CreateFrom(webJobId.JobSpaceId, !webJobId.FileTransferRequired, originalClientDirectory, webJobId.PortalOverriddenClientDirectory, cancelFilesRelative, rsmSubmitData.PortalData).Serialize();

            string submitJobResult = null;
            try
            {
                // uniqueCallId may be null; the serialized submit data now carries the Portal
                // directory and the re-wrapped PortalData.
                submitJobResult = _rawService.SubmitJob(uniqueCallId, webJobId.JobSpaceId, webJobId.ServiceId, rsmSubmitData.Serialize(), portalSubmitData);
            }
            catch (Exception exception)
            {
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(exception));
                return WebResult.CreateException<string>(SystemMessage.Format("Submit failure due to exception."), exception);
            }

            var wrSubmitJob = Serializer.DeserializeWebResult<string>(submitJobResult);
            
            // Keeps the incoming job space, directories, cancel patterns and transfer flag but
            // takes the service id from the submit result; later calls read ServiceId from
            // whichever string they are given, so the returned one carries the id Portal reported
            // at submission.
            PortalServiceJobId psJobId = new PortalServiceJobId(wrSubmitJob.Data, webJobId.JobSpaceId, originalClientDirectory,
                webJobId.PortalOverriddenClientDirectory, cancelFilesRelative, webJobId.FileTransferRequired);

            if (wrSubmitJob.Successful())
            {
                if (String.IsNullOrEmpty(wrSubmitJob.Data))
                {
                    // As in CreateJob, success without an id is thrown rather than returned.
                    throw new InvalidOperationException("We must get a job id back from a successful submission to the portal service");
                }
                return WebResult.Create(psJobId.Serialize());
            }
            else
            {
                if (!wrSubmitJob.ContainsStackTrace())
                {
                    return new WebResult<string>(wrSubmitJob.Outcome, wrSubmitJob.FailureMessage, String.IsNullOrEmpty(wrSubmitJob.Data) ? null : psJobId.Serialize());
                }
                else
                {
                    return new WebResult<string>(wrSubmitJob.Outcome, wrSubmitJob.FailureMessage, wrSubmitJob.StackTrace, String.IsNullOrEmpty(wrSubmitJob.Data) ? null : psJobId.Serialize());
                }
            }
        }

        public IWebResult<IJobState> GetJobStatus(string uniqueCallId, string jobId)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            // The service id goes through Serializer.Obscure before it is sent, as in the other
            // per-job calls that pass JobSpaceId.
            string getJobStatusResult = _rawService.GetJobStatus(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId));

            return Serializer.DeserializeWebResult<JobState, IJobState>(getJobStatusResult);
        }

        /// <summary>
        /// A single malformed id string makes the whole call throw during deserialization, before
        /// anything is sent.
        /// </summary>
        public IWebResult<ReadOnlyCollection<Tuple<IWebJobId, IJobState>>> GetJobStatuses(string uniqueCallId, IEnumerable<string> webJobIds, bool shallowQuery)
        {
            // We need list of service ids
            List<string> serviceIds = (from webJobId in from webJobIdString in webJobIds select Serializer.Deserialize<PortalServiceJobId>(webJobIdString) select webJobId.ServiceId).ToList();

            // we're expecting ids to already be obscured...
            string getJobStatusesResult = _rawService.GetJobStatuses(uniqueCallId, Serializer.SerializeCollection(serviceIds), shallowQuery);

            IWebResult<ReadOnlyCollection<SerializableTuple<WebJobId, JobState>>> wrResult = Serializer.DeserializeWebResultWithReadOnlyCollectionData<SerializableTuple<WebJobId, JobState>>(getJobStatusesResult);
            // Non-success is passed back with null data, keeping the outcome, message and stack
            // trace.
            if (wrResult.Outcome != ServiceCallOutcome.Success)
            {
                return new WebResult<ReadOnlyCollection<Tuple<IWebJobId, IJobState>>>(wrResult.Outcome, wrResult.FailureMessage, wrResult.StackTrace, null);
            }
            // Entries with null WebData are dropped because ConvertRawWebJobIdToPortalWebJobId
            // throws ArgumentException on them; the query runs only when ToList is called below.
            var joinedList = from serializableTuple in wrResult.Data where serializableTuple.Item1.WebData != null
                             select new Tuple<IWebJobId, IJobState>(ConvertRawWebJobIdToPortalWebJobId(serializableTuple.Item1), serializableTuple.Item2);
            return WebResult.Create(joinedList.ToList().AsReadOnly());
        }

        public IWebResult<IGetJobLogResult> GetJobLog(string uniqueCallId, string jobId, GetJobLogData getJobLogData)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            if (!String.IsNullOrEmpty(uniqueCallId))
            {
                // known bug in the Portal plugin...
                throw new NotImplementedException("Support for uniqueCallId is not implemented yet.  Pass null instead");
            }

            // A non-empty uniqueCallId throws NotImplementedException above, after jobId has been
            // deserialized, so only null or empty reaches this call.
            string jobLogResult = _rawService.GetJobLog(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId),
                                                        getJobLogData.Serialize(true));
            return Serializer.DeserializeWebResult<GetJobLogResult, IGetJobLogResult>(jobLogResult);
        }

        public IWebResult AddLogMessages(string jobId, LogMessageType msgType, ReadOnlyCollection<string> messages)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);
            // Both argument checks run after jobId is deserialized; a null messages collection
            // throws NullReferenceException at Count.
            if (msgType == LogMessageType.All)
                throw new ArgumentException("LogMessageType.All not supported");
            if (messages.Count == 0)
                throw new ArgumentException("messages collection is empty");
            // Each message is sent with the numeric value of msgType.
            string addLogMessagesResult = _rawService.AddLogMessages(webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId), (int)msgType, Serializer.SerializeCollection(messages));

            return Serializer.DeserializeWebResult(addLogMessagesResult);
        }

        public IWebResult AbortJob(string uniqueCallId, string jobId)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            // Pass-through abort; unlike InterruptJob, no files are uploaded first.
            string abortJobResult = _rawService.AbortJob(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId));

            return Serializer.DeserializeWebResult(abortJobResult);
        }

        public IWebResult InterruptJob(string uniqueCallId, string jobId)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            // Rebuilds definitions from the stored cancel patterns, e.g. CancelFiles ["*.stop"]
            // gives one definition with tag "cancel".
            var list = webJobId.CancelFiles.Select(cancelFile => new FileSearchDefinition(cancelFile, "cancel")).ToList();
            // Automatic is false, so nothing is uploaded when no file matches. UploadFiles returns
            // at once when the Portal shares the directory, and the null handle means this upload
            // cannot be cancelled; the interrupt request is sent either way.
            UploadFiles(webJobId, "cancel", webJobId.ClientDirectory, list, false, null);

            string interruptJobResult = _rawService.InterruptJob(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId));

            return Serializer.DeserializeWebResult(interruptJobResult);
        }

        public IWebResult<IFileTransferResult> InquireJobByName(string uniqueCallId, string jobId, ReadOnlyCollection<string> names, WaitHandle cancelHandle)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            string namesString = Serializer.SerializeCollection(names, true);
            string inquireJobByNameResult = _rawService.InquireJobByName(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId), namesString);

            var wrInquireJobByName = Serializer.DeserializeWebResult<FileTransferResult, IFileTransferResult>(inquireJobByNameResult);

            // The raw result is returned unchanged on failure or when the Portal can see the
            // client directory, since no download is needed.
            if (!wrInquireJobByName.Successful() || !webJobId.FileTransferRequired)
            {
                // we're done
                return wrInquireJobByName;
            }
            else
            {
                // continue with download
                DownloadFiles(webJobId.JobSpaceId, webJobId.ServiceId, webJobId.ClientDirectory, wrInquireJobByName.Data.DownloadableFiles, cancelHandle);
                // Cancelled is reported even if some files already arrived; the handle is checked
                // only after DownloadFiles returns.
                return WasCancelled(cancelHandle) ? WebResult.CreateCancelled<IFileTransferResult>() : wrInquireJobByName;
            }
        }

        /// <summary>
        /// Same flow as InquireJobByName, selecting files by tag instead of by name.
        /// </summary>
        public IWebResult<IFileTransferResult> InquireJobByTag(string uniqueCallId, string jobId, ReadOnlyCollection<string> tags, WaitHandle cancelHandle)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            string tagsString = Serializer.SerializeCollection(tags, true);
            string inquireJobByTagResult = _rawService.InquireJobByTag(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId), tagsString);

            var wrInquireJobByTag = Serializer.DeserializeWebResult<FileTransferResult, IFileTransferResult>(inquireJobByTagResult);

            if (!wrInquireJobByTag.Successful() || !webJobId.FileTransferRequired)
            {
                return wrInquireJobByTag;
            }
            else
            {
                // Files land in the original local client directory stored in the job id.
                DownloadFiles(webJobId.JobSpaceId, webJobId.ServiceId, webJobId.ClientDirectory, wrInquireJobByTag.Data.DownloadableFiles, cancelHandle);
                return WasCancelled(cancelHandle) ? WebResult.CreateCancelled<IFileTransferResult>() : wrInquireJobByTag;
            }
        }

        /// <summary>
        /// Same download-on-success flow as the inquire calls, using the finalize result's
        /// DownloadableFiles.
        /// </summary>
        public IWebResult<IFinalizeResult> FinalizeJob(string uniqueCallId, string jobId, FinalizeData finalizeData, WaitHandle cancelHandle)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            string finalizeJobResult = _rawService.FinalizeJob(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId), finalizeData.Serialize(true));

            var wrFinalize = Serializer.DeserializeWebResult<FinalizeResult, IFinalizeResult>(finalizeJobResult);

            if (!wrFinalize.Successful() || !webJobId.FileTransferRequired)
            {
                // we're done
                return wrFinalize;
            }
            else
            {
                // continue with download
                DownloadFiles(webJobId.JobSpaceId, webJobId.ServiceId, webJobId.ClientDirectory, wrFinalize.Data.DownloadableFiles, cancelHandle);
                return WasCancelled(cancelHandle) ? WebResult.CreateCancelled<IFinalizeResult>() : wrFinalize;
            }
        }

        public IWebResult ReleaseJob(string uniqueCallId, string jobId, ReleaseData releaseData)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            string releaseJobResult = _rawService.ReleaseJob(uniqueCallId, webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId), releaseData.Serialize(true));
            var wrRelease = Serializer.DeserializeWebResult(releaseJobResult);

            // The job space is released only after the job release succeeds; the results of the
            // log and ReleaseJobSpace calls are not checked, but exceptions they throw propagate.
            if (wrRelease.Successful())
            {
                // A non-immediate release first writes a log line to the job.
                if (!releaseData.Immediate)
                {
                    IEnumerable<string> logMessages = new List<string> { "Releasing Job Space" };
                    _rawService.AddLogMessages(webJobId.JobSpaceId, webJobId.ServiceId, (int)LogMessageType.Normal, Serializer.SerializeCollection(logMessages));
                }
                _rawService.ReleaseJobSpace(webJobId.JobSpaceId);
            }

            return wrRelease;
        }

        #region JobConclusionInformation

        /// <summary>
        /// Pass-through; the job id supplies the job space and obscured service ids.
        /// </summary>
        public IWebResult<IJobConclusionInformation> GetJobConclusionInformation(string jobId)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);

            String jobConclusionInformationResult = _rawService.GetJobConclusionInformation(webJobId.JobSpaceId, Serializer.Obscure(webJobId.ServiceId));
            return Serializer.DeserializeWebResult<JobConclusionInformation, IJobConclusionInformation>(jobConclusionInformationResult);
        }

        #endregion

        /// <summary>
        /// Call-level operations work on uniqueCallId alone, with no job id to deserialize.
        /// </summary>
        public IWebResult CancelCall(string uniqueCallId)
        {
            string cancelCallResult = _rawService.CancelCall(uniqueCallId);
            return Serializer.DeserializeWebResult(cancelCallResult);
        }

        public IWebResult CompleteCall(string uniqueCallId)
        {
            string completeCallResult = _rawService.CompleteCall(uniqueCallId);
            return Serializer.DeserializeWebResult(completeCallResult);
        }

        #region Diagnostic Methods
        /// <summary>
        /// The diagnostic calls below pass raw strings through the serializer, wrapping list data
        /// in read-only collections.
        /// </summary>
        public IWebResult<ReadOnlyCollection<string>> GetClusterConfigurations()
        {
            string result = _rawService.GetClusterConfigurations();
            return Serializer.DeserializeWebResultWithReadOnlyCollectionData<string>(result);
        }

        public IWebResult<ReadOnlyCollection<IClusterConfigurationInformation>> GetClusterConfigurationsWithInformation()
        {
            string result = _rawService.GetClusterConfigurationsWithInformation();
            return Serializer.DeserializeWebResultWithReadOnlyCollectionData<ClusterConfigurationInformation, IClusterConfigurationInformation>(result);
        }

        public IWebResult<ReadOnlyCollection<IQueueInformation>> GetQueues(string clusterConfiguration)
        {
            string result = _rawService.GetQueues(clusterConfiguration);
            return Serializer.DeserializeWebResultWithReadOnlyCollectionData<QueueInformation, IQueueInformation>(result);
        }

        public IWebResult<ReadOnlyCollection<IConfiguredQueue>> GetConfiguredQueues()
        {
            string result = _rawService.GetConfiguredQueues();
            return Serializer.DeserializeWebResultWithReadOnlyCollectionData<ConfiguredQueue, IConfiguredQueue>(result);
        }

        public IWebResult<IJobInformation> GetJobInformation(string jobId)
        {
            PortalServiceJobId webJobId = Serializer.Deserialize<PortalServiceJobId>(jobId);
            // Only the service id is sent, without the job space id or Obscure, unlike the other
            // per-job calls.
            string result = _rawService.GetJobInformation(webJobId.ServiceId);
            IWebResult<IJobInformation> wrJobInformation = Serializer.DeserializeWebResult<JobInformation, IJobInformation>(result);

            if (wrJobInformation.Outcome != ServiceCallOutcome.Success)
            {
                return wrJobInformation;
            }

            // Conversion rebuilds the job id as a portal id and shifts SubmitTime to local time;
            // it returns null for jobs whose WebData is empty or "Portal UI Job".
            IJobInformation localTimeJobInformation = ConvertRawJobInformationToPortalJobInformation(wrJobInformation.Data);

            // Such jobs are reported as a failure here, while GetAllJobInformation skips them.
            if (localTimeJobInformation == null)
            {
                return WebResult.CreateFailure<IJobInformation>("Failed to convert raw JobInformation");
            }

            return WebResult.Create(localTimeJobInformation);
        }

        public IWebResult<ReadOnlyCollection<IJobInformation>> GetAllJobInformation()
        {
            string result = _rawService.GetAllJobInformation();
            IWebResult<ReadOnlyCollection<IJobInformation>> wrJobInformation = Serializer.DeserializeWebResultWithReadOnlyCollectionData<JobInformation, IJobInformation>(result);

            if (wrJobInformation.Outcome != ServiceCallOutcome.Success)
            {
                return wrJobInformation;
            }

            List<IJobInformation> convertedJobInfo = new List<IJobInformation>();

            foreach (IJobInformation rawJobInformation in wrJobInformation.Data)
            {
                IJobInformation localTimeJobInformation = ConvertRawJobInformationToPortalJobInformation(rawJobInformation);
                // Example: three raw entries, one of them a "Portal UI Job", give a two-element
                // result; an entry whose WebData is null makes the conversion throw instead.
                if (localTimeJobInformation != null)
                {
                    convertedJobInfo.Add(localTimeJobInformation);
                }
            }

            return WebResult.Create(convertedJobInfo.AsReadOnly());
        }

        public IWebResult<ReadOnlyCollection<IWebJobId>> GetJobs()
        {
            string result = _rawService.GetJobs("unused data");
            IWebResult<ReadOnlyCollection<IWebJobId>> wrJobs = Serializer.DeserializeWebResultWithReadOnlyCollectionData<WebJobId, IWebJobId>(result);

            if (wrJobs.Outcome != ServiceCallOutcome.Success)
            {
                return wrJobs;
            }

            // Same null filter as GetAllJobInformation; the Cast turns the WebJobId list into the
            // interface type.
            var converted = wrJobs.Data.Select(ConvertRawWebJobIdToPortalWebJobId).Where(jobId => jobId != null).Cast<IWebJobId>().ToList();
            return WebResult.Create(converted.AsReadOnly());
        }
        #endregion diagnostic methods

        #region private methods

        private static bool WasCancelled(WaitHandle cancelHandle)
        {
            // A null handle means never cancelled; WaitOne(0) polls without blocking.
            return ((cancelHandle != null) && (cancelHandle.WaitOne(0)));

        }

        /// <summary>
        /// Rebuilds the PortalServiceJobId string that CreateJob and SubmitJob hand to callers from
        /// the raw job id and the WebSubmitData stored with the job, so listed jobs can be passed
        /// back into the per-job methods.
        /// </summary>
        private static WebJobId ConvertRawWebJobIdToPortalWebJobId(IWebJobId rawWebJobId)
        {
            if (rawWebJobId == null) throw new ArgumentNullException("rawWebJobId");
            // Null WebData is rejected by exception, whereas empty or "Portal UI Job" WebData
            // returns null below.
            if (rawWebJobId.WebData == null) throw new ArgumentException("rawWebJobId.WebData is null");

            // We expect that any job in portal created via RSM will be tagged with the web data, and contain a serialized PortalJobId.  PortalJobId subclasses WebJobId and we return
            // that serialized representation to the Portal Service.

            // If the web data is empty or equal to Portal UI Jobs, just skip it.
            if (String.IsNullOrEmpty(rawWebJobId.WebData) || rawWebJobId.WebData == "Portal UI Job")
            {
                // anything that doesn't have the web data is from some other source...not RSM
                return null;
            }

            WebSubmitData webSubmitData = Serializer.Deserialize<Data.Inputs.WebSubmitData>(rawWebJobId.WebData);
            // The transfer flag is the inverse of ClientDirectoryVisible, matching how CreateJob
            // and SubmitJob wrote it.
            string serviceWebJobId = new PortalServiceJobId(rawWebJobId.JobId, webSubmitData.JobSpaceId, webSubmitData.ClientDirectory, webSubmitData.PortalOverriddenClientDirectory, webSubmitData.CancelFiles, !webSubmitData.ClientDirectoryVisible).Serialize();
            return new WebJobId(serviceWebJobId, webSubmitData.PortalIdData);
        }

        private static IJobInformation ConvertRawJobInformationToPortalJobInformation(IJobInformation jobInformation)
        {
            WebJobId convertedWebJobId = ConvertRawWebJobIdToPortalWebJobId(jobInformation.JobId);
            // A null JobId throws ArgumentNullException from the conversion above.
            // SubmitTime.ToLocalTime leaves a Local-kind value unchanged and treats an Unspecified
            // one as UTC.
            return convertedWebJobId == null ? null : new JobInformation(convertedWebJobId, jobInformation.Name, jobInformation.Owner, jobInformation.SubmitTime.ToLocalTime(),
                                                                 jobInformation.ConfiguredQueue, jobInformation.ClusterConfiguration, jobInformation.ClusterQueue,
                                                                 jobInformation.ClusterJobId, jobInformation.ClientDirectory);
        }

        /// <summary>
        /// Temporary hack for Portal COM object to make sure this job runs on the correct number of cores.  Should be fixed once
        /// we have correct plugin.  Job will always take 1 if we cannot find it.
        /// </summary>
        /// <param name="clientDirectory">Directory containing the temp file commands.xml</param>
        /// <param name="commandsXmlFileName">The RSM App -print-commands-xml name</param>
        /// <returns>Number of cores in commands.xml located in the client directory or 1 if we cannot find it</returns>
        private static int HackToReadCoresFromCommandsXml(string clientDirectory, string commandsXmlFileName)
        {
            // Example: directory C:\work and name commands.xml give C:\work\commands.xml.
            string fileName = Path.Combine(clientDirectory, commandsXmlFileName);
            if (!File.Exists(fileName))
            {
                return 1;
            }
            // Cores is returned exactly as parsed from the file, with no range check.
            GenericCommands commonCommands = CommandsXmlReader.LoadCommandsFile(fileName, String.Empty, CommandPlatform.Cluster);
            return commonCommands.Cores;
        }

        /// <summary>
        /// Sends the files that CreateFileListFromFileDefinitions selects for the tag, one raw
        /// UploadFile call per file, after logging their names to the job.
        /// </summary>
        private void UploadFiles(PortalServiceJobId psJobId, string tag,
            string originalClientDirectory,
            IEnumerable<FileSearchDefinition> list,
            bool automaticInputs,
            WaitHandle cancelHandle)
        {
            // Nothing is uploaded when the Portal shares the client directory.
            if (!psJobId.FileTransferRequired)
            {
                return;
            }

            // We have a reference loaded into the client directory here that we can use to relativize for uploads....
            ReadOnlyCollection<String> localFiles = CreateFileListFromFileDefinitions(originalClientDirectory, list, tag, automaticInputs);
            
            // Aggregate throws on an empty sequence, so names are joined only when there is at
            // least one file; example: two files give "a.cas, b.dat".
            if (localFiles.Count > 0)
            {
                // Keep portal clients up to date on file transfer
                String fileNamesShownToUser = localFiles.Select(Path.GetFileName).Aggregate((a, b) => a + ", " + b);
                IEnumerable<string> logMessages = new List<string> { Message.Format("Uploading files to Portal: {0}", fileNamesShownToUser) };

                _rawService.AddLogMessages(psJobId.JobSpaceId, psJobId.ServiceId, (int)LogMessageType.FileHandling, Serializer.SerializeCollection(logMessages));

            }
            
            foreach (String localFile in localFiles)
            {
                
                // The second argument is the local full path, the third the name left after
                // PathHelper strips originalClientDirectory.
                _rawService.UploadFile(psJobId.JobSpaceId, localFile, PathHelper.StripOffBaseDirectory(originalClientDirectory, localFile), cancelHandle);
                // Polled after each file, so the file being sent finishes or is stopped by the raw
                // call, and the remaining files are skipped.
                if (WasCancelled(cancelHandle))
                {
                    break;
                }
            }

        }

        /// <summary>
        /// Mirrors UploadFiles in reverse: logs the names, then fetches each Portal file into
        /// clientDirectory, skipping any that would land outside it.
        /// </summary>
        private void DownloadFiles(string jobSpaceId, string serviceId, string clientDirectory, ReadOnlyCollection<String> downloadableFiles, WaitHandle cancelHandle)
        {
            // The early return also keeps the Aggregate below from throwing on an empty list.
            if (downloadableFiles.Count == 0)
            {
                return;
            }

            // Keep portal clients up to date on file transfer
            String fileNamesShownToUser = downloadableFiles.Select(Path.GetFileName).Aggregate((a, b) => a + ", " + b);
            IEnumerable<string> logMessages = new List<string> { Message.Format("Downloading files from Portal: {0}", fileNamesShownToUser) };
            
            _rawService.AddLogMessages(jobSpaceId, serviceId, (int)LogMessageType.FileHandling, Serializer.SerializeCollection(logMessages));
  
            foreach (string portalFile in downloadableFiles)
            {
                // A rooted portalFile makes Path.Combine return portalFile itself, so the
                // containment check below still applies to it.
                string localFile = Path.Combine(clientDirectory, portalFile);
                // Example: clientDirectory C:\work and portalFile ..\x.txt resolve to C:\x.txt,
                // which fails the check and is logged and skipped.
                if (!IsInsideDirectory(clientDirectory, localFile))
                {
                    LogService.Log(LogLevel.Error, SystemMessage.Format("Skipping download of file outside the client directory: {0}", portalFile));
                    continue;
                }
                // The handle is passed to the raw download as well as polled afterward.
                _rawService.DownloadFile(jobSpaceId, portalFile, localFile, cancelHandle);
                if (WasCancelled(cancelHandle))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Tells whether path resolves under directory after both are made absolute.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string path)
        {
            // An empty directory means the current directory.
            string baseFull = Path.GetFullPath(String.IsNullOrEmpty(directory) ? "." : directory);
            // The trailing separator stops C:\work from matching C:\work2\a.txt, which would
            // otherwise share the prefix.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            // The comparison ignores case, so C:\Work\a.txt counts as inside C:\work.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        #region helper class for events

        /// <summary>
        /// Lets the Action-based SubmitJob overload reuse the listener-based one.
        /// </summary>
        private class ActionSubmitJobEventsListener : IPortalSubmitJobEventListener
        {
            private readonly Action _uploadCompleteCallback;

            public ActionSubmitJobEventsListener(Action uploadCompleteCallback)
            {
                _uploadCompleteCallback = uploadCompleteCallback;
            }

            public void UploadToPortalComplete()
            {
                if (_uploadCompleteCallback != null)
                {
                    _uploadCompleteCallback.Invoke();
                }
            }
        }

        #endregion

        #region Diagnostics Helper
        /// <summary>
        /// Serializes the operation name with SerializeAny and the input with Serialize, sends both
        /// with the call id, and deserializes the result as TResult.
        /// </summary>
        private IWebResult<TResult> PerformDiagnosticOperation<TInput, TResult>(string uniqueCallId, DiagnosticOperationNames name, TInput data)
            where TInput : AbstractDiagnosticOperationData
            where TResult : IDiagnosticOperationResult
        {
            string serializedName = Serializer.SerializeAny(name);
            string serializedInput = Serializer.Serialize(data);

            string result = _rawService.PerformDiagnosticOperation(uniqueCallId, serializedName, serializedInput);
            return Serializer.DeserializeWebResult<TResult>(result);
        }
        #endregion // helper methods

        #endregion // private methods
    }
}
