using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.Interfaces;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterIntegration.Variables;

namespace Melmedex.Rsm.ClusterOperations.Operations
{
    /// <summary>
    ///     Executes a cluster submit command on underlying cluster manager.  Assumes that all data and scripts have already
    ///     been uploaded to the remote cluster, staging directory.  This operation will complete when the job has been accepted
    ///     by the cluster queue, not when it has
    ///     completed.
    /// </summary>
    internal sealed class SubmitOperation : AbstractJobBasedClusterOperation, ICanUploadInputFiles
    {
        #region private - public shared members
        #region c'tor
        internal SubmitOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo, IClusterOperationsLogger logger, IBehaviors behaviors,
                            GenericCommands commandGroup, bool allowDistributed)
            : base(clusterFactory, jobInfo, logger, behaviors, commandGroup, allowDistributed, true)
        {
        }
        #endregion
        /// <summary>
        /// Executes the operation.
        /// </summary>
        /// <param name="logger">The logger to log any status messages to.</param>
        /// <param name="jobInfo">The job info, containing information about the job to run.</param>
        /// <param name="handle">A job handle object that has been pre-setup to allow the operation to determine if the end user has requested a cancel or pause of the job.</param>
        /// <returns>
        /// The result of the operation.
        /// </returns>
        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            // Done before validation so that, for a remote job, the working directory carries the
            // identifier file for the whole submit; it is removed only on the path that reaches
            // RemoveDirectoryIdentifier, so an exception or a cancel before that leaves the file
            // in place.
            CreateDirectoryIdentifier(jobInfo);
            // Expansion rewrites each command's Application and Arguments in place, so it must run
            // before the log dump and before PerformPreSubmitValidation, which rewrites them
            // again; running it twice would apply the expansion to already expanded text.
            if (!ValidateAndExpandCommands(logger, CommandGroup))
            {
                throw new GenericClusterException(Message.Format("Failure during command validation."));
            }

            logger.AddMessage(LogMessageType.Debug, LogMessageSource.System, 0, SystemMessage.Format("Environment variables:"));
            foreach (var variable in Environment)
            {
                // Only the AWP root variable is logged at the default level; every other variable
                // is logged at debug level.
                var type = (variable.Key == ApplicationConfiguration.AwpRootEnvironmentVariableName) ? LogMessageType.Default : LogMessageType.Debug;
                logger.AddMessage(type, LogMessageSource.System, 0, SystemMessage.Format("    {0}={1}", variable.Key, variable.Value.Value));
            }

            // The indexer lookups in AddJobInfoToLog throw KeyNotFoundException if
            // RSM_PYTHON_HOME, RSM_HPC_JOBNAME or RSM_HPC_DISTRIBUTED is absent from Environment.
            AddJobInfoToLog(jobInfo, logger, CommandGroup, Environment);
            if (!PerformPreSubmitValidation(jobInfo, logger, CommandGroup, Behaviors, Environment))
            {
                throw new GenericClusterException(Message.Format("Presubmit validation failed."));
            }

            // The only cancel check before the cluster is contacted; PreSubmit queries the cluster
            // and writes control.txt, so stopping here avoids both.
            if (handle.ShouldStop)
            {
                return ClusterOperationResult.Cancelled;
            }

            // PreSubmit throws on a missing parallel environment or queue, and returns false only
            // when the control file could not be completed.
            if (!PreSubmit(logger, jobInfo, handle, CommandGroup))
            {
                throw new GenericClusterException(Message.Format("Presubmit failed."));
            }

