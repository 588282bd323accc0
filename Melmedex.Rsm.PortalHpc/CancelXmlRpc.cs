/*
 * Cancels one backend job through an XML-RPC proxy. ProcessOperationArgs parses the arguments
 * first: the base class reads -url and sets the in-process flag, then this class reads -id and
 * -rq. ExecuteOperation then maps the queue to a cluster configuration, obtains a proxy (which for
 * a remote portal also fills Token) and sends the abort. The exit code is 0 on success and 1 when
 * the web result reports failure, with details printed as RSM_HPC_ERROR lines.
 */
using System;
using System.IO;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.XmlRpc;
using Path = System.IO.Path;

namespace Melmedex.Rsm.PortalHpc
{
    internal class CancelXmlRpc : XmlRpcOperation
    {
        /// <summary>
        /// Backend job identifier from -id; parsing throws unless it ends up non-empty.
        /// </summary>
        protected string JobId;

        /// <summary>
        /// RSM queue name from -rq. It selects the cluster configuration whose name is the key for
        /// the cached credentials.
        /// </summary>
        protected string RsmQueue;

        public CancelXmlRpc(string[] args) : base(args)
        {
        }

        protected override int ExecuteOperation()
        {
            var configurationManager = new ConfigurationManager();
            // A queue with no matching configuration gives null, which aborts with an exception
            // rather than an exit code.
            ClusterConfiguration clusterConfiguration = configurationManager.GetClusterConfigFromQueueName(RsmQueue);
            if (clusterConfiguration == null)
            {
                throw new InvalidOperationException(SystemMessage.Format("ClusterConfiguration not found for queue {0}", new object[]
                {
                    RsmQueue
                }));
            }
            // Must come before the token check: for a remote portal this call launches a proxy and
            // sets Token, so the fallback below only applies in-process.
            IProxyXmlRpc xmlRpcProxy = GetXmlRpcProxy(clusterConfiguration.Name, LauncherUrlArg, LauncherUrlFull);
            // Any existing cancel.rsmout in the working directory is deleted before the abort is
            // requested, with a debug line recording its path.
            string path = Path.Combine(Environment.CurrentDirectory, "cancel.rsmout");
            if (File.Exists(path))
            {
                Console.WriteLine("RSM_HPC_DEBUG=Deleted cancel file {0}", path);
                File.Delete(path);
            }
            // In-process with no token, the proxy verifier's identifier is used instead.
            if (string.IsNullOrEmpty(Token) && InProc)
            {
                Token = ProxyVerifier.Identifier;
            }
            // The second argument is an empty string. The reply is a serialized web result that
            // must be deserialized to learn the outcome.
            string cancelResult = xmlRpcProxy.AbortJob(Token, "", JobId);
            Melmedex.Rsm.Web.Data.Results.IWebResult webResult = Serializer.DeserializeWebResult(cancelResult);
            if (!webResult.Successful())
            {
                Console.WriteLine("RSM_HPC_ERROR=Failed to cancel backend job: {0}", webResult.FailureMessage);
                // The stack trace is printed only when the result carries one.
                if (webResult.ContainsStackTrace())
                {
                    Console.WriteLine("RSM_HPC_ERROR={0}", webResult.StackTrace);
                }
                return 1;
            }
            return 0;
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    cancel [arguments]");
            Console.WriteLine("      where arguments");
            Console.WriteLine("         -url URL: Portal URL. e.g. http://machine:8080");
            Console.WriteLine("         -id jobId: Job ID");
            Console.WriteLine("         -rq queue: RSM Queue");
        }

        protected override void ProcessOperationArgs()
        {
            base.ProcessOperationArgs();
            // Short argument arrays are rejected before parsing. For example, [cancel, -url, U,
            // -id, 5] has five entries and passes here, but then fails with RSM Queue not defined.
            if (Args.Length < 5)
            {
                throw new ArgumentException("Not enough arguments");
            }
            // Index 0 is skipped and unknown flags are ignored; -url was already consumed by the
            // base call.
            for (int i = 1; i < Args.Length; i++)
            {
                if (Args[i].Equals("-id"))
                {
                    // A flag must be followed by a value that does not begin with a dash, so a
                    // missing value or one like -5 is rejected.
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
