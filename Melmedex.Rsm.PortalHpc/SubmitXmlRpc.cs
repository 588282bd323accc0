/*
 * Parses the arguments of a job submit command, then creates and submits a job through an XML-RPC
 * proxy and prints the resulting job id. ProcessOperationArgs fills the protected fields and
 * applies defaults, and ExecuteOperation later reads them. ExecuteOperation finds the cluster
 * configuration for the RSM queue, resolves the backend directory, and then makes two proxy calls:
 * CreateJob, whose returned data feeds SubmitJob. Results reach the caller as RSM_HPC_ERROR or
 * RSM_HPC_JOBID lines on standard output, with a return code of 1 or 0.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.XmlRpc;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;


namespace Melmedex.Rsm.PortalHpc
{
    /// <summary>
    /// Command to submit job
    /// launcher submit -url http://machine:8080 -dir directory -queue hpcqueue -rq rsmqueue1 
    /// -jobname jobname [-jobtype jobtype]
    /// </summary>
    internal class SubmitXmlRpc : XmlRpcOperation
    {
        internal SubmitXmlRpc(string[] args)
            : base(args)
        {
        }

        protected override int ExecuteOperation()
        {
            // General procedure will be:
            // 1. Determine the directory on the backend
            // 2. Create job via XmlRpc on the client side
            // 3. Submit job via XmlRpc on the client side

            ConfigurationManager rsmCfgMgr = new ConfigurationManager();
            // RsmQueue is non-empty here because ProcessOperationArgs rejects a missing -rq, but
            // the lookup can still find nothing, and that case throws before any proxy is created.
            ClusterConfiguration clusterCfg = rsmCfgMgr.GetClusterConfigFromQueueName(RsmQueue);
            if (null == clusterCfg)
            {
                throw new InvalidOperationException(SystemMessage.Format(
                    "ClusterConfiguration not found for queue {0}", RsmQueue));
            }

            IProxyXmlRpc prxy = GetXmlRpcProxy(clusterCfg.Name, LauncherUrlArg, LauncherUrlFull);
            string remoteDir = DetermineBackendDirectory(ClientDirectory, clusterCfg);

            // A missing token is only replaced in the in-process case, otherwise the empty or null
            // Token is sent as is.
            if (String.IsNullOrEmpty(Token) && true == InProc)
            {
                Token = ProxyVerifier.Identifier;
            }

            // The same data object is serialized separately for both the CreateJob and the
            // SubmitJob calls, so both receive identical settings.
            RsmSubmitData data = new RsmSubmitData();
            data.ClientDirectory = remoteDir;
            data.ConfiguredQueue = Queue;
            data.JobName = JobName;
            data.DisplayName = DisplayName;
            data.JobType = JobType;
            data.CommandsXmlFileName = "commands.xml";
            data.AutomaticInputs = true;
            data.AutomaticOutputs = true;

            // CreateJob
            {
                // On success the Data of the create result is the value handed to SubmitJob as its
                // job argument.
                string result = prxy.CreateJob(Token, data.Serialize());
                IWebResult<string> webResult = Serializer.DeserializeWebResult<string>(result);
                if (false == webResult.Successful())
                {
                    // A failed create is reported on standard output with the RSM_HPC_ERROR prefix
                    // and exits with 1, so SubmitJob is never attempted.
                    Console.WriteLine("RSM_HPC_ERROR={0}", webResult.FailureMessage);
                    return 1;
                }

                result = prxy.SubmitJob(Token, "", webResult.Data, data.Serialize());
                webResult = Serializer.DeserializeWebResult<string>(result);
                if (false == webResult.Successful())
                {
                    Console.WriteLine("RSM_HPC_ERROR={0}", webResult.FailureMessage);
                    return 1;
                }

                // Only a successful submit prints the job id, and the method then returns 0.
                Console.WriteLine("RSM_HPC_JOBID={0}", webResult.Data);
            }

            return 0;
        }

        /// <summary>
        /// Checks run in a fixed order: no transfer keeps the client directory even when mappings
        /// exist. Without mappings, NativeOS keeps it and NativeRsm reads the path from a helper
        /// file. Every remaining case maps through the first directory mapping.
        /// </summary>
        private static string DetermineBackendDirectory(string clientDirectory, ClusterConfiguration clusterCfg)
        {
            if (clusterCfg.FileTransferOption == FileTransferOption.None)
            {
                Console.WriteLine("No file transfer configured");
                return clientDirectory;
            }

            if (clusterCfg.DirectoryMappings.Count == 0 && clusterCfg.FileTransferOption == FileTransferOption.NativeOS)
            {
                Console.WriteLine("Remote staging same as local client directory: {0}", clientDirectory);
                return clientDirectory;
            }

            if (clusterCfg.DirectoryMappings.Count == 0 && clusterCfg.FileTransferOption == FileTransferOption.NativeRsm)
            {
                // The remote staging directory is read from the helper file in the client directory
                using (StreamReader sr = File.OpenText(Path.Combine(clientDirectory, "xmlrpcHelper.rsm")))
                {
                    // Only the first line of the helper file is used as the remote staging path,
                    // and a missing file makes File.OpenText throw.
                    string remoteStaging = sr.ReadLine();
                    Console.WriteLine("Remote staging: {0}", remoteStaging);
                    return remoteStaging;
                }
            }

            string mappedPath;
            // Only DirectoryMappings[0] is tried, and a failed mapping throws instead of falling
            // back to the client directory.
            if (!PathHelper.TryMapNetworkPath(clientDirectory, clusterCfg.DirectoryMappings[0], out mappedPath))
            {
                throw new InvalidOperationException(SystemMessage.Format(
                    "Failed to map local directory {0} to remote directory using mapping directory {1}",
                    clientDirectory, clusterCfg.DirectoryMappings[0]));
            }

            Console.WriteLine("Local directory {0} mapped to {1}", clientDirectory, mappedPath);
            return mappedPath;
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    submit [arguments]");
            Console.WriteLine("      where arguments");
            Console.WriteLine("         -url URL: Portal URL. e.g. http://machine:8080");
            Console.WriteLine("         -dir directory: Client directory");
            Console.WriteLine("         -queue queue: Cluster Queue");
            Console.WriteLine("         -rq queue: RSM Queue");
            Console.WriteLine("         -jobtype type: Job type");
            Console.WriteLine("         -jobname name: Job name");
        }

        /// <summary>
        /// Base arguments are handled first, then this loop starts at index 1 and silently ignores
        /// any token it does not recognise, which leaves options such as -url to the base class.
        /// Each recognised flag consumes the next token, which must exist and must not start with a
        /// dash.
        /// </summary>
        protected override void ProcessOperationArgs()
        {
            base.ProcessOperationArgs();

            // The count covers every token, flags and values alike, and is checked before any flag
            // is parsed.
            if (Args.Length < 5)
            {
                throw new ArgumentException("Not enough arguments");
            }

            for (int i = 1; i < Args.Length; i++)
            {
                if (Args[i].Equals("-queue"))
                {
                    if ((i + 1) == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting Cluster Queue");
                    }
                    Queue = Args[++i];
                    continue;
                }
                if (Args[i].Equals("-rq"))
                {
                    if ((i + 1) == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting RSM Queue");
                    }
                    RsmQueue = Args[++i];
                    continue;
                }
                if (Args[i].Equals("-dir"))
                {
                    if ((i + 1) == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting client directory");
                    }
                    ClientDirectory = Args[++i];
                    continue;
                }
                if (Args[i].Equals("-jobname"))
                {
                    if ((i + 1) == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting Job name");
                    }
                    // -jobname sets both names, so the DisplayName default below applies only when
                    // -jobname is absent.
                    DisplayName = JobName = Args[++i];
                    continue;
                }
                if (Args[i].Equals("-jobtype"))
                {
                    if ((i + 1) == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting Job type");
                    }
                    JobType = Args[++i];
                    continue;
                }
            }

            // Validation and defaults run after the loop, so flag order does not matter.
            if (String.IsNullOrEmpty(LauncherUrlArg))
            {
                throw new ArgumentException("URL not defined");
            }
            if (String.IsNullOrEmpty(Queue))
            {
                throw new ArgumentException("Queue not defined");
            }
            if (String.IsNullOrEmpty(RsmQueue))
            {
                throw new ArgumentException("RSM Queue not defined");
            }
            if (String.IsNullOrEmpty(ClientDirectory))
            {
                ClientDirectory = Environment.CurrentDirectory;
            }
            if (String.IsNullOrEmpty(JobName))
            {
                // For example, queue "hpc" without -jobname gives JobName "hpc_Job".
                JobName = Queue + "_Job";
            }
            if (String.IsNullOrEmpty(DisplayName))
            {
                DisplayName = LauncherUrlArg + "Job";
            }
            if (String.IsNullOrEmpty(JobType))
            {
                JobType = "TEST";
            }
        }


        #region Private Data

        /// <summary>
        /// These fields are written by ProcessOperationArgs and read by ExecuteOperation, so
        /// parsing must run before execution.
        /// </summary>
        protected string Queue;
        protected string RsmQueue;
        protected string JobName;
        protected string DisplayName;
        protected string ClientDirectory;
        protected string JobType;

        #endregion
    }
}
