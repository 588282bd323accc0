/*
 * Runs one job operation as an async task. TaskOperation registers the operation under a lock and
 * can take a named per-job mutex. It then reloads the job's status, id and definition from
 * history, lets the subclass skip the work, and otherwise calls DoTaskOperation; its finally block
 * undoes the registration, marks completion and frees the mutex. The file transfer helpers pick a
 * storage management client or a TransferAsyncResult from app settings. Each helper waits on the
 * cancellation token's handle, so cancelling ends the wait early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.JobManagement.Utilities;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal abstract class AbstractJobBasedAsyncResult<TResult> : AbstractAsyncResult<TResult>
    {
        /// <summary>
        /// This is a static field of a generic class, so there is one lock per closed TResult type.
        /// Operations with different TResult types do not serialize against each other here.
        /// </summary>
        private static readonly object AddOperationLock = new object();

        /// <summary>
        /// The null check falls back to DefaultFileHandlerFactory. ProtectedJobDefinition stays
        /// null until SetProtectedProperties runs inside TaskOperation, so any member that reads
        /// JobDefinition depends on that step having run.
        /// </summary>
        protected AbstractJobBasedAsyncResult(Id jobId, IJobHistoryManager jobHistoryManager, IFileHandlerFactory fileHandlerFactory)
        {
            ProtectedJobId = jobId;
            JobHistory = jobHistoryManager;
            FileHandlerFactory = fileHandlerFactory ?? new DefaultFileHandlerFactory();
        }

        protected IJobHistoryManager JobHistory { get; private set; }

        protected IFileHandlerFactory FileHandlerFactory { get; private set; }

        protected StatusResult PersistedStatus { get; private set; }

        protected Id ProtectedJobId { get; private set; }

        protected JobDefinition ProtectedJobDefinition { get; private set; }

        /// <summary>
        /// This reads ProtectedJobId, which SetProtectedProperties can replace through
        /// UpdateJobIdIfNeeded. A value read before TaskOperation may differ from one read after
        /// it.
        /// </summary>
        internal Id JobId { get{ return ProtectedJobId; } }

        internal JobDefinition JobDefinition { get{ return ProtectedJobDefinition; } }

        /// <summary>
        /// When true, TaskOperation opens the per-job named mutex. Overriding it to false runs the
        /// operation without that cross-operation lock.
        /// </summary>
        protected virtual bool ShouldLockOutOtherOperations { get { return true; } }

        /// <summary>
        /// This is evaluated inside AddOperationLock before the operation is registered. When true,
        /// the result of DoRejectOperation is returned and nothing else in TaskOperation runs
        /// except the finally block.
        /// </summary>
        protected virtual bool ShouldRejectOperation { get { return false; } }

        /// <summary>
        /// The default throws, so a subclass that makes ShouldRejectOperation return true must also
        /// override this.
        /// </summary>
        protected virtual TResult DoRejectOperation()
        {
            throw new NotImplementedException("DoRejectOperation should be overridden if used.");
        }

        protected virtual void AddOperation()
        {
            OperationTracker.AddOperation(JobId, Operation);
        }

        protected virtual void RemoveOperation()
        {
            OperationTracker.RemoveOperation(JobId, Operation);
        }

        protected abstract JobOperation Operation { get; }

        /// <summary>
        /// When the job mutex already exists, true waits until it is acquired or cancellation is
        /// signalled. False tries it once with a zero timeout.
        /// </summary>
        protected abstract bool ShouldWaitForOtherOperations { get; }

        protected int GetUserProxyPort(string destinationMachine)
        {
            // Local job interaction yields port 0. Otherwise the port is looked up from the job
            // history for the configured submit host.
            int userProxyPort = ManagementUtilities.Utilities.UseLocalJobInteraction(JobDefinition.ClusterConfiguration.UseExternalProtocol, destinationMachine) ?
                    0 :
                    ManagementUtilities.Utilities.GetUserProxyPort(JobId, JobHistory, JobDefinition.ClusterConfigurationName, JobDefinition.ClusterConfiguration.SubmitHost);

            // Only a nonzero port rewrites StorageId. For example, a returned port of 0 leaves
            // JobDefinition.StorageId untouched.
            if (userProxyPort != 0)
            {
                JobDefinition.StorageId = UpdateStorageId(JobDefinition.StorageId, userProxyPort);
            }

            return userProxyPort;
        }

        private string UpdateStorageId(string storageId, int port)
        {
            // With UseStorageManagement off or missing, the id is returned unchanged. Otherwise
            // the storage management client produces a new persisted id that embeds the port.
            var useStorageManagement = AppSettingsConfiguration.JobManagementSettings.TryGet("UseStorageManagement", false);

            if (!useStorageManagement)
                return storageId;

            var sm = FileHandlerFactory.CreateStorageManagementClient();
            return sm.UpdatePersistedStorageId(storageId, port);
        }

        //
        // This is called in PerformUpload and PerformDownload in order to transfer files to/from staging directory.
        // Depending on if the storage management (StorageId) is used this method will call the appropriate method.
        //
        protected virtual ITransferResult TransferFiles(IEnumerable<string> searchPatterns, IEnumerable<string> exclusions, 
            FileTransferDirection direction, bool trackUploadedFiles, bool volatileFiles)
        {
            bool useStorageManagement = AppSettingsConfiguration.JobManagementSettings.TryGet("UseStorageManagement", false);
            bool clientStorage = AppSettingsConfiguration.JobManagementSettings.TryGet("ClientStorageManagement", false);
            // UseStorageManagement off takes the legacy path, which ignores trackUploadedFiles.
            // When it is on, ClientStorageManagement true returns an empty TransferResult without
            // moving any files. Only with both settings in their other states does the storage
            // management path run.
            if (!useStorageManagement)
            {
                return OldTransferFiles(searchPatterns, exclusions, direction, volatileFiles: volatileFiles);
            }
            // Ignore file transfer when client storage has been sepecified
            if (clientStorage)
            {
                return new TransferResult(null);
            }
            return TransferFilesStorageManagement(searchPatterns, exclusions, direction, trackUploadedFiles, volatileFiles);
        }

        //
        // Storage Management
        //
        // Performs the upload/download through the storage management client:
        //
        //    1. Resume the StorageId in order to get the Id to transfer with.
        //    2. Build the file transfer definition from the search patterns and exclusions.
        //    3. Perform the upload/download, adding progress messages to the job log.
        //    4. Return the files that the transfer did come in contact with.
        //
        private ITransferResult TransferFilesStorageManagement(IEnumerable<string> searchPatterns, IEnumerable<string> exclusions, 
            FileTransferDirection direction, bool trackUploadedFiles, bool volatileFiles)
        {
            var sm = FileHandlerFactory.CreateStorageManagementClient();
            // The history manager is attached before ResumeId and the transfer calls, which run
            // against this client.
            sm.HistoryManager = JobHistory;
            // Resume Id from persisted form
            var id = sm.ResumeId(JobDefinition.StorageId);
            // Create the file transfer definition
            var fd = new FileHandlingDefinition();
            fd.TrackUploadedFiles = trackUploadedFiles;
            fd.VolatileFiles = volatileFiles;
            // Every search pattern is added as a "normal" definition in the requested direction.
            // Exclusions are optional: null simply adds no "exclude" entries.
            foreach (var searchPattern in searchPatterns)
            {
                fd.AddSearchDefinition(searchPattern, direction, "normal");
            }
            if (exclusions != null)
            {
                foreach (var searchPattern in exclusions)
                {
                    fd.AddSearchDefinition(searchPattern, direction, "exclude");
                }
            }
            // The log is stored as part of the Id.
            // Read the log, perform the transfer, then read the new messages and add them to the job log.
            var log = sm.GetLog(id, new LogState());
            var ar = direction == FileTransferDirection.Upload ? sm.UploadStorageAsync(id, JobDefinition.ClientDirectory, fd, AddLogMessages) :
                                                                sm.DownloadStorageAsync(id, JobDefinition.ClientDirectory, fd, AddLogMessages);
            IStorageTransferResult result;
            // The wait ends early if the operation is cancelled, leaving result null.
            ar.WaitUntilDone(CancellationTokenSource.Token.WaitHandle, out result);
            log = sm.GetLog(id, log.State);
            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, log.Messages);
            if (result == null)
                return new TransferResult(null);
            return new TransferResult(result.Success, result.FilesTransferred);
        }

        protected void AddLogMessages(IEnumerable<ILogMessage> messages)
        {
            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, messages);
        }

        protected virtual ITransferResult OldTransferFiles(IEnumerable<string> searchPatterns, IEnumerable<string> exclusions, 
            FileTransferDirection direction, bool volatileFiles = false)
        {
            // The wait returns when the transfer finishes or when the cancellation handle is
            // signalled. Either way, tar is disposed when the using block exits.
            using (var tar = new TransferAsyncResult(JobId,
                                                    direction,
                                                    volatileFiles,
                                                    JobDefinition.RuntimeFileTransferOption,
                                                    JobDefinition.RuntimeFileTransferDestinationMachine,
                                                    JobDefinition.RuntimeStagingDirectory,
                                                    searchPatterns,
                                                    exclusions,
                                                    JobHistory,
                                                    FileHandlerFactory))
            {
                tar.Start();
                ITransferResult tr;
                tar.WaitUntilDone(CancellationTokenSource.Token.WaitHandle, out tr);

                return tr;
            }
        }

        protected ITransferResult OldPerformUpload()
        {
            // When the cluster needs no file transfer, the client directory itself becomes the
            // staging directory and success is reported without copying anything. If requested, a
            // snapshot of the directory's initial contents is saved first.
            if (!ClusterConfiguration.IsFileTransferRequired(JobDefinition.ClusterConfiguration))
            {
                if (JobDefinition.FileHandlingDefinition.SnapshotInitialDirectoryContents)
                {
                    var info = new UploadFileInfo(JobDefinition.ClientDirectory, true);
                    info.Save();
                }

                JobDefinition.RuntimeSettings.StagingDirectory = JobDefinition.ClientDirectory;
                return new TransferResult(null) { Success = true };
            }

            // Upload patterns of type "normal" are the files to send. The "exclude" patterns
            // filter them inside the transfer.
            ReadOnlyCollection<string> searchPatterns = JobDefinition.FileHandlingDefinition.GetSearchPatterns(new List<string> { "normal" },
                FileTransferDirection.Upload);
            ReadOnlyCollection<string> exclusions = JobDefinition.FileHandlingDefinition.GetSearchPatterns("exclude", FileTransferDirection.Upload);

            return OldTransferFiles(searchPatterns, exclusions, FileTransferDirection.Upload);
        }

        /// <summary>
        /// This method is sealed, so subclasses shape it only through the hooks it calls. The order
        /// is reject check, register, mutex, reload properties, required check, then work; the
        /// finally block reverses the setup whichever path returns or throws.
        /// </summary>
        protected sealed override TResult TaskOperation()
        {
            bool acquired = false;
            bool added = false;
            IMutex mutex = null;
            try
            {
                lock (AddOperationLock)
                {
                    if (ShouldRejectOperation)
                    {
                        // A rejected operation still goes through the finally block, so
                        // SetComplete runs; RemoveOperation is skipped since AddOperation did not run.
                        return DoRejectOperation();
                    }
                    AddOperation();
                    // The flag is set only after AddOperation returns. If registration throws, the
                    // finally block does not try to remove an operation that was never added.
                    added = true;
                }
                bool createdMutex = false;
                if (ShouldLockOutOtherOperations)
                {
                    // The mutex name is derived from the job's InternalId, so two operations on
                    // the same job contend for the same named mutex. Creating it with initial
                    // ownership means createdMutex true already holds it.
                    mutex = MutexFactory.CreateMutex(true, JobMutexName(JobId), out createdMutex);
                }
                if (mutex != null)
                {
                    // acquired records whether this thread owns the mutex, so the finally block
                    // releases it only when held. It does not stop the operation from proceeding.
                    acquired = createdMutex;
                    if (!createdMutex)
                        acquired = ShouldWaitForOtherOperations ? mutex.WaitOne(CancellationTokenSource.Token.WaitHandle) : mutex.WaitOne(0);
                }
                SetProtectedProperties();

                TResult preResult;
                // Subclasses can return a ready result here, for example when the job is already
                // in the target state, and DoTaskOperation is then skipped.
                if (!IsOperationRequired(out preResult))
                {
                    return preResult;
                }
                return DoTaskOperation();
            }
            finally
            {
                if (added)
                    RemoveOperation();
                // SetComplete runs on every path, including exceptions and rejection, and it runs
                // before the mutex is released.
                SetComplete();
                if (mutex != null)
                {
                    if (acquired)
                        mutex.ReleaseMutex();
                }
                if (mutex != null)
                    mutex.Dispose();
            }
        }

        protected abstract TResult DoTaskOperation();

        protected abstract bool IsOperationRequired(out TResult result);

        /// <summary>
        /// This also copies the result's log messages into the job log. It returns the exception
        /// rather than throwing it, so the caller must throw.
        /// </summary>
        protected JobOperationException CreateOperationException(string message, OperationResult result, Exception ex)
        {
            var jobOpEx = Utilities.Utilities.CreateOperationException(message, JobId, result, ex);
            Utilities.Utilities.UpdateJobLog(JobHistory, JobId, result.LogMessages);
            return jobOpEx;
        }

        private static string JobMutexName(Id jobId)
        {
            // A null id throws ArgumentNullException, so an operation with a null JobId must keep
            // ShouldLockOutOtherOperations false. With InternalId 42 the name is "JobLock_42".
            if (jobId == null) throw new ArgumentNullException("jobId");
            return string.Format(CultureInfo.InvariantCulture, "JobLock_{0}", jobId.InternalId);
        }

        private void SetProtectedProperties()
        {
            try
            {
                // ProtectedJobId may be null (JobSubmission).
                if (ProtectedJobId != null)
                {
                    // Status is read first so the first catch filter can inspect it. The filter
                    // matches only when this read returned NotFound and a later read then failed
                    // with FileNotFoundException.
                    PersistedStatus = JobHistory.GetPersistedStatus(JobId);
                    ProtectedJobId = JobHistory.UpdateJobIdIfNeeded(JobId);
                    ProtectedJobDefinition = JobHistory.GetJobDefinition(JobId);
                }
            }
            catch (FileNotFoundException e) when (PersistedStatus?.JobStatus == JobStatus.NotFound)
            {
                // The history holds neither status nor definition of the job: it is unknown (or already removed).
                throw new JobNotFoundException(JobId, e.Message, e);
            }
            catch (FileNotFoundException)
            {
                //this seems to occur when both job manager and RsmLauncher are trying to end a job.
                //one will detect the jobid directory, but then the other manages to delete it.
                ProtectedJobDefinition = JobDefinition.SafeJobDefinition();
                LogService.Log(LogLevel.INFO, "Job directory {0} found without JobDefinition", JobId.InternalId);
            }
            catch (DirectoryNotFoundException)
            {
                //this seems to occur when both job manager and RsmLauncher are trying to end a job.
                //one will detect the jobid directory, but then the other manages to delete it.
                ProtectedJobDefinition = JobDefinition.SafeJobDefinition();
                LogService.Log(LogLevel.INFO, "Job directory {0} found without JobDefinition", JobId.InternalId);
            }
        }
    }
}
