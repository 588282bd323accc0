/*
 * Looks up the queue's cluster configuration, asks the backend over XML-RPC for one job's status
 * and prints it. When that cluster uses external file transfer, it reads the staging details from
 * a helper file in the current directory and downloads the job's files into that directory. Once
 * the job has ended it removes the helper file, saves an HTML job report as cloudJobReport.html
 * and, for external transfer only, finalizes the job. ExecuteOperation relies on JobId and
 * RsmQueue being filled by ProcessOperationArgs, and it returns 0 on success or a still-running
 * job and 1 on a backend or download failure.
 */
using System;
using System.IO;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.XmlRpc;
using JobStatus = Melmedex.Rsm.Web.Data.Results.JobStatus;
using Path = System.IO.Path;

namespace Melmedex.Rsm.PortalHpc
{
    /// <summary>
    /// Prints job status, downloads live logs and exit results when staging uses the view
    /// connector, and on a terminal state saves an HTML report and finalizes.
    /// </summary>
    internal class StatusXmlRpc : XmlRpcOperation
    {
        /// <summary>
        /// Taken from the value after "-id" and passed unchanged to the status, report and finalize
        /// calls.
        /// </summary>
        protected string JobId;

        /// <summary>
        /// Taken from the value after "-rq". It selects the cluster configuration, whose name
        /// builds the proxy and whose transfer option decides whether files are downloaded and the
        /// job finalized.
        /// </summary>
        protected string RsmQueue;

        public StatusXmlRpc(string[] args) : base(args)
        {
        }

