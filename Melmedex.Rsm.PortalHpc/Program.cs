/*
 * Runs one HPC portal job operation from the command line. ProcessArgs sets one of five static
 * operator flags from the first argument and scans the rest for "-xmlrpc"; Main then builds the
 * matching operation class and returns its Execute result as the exit code. Each operation
 * receives the whole args array, operator word included. The flags are static and only ProcessArgs
 * sets them, so it must run before Main reads them.
 */
using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.PortalHpc
{
    internal class Program
    {
        /// <summary>
        /// Set only when the argument array is empty, in which case Main prints usage and returns
        /// 0.
        /// </summary>
        private static bool _showUsage;

        /// <summary>
        /// At most one of the five operator flags is set per run, because ProcessArgs chooses with
        /// an else-if chain.
        /// </summary>
        private static bool _submitOperator;

        private static bool _statusOperator;

        private static bool _cancelOperator;

        private static bool _queuesOperator;

        private static bool _releaseOperator;

        /// <summary>
        /// Applies to every operator: true picks the XmlRpc class, false the Ekm class.
        /// </summary>
        private static bool _xmlRpcMode;

        /// <summary>
        /// Returns 1 on bad arguments and otherwise the exit code of the chosen operation, which
        /// the calling job manager reads.
        /// </summary>
        private static int Main(string[] args)
        {
            // Logging is redirected before parsing, so output from the operations also goes to the
            // console.
            ServiceLogHelper.RedirectLoggingToConsole();
            try
            {
                ProcessArgs(args);
            }
            catch (Exception ex)
            {
                // For example, "foo status" throws "Unknown operator" in ProcessArgs and ends here
                // with the trace, the usage text and exit code 1.
                PrintException("Exception processing command line arguments", ex);
                PrintUsage();
                return 1;
            }
            // Checked before the operator flags; with no arguments, no operator flag can be set
            // anyway.
            if (_showUsage)
            {
                PrintUsage();
                return 0;
            }
            if (_submitOperator)
            {
                // "-xmlrpc" picks the XmlRpc class; without it the Ekm subclass is used, which
                // adds no behaviour of its own.
                IConsoleOperation operation = _xmlRpcMode ? new SubmitXmlRpc(args) : new SubmitEkm(args);
                return operation.Execute();
            }
            if (_statusOperator)
            {
                IConsoleOperation operation = _xmlRpcMode ? new StatusXmlRpc(args) : new StatusEkm(args);
                return operation.Execute();
            }
            if (_cancelOperator)
            {
                IConsoleOperation operation = _xmlRpcMode ? new CancelXmlRpc(args) : new CancelEkm(args);
                return operation.Execute();
            }
            if (_queuesOperator)
            {
                IConsoleOperation operation = _xmlRpcMode ? new QueuesXmlRpc(args) : new QueuesEkm(args);
                return operation.Execute();
            }
            if (_releaseOperator)
            {
                IConsoleOperation operation = _xmlRpcMode ? new ReleaseXmlRpc(args) : new ReleaseEkm(args);
                return operation.Execute();
            }
            // Reached only when no operator flag is set, which ProcessArgs prevents by throwing.
            return 0;
        }

        private static void ProcessArgs(string[] args)
        {
            // An empty array returns before args[0] is read, which avoids an index exception.
            if (args.Length == 0)
            {
                _showUsage = true;
                return;
            }
            // The operator must be the first argument and is matched case-sensitively.
            if (args[0].Equals("submit"))
            {
                _submitOperator = true;
            }
            else if (args[0].Equals("status"))
            {
                _statusOperator = true;
            }
            else if (args[0].Equals("cancel"))
            {
                _cancelOperator = true;
            }
            else if (args[0].Equals("queues"))
            {
                _queuesOperator = true;
            }
            else if (args[0].Equals("release"))
            {
                _releaseOperator = true;
            }
            else
            {
                // For example, "Submit" or "-h" as the first argument also lands here, because
                // matching is exact.
                throw new ArgumentException("Unknown operator");
            }
            // "-xmlrpc" may appear anywhere, including first, but a first-position match would
            // already have failed as an unknown operator.
            foreach (string value in args)
            {
                // Only the exact lower-case text counts, so "-XMLRPC" leaves EKM portal mode in
                // effect.
                if (value == "-xmlrpc")
                {
                    _xmlRpcMode = true;
                    break;
                }
            }
        }

        private static void PrintException(string message, Exception ex)
        {
            Console.WriteLine(message);
            // Prints the full exception trace, not just the message, under the heading line.
            Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
        }

        private static void PrintUsage()
        {
            Console.WriteLine("\nUsage: Melmedex.Rsm.PortalHpc.exe submit|status|cancel|release|queues [-xmlrpc] [arguments]");
            Console.WriteLine("   Where:");
            Console.WriteLine("      submit -url URL -dir directory -queue queue -rq queue [-jobname name] [-jobtype type]: Submit a job.");
            Console.WriteLine("      status -url URL -id jobId -rq queue: Job status.");
            Console.WriteLine("      cancel -url URL -id jobId -rq queue: Cancel a job.");
            Console.WriteLine("      release -url URL -id jobId -rq queue [-immediate]: Release a job.");
            Console.WriteLine("      queues -url URL: List the queues.");
            Console.WriteLine("      -xmlrpc: XML-RPC mode (default: EKM portal mode); URL localhost runs in-process.");
            Console.WriteLine("   {operator} -h: Usage of an operator.");
        }
    }
}
