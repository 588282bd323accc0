/*
 * ProcessRequest first runs ProcessArgs, which checks administrator rights and sets one of the
 * static flags from the first argument. It then passes the whole argument array to the matching
 * node, queue or migration operation and returns that operation's exit code. Any exception raised
 * while processing the arguments, including a failed rights check, prints its trace and the usage
 * text and yields 1. The flags are only ever set to true, so a second call in the same process
 * keeps the flags from earlier calls.
 */
using System;
using System.Security.Authentication;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logon;

namespace Melmedex.Rsm.Arc.Core.Commands
{
    /// <summary>
    /// Sets up the ArcConfig console command
    /// </summary>
    public static class ConfigCommand
    {
        #region Members

        private static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine("Usage: " + (PlatformHelper.IsOnWindows ? "ArcConfig" : "arcconfig") + " <section> <operator> [options]");
            Console.WriteLine();
            Console.WriteLine("Sections:");
            Console.WriteLine("-------------------------------------------------------------------------");
            Console.WriteLine("     node  {operator} [options]: Execution node setup related commands.");
            Console.WriteLine("-------------------------------------------------------------------------");
            Console.WriteLine("     queue {operator} [options]: Queue setup related commands.");
            Console.WriteLine("-------------------------------------------------------------------------");
            Console.WriteLine("     migration {operator} [options]: Migrate setup and data.");
            Console.WriteLine("-------------------------------------------------------------------------");
        }

        /// <summary>
        /// Processes the console commands
        /// </summary>
        /// <param name="args">Array of arguments from console</param>
        /// <returns>Appropriate exit code</returns>
        public static int ProcessRequest(string[] args)
        {
            try
            {
                // ProcessArgs must run before the checks below because it sets the flags they
                // branch on.
                ProcessArgs(args);
            }
            catch (Exception ex)
            {
                PrintException("Exception processing command line arguments", ex);
                PrintUsage();
                return 1;
            }

            // The usage check comes before the operator checks, so an empty argument list or an
            // unknown section prints usage and returns 0 rather than an error code.
            if (_showUsage)
            {
                PrintUsage();
                return 0;
            }

            // Flags are tested in queue, node, migration order, and the first flag that is set
            // wins.
            if (_usingQueueOperator)
            {
                var inst = new ConfigQueueOperation(args);
                return inst.Execute();
            }

            if (_usingSlaveOperator)
            {
                IConsoleOperation inst = new ConfigNodeOperation(args);
                return inst.Execute();
            }

            if (_usingMigrateOperator)
            {
                var migrateOperator = new ConfigMigrateOperation(args);
                return migrateOperator.Execute();
            }
            PrintUsage();
            return 1;
        }

        /// <summary>
        /// Processes the console command line arguments
        /// </summary>
        /// <param name="args">Array of command line arguments from console</param>
        private static void ProcessArgs(string[] args)
        {
            // An empty argument list returns before the rights check, so any user can see the
            // usage text.
            if (args.Length == 0)
            {
                _showUsage = true;
                return;
            }

            // Default admin check implementation
            bool isAdmin = IdentityHelper.IsCallerSystemAdministrator();
            // We are on Linux, check for membership of rsmadmins group, too
            if (!isAdmin && PlatformHelper.IsOnMono)
            {
                // On Mono, a caller who is not a system administrator can still pass by belonging
                // to the rsmadmins group under the current identity.
                var logon = new LinuxLogon();
                var name = IdentityHelper.CurrentIdentity;
                isAdmin = logon.IsMemberOfGroup("rsmadmins", name);
            }
            // Not admin, throw exception
            if (isAdmin == false)
            {
                // ProcessRequest catches this, prints the message with the usage text and returns
                // 1.
                throw new InvalidCredentialException(
                    "In order to use the ARC Config tool you must be a system administrator or part of the rsmadmins group.");
            }

            // Matching ignores case and uses only a prefix, so "queue", "Que" and "QUEUES" all
            // select the queue section, and "mig" selects migration.
            var arg1 = args[0].ToUpperInvariant();
            if (arg1.StartsWith("QUE"))
            {
                _usingQueueOperator = true;
            }
            else if (arg1.StartsWith("NODE"))
            {
                _usingSlaveOperator = true;
            }
            else if (arg1.StartsWith("MIG"))
            {
                _usingMigrateOperator = true;
            }
            else
            {
                // An unknown section is not an exception, so after this message ProcessRequest
                // prints usage and returns 0.
                Console.WriteLine("Unknown section argument: {0}", arg1);
                _showUsage = true;
            }
        }

        /// <summary>
        /// These flags are the only state shared between ProcessArgs and ProcessRequest.
        /// </summary>
        private static bool _showUsage = false;
        private static bool _usingQueueOperator = false;
        private static bool _usingSlaveOperator = false;
        private static bool _usingMigrateOperator = false;

        private static void PrintException(string message, Exception ex)
        {
            Console.WriteLine(message);
            Console.WriteLine(Melmedex.Rsm.Utilities.Diagnostics.FullExceptionTrace(ex));
        }

        #endregion
    }
}