        protected override int ExecuteOperation()
        {
            var configurationManager = new ConfigurationManager();
            // A null result means the queue has no cluster configuration, so the operation stops
            // with an exception before any backend call is made.
            ClusterConfiguration clusterConfiguration = configurationManager.GetClusterConfigFromQueueName(RsmQueue);
            if (clusterConfiguration == null)
            {
                throw new InvalidOperationException(SystemMessage.Format("ClusterConfiguration not found for queue {0}", new object[]
                {
                    RsmQueue
                }));
            }
            // One proxy serves all three backend calls below: status, report and finalize.
            IProxyXmlRpc xmlRpcProxy = GetXmlRpcProxy(clusterConfiguration.Name, LauncherUrlArg, LauncherUrlFull);
            // An in-process run with no token falls back to the proxy verifier's identifier, so
            // the later calls always send a value. A token that is already set is kept.
            if (string.IsNullOrEmpty(Token) && InProc)
            {
                Token = ProxyVerifier.Identifier;
            }
            string jobStatusResult = xmlRpcProxy.GetJobStatus(Token, "", JobId);
            // The reply string is deserialized into the concrete JobState and exposed through the
            // IJobState interface. Only its JobStatus is read from here on.
            IWebResult<Melmedex.Rsm.Web.Data.Results.IJobState> webResult = Serializer.DeserializeWebResult<Melmedex.Rsm.Web.Data.Results.JobState, Melmedex.Rsm.Web.Data.Results.IJobState>(jobStatusResult);
            if (!webResult.Successful())
            {
                // Errors use the RSM_HPC_ERROR= prefix. The operation returns 1 here, before any
                // file is read or downloaded.
                Console.WriteLine("RSM_HPC_ERROR=Failed to get backend job status: {0}", webResult.FailureMessage);
                if (webResult.ContainsStackTrace())
                {
                    Console.WriteLine("RSM_HPC_ERROR={0}", webResult.StackTrace);
                }
                return 1;
            }
            // The status goes out in angle brackets, such as "<Running>"; values not listed print
            // through their enum name.
            switch (webResult.Data.JobStatus)
            {
                case JobStatus.Finished:
                    Console.WriteLine("<Finished>");
                    break;
                case JobStatus.Failed:
                    Console.WriteLine("<Failed>");
                    break;
                // Aborted is the one status printed under a different word, "<Cancelled>", rather
                // than its enum name.
                case JobStatus.Aborted:
                    Console.WriteLine("<Cancelled>");
                    break;
                case JobStatus.Queued:
                    Console.WriteLine("<Queued>");
                    break;
                case JobStatus.Running:
                    Console.WriteLine("<Running>");
                    break;
                default:
                    Console.WriteLine("<{0}>", webResult.Data.JobStatus);
                    break;
            }
            // For view-connector staging, xmlrpcHelper.rsm must exist: its first line is the
            // remote staging location and its second is the storage ID.
            string remoteStagingInfoPath = Path.Combine(Environment.CurrentDirectory, "xmlrpcHelper.rsm");
            // Other transfer options skip the helper file and the download and go straight to the
            // terminal-state check.
            if (clusterConfiguration.FileTransferOption == FileTransferOption.External)
            {
                // A missing helper file throws FileNotFoundException out of the operation.
                StreamReader streamReader = File.OpenText(remoteStagingInfoPath);
                string storageId;
                try
                {
                    // Only the first two lines of the helper file are read; any further lines are
                    // ignored.
                    string remoteStaging = streamReader.ReadLine();
                    Console.WriteLine("Remote staging: {0}", remoteStaging);
                    storageId = streamReader.ReadLine();
                    Console.WriteLine("Storage ID: {0}", storageId);
                }
                finally
                {
                    if (streamReader != null)
                    {
                        streamReader.Dispose();
                    }
                }
                var storageManagementClient = new StorageManagementClient();
                // The storage ID text from the helper file is turned into the Id that the download
                // below targets.
                Id id = storageManagementClient.ResumeId(storageId);
                var fileHandlingDefinition = new FileHandlingDefinition();
                Console.WriteLine("Downloading live log...");
                // Each search definition names one file to fetch in the download direction, all
                // with the same "normal" setting.
                fileHandlingDefinition.AddSearchDefinition("stdout.live", FileTransferDirection.Download, "normal");
                fileHandlingDefinition.AddSearchDefinition("stderr.live", FileTransferDirection.Download, "normal");
                // Exit results are fetched only once the job has ended; while it runs only the
                // live stdout and stderr logs are pulled.
                if (webResult.Data.JobStatus == JobStatus.Aborted || webResult.Data.JobStatus == JobStatus.Failed || webResult.Data.JobStatus == JobStatus.Finished)
                {
                    Console.WriteLine("Downloading backend job exit results...");
                    fileHandlingDefinition.AddSearchDefinition("exitcode.rsmout", FileTransferDirection.Download, "normal");
                    fileHandlingDefinition.AddSearchDefinition("exitcodeCommands.rsmout", FileTransferDirection.Download, "normal");
                    fileHandlingDefinition.AddSearchDefinition("stdout.rsmout", FileTransferDirection.Download, "normal");
                    fileHandlingDefinition.AddSearchDefinition("stderr.rsmout", FileTransferDirection.Download, "normal");
                }
                // The download goes into the current directory, the same folder that holds the
                // helper file and the report. The call returns a handle that is waited on below.
                IStorageTransferAsyncResult asyncResult = storageManagementClient.DownloadStorageAsync(id, Environment.CurrentDirectory, fileHandlingDefinition);
                try
                {
                    // This blocks until the transfer finishes. A failed transfer ends the
                    // operation with 1.
                    IStorageTransferResult storageTransferResult = asyncResult.WaitUntilDone();
                    if (storageTransferResult.Failed)
                    {
                        Console.WriteLine("ERROR: Download of backend job exit results failed");
                        return 1;
                    }
                    // Zero files is reported but is not treated as failure.
                    if (storageTransferResult.FilesTransferred.Count == 0)
                    {
                        Console.WriteLine("NO files downloaded");
                    }
                    // Lists each transferred file name as reported by the transfer result.
                    foreach (string item in storageTransferResult.FilesTransferred)
                    {
                        Console.WriteLine("Downloaded {0}", item);
                    }
                }
                catch (Exception ex)
                {
                    // An exception while waiting or reading the result also ends the operation
                    // with 1, after its message and stack trace are printed.
                    Console.WriteLine("Exception downloading files: {0}", ex.Message);
                    Console.WriteLine("{0}", ex.StackTrace);
                    return 1;
                }
            }
            // Non-terminal states stop here with 0, so the helper file is kept for the next status
            // poll.
            if (webResult.Data.JobStatus != JobStatus.Aborted && webResult.Data.JobStatus != JobStatus.Failed && webResult.Data.JobStatus != JobStatus.Finished)
            {
                return 0;
            }
            // Deleted only once the job has ended, since later polls no longer need it.
            File.Delete(remoteStagingInfoPath);
            // This asks the backend for the report in HTML format.
            var getJobReportData = new GetJobReportData(Utilities.Logging.JobReportType.Html, true, true, true);
            string jobReportResult = xmlRpcProxy.GetJobReport(Token, JobId, getJobReportData.Serialize());
            IWebResult<string> reportWebResult = Serializer.DeserializeWebResult<string>(jobReportResult);
            // A failed report request is logged but not treated as failure; the report file is
            // still written from whatever Data holds.
            if (!reportWebResult.Successful())
            {
                Console.WriteLine("RSM_HPC_ERROR=Failed to get HTML job report: {0}", reportWebResult.FailureMessage);
            }
            string path = Path.Combine(Environment.CurrentDirectory, "cloudJobReport.html");
            // File.CreateText overwrites an existing cloudJobReport.html, so each terminal poll
            // replaces the earlier report.
            StreamWriter streamWriter = File.CreateText(path);
            try
            {
                Console.WriteLine("Backend Job report saved: {0}", path);
                // The report text is written with one trailing line break, and the writer is
                // disposed in the finally block even if the write throws.
                streamWriter.WriteLine(reportWebResult.Data);
            }
            finally
            {
                if (streamWriter != null)
                {
                    streamWriter.Dispose();
                }
            }
            // Finalizing applies only to view-connector staging; other options end once the report
            // is saved.
            if (clusterConfiguration.FileTransferOption != FileTransferOption.External)
            {
                return 0;
            }
            // This point is reached only for a terminal status with external transfer, after the
            // download has succeeded and the report has been written.
            Console.WriteLine("Finalizing backend job...");
            // Finalize passes on the terminal status read above.
            var finalizeData = new FinalizeData(webResult.Data.JobStatus);
            string finalizeResult = xmlRpcProxy.FinalizeJob(Token, "", JobId, finalizeData.Serialize());
            IWebResult<Melmedex.Rsm.Web.Data.Results.IFinalizeResult> finalizeWebResult = Serializer.DeserializeWebResult<Melmedex.Rsm.Web.Data.Results.FinalizeResult, Melmedex.Rsm.Web.Data.Results.IFinalizeResult>(finalizeResult);
            // A finalize failure returns 1 even though the report has already been saved and the
            // helper file deleted.
            if (!finalizeWebResult.Successful())
            {
                Console.WriteLine("RSM_HPC_ERROR=Finalize of backend job failed: {0}", finalizeWebResult.FailureMessage);
                if (finalizeWebResult.ContainsStackTrace())
                {
                    Console.WriteLine("RSM_HPC_ERROR={0}", finalizeWebResult.StackTrace);
                }
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Lists the three flags this operation accepts. "-url" is not parsed in this class.
        /// </summary>
        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    status [arguments]");
            Console.WriteLine("      where arguments");
            Console.WriteLine("         -url URL: Portal URL. e.g. http://machine:8080");
            Console.WriteLine("         -id jobId: Job ID");
            Console.WriteLine("         -rq queue: RSM Queue");
        }

        protected override void ProcessOperationArgs()
        {
            // LauncherUrlArg is checked below but never set in this method, so the base processing
            // has to supply it.
            base.ProcessOperationArgs();
            // Five is the operator plus at least two flag/value pairs.
            if (Args.Length < 5)
            {
                throw new ArgumentException("Not enough arguments");
            }
            // The loop starts at 1 to skip the operation name in Args[0]. Unknown arguments are
            // passed over, and a repeated flag keeps its last value.
            for (int i = 1; i < Args.Length; i++)
            {
                if (Args[i].Equals("-id"))
                {
                    // A value may not be missing or start with "-". Example: "-id -rq q1" throws
                    // "Expecting Job ID" instead of taking "-rq" as the ID.
                    if (i + 1 == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting Job ID");
                    }
                    // The pre-increment consumes the value, so the loop does not inspect it again
                    // as a flag.
                    JobId = Args[++i];
                }
                else if (Args[i].Equals("-rq"))
                {
                    if (i + 1 == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting RSM Queue");
                    }
                    RsmQueue = Args[++i];
                }
            }
            // These checks run after parsing, so a flag that is present but never given a value
            // still fails here with its own message.
            if (string.IsNullOrEmpty(LauncherUrlArg))
            {
                throw new ArgumentException("URL not defined");
            }
            if (string.IsNullOrEmpty(JobId))
            {
                throw new ArgumentException("Job ID not defined");
            }
            if (string.IsNullOrEmpty(RsmQueue))
            {
                throw new ArgumentException("RSM Queue not defined");
            }
        }
    }
}
