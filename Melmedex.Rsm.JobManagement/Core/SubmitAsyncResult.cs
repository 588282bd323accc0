/*
 * Runs the submit step for one job. It validates the job definition, merges environment variables
 * from the commands XML, stages the input files, and then hands the job to a cluster submitter,
 * recording the outcome in job history. DoTaskOperation drives these three phases in order. Each
 * phase is wrapped so that any exception becomes a JobOperationException, and the job is marked
 * Failed in history. The phases share state through JobDefinition, above all its RuntimeSettings:
 * staging fills in the staging directory, alternate directory, transfer machine and transfer
 * option, and the cluster submit reads them afterwards. Cancellation is checked between steps and
 * while waiting on async results, and a cancelled submit is recorded as Aborted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.GeneralUtilities.FileSystem;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Utilities;
using NetworkUtilities = Melmedex.Rsm.JobManagement.Utilities.NetworkUtilities;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.JobManagement.Core
{
  /// <summary>
  /// Submit operation on the job-based async result. It neither waits for nor locks out other
  /// operations on the same job, and its AddOperation and RemoveOperation do nothing, so it is
  /// never entered into the tracked operations.
  /// </summary>
  internal class SubmitAsyncResult : AbstractJobBasedAsyncResult<ISubmitResult>, ISubmitAsyncResult
  {
    /// <summary>
    /// Creates the cluster submitter used by PerformClusterSubmit. It is never null after
    /// construction, because the constructor falls back to DefaultInteractionFactory.
    /// </summary>
    private readonly IJobInteractionFactory _interactionFactory;

    #region public methods

    /// <summary>
    /// Passing null for interactionFactory selects the default factory; the other arguments go to
    /// the base class unchanged.
    /// </summary>
    internal SubmitAsyncResult(Id jobId, IJobHistoryManager jobHistoryManager, IJobInteractionFactory interactionFactory, 
      IFileHandlerFactory fileHandlerFactory) 
      : base(jobId, jobHistoryManager, fileHandlerFactory)
    {
      _interactionFactory = interactionFactory ?? new DefaultInteractionFactory();
    }

    #endregion

    #region private methods

    /// <summary>
    /// Read once from the JobManagement settings, defaulting to false. When true, the validation
    /// phase throws on purpose, which drives the path that marks the job Failed.
    /// </summary>
    private static readonly bool ThrowDuringSubmitJob =
      AppSettingsConfiguration.JobManagementSettings.TryGet("DebugThrowExceptionDuringSubmitJob", false);

    /// <summary>
    /// A new descriptor is built on every read: a Submit operation with no extra argument, tied to
    /// this instance.
    /// </summary>
    protected override JobOperation Operation 
    { 
      get 
      { 
        return new JobOperation(OperationType.Submit, null, this); 
      } 
    }

    /// <summary>
    /// False, so submit starts without waiting for other operations on this job to finish.
    /// </summary>
    protected override bool ShouldWaitForOtherOperations 
    { 
      get 
      { 
        return false; 
      } 
    }

    /// <summary>
    /// False, so other operations on this job are not blocked while submit runs.
    /// </summary>
    protected override bool ShouldLockOutOtherOperations 
    { 
      get 
      { 
        return false; 
      } 
    }

    protected override void AddOperation() { }

    protected override void RemoveOperation() { }

    /// <summary>
    /// Returns false only when cancellation was requested before any work began. In that case it
    /// supplies a cancelled result and records Aborted in history, and DoTaskOperation is not run.
    /// Otherwise it returns true with a null result.
    /// </summary>
    protected override bool IsOperationRequired(out ISubmitResult result)
    {
      if (CancellationTokenSource.IsCancellationRequested)
      {
        result = new SubmitResult(JobId) { Cancelled = true };
        JobHistory.UpdateSubmittedJob(JobId, JobDefinition, JobStatus.Aborted);
        return false;
      }
      
      result = null;
      return true;
    }

    /// <summary>
    /// Returns a cancelled result if cancellation is seen after staging, or throws a
    /// JobOperationException for any failure. Success starts false and only a successful cluster
    /// result sets it.
    /// </summary>
    protected override ISubmitResult DoTaskOperation()
    {
      var result = new SubmitResult(null) {Success = false, JobId = JobId, JobDefinition = JobDefinition};
      // Captured before RuntimeSettings is replaced and written back after validation, so the
      // configuration object stays on the definition that is sent to the cluster.
      var definedClusterConfiguration = JobDefinition.ClusterConfiguration;
      // Fresh runtime settings for each submit; the staging methods below fill them in before the
      // cluster submit reads them.
      JobDefinition.RuntimeSettings = new JobRuntimeInformation();

      // Validate the incoming JobDefinition
      try
      {
        if (ThrowDuringSubmitJob)
        {
          throw new InvalidOperationException("Forced Exception during submit");
        }

        // Validation runs before the environment merge, so a malformed definition fails before the
        // commands XML file is read.
        ManagementUtilities.Jobs.JobDefinition.Validate(JobDefinition);

        // A missing cluster configuration is reported with the configured name, so the message
        // shows which name did not resolve.
        if (definedClusterConfiguration == null)
        {
          throw new ArgumentException(SystemMessage.Format("ClusterConfiguration not defined: {0}",
            JobDefinition.ClusterConfigurationName));
        }

        JobDefinition.ClusterConfiguration = definedClusterConfiguration;
        // Environment variables must be on the definition before the cluster submit, which
        // receives the definition as-is.
        AddEnvironmentToJobDefinitionBeforeSubmit(JobDefinition);
      }
      catch (Exception ex)
      {
        // Every failure in this phase, including the forced debug exception, is wrapped; the
        // helper also records Failed status and copies the result's log messages to the job log.
        throw CreateSubmitOperationException(Message.Format("Exception during submission validation."), result, ex);
      }

      // Do file handling - OK to cancel during this part
      Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>> storageOperationResult;
      try
      {
        // The tuple holds the success flag, the list of transferred files and the log messages. A
        // null tuple means a wait inside staging ended because of cancellation.
        storageOperationResult = DoStorageManagement();
        
        // Cancellation after staging stops before the cluster is contacted: history records
        // Aborted and the cancelled result is returned, not thrown.
        if (CancellationTokenSource.IsCancellationRequested)
        {
          JobHistory.UpdateSubmittedJob(result.JobId, JobDefinition, JobStatus.Aborted);
          result.Cancelled = true;
          return result;
        }
        if (storageOperationResult == null && CancellationTokenSource.IsCancellationRequested)
        {
          result.Cancelled = true;
          return result;
        }
        // A null tuple without cancellation, or a false success flag, counts as an upload failure
        // and is wrapped by the catch below.
        if (storageOperationResult == null || !storageOperationResult.Item1)
        {
          throw new InvalidOperationException("Upload failed.");
        }

        // Files reported by staging take precedence; the cluster result's file list is used only
        // when this list stays empty.
        result.AddTransferredFiles(storageOperationResult.Item2);

        // Staging log messages are appended to the job log before the cluster submit adds its own.
        Utilities.Utilities.UpdateJobLog(JobHistory, result.JobId, storageOperationResult.Item3);
      }
      catch (Exception ex)
      {
        throw CreateSubmitOperationException(Message.Format("Exception during storage management."), result, ex);
      }

      // Do cluster submit tasks
      try
      {
        // May return null. The result is then left as built, Success stays false, and the status
        // below becomes Failed unless cancellation was requested.
        var clusterResult = PerformClusterSubmit();

        if (clusterResult != null)
        {
          // A handler result without a JobDefinition breaks the contract, because history is
          // updated from that definition below.
          if (clusterResult.JobDefinition == null)
          {
            throw new InvalidOperationException("Submit handler must set SubmitResult.JobDefinition");
          }

          // A failed cluster result carries its log messages inside the exception, which the outer
          // catch wraps again.
          if (!clusterResult.Success)
          {
            throw new ClusterInteractionException(Message.Format("{0} Failed", "Submit"), null,
              clusterResult.LogMessages);
          }

          result.Success = clusterResult.Success;
          Utilities.Utilities.UpdateJobLog(JobHistory, result.JobId, clusterResult.LogMessages);
          result.JobDefinition = clusterResult.JobDefinition;
          // Copies the cluster's RealId into the result's Id; the status below depends on whether
          // it is empty.
          result.JobId.RealId = clusterResult.JobId.RealId;
          // Only when staging recorded no files; for example, storage staging that listed three
          // files keeps those three and ignores the cluster's list.
          if (result.FilesTransferred.Count == 0)
          {
            result.AddTransferredFiles(clusterResult.FilesTransferred);
          }
        }

        // Cancellation seen after the cluster returned still yields a normal return, flagged as
        // cancelled.
        if (CancellationTokenSource.IsCancellationRequested)
        {
          result.Cancelled = true;
        }

        // Aborted if cancelled, else Failed if the result is failed or RealId is null or empty,
        // else Running. A successful result with an empty RealId is therefore stored as Failed.
        var status = CancellationTokenSource.IsCancellationRequested
          ? JobStatus.Aborted
          : (result.Failed || string.IsNullOrEmpty(result.JobId.RealId) ? JobStatus.Failed : JobStatus.Running);
        // History stores the definition returned by the handler, not the one submitted.
        JobHistory.UpdateSubmittedJob(result.JobId, result.JobDefinition, status);

        // Remove the Tag that was generated - users will not be able to find it anyway.
        result.JobId = new Id(result.JobId.InternalId) {Timestamp = result.JobId.Timestamp};

        return result;
      }
      catch (Exception ex)
      {
        // Exceptions from the cluster phase, including ClusterInteractionException, are wrapped
        // the same way and mark the job Failed.
        throw CreateSubmitOperationException(Message.Format("Exception during cluster submission."), result, ex);
      }
    }

    /// <summary>
    /// Picks one staging route. An existing StorageId wins. Next comes the UseStorageManagement
    /// setting, which defaults to false. Failing both, direct file handling is used.
    /// </summary>
    private Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>> DoStorageManagement()
    {
      // Read on every call, unlike the debug flag, so a setting change affects the next submit.
      bool storageManagementConfigured =
        AppSettingsConfiguration.JobManagementSettings.TryGet("UseStorageManagement", false);

      Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>> statusEtc;

      if (!string.IsNullOrEmpty(JobDefinition.StorageId))
      {
        statusEtc = DetermineRuntimeSettingsAndUploadedFilesFromExistingStorage();
      }
      else if (storageManagementConfigured)
      {
        statusEtc = DoUploadUsingStorageManagement();
      }
      else
      {
        statusEtc = DoOldFileHandling();
      }

      return statusEtc;
    }

    /// <summary>
    /// Creates storage for the job's queue, stores its id on the definition, derives the runtime
    /// settings, then uploads the client directory. Returns null only when a wait ended because of
    /// cancellation.
    /// </summary>
    private Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>> DoUploadUsingStorageManagement()
    {
      var smc = FileHandlerFactory.CreateStorageManagementClient();

      // The history manager is set before any storage call so the client can record against the
      // job history.
      smc.HistoryManager = JobHistory;

      IStorageCreationAsyncResult creationAsyncResult = smc.CreateStorageAsync(JobDefinition.QueueName);
      IStorageCreationResult creationResult;
      // WaitUntilDone returns false when the cancellation handle fires before a result arrives.
      // Null then tells the caller it was cancelled; false without cancellation is treated as an
      // error.
      if (!creationAsyncResult.WaitUntilDone(CancellationTokenSource.Token.WaitHandle, out creationResult))
      {
        // wasn't cancelled before we had the right result.
        if (!CancellationTokenSource.IsCancellationRequested)
        {
          throw new InvalidOperationException(SystemMessage.Format(
            "StorageCreationAsyncResult returned but wasn't cancelled"));
        }
        return null;
      }
      // A null or failed creation result throws, so the upload is never attempted without storage.
      if (creationResult == null || creationResult.Failed)
      {
        throw new InvalidOperationException(Message.Format("Storage creation failed."));
      }
      // Must be set before DetermineRuntimeSettingsFromExistingStorage, which turns StorageId into
      // the staging path.
      JobDefinition.StorageId = creationResult.StorageId.PersistableId;

      // Starts from a new LogState. The state returned here is passed into the later GetLog call
      // for the upload messages.
      JobLog creationLog = smc.GetLog(creationResult.StorageId, new LogState());
      Utilities.Utilities.UpdateJobLog(JobHistory, JobId, creationLog.Messages);

      DetermineRuntimeSettingsFromExistingStorage();

      // The upload definition keeps only the patterns tagged "normal" plus the exclude patterns,
      // tracks uploaded files and marks them as not volatile.
      FileHandlingDefinition definitionForDirectory = ConvertDefinitionForCurrentContext(
        JobDefinition.FileHandlingDefinition, "normal", true, false, FileTransferDirection.Upload);

      // AddLogMessages is given as the callback for messages produced during the transfer.
      IStorageTransferAsyncResult asyncResult = smc.UploadStorageAsync(creationResult.StorageId, JobDefinition.ClientDirectory,
        definitionForDirectory, AddLogMessages);
      IStorageTransferResult result;
      // Same cancellation handling as for storage creation: a false return without cancellation is
      // an error.
      if (!asyncResult.WaitUntilDone(CancellationTokenSource.Token.WaitHandle, out result))
      {
        // wasn't cancelled before we had the right result.
        if (!CancellationTokenSource.IsCancellationRequested)
        {
          throw new InvalidOperationException(SystemMessage.Format(
            "StorageTransferAsyncResult returned but wasn't cancelled"));
        }
        return null;
      }

      if (result == null || result.Failed)
      {
        throw new InvalidOperationException(Message.Format("Upload failed."));
      }


      JobLog uploadLog = smc.GetLog(creationResult.StorageId, creationLog.State);

      // The success flag and file list come from the transfer; the messages come from the storage
      // log fetched after the upload.
      return new Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>>(result.Success,
        result.FilesTransferred, uploadLog.Messages);
    }

    /// <summary>
    /// Builds a new definition instead of editing the source. It copies the search patterns for one
    /// tag and direction, then the "exclude" patterns for that direction. For example, the tag
    /// "normal" with Upload yields the upload patterns tagged normal plus the upload excludes.
    /// </summary>
    private static FileHandlingDefinition ConvertDefinitionForCurrentContext(FileHandlingDefinition fileHandlingDefinition,
      string tag, bool trackUploadedFiles, bool volatileFiles, FileTransferDirection direction)
    {
      var newDefinition = new FileHandlingDefinition();
      newDefinition.TrackUploadedFiles = trackUploadedFiles;
      newDefinition.VolatileFiles = volatileFiles;
      var patterns = fileHandlingDefinition.GetSearchPatterns(new List<string> { tag }, direction);
      foreach (var pattern in patterns)
      {
        newDefinition.AddSearchDefinition(pattern, direction, tag);
      }
      
      {

        // Exclude patterns keep their "exclude" tag, so they still act as exclusions in the new
        // definition.
        var negativePatterns = fileHandlingDefinition.GetSearchPatterns("exclude", direction);
        foreach (var pattern in negativePatterns)
        {
          newDefinition.AddSearchDefinition(pattern, direction, "exclude");
        }

        return newDefinition;
      }
    }

    /// <summary>
    /// Fills RuntimeSettings for a job whose StorageId is already set: transfer option, destination
    /// machine, staging directory and, where needed, an alternate directory. It may check directory
    /// visibility from the submit host, and it finishes by logging the settings.
    /// </summary>
    private void DetermineRuntimeSettingsFromExistingStorage()
    {
      var smc = FileHandlerFactory.CreateStorageManagementClient();

      smc.HistoryManager = JobHistory;

      // Do main file handling
      JobDefinition.RuntimeSettings.FileTransferOption = JobDefinition.ClusterConfiguration.FileTransferOption;
      
      // Only NativeRsm sends files to the submit host itself; every other option records this
      // machine as the destination.
      if (JobDefinition.ClusterConfiguration.FileTransferOption != FileTransferOption.NativeRsm)
      {
        // Pure transfer - encode local machine name.
        JobDefinition.RuntimeSettings.FileTransferDestinationMachine = System.Net.Dns.GetHostName();
      }
      else
      {
        // direct copy, use the name of the cluster instead.
        string submitHost = JobDefinition.ClusterConfiguration.SubmitHost;
        // A URL-form submit host is reduced to its host name so the destination is a machine name.
        if (GeneralUtilities.NetworkUtilities.IsUrl(submitHost))
        {
          submitHost = GeneralUtilities.NetworkUtilities.GetHostNameFromUrl(submitHost);
        }
        JobDefinition.RuntimeSettings.FileTransferDestinationMachine = submitHost;
      }

      // Held in a local because StagingDirectory may be overwritten below, while later branches
      // still need the storage path.
      string copyStagingDirectory = smc.PlatformDependentPath(JobDefinition.StorageId);
      JobDefinition.RuntimeSettings.StagingDirectory = copyStagingDirectory;

      // The None option overrides the storage path with the client directory. The storage path is
      // still kept in copyStagingDirectory for the SSH copy case below.
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None)
      {
        JobDefinition.RuntimeSettings.StagingDirectory = JobDefinition.ClientDirectory;
      }

      // With the external protocol, NativeRsm is rejected and staging stays the client directory.
      // The alternate directory is the storage path for External, or otherwise is mapped from the
      // first directory mapping.
      if (JobDefinition.ClusterConfiguration.UseExternalProtocol)
      {
        if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.NativeRsm)
        {
          throw new InvalidOperationException(SystemMessage.Format(
            "FileTransferOption.NativeRsm for UseExternalProtocol = true"));
        }
        JobDefinition.RuntimeSettings.StagingDirectory = JobDefinition.ClientDirectory;
        if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.External)
        {
          JobDefinition.RuntimeSettings.AlternateStagingDirectory = copyStagingDirectory;
        }
        else
        {
          // Only the first directory mapping is used as the base; an empty list or an empty first
          // entry throws.
          string basePath = JobDefinition.ClusterConfiguration.DirectoryMappings.Count > 0
            ? JobDefinition.ClusterConfiguration.DirectoryMappings[0]
            : null;
          if (string.IsNullOrEmpty(basePath))
          {
            throw new InvalidOperationException(Message.Format("No base directory defined for external protocol"));
          }
          // UNC paths and mapped-drive paths go through different conversions against the same
          // base path.
          JobDefinition.RuntimeSettings.AlternateStagingDirectory = PathUtilities.IsUncPath(JobDefinition.RuntimeSettings.StagingDirectory)
            ? PathHelper.MapUncPath(JobDefinition.RuntimeSettings.StagingDirectory, basePath)
            : PathHelper.MappedPathToRemotePath(JobDefinition.RuntimeSettings.StagingDirectory, basePath);
        }
      }

      // The visibility check is skipped when the external protocol is used, when a non-URL submit
      // host is this machine, or when a URL host's transfer destination is this machine.
      if (JobDefinition.ClusterConfiguration.UseExternalProtocol ||
          (!GeneralUtilities.NetworkUtilities.IsUrl(JobDefinition.ClusterConfiguration.SubmitHost) &&
           NetworkUtilities.IsLocalMachine(JobDefinition.ClusterConfiguration.SubmitHost)) ||
          (GeneralUtilities.NetworkUtilities.IsUrl(JobDefinition.ClusterConfiguration.SubmitHost) &&
           NetworkUtilities.IsLocalMachine(JobDefinition.RuntimeFileTransferDestinationMachine)))
      {
        AddRuntimeSettingsLogMessages(JobHistory, JobId, JobDefinition);
        return;
      }

      // Do check for directory visibility.
      var uniqueId = Guid.NewGuid().ToString();

      // For None and NativeOS the submit host reads the staging directory over the network, so it
      // must resolve to at least one network path the host can see.
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None ||
          JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.NativeOS)
      {
        var networkPaths =
          PathUtilities.GetNetworkPathsForDirectory(JobDefinition.RuntimeStagingDirectory).ToList();
        if (networkPaths.Count == 0)
        {
          throw new InvalidOperationException(Message.Format("{0} does not appear to be a network path.",
            JobDefinition.RuntimeStagingDirectory));
        }
        // The UNC forms are recorded only on Windows.
        if (PlatformHelper.IsOnWindows)
        {
          JobDefinition.RuntimeSettings.SetClientDirectoryUncs(networkPaths);
        }

        // Places a marker file in the directory and asks the submit host to find it, returning the
        // path under which the host sees it.
        string remoteDirectory = FindRemoteDirectory(
          JobDefinition.RuntimeStagingDirectory,
          JobDefinition.ClusterConfiguration.SubmitHost,
          networkPaths,
          uniqueId);

        if (string.IsNullOrEmpty(remoteDirectory))
        {
          throw new DirectoryNotFoundException(Message.Format("Directory {0} was not visible on {1}",
            JobDefinition.RuntimeStagingDirectory,
            JobDefinition.ClusterConfiguration.SubmitHost));
        }

        // An alternate directory is recorded only when the host sees the directory under a
        // different path.
        if (remoteDirectory != JobDefinition.RuntimeStagingDirectory)
        {
          JobDefinition.RuntimeSettings.AlternateStagingDirectory = remoteDirectory;
        }
      }

      // A URL submit host with NativeRsm uses the client directory as the alternate directory. It
      // also writes a helper file there holding the staging directory on the first line and the
      // StorageId on the second.
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.NativeRsm &&
          GeneralUtilities.NetworkUtilities.IsUrl(JobDefinition.ClusterConfiguration.SubmitHost))
      {
        // remote xml rpc http cluster
        JobDefinition.RuntimeSettings.AlternateStagingDirectory = JobDefinition.ClientDirectory;
        // File.CreateText replaces any existing helper file from an earlier submit in the same
        // directory.
        using (var writer = File.CreateText(Path.Combine(JobDefinition.ClientDirectory, "xmlrpcHelper.rsm")))
        {
          writer.WriteLine(JobDefinition.RuntimeStagingDirectory);
          writer.WriteLine(JobDefinition.StorageId);
        }
      }

      AddRuntimeSettingsLogMessages(JobHistory, JobId, JobDefinition);
    }
    

    /// <summary>
    /// Used when StorageId was already set. The runtime settings are derived from that storage, and
    /// its current contents are reported as the transferred files, with the success flag always
    /// true.
    /// </summary>
    private Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>> DetermineRuntimeSettingsAndUploadedFilesFromExistingStorage()
    {
      DetermineRuntimeSettingsFromExistingStorage();

      var smc = FileHandlerFactory.CreateStorageManagementClient();

      smc.HistoryManager = JobHistory;
      
      // Get log of files on storage location
      var contentsAsyncResult =
        smc.GetContentsStorageAsync(smc.ResumeId(JobDefinition.StorageId));

      // Waits for the contents listing with no cancellation handle, unlike the upload path.
      var contentsResult = contentsAsyncResult.WaitUntilDone();

      return new Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>>(true,
        contentsResult.FilesTransferred, contentsResult.LogMessages);
    }

    /// <summary>
    /// Direct file handling: the runtime settings are prepared and logged before the upload so the
    /// job log shows them even if the upload fails. A null transfer result throws; a false success
    /// flag is passed on for the caller to reject.
    /// </summary>
    private Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>> DoOldFileHandling()
    {
      FileHandlingPreProcessing();

      AddRuntimeSettingsLogMessages(JobHistory, JobId, JobDefinition);

      // Upload files
      ITransferResult transferResult = OldPerformUpload();

      if (transferResult == null)
        throw new InvalidOperationException("Upload failed.");

      return new Tuple<bool, ReadOnlyCollection<string>, ReadOnlyCollection<ILogMessage>>(transferResult.Success,
        transferResult.FilesTransferred, transferResult.LogMessages);
    }

    /// <summary>
    /// Order matters. A local submit host takes precedence over the external protocol. After that,
    /// None uses the client directory as a share. Every remaining option needs
    /// InternalStagingDirectory and creates a unique subdirectory in it.
    /// </summary>
    private void FileHandlingPreProcessing()
    {
      if (NetworkUtilities.IsLocalMachine(JobDefinition.ClusterConfiguration.SubmitHost))
      {
        LocalFileHandlingPreprocessing();
        return;
      }

      if (JobDefinition.ClusterConfiguration.UseExternalProtocol)
      {
        SshFileHandlingPreprocessing();
        return;
      }

      // Do check for directory visibility.
      var uniqueId = Guid.NewGuid().ToString();
      
      // The None option needs no cluster staging directory. The client directory itself must be a
      // network share that the submit host can see.
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None)
      {
        // With None, files are not copied; the job runs from the client directory, and this
        // machine is recorded as the destination.
        JobDefinition.RuntimeSettings.FileTransferDestinationMachine = Dns.GetHostName();
        JobDefinition.RuntimeSettings.FileTransferOption = FileTransferOption.None;

        // The client directory must resolve to at least one network path, or the submit host could
        // not reach it.
        var networkPaths =
          PathUtilities.GetNetworkPathsForDirectory(JobDefinition.ClientDirectory).ToList();
        if (networkPaths.Count == 0)
        {
          throw new InvalidOperationException(Message.Format("{0} does not appear to be a network path.",
            JobDefinition.ClientDirectory));
        }
        if (PlatformHelper.IsOnWindows)
        {
          JobDefinition.RuntimeSettings.SetClientDirectoryUncs(networkPaths);
        }

        string remoteDirectory = FindRemoteDirectory(
          JobDefinition.ClientDirectory,
          JobDefinition.ClusterConfiguration.SubmitHost,
          networkPaths,
          uniqueId);

        if (string.IsNullOrEmpty(remoteDirectory))
        {
          throw new System.IO.DirectoryNotFoundException(Message.Format("Directory {0} was not visible on {1}",
            JobDefinition.ClientDirectory,
            JobDefinition.ClusterConfiguration.SubmitHost));
        }

        if (remoteDirectory != JobDefinition.ClientDirectory)
        {
          // machine name different from staging directory share. need to record actual path on file transfer machine
          JobDefinition.RuntimeSettings.AlternateStagingDirectory = remoteDirectory;
        }

        return;
      }


      // Need directory on the target machine...
      if (string.IsNullOrEmpty(JobDefinition.ClusterConfiguration.InternalStagingDirectory))
      {
        // Every copying option needs a base directory in which to create the unique per-job
        // staging directory.
        throw new InvalidOperationException(Message.Format("Copy is required but Cluster Staging Directory is not defined."));
      }

      // NativeRsm creates the unique directory on the submit host through a file handler reached
      // via the user proxy port for that host.
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.NativeRsm)
      {
        JobDefinition.RuntimeSettings.FileTransferDestinationMachine = JobDefinition.ClusterConfiguration.SubmitHost;
        JobDefinition.RuntimeSettings.FileTransferOption = FileTransferOption.NativeRsm;
        int userProxyPort = GetUserProxyPort(JobDefinition.RuntimeFileTransferDestinationMachine);
        // just to ensure that the directory exists
        IFileHandler fileHandler = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory,
          JobDefinition.ClusterConfiguration.InternalStagingDirectory,
          JobDefinition.RuntimeFileTransferDestinationMachine, userProxyPort);
        JobDefinition.RuntimeSettings.StagingDirectory =
          fileHandler.CreateUniqueDirectory(JobDefinition.ClusterConfiguration.InternalStagingDirectory);
      }
      else
      {
        // For other options the base directory is tested for writability from this machine first.
        // The unique directory is then created locally and must be visible from the submit host.
        if (!FileUtilities.TryWritabilityTest(JobDefinition.ClusterConfiguration.InternalStagingDirectory))
        {
          throw new InvalidOperationException(Message.Format("Directory {0} is not writable.",
            JobDefinition.ClusterConfiguration.InternalStagingDirectory));
        }

        JobDefinition.RuntimeSettings.FileTransferDestinationMachine = Dns.GetHostName();
        // Any option other than NativeRsm at this point is recorded at runtime as
        // NativeOS, whatever the configured value was.
        JobDefinition.RuntimeSettings.FileTransferOption = FileTransferOption.NativeOS;
        // Port 0 is passed because the destination is this machine, where no user proxy port is
        // looked up.
        IFileHandler fileHandler = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory,
          JobDefinition.ClusterConfiguration.InternalStagingDirectory,
          JobDefinition.RuntimeFileTransferDestinationMachine, 0);
        JobDefinition.RuntimeSettings.StagingDirectory =
          fileHandler.CreateUniqueDirectory(JobDefinition.ClusterConfiguration.InternalStagingDirectory);

        var networkPaths =
          PathUtilities.GetNetworkPathsForDirectory(JobDefinition.RuntimeSettings.StagingDirectory).ToList();
        // The newly created staging directory must itself resolve to a network path for the submit
        // host to reach it.
        if (networkPaths.Count == 0)
        {
          throw new InvalidOperationException(Message.Format("{0} does not appear to be a network path.",
            JobDefinition.RuntimeSettings.StagingDirectory));
        }

        string remoteDirectory = FindRemoteDirectory(
          JobDefinition.RuntimeSettings.StagingDirectory,
          JobDefinition.ClusterConfiguration.SubmitHost,
          networkPaths,
          uniqueId);

        if (string.IsNullOrEmpty(remoteDirectory))
        {
          throw new System.IO.DirectoryNotFoundException(Message.Format("Directory {0} was not visible on {1}",
            JobDefinition.RuntimeSettings.StagingDirectory,
            JobDefinition.ClusterConfiguration.SubmitHost));
        }

        // As with the client directory, the alternate is set only when the host's path differs
        // from the local one.
        if (remoteDirectory != JobDefinition.RuntimeSettings.StagingDirectory)
        {
          // machine name different from staging directory share. need to record actual path on file transfer machine
          JobDefinition.RuntimeSettings.AlternateStagingDirectory = remoteDirectory;
        }
      }
    }

    /// <summary>
    /// Prepares staging for the external protocol when the submit host is not local. The configured
    /// option is kept as-is, and this machine is the destination. External leaves the staging
    /// directories unset. None uses the client directory. Any other option creates a unique local
    /// directory. Except for External, the remote-side alternate path is then derived from the
    /// first directory mapping.
    /// </summary>
    private void SshFileHandlingPreprocessing()
    {
      // Using SSH external protocol
      JobDefinition.RuntimeSettings.FileTransferOption = JobDefinition.ClusterConfiguration.FileTransferOption;
      JobDefinition.RuntimeSettings.FileTransferDestinationMachine = Dns.GetHostName();

      // The External option leaves the staging directories unset here.
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.External)
      {
        // Nothing to do
        return;
      }

      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None)
      {
        JobDefinition.RuntimeSettings.StagingDirectory = JobDefinition.ClientDirectory;
      }
      else
      {
        // Must be on the local machine for Samba
        if (!NetworkUtilities.IsLocalMachine(JobDefinition.RuntimeFileTransferDestinationMachine))
        {
          // Reached only if the local host name is not recognised as the local machine.
          throw new InvalidOperationException(SystemMessage.Format(
            "FileTransferDestinationMachine should be local for SSH Samba"));
        }

        // Port 0 because the directory is created on this machine.
        IFileHandler clientFileHandler = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory,
          JobDefinition.ClusterConfiguration.InternalStagingDirectory,
          JobDefinition.RuntimeFileTransferDestinationMachine, 0);
        JobDefinition.RuntimeSettings.StagingDirectory =
          clientFileHandler.CreateUniqueDirectory(JobDefinition.ClusterConfiguration.InternalStagingDirectory);
      }

      // The same first-mapping rule as in the storage path: no mapping, or an empty first mapping,
      // throws.
      string appropriateBasePath = JobDefinition.ClusterConfiguration.DirectoryMappings.Count > 0
        ? JobDefinition.ClusterConfiguration.DirectoryMappings[0]
        : null;
      if (string.IsNullOrEmpty(appropriateBasePath))
      {
        throw new InvalidOperationException(Message.Format("No base directory defined for external file transfer"));
      }
      JobDefinition.RuntimeSettings.AlternateStagingDirectory = PathUtilities.IsUncPath(JobDefinition.RuntimeSettings.StagingDirectory)
        ? PathHelper.MapUncPath(JobDefinition.RuntimeSettings.StagingDirectory, appropriateBasePath)
        : PathHelper.MappedPathToRemotePath(JobDefinition.RuntimeSettings.StagingDirectory,
          appropriateBasePath);
    }

    /// <summary>
    /// Handles a submit host that is this machine. External throws, and None records None and
    /// returns. Every other option is recorded as NativeOS and gets a unique directory under
    /// InternalStagingDirectory. Only NativeRsm and NativeOS are checked for an empty staging
    /// directory first.
    /// </summary>
    private void LocalFileHandlingPreprocessing()
    {
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.External)
      {
        throw new InvalidOperationException(Message.Format("Submit host cannot be local machine for external file transfer protocol"));
      }
      JobDefinition.RuntimeSettings.FileTransferDestinationMachine = Dns.GetHostName();
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.None)
      {
        JobDefinition.RuntimeSettings.FileTransferOption = FileTransferOption.None;
        return;
      }
      if (JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.NativeRsm ||
          JobDefinition.ClusterConfiguration.FileTransferOption == FileTransferOption.NativeOS)
      {
        if (string.IsNullOrEmpty(JobDefinition.ClusterConfiguration.InternalStagingDirectory))
        {
          throw new InvalidOperationException(Message.Format("Staging directory is not defined"));
        }
      }
      // On a non-Windows host, a staging directory that parses as a drive-letter path is rejected
      // before any directory is created.
      if (!PlatformHelper.IsOnWindows)
      {
        string validatedBaseStagingDirectory;
        if (PathUtilities.TryParseDriveLetter(JobDefinition.ClusterConfiguration.InternalStagingDirectory,
          out validatedBaseStagingDirectory))
        {
          throw new InvalidOperationException(Message.Format(
            "Staging Directory looks like a Windows path but running on Linux."));
        }
      }
      JobDefinition.RuntimeSettings.FileTransferOption = FileTransferOption.NativeOS;
      IFileHandler fileHandler = FileHandlerFactory.CreateFileHandler(JobDefinition.ClientDirectory,
        JobDefinition.ClusterConfiguration.InternalStagingDirectory,
        JobDefinition.RuntimeFileTransferDestinationMachine, 0);

      // On failure, the file handler's log messages are copied to the job log before rethrowing,
      // so the reason is not lost with the exception.
      try
      {
        JobDefinition.RuntimeSettings.StagingDirectory =
          fileHandler.CreateUniqueDirectory(JobDefinition.ClusterConfiguration.InternalStagingDirectory);
      }
      catch
      {
        Utilities.Utilities.UpdateJobLog(JobHistory, JobId, fileHandler.LogMessages);
        throw;
      }
    }

    /// <summary>
    /// Creates an empty marker file named markerFileName in localDirectory. A file handler
    /// targeting the given machine then searches the network paths and directory mappings for it.
    /// Throws DirectoryNotFoundException when nothing is found. The marker is deleted on every exit
    /// from the try block.
    /// </summary>
    private string FindRemoteDirectory(string localDirectory, string machine, List<string> networkPaths,
      string markerFileName)
    {
      if (JobDefinition.ClusterConfiguration.UseExternalProtocol)
      {
        // Marker-based lookup is only for shared-directory setups, so the external protocol is
        // rejected here.
        throw new InvalidOperationException("UseExternalProtocol=true is not valid");
      }

      string remoteDirectory;
      string markerFile = Path.Combine(localDirectory, markerFileName);
      try
      {
        // Closed at once so no open handle remains while the other machine searches for the file
        // or when it is deleted.
        File.Create(markerFile).Close();
        int userProxyPort = GetUserProxyPort(machine);

        // The staging directory argument is the literal "not used"; only the local directory,
        // machine and port matter for this lookup.
        IFileHandler fileHandler = FileHandlerFactory.CreateFileHandler(localDirectory,
          "not used", machine,
          userProxyPort);
        remoteDirectory =
          fileHandler.FindRemoteDirectory(networkPaths, markerFileName,
            JobDefinition.ClusterConfiguration.DirectoryMappings);
        if (string.IsNullOrEmpty(remoteDirectory))
        {
          throw new DirectoryNotFoundException(Message.Format("Network directory {0} is not visible to {1}",
            localDirectory,
            machine));
        }
      }
      finally
      {
        // Runs even when the search throws, so no marker files build up in the shared directory.
        File.Delete(markerFile);
      }
      return remoteDirectory;
    }

    /// <summary>
    /// Reads environment variables from the commands XML file in the client directory, merges them
    /// into the definition, then adds the special variables.
    /// </summary>
    private static void AddEnvironmentToJobDefinitionBeforeSubmit(JobDefinition jobDefinition)
    {
      string commandsXmlFileWithPath = Path.Combine(jobDefinition.ClientDirectory,
        jobDefinition.CommandsXmlFileName);
      IDictionary<string, string> environmentVariables =
        CommandsXmlReader.LoadEnvironmentVariablesAgnostic(commandsXmlFileWithPath);

      // Maintain manual JobDefinition environment entries (CommandsXML entries override manual settings if duplicates exist)
      jobDefinition.AddOrUpdateEnvironmentVariables(environmentVariables);

      UpdateJobDefinitionEnvironmentWithSpecialEnvironmentVariables(jobDefinition);
    }

    /// <summary>
    /// Works on a copy of Environment, adds the two named variables through the utility, then
    /// merges the copy back into the definition.
    /// </summary>
    private static void UpdateJobDefinitionEnvironmentWithSpecialEnvironmentVariables(JobDefinition jobDefinition)
    {
      // Update job's environment variables dictionary with special variables
      Dictionary<string, string> jobEnvironmentDictionary =
        new Dictionary<string, string>(jobDefinition.Environment); // otherwise our updates are lost

      EnvironmentVariableUtilities.AddEnvironmentVariableToDictionary(jobEnvironmentDictionary, "ANSYSLI_RESERVE_ID", true, true);
      EnvironmentVariableUtilities.AddEnvironmentVariableToDictionary(jobEnvironmentDictionary, "ANSYSLI_USAGE", true, true);

      jobDefinition.AddOrUpdateEnvironmentVariables(jobEnvironmentDictionary);
    }

    /// <summary>
    /// Writes one header line and then indented lines for owner, submit time, directory and, only
    /// when non-empty, the alternate directory. The time is the Id's local timestamp in the current
    /// culture's "f" pattern (long date, short time).
    /// </summary>
    private static void AddRuntimeSettingsLogMessages(IHistoryManager jobHistoryManager, Id jobId, JobDefinition jobDefinition)
    {
      var messages = new List<ILogMessage>();
      messages.Add(new LogMessage(LogMessageType.Information, LogMessageSource.RSM, 0, Message.Format("Runtime Settings:")));
      messages.Add(
        new LogMessage(LogMessageType.Information, LogMessageSource.RSM, 0, Message.Format("    Job Owner: {0}", jobDefinition.RuntimeOwner)));
      messages.Add(
        new LogMessage(LogMessageType.Information, LogMessageSource.RSM, 0,
          Message.Format("    Submit Time: {0}",
            jobId.LocalTimestamp.ToString("f", CultureInfo.CurrentCulture))));
      messages.Add(
        new LogMessage(LogMessageType.Information, LogMessageSource.RSM, 0,
          Message.Format("    Directory: {0}", jobDefinition.RuntimeStagingDirectory)));
      if (!string.IsNullOrEmpty(jobDefinition.RuntimeAlternateStagingDirectory))
      {
        messages.Add(
          new LogMessage(LogMessageType.Information, LogMessageSource.RSM, 0,
            Message.Format("    Alternate Platform Directory: {0}",
              jobDefinition.RuntimeAlternateStagingDirectory)));
      }
      Utilities.Utilities.UpdateJobLog(jobHistoryManager, jobId, messages);
    }

    /// <summary>
    /// Gets the user proxy port for the submit host and creates an interactor, disposed by the
    /// using block, that submits asynchronously. It polls with the factory's timeout; on
    /// cancellation it calls CancelAndWait and keeps polling until a result arrives. The result may
    /// be null.
    /// </summary>
    private ISubmitResult PerformClusterSubmit()
    {
      var userProxyPort = GetUserProxyPort(JobDefinition.ClusterConfiguration.SubmitHost);

      ISubmitResult results;
      using (IOperationInteracter<ISubmitAsyncResult> interactor = _interactionFactory.CreateSubmitter(userProxyPort, JobId,
            JobDefinition, JobDefinition.ClusterConfiguration))
      {
        ISubmitAsyncResult submitResult = interactor.InvokeAsync();
        // Each timed-out wait rechecks cancellation, so a cancel request is acted on within one
        // polling interval.
        while (!submitResult.WaitUntilDone(_interactionFactory.AsyncResultPollingTimeoutMs, out results))
        {
          if (CancellationTokenSource.IsCancellationRequested)
          {
            submitResult.CancelAndWait();
          }
        }
      }
      return results;
    }

    /// <summary>
    /// Builds the exception, marks the job Failed in history and copies the result's log messages
    /// to the job log. It returns the exception rather than throwing, so callers write throw
    /// themselves.
    /// </summary>
    private JobOperationException CreateSubmitOperationException(string message, SubmitResult submitResult, Exception ex)
    {
      JobOperationException operationException = Utilities.Utilities.CreateOperationException(message, submitResult.JobId, submitResult, ex);
      JobHistory.UpdateSubmittedJob(submitResult.JobId, JobDefinition, JobStatus.Failed);
      Utilities.Utilities.UpdateJobLog(JobHistory, submitResult.JobId, submitResult.LogMessages);

      return operationException;
    }

    #endregion
  }
}
