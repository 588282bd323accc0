/*
 * Fetches files matching FileSearchPatterns from a cluster job into the working directory. With no
 * patterns it returns Success at once. With local scratch it writes the patterns to
 * inquire.request, uploads that file, and polls every second until a confirm, exit-code or stopped
 * signal file appears, the job stops running, a stop is requested or the directory vanishes. It
 * downloads only if the confirm file appeared, then removes the request and signal files. Without
 * local scratch it downloads directly. Upload and download exit statuses map NotRun or Killed to
 * Cancelled and Failure to Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations.Operations
{
    /// <summary>
    /// This operation will execute an Inquire command in the cluster integration.
    /// </summary>
    internal sealed class InquireOperation : AbstractJobBasedClusterOperation
    {
        #region Constructors

        /// <summary>
        /// Helper constructor for class InquireOperation.
        /// </summary>
        /// <param name="clusterFactory">The cluster instance creator.</param>
        /// <param name="jobInfo">The cluster job info.</param>
        /// <param name="logger">The logging agent from the calling job.</param>
        /// <param name="behaviors">The behaviors.</param>
        /// <param name="allowDistributed">if set to <c>true</c> allow use of distributed tools.</param>
        internal InquireOperation(ClusterInstanceCreator clusterFactory, ClusterJobInfo jobInfo,
            IClusterOperationsLogger logger, IBehaviors behaviors, bool allowDistributed)
            : base(clusterFactory, jobInfo, logger, behaviors, null, allowDistributed, false)
        { }

        #endregion

        #region Properties

        /// <summary>
        /// Set by the caller before execution. Null makes DoExecute return Success without doing
        /// anything, while an empty sequence is not special-cased and still goes through the
        /// request and download steps.
        /// </summary>
        internal IEnumerable<string> FileSearchPatterns { private get; set; }

        #endregion

        #region Methods Overrides

        protected override ClusterOperationResult DoExecute(
            IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            // This stays true on the non-scratch path, so the download below then runs directly
            // against the patterns.
            bool isDownloadNeeded = true;

            if (FileSearchPatterns == null)
            {
                return ClusterOperationResult.Success;
            }
            if (UsingLocalScratch)
            {
                isDownloadNeeded = false;
                string requestFilePath = Path.Combine(jobInfo.WorkingDirectory, "inquire.request");
                string confirmFilePath = Path.Combine(jobInfo.WorkingDirectory, "inquire.confirm");
                string exitCodeFilePath = Path.Combine(jobInfo.WorkingDirectory, "exitcode.rsmout");
                string inquireStoppedFilePath = Path.Combine(jobInfo.WorkingDirectory, "inquire.stopped");
                // A confirm file left from an earlier request would end the wait loop immediately
                // and trigger a download, so it is removed before a new request is written.
                if(File.Exists(confirmFilePath))
                {
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0, "Inquire Confirmation Found before request, trying to remove.");
                    ClusterOperationUtilities.TryToDeleteFile(logger, confirmFilePath, false);
                }
                // Each pattern goes on its own line. The writer replaces any earlier request file
                // and is closed by the using block before the upload reads it.
                using (StreamWriter outfile = new StreamWriter(requestFilePath))
                {
                    foreach (string pattern in FileSearchPatterns)
                    {
                        outfile.WriteLine(pattern);
                    }
                }
                // If the upload helper returns false, its exit status is not examined, the request
                // file is not deleted here, and the code still goes on to wait for a confirmation.
                if (ClusterOperationUtilities.TryUploadFileNameCollection(Cluster, handle, new List<string> { requestFilePath }, string.Empty, "INQUIRE", jobInfo.DirectoryIdentifier, jobInfo.WorkingDirectory, true, null, this, jobInfo.RemoteDirectoryIsShared, out CommandExitStatus inquireMechanismExitStatus, out IDictionary<string, string> _))
                {
                    // The local request file is kept only when the status is NotRequired. It is
                    // removed again after the wait in every case, so it never outlives this call
                    // on the normal path.
                    if (inquireMechanismExitStatus != CommandExitStatus.NotRequired)
                    {
                        ClusterOperationUtilities.TryToDeleteFile(logger, requestFilePath, false);
                    }
                    if ((inquireMechanismExitStatus == CommandExitStatus.NotRun) || (inquireMechanismExitStatus == CommandExitStatus.Killed))
                    {
                        return ClusterOperationResult.Cancelled;
                    }
                    if (inquireMechanismExitStatus == CommandExitStatus.Failure)
                    {
                        return ClusterOperationResult.Failed;
                    }
                }

                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0, "Waiting for inquire confirmation from cluster job");
                int ticks = 0;
                bool statusOkToInquire = true;
                // The loop has no overall time limit. It ends on the first of: a stop request, the
                // confirm file, the exit-code file, the stopped file, a status check saying the
                // job is not running, or the working directory disappearing.
                while (
                    !handle.ShouldStop && !File.Exists(confirmFilePath) &&
                    !File.Exists(exitCodeFilePath) &&
                    !File.Exists(inquireStoppedFilePath) &&
                    statusOkToInquire &&
                    Directory.Exists(jobInfo.WorkingDirectory))
                {
                    // We want to wait until Inquire has finished transferring files.  It will provide
                    //  us with a signal file in the working directory that tells us when it's done.
                    Thread.Sleep((int) TimeSpan.FromSeconds(1.0).TotalMilliseconds);
                    ++ticks;
                    // Each tick is one sleep of one second, so the status is checked at ticks 10,
                    // 20, 30 and so on. The waiting message is logged only at 60, 120 and so on,
                    // about once a minute plus the time the checks take.
                    if (ticks%10 == 0) // Check the job status every 10 seconds
                    {
                        if ((ticks%60) == 0)
                        {
                            logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0, 
                                "Inquire File copy from cluster job is waiting for a signal that the copy is complete...");
                        }
                        statusOkToInquire = CheckIfStatusIsOkToKeepWaitingOnInquire(logger, jobInfo, handle);
                    }
                }
                // The reason the loop ended is re-examined here, and only an existing confirm file
                // leads to a download.
                isDownloadNeeded = DetermineIfFileDownloadIsNeeded(logger, jobInfo, handle, confirmFilePath, exitCodeFilePath, inquireStoppedFilePath, statusOkToInquire);
                // The request, confirm and stopped files are removed so that a later inquire does
                // not see them; exitcode.rsmout is left in place.
                ClusterOperationUtilities.TryToDeleteFile(logger, requestFilePath, false);
                ClusterOperationUtilities.TryToDeleteFile(logger, confirmFilePath, false);
                ClusterOperationUtilities.TryToDeleteFile(logger, inquireStoppedFilePath, false);
            }
            // The download skips names in InquireExclusions. When the helper returns false, or the
            // status is anything other than NotRun, Killed or Failure, the result stays Success.
            if (isDownloadNeeded && ClusterOperationUtilities.TryDownloadFileNameCollection(Cluster, handle, FileSearchPatterns, InquireExclusions, "INQUIRE", jobInfo.DirectoryIdentifier, jobInfo.WorkingDirectory,
                                                                        true, null, this, jobInfo.RemoteDirectoryIsShared,
                                                                        out CommandExitStatus downloadMechanismExitStatus, out IDictionary<string, string> _))
            {
                if ((downloadMechanismExitStatus == CommandExitStatus.NotRun) || (downloadMechanismExitStatus == CommandExitStatus.Killed))
                {
                    return ClusterOperationResult.Cancelled;
                }
                if (downloadMechanismExitStatus == CommandExitStatus.Failure)
                {
                    return ClusterOperationResult.Failed;
                }
            }
            return ClusterOperationResult.Success;
        }

        /// <summary>
        /// Builds a separate JobBasedClusterOperations with NoLogger so the status query's own
        /// output is not logged. It returns false only when the query succeeds with a status other
        /// than Running, including Queued. A failed query or a GenericClusterException, which is
        /// logged at debug level, keeps the wait going.
        /// </summary>
        private static bool CheckIfStatusIsOkToKeepWaitingOnInquire(IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle)
        {
            IClusterOperations clusterOperationsUtil = new JobBasedClusterOperations(new NoLogger(), jobInfo);
            try
            {
                if ((clusterOperationsUtil.Status(jobInfo, new NoLogger(), handle, false, out ClusterStatus status) == ClusterOperationResult.Success)
                    && (status != ClusterStatus.Running))
                {
                    logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0,
                        SystemMessage.Format("Inquire skipped getting files from local scratch since the job has completed."));
                    return false;
                }
            }
            catch (GenericClusterException gce)
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0, 
                    SystemMessage.Format(
                        "Inquire File copy was checking status and got an exception: {0}", 
                        gce.Message));
            }
            return true;
        }

        /// <summary>
        /// The conditions are checked in a fixed order and only the first that holds is logged. The
        /// confirm file wins even when others also hold, and it is the only case that returns true.
        /// The final branch covers a loop exit where none of the conditions is found when
        /// rechecked.
        /// </summary>
        private static bool DetermineIfFileDownloadIsNeeded(
            IClusterOperationsLogger logger, ClusterJobInfo jobInfo, IJobHandle handle,
            string confirmFilePath, string exitCodeFilePath, string inquireStoppedFilePath, bool statusOkToInquire)
        {
            bool isDownloadNeeded = false;
            if (File.Exists(confirmFilePath))
            {
                isDownloadNeeded = true;
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0, "Inquire File copy from cluster job confirmed");
            }
            else if (handle.ShouldStop)
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0, "Inquire File copy from cluster job was cancelled.");
            }
            else if (File.Exists(exitCodeFilePath))
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0,
                                  "Inquire File copy from cluster job was halted by job exit.");
            }
            else if (File.Exists(inquireStoppedFilePath))
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0,
                    "Inquire File copy from cluster job was halted by SSH inquire stop.");
            }
            else if (!statusOkToInquire)
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0,
                    "Inquire File copy from cluster job was halted by status change");
            }
            else if (!Directory.Exists(jobInfo.WorkingDirectory))
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0,
                    SystemMessage.Format("Inquire File copy from cluster job was halted by DirectoryNotFound {0}",
                    jobInfo.WorkingDirectory));
            }
            else
            {
                // This is perhaps a useless error path because the frequent check and status changes
                // will probably supersede it.  So the error would be one of the earlier messages.
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, 0,
                    "Inquire File copy halted for unknown reason.");
            }
            return isDownloadNeeded;
        }
        #endregion
    }
}
