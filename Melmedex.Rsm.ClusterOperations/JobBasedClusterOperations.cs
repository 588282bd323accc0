/*
 * Runs each cluster job action (submit, inquire, interrupt, status, finalize, cancel, release) by
 * building the matching operation with the shared cluster factory and the job's behaviors,
 * executing it once and disposing it. The behaviors object is fixed per instance, either picked
 * from the job type or supplied by the caller. It is consulted for distribution, exit-code
 * validation, cancel handling and the post-run check. Status also streams new lines from the job's
 * live stdout and stderr files into the logger. It keeps the byte offsets already read in a
 * position file in the working directory, under a directory lock. Finalize adds a clock check
 * based on two test files' timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterOperations.Behaviors;
using Melmedex.Rsm.ClusterOperations.Operations;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations
{
    public class JobBasedClusterOperations : ClusterOps, IClusterOperations
    {
        //Behavior is either specific behaviors depending on the job type, or generic
        private readonly IBehaviors _behaviors;
        /// <summary>
        /// Factory handed to every operation this class builds. The two shorter constructors always
        /// pass Cluster.CreateInstance.
        /// </summary>
        private readonly ClusterInstanceCreator _clusterInstanceCreator;

        /// <summary>
        /// Behaviors are picked from jobInfo.JobType here, before any operation runs. So an
        /// EKMSERVO job type throws NotSupportedException at construction, and an unknown type
        /// falls back to GenericBehaviors.
        /// </summary>
        public JobBasedClusterOperations(IClusterOperationsLogger logger, ClusterJobInfo jobInfo)
            : this(GetSpecificBehaviors(logger, jobInfo), Cluster.CreateInstance)
        {
        }

        public JobBasedClusterOperations(IBehaviors behaviors)
            : this(behaviors, Cluster.CreateInstance)
        {
            // This check runs after the chained constructor has assigned the fields, but the throw
            // still keeps the instance from reaching the caller. The other two constructors do no
            // such check.
            if (behaviors == null)
            {
                throw new ArgumentException("Behaviors can not be set to Null");
            }
        }
        //Use this constructor to create a fake cluster in unit tests
        public JobBasedClusterOperations(IBehaviors behaviors, ClusterInstanceCreator clusterFactory)
        {
            _behaviors = behaviors;
            _clusterInstanceCreator = clusterFactory;
        }

        public ClusterOperationResult Submit(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IJobHandle handle, GenericCommands commandGroup, out string jobId, out bool sharedRemoteDirectory)
        {
            // Behaviors goes in both as a constructor argument and through the initializer. The
            // out values are read from the operation after Execute and before it is disposed.
            using (var script = new SubmitOperation(_clusterInstanceCreator, jobInfo, logger, _behaviors, commandGroup, _behaviors.IsDistributedAllowed()) {Behaviors = _behaviors})
            {
                var returnresult = script.Execute(logger, jobInfo, handle);
                sharedRemoteDirectory = script.IsRemoteWorkingDirectoryShared;
                jobId = script.JobId;
                return returnresult;
            }
        }

        public ClusterOperationResult Inquire(ClusterJobInfo jobInfo, IClusterOperationsLogger logger,
            IJobHandle handle, IEnumerable<string> fileSearchPatterns)
        {
            using (var script = new InquireOperation(_clusterInstanceCreator, jobInfo, logger, _behaviors, _behaviors.IsDistributedAllowed())
                                         {
                                             FileSearchPatterns = fileSearchPatterns
                                         })
            {
                return script.Execute(logger, jobInfo, handle);
            }
        }

        public ClusterOperationResult Interrupt(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IJobHandle handle)
        {
            // With GenericBehaviors the graceful PreCancel writes an interrupt file and returns
            // Ignored, so an InterruptOperation follows. A behavior that returns Handled instead
            // goes straight to a full Cancel.
            if (_behaviors.PreCancel(false) == CancelResult.Ignored)
            {
                using (
                    var script = new InterruptOperation(_clusterInstanceCreator, jobInfo, logger, _behaviors,
                                                        _behaviors.IsDistributedAllowed()))
                {
                    return script.Execute(logger, jobInfo, handle);
                }
            }
            var cancelResult = Cancel(jobInfo, logger, handle);
            // A successful cancel is reported as Aborted. Any other result passes through
            // unchanged.
            if (cancelResult == ClusterOperationResult.Success)
            {
                return ClusterOperationResult.Aborted;
            }
            return cancelResult;
        }

        public ClusterOperationResult Status(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IJobHandle handle, bool showOutput, out ClusterStatus clusterStatus)
        {
            // ExitCodeValidation is passed as a delegate, so the status operation judges exit
            // codes by the job's own rule (only 0 by default).
            using (var script = new StatusOperation(_clusterInstanceCreator, jobInfo, logger, _behaviors, _behaviors.IsDistributedAllowed())
                                         {
                                             ValidateExitCode = _behaviors.ExitCodeValidation,
                                             ShowOutput = showOutput, 
                                         })
            {
                var returnresult = script.Execute(logger, jobInfo, handle);

                // Messages gathered during Execute are kept only when the status is Failed,
                // Unknown or Finished, and cleared for any other status. The live-log lines are
                // added after this, so they are never cleared by it.
                if (script.DeterminedStatus != ClusterStatus.Failed && script.DeterminedStatus != ClusterStatus.Unknown && script.DeterminedStatus != ClusterStatus.Finished)
                {
                    logger.ClearMessages();
                }

                LogNewLiveLogMessages(jobInfo, logger);

                clusterStatus = script.DeterminedStatus;
                return returnresult;
            }
        }

        public ClusterOperationResult Finalize(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IJobHandle handle, IEnumerable<string> fileSearchPatterns, out JobCommandResults additionalCommandResults)
        {
            //Do finalize first, using the exitcode
            using (var script = new FinalizeOperation(_clusterInstanceCreator, jobInfo, logger, _behaviors, _behaviors.IsDistributedAllowed())
                                         {
                                             FilesToDownload = fileSearchPatterns,
                                         })
            {
                var syncResult = script.Execute(logger, jobInfo, handle);
                // A null exit-code list becomes an empty one, so additionalCommandResults is set
                // on every path, including a failed finalize.
                additionalCommandResults = new JobCommandResults(script.CommandExitCodes ?? new List<int>().AsReadOnly());
                // Returning here skips both the clock check and PostRun. The using block still
                // disposes the operation.
                if (syncResult != ClusterOperationResult.Success)
                {
                    return syncResult;
                }
            }

            // Runs only after a successful finalize. Its findings are only logged and never change
            // the result.
            ClusterExecutionNodeSystemTimeCheck(logger, jobInfo.WorkingDirectory);

            // PostRun has the last word: false turns an otherwise successful finalize into Failed.
            if (!_behaviors.PostRun())
            {
                return ClusterOperationResult.Failed;
            }
            return ClusterOperationResult.Success;
        }

        public ClusterOperationResult Cancel(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IJobHandle handle)
        {
            using (
                var script = new CancelOperation(_clusterInstanceCreator, jobInfo, logger, _behaviors, _behaviors.IsDistributedAllowed()))
            {
                return script.Execute(logger, jobInfo, handle);
            }
        }

        public ClusterOperationResult Release(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IJobHandle handle, bool forceCleanup)
        {
            using (var script = new ReleaseOperation(_clusterInstanceCreator, jobInfo, logger, _behaviors, _behaviors.IsDistributedAllowed()) {ForceCleanup = forceCleanup })
            {
                return script.Execute(logger, jobInfo, handle);
            }
        }

        /// <summary>
        /// Adds any live-log lines written since the previous call to the logger. Reading the saved
        /// offsets, logging and writing the new offsets all happen under one DirectoryLocker named
        /// LiveLogMessageLock on the working directory.
        /// </summary>
        private static void LogNewLiveLogMessages(ClusterJobInfo jobInfo, IClusterOperationsLogger logger)
        {
            var liveLogPositionFile = Path.Combine(jobInfo.WorkingDirectory, RsmClusterConstantsAndFiles.LiveLogPositionFileName);
            var stdOutLiveFilePath = Path.Combine(jobInfo.WorkingDirectory, RsmClusterConstantsAndFiles.ClusterOutputLiveLogFileName);
            var stdErrLiveFilePath = Path.Combine(jobInfo.WorkingDirectory, RsmClusterConstantsAndFiles.ClusterErrorLiveLogFileName);

            using (new DirectoryLocker(jobInfo.WorkingDirectory, "LiveLogMessageLock"))
            {
                try
                {
                    GetMessagesAndUpdatePositionFile(logger, stdOutLiveFilePath, stdErrLiveFilePath, liveLogPositionFile);
                }
                catch (InvalidDataException)// In this case the data read is misaligned. We thus don't get new messages this time. When a new directory lock has been established, we try getting the messages again.
                {
                }
                catch (DirectoryNotFoundException) // Live log files might not have been created at time of job execution (cluster takes some time) so we fail quietly.
                {
                }
            }
        }

        /// <summary>
        /// Reads the saved stdout and stderr offsets, or starts at 0 and 0 when no position file
        /// exists. It then logs the new lines and rewrites the file with the new offsets.
        /// </summary>
        private static void GetMessagesAndUpdatePositionFile(IClusterOperationsLogger logger, string stdOutLiveFilePath, string stdErrLiveFilePath, string liveLogPositionFile)
        {
            if (!File.Exists(liveLogPositionFile)) // First time this is called
            {
                using (var fs = new FileStream(liveLogPositionFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    // This branch also runs after a read error deleted the position file, so both
                    // live logs are then read again from their start.
                    LogMessagesAndUpdatePositionFile(logger, stdOutLiveFilePath, stdErrLiveFilePath, 0, 0, fs);
                }
            }
            else // Normal case
            {
                long readPositionOut;
                long readPositionErr;
                try
                {
                    using (var fs = new FileStream(liveLogPositionFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    using (var sr = new StreamReader(fs))
                    {
                        // The file holds two lines, the stdout offset then the stderr offset, in
                        // invariant culture. A missing line makes ReadLine return null, which
                        // long.Parse rejects with ArgumentNullException.
                        readPositionOut = long.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
                        readPositionErr = long.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception e)
                {
                    // If the file is unreadable or malformed, it is deleted and nothing is logged
                    // this round. The next call finds no file and starts again from offset 0.
                    if (e is IOException || e is FormatException || e is OverflowException || e is ArgumentNullException)
                    {
                        logger.AddMessage(LogMessageType.Trace, LogMessageSource.Cluster, 0, "Error reading the LiveLog Position File: " + e);
                        ClusterOperationUtilities.TryToDeleteFile(logger, liveLogPositionFile, false);
                        return;
                    }
                    throw;
                }

                // Opened a second time because the reader's using block has closed the first
                // stream.
                using (var fs = new FileStream(liveLogPositionFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    LogMessagesAndUpdatePositionFile(logger, stdOutLiveFilePath, stdErrLiveFilePath, readPositionOut, readPositionErr, fs);
                }
            }
        }

        private static void LogMessagesAndUpdatePositionFile(IClusterOperationsLogger logger, string stdOutLiveFilePath, string stdErrLiveFilePath, long previousOutputLength, long previousErrorLength, FileStream fs)
        {
            var newPositions = GetNewLiveLogMessages(logger, stdOutLiveFilePath, stdErrLiveFilePath, previousOutputLength, previousErrorLength);
            // Writes both new offsets from the start of the stream. Disposing the writer also
            // closes fs.
            using (var sw = new StreamWriter(fs))
            {
                sw.WriteLine(newPositions.Item1.ToString(CultureInfo.InvariantCulture));
                sw.WriteLine(newPositions.Item2.ToString(CultureInfo.InvariantCulture));
                sw.Flush();
            }
        }

        /// <summary>
        /// Reads both live files before logging either. Stdout lines go to the logger as Info and
        /// stderr lines as Caution, both with source User. The returned pair is (stdout offset,
        /// stderr offset) for the position file.
        /// </summary>
        private static Tuple<long, long> GetNewLiveLogMessages(IClusterOperationsLogger logger, string stdOutLiveFilePath, string stdErrLiveFilePath, long previousOutputLength, long previousErrorLength)
        {
            var outMessages = GetNewMessagesFromFile(previousOutputLength, stdOutLiveFilePath, out long outputStreamLength);
            var errMessages = GetNewMessagesFromFile(previousErrorLength, stdErrLiveFilePath, out long errorStreamLength);

            foreach (var m in outMessages)
            {
                if (m != null) logger.AddMessage(LogMessageType.Info, LogMessageSource.User, 60000, m);
            }
            foreach (var m in errMessages)
            {
                if (m != null) logger.AddMessage(LogMessageType.Caution, LogMessageSource.User, 60000, m);
            }

            return new Tuple<long, long>(outputStreamLength, errorStreamLength);
        }

        /// <summary>
        /// Returns the complete lines appended to the file after byte offset previousStreamLength.
        /// It sets streamLength to the offset the next call should start from. A missing file gives
        /// no lines and an offset of 0.
        /// </summary>
        internal static IEnumerable<string> GetNewMessagesFromFile(long previousStreamLength, string fullFileName, out long streamLength)
        {
            var message = new List<string>();
            streamLength = 0;

            if (File.Exists(fullFileName))
            {
                var all = "";
                // FileShare.ReadWrite lets this read while the job is still writing to the file.
                using (var fsOut = new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    streamLength = fsOut.Length;

                    // Equal lengths mean nothing new. A file shorter than the saved offset throws
                    // InvalidDataException, which LogNewLiveLogMessages swallows before any new
                    // offsets are written, so the saved offsets stay as they were.
                    if (previousStreamLength == streamLength)
                    {
                        return new List<string>();
                    }

                    if (previousStreamLength > streamLength)
                    {
                        throw new InvalidDataException(Melmedex.Rsm.Utilities.Locale.Message.Format("Error in liveLog message handling. Cached stream length is longer than file length."));
                    }

                    fsOut.Seek(previousStreamLength, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fsOut))
                    {
                        all = sr.ReadToEnd();
                        // After ReadToEnd the stream sits at the end of the file, so this is the
                        // offset just past the last byte read.
                        streamLength = fsOut.Position;
                        sr.Close();
                    }
                }

                // Lines are split on both Windows and Unix line endings. Empty entries are kept
                // because an empty last entry is what shows that the text ended with a line break.
                message = all.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();

                var incompleteByteCount = 0;

                // Example: reading 'a\nb\npar' (7 bytes) from offset 100 gives [a, b, par]. The
                // last entry par is a partial line, so its 3 UTF-8 bytes are subtracted: 107 - 3 =
                // 104, and par is read again whole next time. Reading 'a\nb\n' gives [a, b, '']
                // instead, and only the empty entry is dropped.
                if (message.Count > 1 && !string.IsNullOrWhiteSpace(message.Last())) // Only handle incomplete message if the last string isn't empty, which would indicate that we have a full last line.
                {
                    // The byte count assumes the text is UTF-8, matching the StreamReader's
                    // default decoding.
                    var utf8 = new System.Text.UTF8Encoding();
                    incompleteByteCount = utf8.GetBytes(message.Last()).Count();
                }

                // A single entry (new text with no line break) never counts as incomplete. It is
                // returned as a line, and streamLength stays at the end of the file.
                if (incompleteByteCount > 0)
                {
                    streamLength = streamLength - incompleteByteCount;
                    message.RemoveAt(message.Count - 1);
                }
                else if (string.IsNullOrWhiteSpace(message.Last()))
                {
                    // Reached when the last entry is blank. An empty entry after a final line
                    // break is dropped, and so is a whitespace-only entry, whose bytes still count
                    // as read.
                    message.RemoveAt(message.Count - 1);
                }
            }

            return message;
        }

        /// <summary>
        /// Compares the last-write times of tEsT.in and test.out in the working directory. If the
        /// output is not newer than the input, it logs a caution about unsynchronized clocks. If
        /// either file is missing, only the two debug messages are logged.
        /// </summary>
        private static void ClusterExecutionNodeSystemTimeCheck(IClusterOperationsLogger logger, string workingDirectory)
        {
            try
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Cluster execution nodes system time test ..."));
                var testOutputPath = Path.Combine(workingDirectory, "test.out");
                var testInputPath = Path.Combine(workingDirectory, "tEsT.in");
                if (File.Exists(testInputPath) && File.Exists(testOutputPath))
                {
                    var inputWriteTime = File.GetLastWriteTime(testInputPath);
                    var outputWriteTime = File.GetLastWriteTime(testOutputPath);
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, "tEsT.in file: " + inputWriteTime);
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, "test.out file: " + outputWriteTime);
                    if (inputWriteTime >= outputWriteTime)
                    {
                        logger.AddMessage(LogMessageType.Caution, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.Message.Format("Warning: Test output file has timestamp that is earlier than test input file timestamp. Please make sure job execution node system clock is in sync with head node! This may affect RSMs ability to automatically download job files."));
                    }
                }
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Cluster execution nodes system time test done."));
            }
            catch (Exception e)
            {
                // I/O and permission errors only produce a debug message, so this check never
                // fails Finalize. Other exceptions propagate.
                if (e is IOException || e is UnauthorizedAccessException)
                {
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.Cluster, 30000, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Exception while doing Cluster OS time test: {0}", e.Message));
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Matches JobType case-insensitively through ToUpperInvariant, so 'ekm' picks
        /// EkmBehaviors. Every branch passes the same four arguments, with the input files taken
        /// from the file definition's normal input search patterns. A null JobType throws
        /// NullReferenceException.
        /// </summary>
        private static IBehaviors GetSpecificBehaviors(IClusterOperationsLogger logger, ClusterJobInfo jobInfo)
        {
            switch (jobInfo.JobType.ToUpperInvariant())
            {
                case "SERVERTEST":
                    return new ServerTestBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "MECHANICAL_MELMEDEX":
                    return new MechanicalMelmedexBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "MECHANICAL_AUTODYN":
                    return new MechanicalAutodynBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "MECHANICAL_RBD":
                    return new MechanicalRbdBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "MECHANICAL_TOPO":
                    return new MechanicalTopoBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "WORKBENCH_MELMEDEX":
                    return new WorkbenchMelmedexBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "WORKBENCH_CFX":
                    return new WorkbenchCfxBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "WORKBENCH_FLUENT":
                    return new WorkbenchFluentBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "WORKBENCH_ICEPAK":
                    return new WorkbenchIcepakBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "WORKBENCH_POLYFLOW":
                    return new WorkbenchPolyFlowBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "WORKBENCH_TESTING":
                    return new WorkbenchTestingBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "WORKBENCH_DESIGNPOINT":
                    return new WorkbenchDesignPointBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "EKM":
                    return new EkmBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                case "EKMSERVO":
                    // EkmServoBehaviors throws from its constructor, so this case always ends in
                    // NotSupportedException.
                    return new EkmServoBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
                default:
                    // Unlisted job types get the plain defaults.
                    return new GenericBehaviors(logger, jobInfo.WorkingDirectory, jobInfo.ClusterType, jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
            }
        }
    }
}
