/*
 * Releases one backend job through an XML-RPC proxy, optionally immediately. Parsing runs the base
 * -url handling, then reads -id, -rq and the -immediate switch. Execution maps the queue to a
 * cluster configuration, gets a proxy (filling Token for a remote portal), serializes the release
 * options and sends them with the job ID. It returns 0 on success and 1 on failure, printing
 * nothing in either case.
 */
using System;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Inputs;
using Melmedex.Rsm.Web.XmlRpc;

namespace Melmedex.Rsm.PortalHpc
{
    internal class ReleaseXmlRpc : XmlRpcOperation
    {
        protected string JobId;

        protected string RsmQueue;

        /// <summary>
        /// Set by -immediate, which takes no value; it stays false otherwise.
        /// </summary>
        protected bool IsImmediate;

        public ReleaseXmlRpc(string[] args) : base(args)
        {
        }

        protected override int ExecuteOperation()
        {
            var configurationManager = new ConfigurationManager();
            // Null means no configuration exists for the queue, and the operation throws instead
            // of returning an exit code.
            ClusterConfiguration clusterConfiguration = configurationManager.GetClusterConfigFromQueueName(RsmQueue);
            if (clusterConfiguration == null)
            {
                throw new InvalidOperationException(SystemMessage.Format("ClusterConfiguration not found for queue {0}", new object[]
                {
                    RsmQueue
                }));
            }
            // Must precede the token fallback, since for a remote portal this call sets Token from
            // the proxy launch.
            IProxyXmlRpc xmlRpcProxy = GetXmlRpcProxy(clusterConfiguration.Name, LauncherUrlArg, LauncherUrlFull);
            if (string.IsNullOrEmpty(Token) && InProc)
            {
                Token = ProxyVerifier.Identifier;
            }
            // Release options: the first flag is always false here, and the second carries the
            // -immediate switch.
            string arg = new ReleaseData(false, IsImmediate).Serialize();
            string releaseResult = xmlRpcProxy.ReleaseJob(Token, "", JobId, arg);
            Melmedex.Rsm.Web.Data.Results.IWebResult webResult = Serializer.DeserializeWebResult(releaseResult);
            // Failure gives exit code 1 without any RSM_HPC_ERROR output, unlike cancel.
            if (!webResult.Successful())
            {
                return 1;
            }
            return 0;
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    release [arguments]");
            Console.WriteLine("      where arguments");
            Console.WriteLine("         -url URL: Portal URL. e.g. http://machine:8080");
            Console.WriteLine("         -id jobId: Job ID");
            Console.WriteLine("         -rq queue: RSM Queue");
            Console.WriteLine("         -immediate: Release job immediately including history");
        }

        protected override void ProcessOperationArgs()
        {
            base.ProcessOperationArgs();
            // Fewer than five entries are rejected before any flag is read. For example, [release,
            // -url, U, -immediate] has four entries and fails here.
            if (Args.Length < 5)
            {
                throw new ArgumentException("Not enough arguments");
            }
            for (int i = 1; i < Args.Length; i++)
            {
                if (Args[i].Equals("-id"))
                {
                    // A following value that starts with a dash, or no value at all, is treated as
                    // missing.
                    if (i + 1 == Args.Length || Args[i + 1].StartsWith("-"))
                    {
                        throw new ArgumentException("Expecting Job ID");
                    }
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
                else if (Args[i].Equals("-immediate"))
                {
                    IsImmediate = true;
                }
            }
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
