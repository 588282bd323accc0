/*
 * Lists the queues configured on the portal launcher. After the base class parses -url,
 * ExecuteOperation asks the launcher, in-process or remote, for its queues. It prints each name
 * between a ====== line and a * line and returns 0. A failed result prints one RSM_HPC_ERROR line
 * and returns 1.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.XmlRpc;

namespace Melmedex.Rsm.PortalHpc
{
    internal class QueuesXmlRpc : XmlRpcOperation
    {
        public QueuesXmlRpc(string[] args) : base(args)
        {
        }

        protected override int ExecuteOperation()
        {
            // No cluster configuration, credentials or token are needed here; the launcher is
            // reached directly at LauncherUrlFull.
            ILauncherXmlRpc xmlRpcLauncher = GetXmlRpcLauncher(LauncherUrlFull);
            string xmlRpcResult = xmlRpcLauncher.GetConfiguredQueues();
            IWebResult<List<Queue>> webResult = Serializer.DeserializeWebResult<List<Queue>>(xmlRpcResult);
            if (!webResult.Successful())
            {
                Console.WriteLine("RSM_HPC_ERROR={0}", webResult.FailureMessage);
                return 1;
            }
            // With an empty queue list, only the two marker lines are printed.
            Console.WriteLine("======");
            foreach (Queue item in webResult.Data)
            {
                Console.WriteLine(item.Name);
            }
            Console.WriteLine("*");
            return 0;
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    queues [arguments]");
            Console.WriteLine("      where arguments");
            Console.WriteLine("         -url URL: Portal URL. e.g. http://machine:8080");
        }

        protected override void ProcessOperationArgs()
        {
            base.ProcessOperationArgs();
            if (string.IsNullOrEmpty(LauncherUrlArg))
            {
                throw new ArgumentException("URL not defined");
            }
        }
    }
}