            // SubmitJob returns null without submitting when the handle is already killed or
            // stopping.
            JobId = SubmitJob(logger, jobInfo, handle);
            // A kill or stop together with no job ID counts as a cancel, and this return skips removing
            // the directory identifier; a kill or stop that still produced an ID falls through to success.
            if ((handle.HasBeenKilled || handle.ShouldStop) && (string.IsNullOrWhiteSpace(JobId)))
            {
                return ClusterOperationResult.Cancelled;
            }
            RemoveDirectoryIdentifier(logger, jobInfo);
            // Reached after the identifier is removed, so a failed submit still cleans it up
            // before throwing.
            if (string.IsNullOrWhiteSpace(JobId))
            {
                throw new GenericClusterException(Message.Format("Cluster submission command failed to return a job ID."));
            }
            return ClusterOperationResult.Success;
        }
        #endregion

        #region private/internal members
        /// <summary>
        /// The behaviors used to prepare the job commands.
        /// </summary>
        internal IBehaviors Behaviors { private get; set; }
        /// <summary>
        /// The cluster job ID.
        /// </summary>
        internal string JobId { get; private set; }
        /// <summary>
        /// Set only by UploadInputFiles, when the upload command reports that no upload is needed.
        /// </summary>
        internal bool IsRemoteWorkingDirectoryShared { get; private set; }
        /// <summary>
        /// Sends the actual submit command to the cluster.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="jobInfo">The job Info.</param>
        /// <param name="jobHandle">The job handle.</param>
        /// <returns>The cluster job ID if one has been specified in the parsing pattern.</returns>
        internal string SubmitJob(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle jobHandle)
        {
            // With storage management on, the job's own input patterns are left out and only the
            // fixed RSM files are passed to the submit command.
            bool storageManagementEnabled =
                ApplicationConfiguration.AppSettingsConfiguration.JobManagementSettings.TryGet("UseStorageManagement", false);

            List<string> filesToUpload = new List<string>();
            if (!storageManagementEnabled)
            {
                filesToUpload.AddRange(jobInfo.FileDefinition.SearchPatternsForNormalInputFiles);
            }
            filesToUpload.AddRange(RsmClusterConstantsAndFiles.FilesToUpload);

            if (jobHandle.HasBeenKilled || jobHandle.ShouldStop)
            {
                return null;
            }

            // The name control.txt must match the file GenerateControlFile writes into the working
            // directory.
            IClusterJobCommandDefinition submitCommandDefinition = new DefaultClusterJobCommandDefinition(this, filesToUpload.AsReadOnly(), jobInfo.WorkingDirectory, ClusterStagingPath, "control.txt");

            ITopLevelCommandResults topResults = Cluster.Submit(jobHandle, jobInfo.WorkingDirectory, submitCommandDefinition);
            // A failed submit is logged but not thrown; the empty job ID it yields is what makes
            // DoExecute throw.
            if (topResults.FailureOccurred)
            {
                ClusterOperationUtilities.PrintProminentOutputAndErrorFromCommandToLog(logger, topResults);
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 60016, Message.Format("Failed to submit job to cluster"));
            }

            // The job ID comes from the RSM_HPC_OUTPUT_JOBID variable the submit command sets,
            // with an empty string as the default when it is not set.
            string regexJobId = ClusterOperationUtilities.ParseExternalOperation(logger, topResults.FinalPreAndPostVariables, "Submit", "RSM_HPC_OUTPUT_JOBID", string.Empty);

            logger.AddMessage(
                LogMessageType.Verbose,
                LogMessageSource.System,
                60000,
                Message.Format("JobId was parsed as: {0}", regexJobId));

            return regexJobId;
        }

        /// <summary>
        /// Perform steps necessary before the cluster submit command can be issued.
        /// </summary>
        /// <param name="logger">The logger where messages should be dumped.</param>
        /// <param name="jobInfo">The coarse job information.</param>
        /// <param name="handle">The job handle of the job.</param>
        /// <param name="commandGroup">The list of commands that should be run as tasks in the same job.</param>
        internal bool PreSubmit(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle,
                                GenericCommands commandGroup)
        {
            // Throws when the cluster defines no cancel command, so a job is never submitted that
            // could not later be cancelled.
            CheckClusterDefinesRequiredCommands(Cluster);

            if (!CheckParallelEnvironment(logger, Cluster, handle, jobInfo.WorkingDirectory, ParallelEnvironment))
            {
                throw new GenericClusterException(Message.Format("Failure validating parallel environment {0}",
                                                                 ParallelEnvironment));
            }

            if (!CheckQueue(logger, Cluster, handle, jobInfo.WorkingDirectory, jobInfo.ClusterQueue,
                commandGroup.NativeSettings))
            {
                throw new GenericClusterException(Message.Format("Failed to find cluster queue {0}", jobInfo.ClusterQueue));
            }

            // Runs after both cluster checks, so control.txt is written only once the parallel
            // environment and queue have passed.
            bool generated = GenerateControlFile(logger, jobInfo, commandGroup, ClusterStagingPath, UsingLocalScratch,
                                             ClusterLocalScratchPath, ClusterLocalScratchUncPath, FileExclusions);

            DisplayCommandsAndSecFilesToLog(logger, jobInfo);
            return generated;
        }
        /// <summary>
        /// Checks that the cluster defines all the commands required by RSM.
        /// </summary>
        /// <param name="cluster">The cluster to test.</param>
        internal static void CheckClusterDefinesRequiredCommands(ICluster cluster)
        {
            // Cancel is the only command required here.
            if (!cluster.UsesCancel())
            {
                throw new GenericClusterException(Message.Format("HpcCommand undefined: {0} ", "cancel"));
            }
        }
        /// <summary>
        /// Checks that the cluster defines a parallel environment with the given name.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="clusterApi">The cluster API to check.</param>
        /// <param name="handle">The job handle of the job.</param>
        /// <param name="workingDirectory">The working directory.</param>
        /// <param name="pe">The parallel environment.</param>
        internal static bool CheckParallelEnvironment(IClusterOperationsLogger logger, ICluster clusterApi, IJobHandle handle, string workingDirectory, string pe)
        {
            // Short circuit the checking if no PE is needed.
            if (string.IsNullOrEmpty(pe))
            {
                // An empty or null name means no parallel environment is requested, so nothing is
                // queried.
                return true;
            }

            // Short circuit the checking if the cluster doesn't use this check.
            if (!clusterApi.UsesQueryParallelEnvironment())
            {
                return true;
            }

            logger.AddMessage(
                LogMessageType.Default,
                LogMessageSource.System,
                60007,
                Message.Format("Checking parallel environment {0} exists ...", pe));

            ITopLevelCommandResults topResults = clusterApi.GetParallelEnvironments(handle, workingDirectory);

            if (topResults.FailureOccurred)
            {
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 60002, Message.Format("HpcCommand Failed: {0}", "queryPe"));
                return false;
            }
            // The default of true means that if the query sets no RSM_HPC_OUTPUT_PE_DEFINED value,
            // the environment is treated as existing.
            bool peExists = ClusterOperationUtilities.ParseExternalOperation(logger, topResults.FinalPreAndPostVariables, "Parallel Environment Check", "RSM_HPC_OUTPUT_PE_DEFINED", true);
            if (!peExists)
            {
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 60002, Message.Format("SGE cluster does not have parallel environment {0} defined.", pe));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Checks that the cluster has the queue specified.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="clusterApi">The cluster API.</param>
        /// <param name="handle">The job handle of the job.</param>
        /// <param name="workingDirectory">The working directory.</param>
        /// <param name="queue">The queue.</param>
        /// <param name="nativeSettings">User specified native settings which might contain -q switch.</param>
        internal static bool CheckQueue(IClusterOperationsLogger logger, ICluster clusterApi, IJobHandle handle,
                                 string workingDirectory, string queue, string nativeSettings)
        {
            // Short circuit the checking if the user specifies it.
            if (!string.IsNullOrEmpty(nativeSettings) && nativeSettings.Contains("-q"))
            {
                return true;
            }

            // Short circuit the checking if the cluster doesn't use this check.
            if (!clusterApi.UsesQueues())
            {
                return true;
            }

            // Null or empty throws here, so the whitespace test below only catches names made only
            // of blanks, which log an error and return false.
            if (string.IsNullOrEmpty(queue))
            {
                throw new InvalidOperationException(Message.Format("Queue name can not be empty"));
            }

            logger.AddMessage(
                LogMessageType.Default,
                LogMessageSource.System,
                60007,
                Message.Format("Checking queue {0} exists ...", queue));


            if (string.IsNullOrWhiteSpace(queue))
            {
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 60002, Message.Format("Cluster queue is not specified, job will not be submitted."));
                return false;
            }

            ITopLevelCommandResults topResults = clusterApi.GetQueues(handle, workingDirectory);
            if (topResults.FailureOccurred)
            {
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 60002, Message.Format("HpcCommand Failed: {0}", "queryQueues"));
                return false;
            }

            // As with the parallel environment check, a missing RSM_HPC_OUTPUT_QUEUE_DEFINED value
            // counts as the queue being defined.
            bool queueDefined = ClusterOperationUtilities.ParseExternalOperation(logger, topResults.FinalPreAndPostVariables, "GetQueues", "RSM_HPC_OUTPUT_QUEUE_DEFINED", true);

            if (!queueDefined)
            {
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 60002, Message.Format("{0} does not have queue {1}", "Cluster", queue));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Generates the control file to use to run the submission.
        /// </summary>
        /// <param name="logger">The logger where we can log operational info.</param>
        /// <param name="jobInfo">The coarse job info that contains information about the commands and general parameters to run.</param>
        /// <param name="jobCommands">The commands that should be run as part of the job (submit script).</param>
        /// <param name="clusterStaging">The path on the cluster to where the files will be staging.</param>
        /// <param name="usingLocalScratch">True if we are doing computations in a local scratch folder.</param>
        /// <param name="localScratch">The path to where the local scratch folder is on linux machines.</param>
        /// <param name="localScratchUnc">the UNC path to where the local scratch folder is on linux machines.</param>
        /// <param name="fileExclusions">The file exclusions, separated by ';'.</param>
        /// <returns>True if the control was generated.</returns>
        static bool GenerateControlFile(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, GenericCommands jobCommands,
                                        string clusterStaging, bool usingLocalScratch, string localScratch, string localScratchUnc, string fileExclusions)
        {
            // The control file is line-oriented and read by position. The order is: cluster type,
            // host, three lines per command, done, scratch, scratch UNC, staging, cleanup flag,
            // SSH or RSH, live log, stdout, stderr, inputs, done, cancel files, done, outputs,
            // done, exclusions, done, variable name/value pairs, done, AWP root name, disk limit.
            // Adding, removing or reordering any line breaks the reader.
            string file = Path.Combine(jobInfo.WorkingDirectory, "control.txt");
            string os;
            switch (jobInfo.ClusterType)
            {
                case ClusterType.SGE:
                case ClusterType.TORQUE:
                case ClusterType.PBS:
                case ClusterType.LSF:
                case ClusterType.MSCC:
                case ClusterType.CUSTOM:
                    // The listed cluster types are written by their enum name; any other type is
                    // written as AutoDetermine.
                    os = jobInfo.ClusterType.ToString();
                    break;
                default:
                    os = "AutoDetermine";
                    break;
            }
            using (StreamWriter sw = new StreamWriter(file))
            {
                sw.WriteLine(os);
                sw.WriteLine(Dns.GetHostName());
                // Write the commands, terminate with the word 'done'
                foreach (GenericCommand jobCommand in jobCommands.Commands)
                {
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.System, 60000,
                        Message.Format(SystemMessage.Format("Executing command: {0} {1} ({2})", jobCommand.Application, jobCommand.Arguments, jobCommand.Name)));
                    // A command with WaitForExit false is still written and run; it only gets a
                    // debug note.
                    if (!jobCommand.WaitForExit)
                    {
                        logger.AddMessage(LogMessageType.Debug, LogMessageSource.System, 60000, "WaitForExit == false is not supported for HPC jobs");
                    }
                    sw.WriteLine(jobCommand.Application);
                    sw.WriteLine(jobCommand.Arguments);
                    // The literal "null" stands for no redirect, so every command always takes
                    // exactly three lines.
                    sw.WriteLine(string.IsNullOrEmpty(jobCommand.RedirectFile) ? "null" : jobCommand.RedirectFile);
                }
                sw.WriteLine("done");

                // Notify the script that we are using local scratch
                var localScratchLine = usingLocalScratch ? localScratch : "NOSCRATCH";
                // NOSCRATCH and NOUNC are sentinel values, and the scratch UNC line only carries a
                // path when local scratch is in use.
                sw.WriteLine(localScratchLine);
                if (!localScratchLine.Equals("NOSCRATCH"))
                {
                    logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 60000, Message.Format("Job will run locally on each node in: {0}", localScratchLine));
                }
                // Local scratch UNC, or NOUNC if there is none.
                var localScratchUncLine = (usingLocalScratch && !string.IsNullOrWhiteSpace(localScratchUnc)) ? localScratchUnc : "NOUNC";
                sw.WriteLine(localScratchUncLine);
                if (!localScratchUncLine.Equals("NOUNC"))
                {
                    logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 60000, Message.Format("Job will run locally on each node using the UNC: {0}", localScratchUncLine));
                }

                //Staging directory, where the submission was run.
                sw.WriteLine(clusterStaging);
                sw.WriteLine(jobInfo.ShouldCleanupDirectories ? "true" : "false");
                sw.WriteLine(jobInfo.ShouldUseSshForMpi ? "SSH" : "RSH");
                //Write the name for the live log file
                sw.WriteLine(string.IsNullOrEmpty(jobCommands.LiveLogFileName) ? "NOLIVELOGFILE" : jobCommands.LiveLogFileName);

                //Write the names of the live stdout and stderr files
                sw.WriteLine("stdout.live");
                sw.WriteLine("stderr.live");
                // Write in the list of non-excluded input files to transfer, finalize with a term done
                foreach (string searchPatternsForNormalInputFile in jobInfo.FileDefinition.SearchPatternsForNormalInputFiles)
                {
                    sw.WriteLine(searchPatternsForNormalInputFile);
                }

                sw.WriteLine("done");

                //Write the list of cancel files to transfer, finalize with a term done
                foreach (string searchPatternsForCancelInputFiles in jobInfo.FileDefinition.SearchPatternsForCancelInputFiles)
                {
                    sw.WriteLine(searchPatternsForCancelInputFiles);
                }
                sw.WriteLine("done");

                // Write in the list of files to copy back, finalize with term done
                // First, put in the general normal output file patternss
                foreach (string normalPattern in jobInfo.FileDefinition.SearchPatternsForNormalOutputFiles)
                {
                    sw.WriteLine(normalPattern);
                }
                // Next, put in the general file transfer failure output patterns
                foreach (string failConditionPattern in jobInfo.FileDefinition.SearchPatternsForFailureOutputFiles)
                {
                    sw.WriteLine(failConditionPattern);
                }

                sw.WriteLine("done");

                // Write out the exclusions for files that should not be copied back.
                foreach (string searchPattern in jobInfo.FileDefinition.SearchPatternsForExcludedOutputFiles)
                {
                    sw.WriteLine(searchPattern);
                }

                // Break up the file exclusions separated by ;
                List<string> exclusions = fileExclusions.Split(';').ToList<string>();
                foreach (string toExclude in exclusions)
                {
                    sw.WriteLine(toExclude);
                }

                sw.WriteLine("done");

                // Pull the actual environment rather than the client's parameters.
                foreach (string clientEnvironmentVariableName in jobInfo.ClientEnvironmentVariableNames)
                {
                    // Every client variable name must be present in the job environment. A missing
                    // one returns false with the file only partly written; the using block still
                    // closes it, so a truncated control.txt is left on disk.
                    if (jobInfo.Environment.ContainsKey(clientEnvironmentVariableName))
                    {
                        sw.WriteLine(clientEnvironmentVariableName);
                        sw.WriteLine(jobInfo.Environment[clientEnvironmentVariableName]);
                    }
                    else
                    {
                        logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 0,
                            Message.Format("The environment variable: '{0}' doesn't exist in the environment dictionary.", clientEnvironmentVariableName));
                        return false;
                    }
                }
                // Add this here so that the client can pass the locale to python.
                sw.WriteLine("RSM_PYTHON_LOCALE");
                sw.WriteLine(ApplicationConfiguration.GetMelmedexLocaleEnvironment());
                sw.WriteLine("done");
                // After the final done, only the AWP root variable's name is written, and then the
                // disk-space limit.
                sw.WriteLine(ApplicationConfiguration.AwpRootEnvironmentVariableName);

                string melmedexDiskSpaceLowWarningLimit = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<string>("DiskSpaceLowWarningLimitGb");
                sw.WriteLine(melmedexDiskSpaceLowWarningLimit);
            }
            return true;
        }
        /// <summary>
        /// Leaves a file in the remote working directory to signify the directory this job was submitted to RSM from.
        /// </summary>
        /// <param name="jobInfo">The job info.</param>
        private static void CreateDirectoryIdentifier(ClusterJobInfo jobInfo)
        {
            if (!jobInfo.IsRemoteJob)
            {
                return;
            }

            // Creates an empty marker file, or truncates an existing one; the file is closed at
            // once so it does not block later access to the directory.
            using (File.Create(Path.Combine(jobInfo.WorkingDirectory, jobInfo.DirectoryIdentifier)))
            {
                // Do nothing -- just close the file
            }
        }
        /// <summary>
        /// Removes the directory identifier file.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="jobInfo">The job info.</param>
        private static void RemoveDirectoryIdentifier(IClusterOperationsLogger logger, ClusterJobInfo jobInfo)
        {
            if (!jobInfo.IsRemoteJob)
            {
                return;
            }

            // The trailing false is passed to TryToDeleteFile unchanged.
            ClusterOperationUtilities.TryToDeleteFile(
                        logger,
                        Path.Combine(jobInfo.WorkingDirectory, jobInfo.DirectoryIdentifier),
                        false);
        }
        private static void DisplayCommandsAndSecFilesToLog(IClusterOperationsLogger logger, ClusterJobInfo jobInfo)
        {
            string logPath = Path.Combine(jobInfo.WorkingDirectory, jobInfo.CommandsFileName);
            ClusterOperationUtilities.ShowFileToLog(logger, LogMessageType.Debug, LogMessageSource.System, logPath,
                                                    jobInfo.CommandsFileName, true);

            string secLogPath = Path.Combine(jobInfo.WorkingDirectory, "SecInput.txt");
            ClusterOperationUtilities.ShowFileToLog(logger, LogMessageType.Debug, LogMessageSource.System, secLogPath,
                                                    "SecInput.txt", true);
        }

        private static bool ValidateAndExpandCommands(IClusterOperationsLogger logger, GenericCommands commandGroup)
        {
            if (commandGroup.Commands.Count == 0)
            {
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 30000,
                                  Message.Format("No commands defined."));
                return false;
            }

            // This is done here only because it is really easy to add the file path to the command as an environment variable.
            // Now, we expand all environment variable.
            ExpandRsmPlatformInCommands(commandGroup);
            ExpandRsmCommandsEnvironment(commandGroup);

            return true;
        }
        /// <summary>
        /// This is done here only because it is really easy to add the file path to the command as an environment variable.
        /// We must, convert the RSM only environment variables to the command platform since at this point we don't know the
        /// actual platform we are working with.
        /// </summary>
        static void ExpandRsmPlatformInCommands(GenericCommands commandGroup)
        {
            // RSM-only platform variables are expanded first, then the command group's
            // environment, so values from the group environment cannot introduce RSM-only
            // variables to be expanded.
            var rsmPlatforms = PlatformHelper.GetRsmPlatforms(commandGroup.Platform);
            IDictionary<string, string> rsmOnlyEnvironment = new Dictionary<string, string>();
            foreach (var item in rsmPlatforms)
            {
                // Add throws ArgumentException if GetRsmPlatforms yields the same key twice.
                rsmOnlyEnvironment.Add(item);
            }
            foreach (GenericCommand command in commandGroup.Commands)
            {
                command.Application = PathHelper.ExpandRsmOnlyEnvironmentVariables(command.Application, rsmOnlyEnvironment);
                command.Arguments = PathHelper.ExpandRsmOnlyEnvironmentVariables(command.Arguments, rsmOnlyEnvironment);
            }
        }

        /// <summary>
        /// Expands the variables of the command group's environment in the application and arguments of each command.
        /// </summary>
        static void ExpandRsmCommandsEnvironment(GenericCommands commandGroup)
        {
            foreach (GenericCommand command in commandGroup.Commands)
            {
                command.Application = PathHelper.ExpandOnlyVariablesInDictionary(command.Application, commandGroup.Environment);
                command.Arguments = PathHelper.ExpandOnlyVariablesInDictionary(command.Arguments, commandGroup.Environment);
            }
        }

        static void AddJobInfoToLog(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, GenericCommands commandGroup,
            IDictionary<string, VariableValue> environment)
        {
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                               Message.Format("JobType is: {0}", jobInfo.JobType));

            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                                Message.Format("Final command platform: {0}", commandGroup.Platform));
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                                Message.Format("{0}={1}", "RSM_PYTHON_HOME", environment["RSM_PYTHON_HOME"].Value));
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                                Message.Format("{0}={1}", "RSM_HPC_JOBNAME", environment["RSM_HPC_JOBNAME"].Value));
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                                Message.Format("Distributed mode requested: {0}",
                                                commandGroup.Distributed));
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                               Message.Format("{0}={1}", "RSM_HPC_DISTRIBUTED", environment["RSM_HPC_DISTRIBUTED"].Value));
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                                Message.Format("Running {0} commands",
                                                commandGroup.Commands.Count));
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                               Message.Format("Job will run locally on each node in: {0}", jobInfo.WorkingDirectory));
            logger.AddMessage(LogMessageType.Verbose, LogMessageSource.System, 30000,
                                Message.Format("Number of CPU requested: {0}",
                                                commandGroup.Cores));
        }

        /// <summary>
        /// Perform steps necessary before the cluster submit command can be issued.
        /// </summary>
        /// <param name="jobInfo">The coarse Information about the job.w</param>
        /// <param name="logger">The logger where messages should be dumped.</param>
        /// <param name="commandGroup">The list of commands that should be run as tasks in the same job.</param>
        /// <param name="behaviors">The behaviors with which to generate the script.</param>
        /// <param name="environment">The job environment.</param>
        internal static bool PerformPreSubmitValidation(ClusterJobInfo jobInfo, IClusterOperationsLogger logger, GenericCommands commandGroup, IBehaviors behaviors, IDictionary<string, VariableValue> environment)
        {
            // This can add the AWP root key to commandGroup.Environment. It is called with
            // skipCheck false, so a missing AWP root value aborts the submit.
            if (!CheckAwpRootVariable(logger, commandGroup.Environment, false))
            {
                throw new GenericClusterException(Message.Format("Check for AWP_ROOT failed"));
            }
            // When RSM_SERVER_TEST has a value, the directory is checked by actually writing a
            // file instead of by the read-only test.
            if (environment.ContainsKey("RSM_SERVER_TEST") && !string.IsNullOrWhiteSpace(environment["RSM_SERVER_TEST"].Value))
            {
                WritabilityTest(logger, jobInfo.WorkingDirectory);
                FileNameCaseSensitivityTest(logger, jobInfo.WorkingDirectory);
            }
            else
            {
                // Make sure the directory is writable
                if (PathHelper.IsReadOnly(jobInfo.WorkingDirectory))
                {
                    throw new GenericClusterException(Message.Format("Shared cluster directory path is read-only: {0}. Please make sure it is writable to run jobs.", jobInfo.WorkingDirectory));
                }
            }

            //When the client is Windows and the server is UNIX we have to convert the awp_root variable to a $ format.
            if ((commandGroup.Platform & CommandPlatform.Windows) != 0)
            {
                foreach (GenericCommand jobCommand in commandGroup.Commands)
                {
                    ConvertAwpRootVariableToUnix(jobCommand);
                }
            }

            // Run the pre-command translation, i.e. distributefiles
            foreach (GenericCommand jobCommand in commandGroup.Commands)
            {
                // This applies after the AWP root conversion, so the behaviors see the $-form of
                // the variable.
                PreCommand(jobCommand, behaviors);
            }

            // Run whatever tasks the script behaviors need done before being executed on a remote machine.
            return behaviors.PreRun();
        }

        static void WritabilityTest(IClusterOperationsLogger logger, string workingDirectory)
        {
            logger.AddMessage(Message.Format("Testing writability of working directory..."));
            if (workingDirectory == null)
            {
                throw new ArgumentNullException("workingDirectory");
            }

            logger.AddMessage(workingDirectory);

            string workingFile = Path.Combine(workingDirectory, "test.txt");
            // Overwrites any existing test.txt. If an exception is thrown before Close, the writer
            // or reader is left open and the file is not deleted.
            StreamWriter sw = new StreamWriter(workingFile);
            sw.WriteLine(Message.Format("If you can read this, file was written successfully to working directory"));
            sw.Close();

            StreamReader sr = new StreamReader(workingFile);
            logger.AddMessage(sr.ReadLine());
            sr.Close();

            File.Delete(workingFile);
            logger.AddMessage(Message.Format("Writability test complete"));
        }

        static void FileNameCaseSensitivityTest(IClusterOperationsLogger logger, string workingDirectory)
        {
            logger.AddMessage(LogMessageType.Debug, LogMessageSource.System, 0,
                "File name case sensitive checks ..."
            );

            var workingFile = Path.Combine(workingDirectory, "tEsT.in");
            var workingFileLower = Path.Combine(workingDirectory, "test.in");
            logger.AddMessage(LogMessageType.Debug, LogMessageSource.System, 0, workingFile);
            // The warning fires only when the mixed-case name is missing but the lower-case one
            // exists. That shows names lost their case on the way in, assuming the job's input
            // file was named tEsT.in.
            if (!File.Exists(workingFile) && File.Exists(workingFileLower))
            {
                logger.AddMessage(LogMessageType.Warning, LogMessageSource.System, 0,
                    Message.Format("Found case mismatch on file name. If you are using Samba, please make sure it has been configured to preserve case on file name."));
            }
            logger.AddMessage(LogMessageType.Debug, LogMessageSource.System, 0, "File name case sensitive checks done.");
        }

        internal static void ConvertAwpRootVariableToUnix(GenericCommand jobCommand)
        {
            jobCommand.Application = ChangeAwpRootToLinuxFormat(jobCommand.Application);
            jobCommand.Arguments = ChangeAwpRootToLinuxFormat(jobCommand.Arguments);
        }

        static string ChangeAwpRootToLinuxFormat(string input)
        {
            // Only the first occurrence is converted. A null input throws here.
            var index = input.IndexOf("%" + ApplicationConfiguration.AwpRootEnvironmentVariableBase, StringComparison.Ordinal);
            if (index >= 0)
            {
                // 5 comes from two percents & a setup env var number.
                var length = (5 + ApplicationConfiguration.AwpRootEnvironmentVariableBase.Length);
                // Substring throws ArgumentOutOfRangeException if the match lies within length
                // characters of the end of the string.
                var foundRootEnvironmentVariable = input.Substring(index, length);
                if (foundRootEnvironmentVariable.StartsWith("%", StringComparison.Ordinal) && foundRootEnvironmentVariable.EndsWith("%", StringComparison.Ordinal))
                {
                    // Replaces the leading % with $ and drops the trailing %, so "%NAME123%"
                    // becomes "$NAME123" and the string gets one character shorter.
                    input = input.Remove(index, 1);
                    input = input.Insert(index, "$");
                    return input.Remove(index + length - 1, 1);
                }
            }
            return input;
        }
        /// <summary>
        /// Checks that the 'AWP_ROOT...' variable is available, gives a suitable error message if it is not.
        /// </summary>
        /// <param name="logger">The logger where we deposit error messages.</param>
        /// <param name="environment">The environment dictionary.</param>
        /// <param name="skipCheck">No check performed if true.</param>
        /// <returns>True if the variable is available, false otherwise.</returns>
        internal static bool CheckAwpRootVariable(IClusterOperationsLogger logger, IDictionary<string, string> environment, bool skipCheck)
        {
            string clientAwpRootVariableName = "RSM_CLIENT_" + ApplicationConfiguration.AwpRootEnvironmentVariableName;
            bool clientAwpRootExistsInCommandEnvironment = environment.ContainsKey(clientAwpRootVariableName);
            if (clientAwpRootExistsInCommandEnvironment)
            {
                // Use the client's AWP root value for the AWP root variable of the command group.
                environment.Add(ApplicationConfiguration.AwpRootEnvironmentVariableName,
                    environment[clientAwpRootVariableName]);
                return true;
            }

            if (skipCheck)
            {
                // We've been told to skip the environment check, just say it's valid.
                return true;
            }

            // Only the server's own configured value is checked here; nothing is added to the
            // environment on this path.
            string awpRootValue = ApplicationConfiguration.AwpRootEnvironmentVariableValue;

            if (String.IsNullOrEmpty(awpRootValue))
            {
                logger.AddMessage(LogMessageType.Error, LogMessageSource.System, 0, 
                    Message.Format("{0} environment variable must be set to run job.", ApplicationConfiguration.AwpRootEnvironmentVariableName));
                return false;
            }

            logger.AddMessage(
                SystemMessage.Format("{0}={1}",
                    ApplicationConfiguration.AwpRootEnvironmentVariableName,
                    awpRootValue));
            return true;
        }

        internal static void PreCommand(GenericCommand command, IBehaviors behaviors)
        {
            command.Application = behaviors.Command(command.Application);
            command.Arguments = behaviors.CommandArguments(command.Arguments);
        }

        public void UploadInputFiles(IJobHandle handle, IEnumerable<string> fileNames)
        {
            CommandExitStatus commandStatus;
            IDictionary<string, string> specialVariables;
            // Returns without acting when TryUploadFileNameCollection reports false.
            bool transferAttempted = ClusterOperationUtilities.TryUploadFileNameCollection(
                Cluster, handle, fileNames, UploadExclusions, "INPUTS",
                DirectoryId, WorkingDirectory, true, null, this, false, out commandStatus, out specialVariables);
            if (transferAttempted)
            {
                switch (commandStatus)
                {
                    // The command did not run, do nothing
                    case CommandExitStatus.NotRun:
                        return;
                    // No upload required, remember the no-upload operation and return
                    case CommandExitStatus.NotRequired:
                        IsRemoteWorkingDirectoryShared = true;
                        return;
                    case CommandExitStatus.Failure:
                        break;
                    // NotRun, success and any other status return quietly; only Failure reaches
                    // the throw below.
                    default:
                        return;
                }
                // The NoLogger discards the log step, so the failure surfaces only through the
                // exception, which carries the command's special variables.
                ClusterOperationUtilities.ThrowAndLogExceptionViaCallbackWithCommandOutputInfo(new NoLogger(), specialVariables,
                    Message.Format("Failed to {0} {1} to Remote Machine.", "Upload", "Inputs"), true);
            }
        }

        public bool UsesTransfer()
        {
            return Cluster.UsesTransfer();
        }
        #endregion
    }
}
