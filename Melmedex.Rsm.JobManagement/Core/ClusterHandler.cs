namespace Melmedex.Rsm.JobManagement.Core
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Threading;
	using Melmedex.Rsm.ClusterOperations;
	using Melmedex.Rsm.GeneralUtilities;
	using Melmedex.Rsm.JobManagement.Utilities;
	using NetworkUtilities = Melmedex.Rsm.JobManagement.Utilities.NetworkUtilities;
	using Melmedex.Rsm.ManagementUtilities;
	using Melmedex.Rsm.ManagementUtilities.Jobs;
	using Melmedex.Rsm.Utilities;
	using Melmedex.Rsm.Utilities.CommandsXml;
	using Melmedex.Rsm.Utilities.Locale;
	using Melmedex.Rsm.Utilities.Logging;
	using ClusterCommon = Melmedex.Rsm.ClusterOperations;

	/// <summary>
	/// Provides the implementation of job actions to manipulate a cluster job.
	/// </summary>
	internal class ClusterHandler : IClusterHandler
	{
		/// <summary>
		/// Prepares the job directory, uploads the inputFiles to the job directory,
		/// packages the command to be executed.
		/// </summary>
		/// <param name="jobDefinition">The job definition.</param>
		/// <param name="cancelHandle">The completion and cancelation handle.</param>
		/// <returns>The result of the operation.</returns>
		public SubmitResult Submit(JobDefinition jobDefinition, WaitHandle cancelHandle)
		{
			// setup the logger
			ClusterOperationsLogger logger = new ClusterOperationsLogger(LogMessageType.Debug, LogMessageSource.RSM, 0);
			ClusterCommon.ClusterOperationResult clusterOperationResult;
			string realJobId = string.Empty;
			Tuple<ClusterJobInfo, GenericCommands> ret;
			bool directorySharing = false;

			try
			{
				// the ClusterJobInfo object will be used for this submit attempt
				ret = GetClusterJobInfo(
					logger,
					jobDefinition,
					jobDefinition.ClusterConfiguration,
					DetermineLocalWorkingDirectory(jobDefinition),
					null);

				// If we are using scp then always stage to the user-defined (for the job)
				// shared file location so that if the job is run as localhost we don't have
				// to re-stage to perform the job.
				if (jobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.External &&
					string.IsNullOrEmpty(jobDefinition.RuntimeAlternateStagingDirectory))
				{
					// Records the remote staging location chosen in GetClusterJobInfo, so later
					// actions that rebuild job info from the job definition use the same
					// directory.
					jobDefinition.RuntimeSettings.AlternateStagingDirectory = ret.Item1.RemoteWorkingDirectory;
				}

				JobBasedClusterOperations operations =
					new JobBasedClusterOperations(logger, ret.Item1);

				// excute the submit action
				clusterOperationResult = operations.Submit(
					ret.Item1, logger, new ClusterJobHandle(cancelHandle), ret.Item2, out realJobId, out directorySharing);

				// Save directory sharing back so it can be known to following actions
				jobDefinition.RuntimeSettings.DirectorySharing = directorySharing;
			} 
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception during submit: {0}", ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", "Submit"), ex, logger.GetEntireLog);
			}
			// A failed or cancelled submit never reports a job id, even if the operation set one
			// before stopping.
			if (clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed ||
				clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled)
			{
				realJobId = string.Empty;
			}

			// The outer Id value is a placeholder; only RealId carries the cluster job id that
			// later actions pass back in.
			Id jobId = new Id("NOTUSED");
			jobId.RealId = realJobId;
			SubmitResult result = new SubmitResult(null)
			{
				JobId = jobId,
				Failed = clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed,
				Cancelled = clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled,
				Success = clusterOperationResult == ClusterCommon.ClusterOperationResult.Success,
				JobDefinition = jobDefinition
			};

			// Output remote machine info to the job messages
			if (!NetworkUtilities.IsLocalMachine(jobDefinition.ClientMachine))
			{
				result.AddMessage(
					LogMessageType.Info,
					Message.Format(
						"Submit Host Version: {0}, Build Date: {1}",
						AppSettingsConstants.Version,
						AppSettingsConstants.BuildDate));
			}
			result.AddMessages(logger.GetEntireLog);

			return result;
		}

		/// <summary>
		/// Gets the status of the job on the cluster.
		/// </summary>
		/// <param name="jobId">The job identifier.</param>
		/// <param name="jobDefinition">The job definition.</param>
		/// <param name="cancelHandle">The completion and cancellation handle.</param>
		/// <returns>The result of the operation.</returns>
		public StatusResult Status(
			Id jobId,
			JobDefinition jobDefinition,
			WaitHandle cancelHandle)
		{
			ClusterStatus status = ClusterStatus.Unknown;

			// setup the logger
			ClusterOperationsLogger logger =
				new ClusterOperationsLogger(
					LogMessageType.Debug,
					LogMessageSource.RSM,
					0);

			ClusterJobInfo jobInfo = GetClusterJobInfo(logger, jobDefinition, jobId);

			ClusterCommon.ClusterOperationResult clusterOperationResult;
			try
			{
				JobBasedClusterOperations operations = new JobBasedClusterOperations(
					logger,
					jobInfo);

				clusterOperationResult = operations.Status(
					jobInfo, 
					logger, 
					new ClusterJobHandle(cancelHandle), 
					true,
					out status);
			}
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception getting job status: {0}", ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", "Status"), ex, logger.GetEntireLog);
			}

			JobStatus jobStatus;
			switch (status)
			{
				case ClusterStatus.Running:
					jobStatus = JobStatus.Running;
					break;
				case ClusterStatus.Finished:
					jobStatus = JobStatus.Finished;
					break;
				case ClusterStatus.Failed:
					jobStatus = JobStatus.Failed;
					break;
				case ClusterStatus.Cancelled:
					jobStatus = JobStatus.Aborted;
					break;
				case ClusterStatus.Unknown:
					jobStatus = JobStatus.Unknown;
					break;
				// Any cluster status not listed above is reported as an unknown state.
				default:
					jobStatus = JobStatus.Unknown;
					break;
			}

			var result = new StatusResult
			{
				Failed = clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed,
				Cancelled = clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled,
				Success = clusterOperationResult == ClusterCommon.ClusterOperationResult.Success,
				JobStatus = jobStatus
			};
			result.AddMessages(logger.GetEntireLog);
			return result;
		}

		/// <summary>
		/// Issues a cancel of the job.
		/// </summary>
		/// <param name="jobId">The job identifier.</param>
		/// <param name="jobDefinition">The job definition.</param>
		/// <param name="cancelHandle">The completion and cancelation handle.</param>
		/// <returns>The result of the operation.</returns>
		public TerminateResult Abort(
			Id jobId,
			JobDefinition jobDefinition,
			WaitHandle cancelHandle)
		{
			// setup the logger
			ClusterOperationsLogger logger =
				new ClusterOperationsLogger(
					LogMessageType.Debug,
					LogMessageSource.RSM,
					0);

			ClusterJobInfo jobInfo = GetClusterJobInfo(logger, jobDefinition, jobId);

			ClusterCommon.ClusterOperationResult clusterOperationResult;
			try
			{
				JobBasedClusterOperations operations = new JobBasedClusterOperations(
					logger,
					jobInfo);
				clusterOperationResult = operations.Cancel(jobInfo, logger, new ClusterJobHandle(cancelHandle));
			} 
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception during abort: {0}", ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", "Abort"), ex, logger.GetEntireLog);
			}
			var result = new TerminateResult
			{
				Aborted = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Success),
				AlreadyFinished = false,
				Failed = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed),
				Cancelled = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled),
				Success = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Success)
			};
			result.AddMessages(logger.GetEntireLog);
			return result;
		}

		/// <summary>
		/// Issues an interrupt of the job.
		/// </summary>
		/// <param name="jobId">The job identifier.</param>
		/// <param name="jobDefinition">The job definition.</param>
		/// <param name="cancelHandle">The completion and cancelation handle.</param>
		/// <returns>The result of the operation.</returns>
		public TerminateResult Interrupt(
			Id jobId,
			JobDefinition jobDefinition,
			WaitHandle cancelHandle)
		{
			// setup the logger
			ClusterOperationsLogger logger =
				new ClusterOperationsLogger(
					LogMessageType.Debug,
					LogMessageSource.RSM,
					0);

			ClusterJobInfo jobInfo = GetClusterJobInfo(logger, jobDefinition, jobId);

			ClusterCommon.ClusterOperationResult clusterOperationResult;
			try
			{
				JobBasedClusterOperations operations = new JobBasedClusterOperations(logger, jobInfo);
				clusterOperationResult = operations.Interrupt(jobInfo, logger, new ClusterJobHandle(cancelHandle));
			} 
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception during interrupt: {0}", ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", "Interrupt"), ex, logger.GetEntireLog);
			}
			var result = new TerminateResult
			{
				Aborted = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Aborted),
				AlreadyFinished = false,
				Failed = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed),
				Cancelled = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled),
				Success = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Success)
			};
			result.AddMessages(logger.GetEntireLog);
			return result;
		}

		/// <summary>
		/// Inquires the specified job for the existence of remote job files.
		/// </summary>
		/// <param name="jobId">The job identifier.</param>
		/// <param name="jobDefinition">The job definition.</param>
		/// <param name="cancelHandle">The completion and cancelation handle.</param>
		/// <param name="fileSpecs">The file specifications.</param>
		/// <returns>The result of the operation.</returns>
		public InquireResult Inquire(
			Id jobId,
			JobDefinition jobDefinition,
			WaitHandle cancelHandle,
			IEnumerable<string> fileSpecs)
		{
			// setup the logger
			ClusterOperationsLogger logger =
				new ClusterOperationsLogger(
					LogMessageType.Debug,
					LogMessageSource.RSM,
					0);

			ClusterJobInfo jobInfo = GetClusterJobInfo(logger, jobDefinition, jobId);

			ClusterCommon.ClusterOperationResult clusterOperationResult;
			try
			{
				JobBasedClusterOperations operations = new JobBasedClusterOperations(logger, jobInfo);
				clusterOperationResult = operations.Inquire(
					jobInfo,
					logger,
					new ClusterJobHandle(cancelHandle),
					fileSpecs);
			}
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception during inquire: {0}", ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", "Inquire"), ex, logger.GetEntireLog);
			}
			var result = new InquireResult(null, null)
			{
				Failed = clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed,
				Cancelled = clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled,
				Success = clusterOperationResult == ClusterCommon.ClusterOperationResult.Success
			};
			result.AddMessages(logger.GetEntireLog);
			return result;
		}

		/// <summary>
		/// Finalizes the specified job for all output files matching the file specifications.
		/// </summary>
		/// <param name="jobId">The job identifier.</param>
		/// <param name="jobDefinition">The job definition.</param>
		/// <param name="cancelHandle">The completion and cancelation handle.</param>
		/// <param name="fileSpecs">The file specifications.</param>
		/// <returns>The result of the operation.</returns>
		public FinalizeResult Finalize(
			Id jobId,
			JobDefinition jobDefinition,
			WaitHandle cancelHandle,
			IEnumerable<string> fileSpecs)
		{
			// setup the logger
			ClusterOperationsLogger logger =
				new ClusterOperationsLogger(
					LogMessageType.Debug,
					LogMessageSource.RSM,
					0);

			ClusterJobInfo jobInfo = GetClusterJobInfo(logger, jobDefinition, jobId);

			JobCommandResults jobCommandResults;
			ClusterCommon.ClusterOperationResult clusterOperationResult;
			try
			{
				JobBasedClusterOperations operations = new JobBasedClusterOperations(logger, jobInfo);
				clusterOperationResult = operations.Finalize(
					jobInfo,
					logger,
					new ClusterJobHandle(cancelHandle),
					fileSpecs,
					out jobCommandResults);
			}
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception during finalize: {0}", ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", "Finalize"), ex, logger.GetEntireLog);
			}
			var result = new FinalizeResult(null, null)
			{
				Failed = clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed,
				Cancelled = clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled,
				Success = clusterOperationResult == ClusterCommon.ClusterOperationResult.Success
			};
			// jobCommandResults is always assigned here because an exception in Finalize is
			// rethrown before this point.
			result.SetExitCodes(jobCommandResults.CommandExitCodes);
			result.AddMessages(logger.GetEntireLog);
			return result;
		}

		/// <summary>
		/// Releases all resources related to execution of the job (cancels if necessary).
		/// If the job has not been finalized, forceDeletion can be used to force deletion
		/// of the execution working directory.
		/// </summary>
		/// <param name="jobId">The job identifier.</param>
		/// <param name="jobDefinition">The job definition.</param>
		/// <param name="cancelHandle">The completion and cancelation handle.</param>
		/// <param name="forceDeletion">If set to true the execution working directory will
		/// be received from the remote server to the client before initiating deletion.</param>
		/// <returns>The result of the operation.</returns>
		public OperationResult Release(
			Id jobId,
			JobDefinition jobDefinition,
			WaitHandle cancelHandle,
			bool forceDeletion)
		{
			// setup the logger
			ClusterOperationsLogger logger =
				new ClusterOperationsLogger(LogMessageType.Debug, LogMessageSource.RSM, 0);

			ClusterJobInfo jobInfo = GetClusterJobInfo(logger, jobDefinition, jobId);

			ClusterCommon.ClusterOperationResult clusterOperationResult;
			try
			{
				JobBasedClusterOperations operations = new JobBasedClusterOperations(logger, jobInfo);
				clusterOperationResult = operations.Release(jobInfo, logger, new ClusterJobHandle(cancelHandle), forceDeletion);
			} 
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception during release: {0}", ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", "Release"), ex, logger.GetEntireLog);
			}
			var result = new OperationResult
			{
				Failed = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Failed || clusterOperationResult == ClusterCommon.ClusterOperationResult.Ignored),
				Cancelled = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Cancelled),
				Success = (clusterOperationResult == ClusterCommon.ClusterOperationResult.Success)
			};
			result.AddMessages(logger.GetEntireLog);
			return result;
		}

		/// <summary>
		/// Runs a cluster operation.
		/// </summary>
		/// <param name="clusterConfiguration">The cluster configuration.</param>
		/// <param name="environment">The client environment.</param>
		/// <param name="cancelHandle">The completion and cancelation handle.</param>
		/// <param name="operationName">The operation name.</param>
		/// <returns>The result of the operation.</returns>
		public ClusterOperationResult RunClusterOperation(
			ClusterDefinition clusterConfiguration,
			IDictionary<string, string> environment,
			WaitHandle cancelHandle,
			string operationName)
		{
			// setup the logger
			ClusterOperationsLogger logger =
				new ClusterOperationsLogger(
					LogMessageType.Debug,
					LogMessageSource.RSM,
					0);

			ClusterInfo clusterInfo = GetClusterInfo(clusterConfiguration, environment);

			Tuple<ClusterCommon.ClusterOperationResult, ReadOnlyCollection<string>> ret;
			try
			{
				ClusterOps clusterOperation = new ClusterOps();
				ret = clusterOperation.RunGenericOperation(
					clusterInfo, logger, new ClusterJobHandle(cancelHandle), operationName);
			}
			catch (Exception ex)
			{
				LogService.Log(LogLevel.Error, "Exception during {0}: {1}", operationName, ex.Message);
				throw new ClusterInteractionException(
					Message.Format("{0} Failed", operationName),
					ex,
					logger.GetEntireLog);
			}

			var result = new ClusterOperationResult(ret.Item2)
			{
				Failed = ret.Item1 == ClusterCommon.ClusterOperationResult.Failed || ret.Item1 == ClusterCommon.ClusterOperationResult.Ignored,
				Cancelled = ret.Item1 == ClusterCommon.ClusterOperationResult.Cancelled,
				Success = ret.Item1 == ClusterCommon.ClusterOperationResult.Success,
				JobId = new Id("NotUsed")
			};

			// if the command was not implemented, throw this exception
			if (ret.Item1 == ClusterCommon.ClusterOperationResult.Ignored)
			{
				string message = Message.Format("'{0}' was not implemented in the appropriate hpc_commands file.", operationName);
				throw new ClusterInteractionException(
					message, new NotImplementedException(Message.Format("'{0}' command is not defined.", operationName)), logger.GetEntireLog);
			}

			result.AddMessages(logger.GetEntireLog);
			return result;
		}

		/// <summary>
		/// Determines the local working directory based on job configuration.
		/// </summary>
		/// <param name="jobDefinition">The job definition.</param>
		/// <returns>The proper working directory.</returns>
		static string DetermineLocalWorkingDirectory(JobDefinition jobDefinition)
		{
			// if no alternate directory was specified, or we are running 
			//  remotely, the runtime staging directory is the working directory
			string workingDirectory = jobDefinition.ClusterConfiguration.UseExternalProtocol ? 
				jobDefinition.RuntimeStagingDirectory
				:
				(string.IsNullOrWhiteSpace(jobDefinition.RuntimeAlternateStagingDirectory) ? 
				jobDefinition.RuntimeStagingDirectory
				:
				jobDefinition.RuntimeAlternateStagingDirectory);

			return workingDirectory.TrimEnd('\\');
		}

		/// <summary>
		/// Builds cluster-level info without a job. Local clusters need no key path; remote ones
		/// get a key path from the client environment first.
		/// </summary>
		internal static ClusterInfo GetClusterInfo(ClusterDefinition clusterConfig, IDictionary<string, string> environment)
		{
			HashSet<string> clientEnvironmentVariableNames = new HashSet<string>(environment.Keys);
			string userName = IdentityHelper.CurrentIdentity;

			// determine keyword based on clusterconfig
			string commandsKeyword = DetermineJobCodeKeyword(clusterConfig.CustomKeyword, clusterConfig.ClusterType, clusterConfig.UseExternalProtocol, clusterConfig.FileTransferOption);
			if (!clusterConfig.UseExternalProtocol)
			{
				return new ClusterInfo(userName, commandsKeyword, clusterConfig.SubmitHost, clusterConfig.ClusterType, environment, clientEnvironmentVariableNames);
			}

			// running remotely
			// grab KEYPATH from the client environment or from the process environment
			string keyPath;
			// A KEYPATH in the client environment takes precedence over the server process
			// environment; if neither has it, keyPath stays null.
			if (!environment.TryGetValue("KEYPATH", out keyPath))
			{
				keyPath = Environment.GetEnvironmentVariable("KEYPATH");
			}

			return new ClusterInfo(
				userName,
				commandsKeyword,
				clusterConfig.ClusterType,
				environment,
				clientEnvironmentVariableNames,
				clusterConfig.UseExternalProtocol,
				clusterConfig.SubmitHostPlatform,
				clusterConfig.RemoteAccount,
				clusterConfig.SubmitHost,
				keyPath);
		}

		/// <summary>
		/// A null jobId means a submit: the commands file is loaded, scratch options are worked out
		/// and written back into the job definition, and the returned GenericCommands is non-null.
		/// With a jobId the stored runtime settings are reused and the second tuple item stays
		/// null.
		/// </summary>
		internal static Tuple<ClusterJobInfo, GenericCommands> GetClusterJobInfo(
			ClusterOperationsLogger logger, JobDefinition jobDefinition, ClusterConfiguration clusterConfig, string workingDirectory, string jobId)
		{
			ClusterJobInfo clusterJobInfo;
			GenericCommands commandGroup = null;

			ClusterInfo clusterInfo = GetClusterInfo(clusterConfig, jobDefinition.Environment);

			string distributedParallelEnvironment = clusterConfig.GetNativeSetting("SGE_PE_DISTRIBUTED");
			string sharedParallelEnvironment = clusterConfig.GetNativeSetting("SGE_PE_SHARED");
			string partialUncLocalScratch = clusterConfig.GetNativeSetting("HPC_SCRATCH_UNC");

			string commandsXmlFileName = jobDefinition.CommandsXmlFileName;

			bool deleteStagingDirectory = clusterConfig.DeleteStagingDirectory;

			// is the staging directory always shared with the client
			bool isStagingSharedWithClient = JobManagement.Utilities.Utilities.IsClientDirectorySharedWithWorkingDirectory(clusterConfig);

			// load the commands file
			// old jobs (prior to 181) will not have a command file inside the job directory,
			// therefore, if the commandsXmlFileName is not rooted, we always combine it with
			// the workingDirectory.
			if (!clusterConfig.UseExternalProtocol)
			{
				Tuple<bool, string, string> localScratchOptions;

				// for either local or network paths for local windows job only
				if (jobId == null)
				{
					string commandsFilePath = DetermineCommandFilePath(workingDirectory, jobDefinition.CommandsXmlFileName);
					commandGroup = CommandsXmlReader.LoadCommandsFile(commandsFilePath, clusterInfo.Keyword, PlatformHelper.GetCurrentCommandPlatform);


					// Determine whether or not we are using local scratch
					localScratchOptions = DetermineLocalScratchOptions(logger, clusterConfig, workingDirectory, commandGroup,
						isStagingSharedWithClient, partialUncLocalScratch);

					// Stored in the runtime settings so later actions for the same job can rebuild
					// the same scratch flag without reloading the commands file.
					jobDefinition.RuntimeSettings.IsUsingLocalScratch = localScratchOptions.Item1;
				}
				else
				{
					// For an existing job only the stored scratch flag is kept; the scratch paths
					// come back empty because they are not recomputed after submit.
					localScratchOptions = new Tuple<bool, string, string>(jobDefinition.RuntimeUsingLocalScratch, string.Empty, string.Empty);
				}

				clusterJobInfo =
					new ClusterJobInfo(
						jobId,
						commandsXmlFileName,
						workingDirectory,
						workingDirectory, // remote equivalent, when local they are the same
						localScratchOptions.Item1,
						localScratchOptions.Item2,
						localScratchOptions.Item3,
						clusterInfo.UserName,
						clusterInfo.Keyword,
						clusterInfo.SubmitHost,
						clusterInfo.ClusterType,
						clusterInfo.Environment,
						clusterInfo.ClientEnvironmentVariableNames,
						jobDefinition.Queue.ClusterQueueName, 
						jobDefinition.Queue.Name,
						distributedParallelEnvironment,
						sharedParallelEnvironment,
						isStagingSharedWithClient,
						jobDefinition.JobType,
						deleteStagingDirectory,
						clusterConfig.UseSshForLinuxMpi,
						clusterConfig.NativeSubmitOptions,
						jobDefinition.FileHandlingDefinition,
						jobDefinition.JobName);
			}
			else
			{
				string clusterJobId;
				string alternateStagingDirectory;
				bool directorySharing = false;
				Tuple<bool, string, string> localScratchOptions;

				// for the submit action, the jobId is null, this will initialize
				// the initial paths and call getCommandsFilePath
				if (jobId == null)
				{
					// The id doesn't exist yet so make a new one
					clusterJobId = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);

					// With SSH transfer and no alternate staging directory chosen yet, a unique
					// path under the SSH staging directory is created, using Unix or Windows path
					// rules to match the submit host platform.
					alternateStagingDirectory = (clusterConfig.FileTransferOption == FileTransferOption.External && string.IsNullOrEmpty(jobDefinition.RuntimeAlternateStagingDirectory)) ?
						PathHelper.GetUniquePath(
							clusterConfig.SshStagingDirectory,
							clusterConfig.SubmitHostPlatform == CommandPlatform.Linux ? PlatformID.Unix : PlatformID.Win32NT, false) :
						jobDefinition.RuntimeAlternateStagingDirectory;

					string commandsFilePath = DetermineCommandFilePath(workingDirectory, jobDefinition.CommandsXmlFileName);

					// use the working directory passed in because the job directory may not exist yet
					commandGroup = CommandsXmlReader.LoadCommandsFile(commandsFilePath, clusterInfo.Keyword, clusterConfig.SubmitHostPlatform);

					// Determine whether or not we are using local scratch
					localScratchOptions = DetermineLocalScratchOptions(logger, clusterConfig, alternateStagingDirectory, commandGroup,
						isStagingSharedWithClient, partialUncLocalScratch);

					jobDefinition.RuntimeSettings.IsUsingLocalScratch = localScratchOptions.Item1;
				}
				// use the stored paths in the jobDefinition to rebuild ClusterJobInfo
				else
				{
					clusterJobId = jobId;
					alternateStagingDirectory = jobDefinition.RuntimeAlternateStagingDirectory;
					// Directory sharing comes from the value Submit saved, so follow-up actions
					// see the same sharing decision that was made at submit time.
					directorySharing = jobDefinition.RuntimeDirectorySharing;
					localScratchOptions = new Tuple<bool, string, string>(jobDefinition.RuntimeUsingLocalScratch, string.Empty, string.Empty);
				}

				string keyPath;
				if (!jobDefinition.Environment.TryGetValue("KEYPATH", out keyPath))
				{
					keyPath = Environment.GetEnvironmentVariable("KEYPATH");
				}

				clusterJobInfo =
					new ClusterJobInfo(
						jobId,
						commandsXmlFileName,
						workingDirectory,
						alternateStagingDirectory,
						localScratchOptions.Item1,
						localScratchOptions.Item2,
						localScratchOptions.Item3,
						clusterInfo.UserName,
						clusterInfo.Keyword,
						clusterInfo.ClusterType,
						clusterInfo.Environment,
						clusterInfo.ClientEnvironmentVariableNames,
						jobDefinition.Queue.ClusterQueueName, 
						jobDefinition.Queue.Name,
						distributedParallelEnvironment,
						sharedParallelEnvironment,
						isStagingSharedWithClient,
						jobDefinition.JobType,
						deleteStagingDirectory,
						clusterConfig.UseSshForLinuxMpi,
						clusterConfig.NativeSubmitOptions,
						jobDefinition.FileHandlingDefinition,
						jobDefinition.JobName,
						clusterConfig.UseExternalProtocol,
						clusterJobId,
						clusterConfig.SubmitHostPlatform,
						clusterConfig.RemoteAccount,
						clusterConfig.SubmitHost,
						alternateStagingDirectory,
						keyPath,
						directorySharing);
			}

			return new Tuple<ClusterJobInfo, GenericCommands>(clusterJobInfo, commandGroup);
		}

		/// <summary>
		/// Returns (using local scratch, scratch execution path, scratch UNC path). Scratch is used
		/// only when it is allowed, a LocalScratchDirectory is configured, and the derived path is
		/// not the "CUSTOM" marker.
		/// </summary>
		static Tuple<bool, string, string> DetermineLocalScratchOptions(ClusterOperationsLogger logger, ClusterConfiguration clusterConfig, 
			string clusterStagingPath, GenericCommands commandGroup, bool isSharedClientDirectory, string partialUncLocalScratch)
		{
			bool usingLocalScratch = false;
			string localScratchPath = string.Empty;
			string localScratchUncPath = string.Empty;
			bool useLocalScratch = true;

			// Disable local scratch on windows cluster jobs.
			if (clusterConfig.ClusterType == ClusterType.MSCC)
			{
				useLocalScratch = commandGroup.AllowLocalScratchOnWindows;
			}

			// An empty staging path is rejected even when local scratch is disabled, because the
			// check runs before useLocalScratch is tested.
			if (string.IsNullOrWhiteSpace(clusterStagingPath))
			{
				throw new GenericClusterException(Message.Format("Staging Path is not allowed to be empty."));
			}

			if (useLocalScratch)
			{
				/**
				 *  Start Local Scratch code
				 **/

				if (!string.IsNullOrWhiteSpace(clusterConfig.LocalScratchDirectory))
				{
					var scratchPath = DetermineClusterScratchPath(
						isSharedClientDirectory,
						clusterStagingPath,
						clusterConfig.LocalScratchDirectory, partialUncLocalScratch);

					// A scratch path equal to "CUSTOM" is treated as a marker that local scratch
					// is not managed here, so the defaults (not using scratch, empty paths) are
					// kept.
					if (!scratchPath.Item1.Equals("CUSTOM"))
					{
						localScratchPath = scratchPath.Item1;
						localScratchUncPath = scratchPath.Item2;
						usingLocalScratch = true;
					}
				}
			}
			else
			{
				logger.AddMessage(Message.Format("NOTE: This job type does not allow the use of cluster local scratch"));            
			}
			return new Tuple<bool, string, string>(usingLocalScratch, localScratchPath, localScratchUncPath);
		}

		internal static ClusterJobInfo GetClusterJobInfo(
			ClusterOperationsLogger logger, JobDefinition jobDefinition, Id jobId)
		{
			var ret = GetClusterJobInfo(
				logger,
				jobDefinition,
				jobDefinition.ClusterConfiguration,
				DetermineLocalWorkingDirectory(jobDefinition),
				jobId.RealId);

			// We don't need the GenericCommands because the jobId is valid so it is a known action
			return ret.Item1;
		}

		/// <summary>
		/// Determines the job code keyword to be used by RSM based on client machine platform and file transfer method.
		/// This mainly removes dependence on the client machine platform and shifts responsibility to statically query
		/// from RSM (submit host) using CommandsXmlMetadata to determine keyword validity.
		/// </summary>
		/// <param name="keyword">The name of the key keyword.</param>
		/// <param name="clusterType">Type of the cluster.</param>
		/// <param name="isRemote">If true, the operation is remote.</param>
		/// <param name="transferOption">The file transfer option</param>
		/// <returns>
		/// The proper keyword to use for this cluster operation
		/// </returns>
		/// <exception cref="ArgumentException">
		/// ClusterType.NONE is not supported in new architecture.
		/// or
		/// Custom cluster must set keyword
		/// </exception>
		/// <exception cref="InvalidEnumArgumentException">If transfer option is unrecognized</exception>
		internal static string DetermineJobCodeKeyword(string keyword, ClusterType clusterType, bool isRemote, FileTransferOption transferOption)
		{
			// None is rejected and Custom must supply its own keyword. Any other type uses its
			// enum name in upper case, e.g. WindowsHpc becomes "WINDOWSHPC".
			switch (clusterType)
			{
				case ClusterType.None:
					throw new ArgumentException("ClusterType.NONE is not supported in new architecture.");
				case ClusterType.Custom:
					{
						if (!string.IsNullOrWhiteSpace(keyword))
						{
							return keyword;
						}

						throw new ArgumentException("Custom cluster must set keyword");
					}
				default:
					// The keyword argument is ignored for non-custom types.
					keyword = clusterType.ToString().ToUpperInvariant();
					break;
			}

			// A custom keyword is returned as given and never gets a transfer suffix, because
			// Custom returns earlier.
			if (!isRemote)
			{
				return keyword;
			}

			// For remote operations we need to also consider the file transfer type
			switch (transferOption)
			{
				case FileTransferOption.NativeOS:
				case FileTransferOption.NativeRsm:
				case FileTransferOption.None:
					// For a remote WindowsHpc cluster over a mapped drive this gives
					// "WINDOWSHPCSMB"; over SSH it gives "WINDOWSHPCSSH".
					keyword += "SMB";
					break;
				case FileTransferOption.External:
					keyword += "SSH";
					break;
				default:
					throw new InvalidEnumArgumentException("Unknown FileTransferOption for keyword determination");
			}
			return keyword;
		}

		internal static string DetermineCommandFilePath(string workingDirectory, string commandsFileName)
		{
			// A rooted commands file path is returned without checking that it exists. Only
			// relative names, joined with the working directory, are checked here.
			if (Path.IsPathRooted(commandsFileName))
			{
				return commandsFileName;
			}

			string commandFilePath = Path.Combine(workingDirectory, commandsFileName);
			if (!File.Exists(commandFilePath))
			{
				throw new FileNotFoundException(SystemMessage.Format("Command file {0} not found.", commandFilePath));
			}

			return commandFilePath;
		}

		/// <summary>
		/// Builds the execution and UNC scratch paths from one shared directory name. If staging is
		/// shared with the client, a random name is used so concurrent jobs sharing a directory get
		/// distinct scratch folders. Otherwise the last segment of the staging path is reused, e.g.
		/// staging "/tmp/abc123" with base "/scratch" gives "/scratch/abc123".
		/// </summary>
		internal static Tuple<string, string> DetermineClusterScratchPath(
			bool isStagingSharedWithClient, string finalStagingPath,
			string baseLocalScratchPath, string baseLocalScratchUncPath)
		{
			string localScratchDirectoryName = isStagingSharedWithClient
												? Path.GetRandomFileName()
												: Path.GetFileName(finalStagingPath);

			// Path.GetFileName returns null only when its argument is null, so this catches a null
			// staging path on the non-shared branch.
			if (localScratchDirectoryName == null)
			{
				throw new InvalidOperationException(
					"Invalid StagingPath and StagingSharedWithClient combination caused a null localScratchDirectory name");
			}

			string localScratchExecutionPath = PathHelper.Combine(true, baseLocalScratchPath, localScratchDirectoryName);

			var localScratchUncPath = string.Empty;

			// The UNC path is left empty when no partial UNC base is configured; callers then get
			// only the execution path.
			if (!string.IsNullOrWhiteSpace(baseLocalScratchUncPath))
			{
				localScratchUncPath = PathHelper.Combine(
					false,
					baseLocalScratchUncPath,
					localScratchDirectoryName);
			}

			return new Tuple<string, string>(localScratchExecutionPath, localScratchUncPath);
		}
	}
}
