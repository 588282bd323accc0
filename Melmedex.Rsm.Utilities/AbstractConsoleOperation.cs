using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// This abstract class provides logic to
    /// handle common requirements for console
    /// commands.
    /// For each new command, create a concrete
    /// class derived from this one.
    /// Override PrintOperationUsage() to provide
    /// help specific to your operation.
    /// Override ProcessOperationArgs() to process
    /// the command line.
    /// Override ExecuteOperation() to enact the
    /// command requested.
    /// </summary>
    public abstract class AbstractConsoleOperation
    : IConsoleOperation
    {
        /// <summary>
        /// Override this method to validate the 
        /// command line configuration for your 
        /// operation.
        /// Throw ArgumentException with a description
        /// of the problem if an invalid configuration
        /// is found.
        /// </summary>
        protected abstract void ProcessOperationArgs();

        /// <summary>
        /// Override this method to print usage instructions
        /// which are specific to your operation.
        /// Include informational error messages here, too.
        /// Note that the standard program usage is printed
        /// as a prologue to this method's output, so
        /// don't repeat that part here.
        /// </summary>
        protected abstract void PrintOperationUsage();

        /// <summary>
        /// Override this method to perform the work
        /// of your operation.
        /// </summary>
        protected abstract int ExecuteOperation();

        /// <summary>
        /// Constructs an instance of the class.
        /// You don't have to override this, since
        /// the class has a constructor with this
        /// signature.
        /// Just be aware that the args argument from
        /// Program Main() can be copied directly to
        /// this argument.
        /// </summary>
        protected AbstractConsoleOperation(string[] args)
        {
            // The arguments are copied so later changes to the caller's array cannot alter what
            // this operation parses.
            this.Args = new string[args.Length];
            args.CopyTo(this.Args, 0);
        }

        /// <summary>
        /// Writes information about an Exception to the
        /// console.
        /// </summary>
        protected static void PrintException(string message, Exception ex)
        {
            // The message text is used as part of the format string, so any braces in it are read
            // as format items.
            Console.WriteLine(message + ": {0}", ex.Message);
            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                // The full trace is printed only when the development environment variable is set,
                // so normal users see just the message.
                Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
            }
        }

        #region IConsoleOperation Members

        /// <summary>
        /// Returns 1 when argument processing or execution throws, 0 when only usage is shown, and
        /// otherwise whatever ExecuteOperation returns.
        /// </summary>
        public int Execute()
        {
            try
            {
                ProcessArgs();
            }
            catch (Exception ex)
            {
                PrintException("Exception processing operation arguments", ex);
                // Usage is printed after an argument failure so the user sees both the error and
                // the expected syntax.
                PrintUsage();
                return 1;
            }

            // The usage flag is checked only after ProcessArgs returns, because ProcessArgs is
            // what sets it.
            if (_showUsage)
            {
                PrintUsage();
                // Asking for help counts as success, so it returns 0 rather than an error code.
                return 0;
            }

            try
            {
                return ExecuteOperation();
            }
            catch (Exception ex)
            {
                PrintException("Exception executing operation", ex);
                // Usage is printed after an execution failure too, which assumes most failures
                // come from bad input.
                PrintUsage();
                return 1;
            }
        }

        #endregion

        private void PrintUsage()
        {
            Console.WriteLine("\nUsage:");
            // This generic help line comes before the operation-specific usage, so derived classes
            // must not print it again.
            Console.WriteLine("    -? or -h: Display usage\n");
            PrintOperationUsage();
        }

        private void ProcessArgs()
        {
            // With only the program name, or no arguments at all, there is no operation name, so
            // usage is shown instead of running anything.
            if (Args.Length <= 1)
            {
                _showUsage = true;
                return;
            }

            // Only Args[1] is checked for help, so a help flag placed after the operation
            // parameters reaches ProcessOperationArgs. StartsWith also matches "-help" and any
            // other word beginning with "-h".
            if (Args[1].Equals("-?") || Args[1].Equals("/?") || Args[1].StartsWith("-h"))
            {
                _showUsage = true;
                return;
            }

            ProcessOperationArgs();
        }

        protected void AddArchUsage()
        {
            // The architecture option is listed only in development mode, so it stays hidden from
            // normal users.
            if (!ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                return;
            }

            Console.WriteLine("                 -arch [Native|XmlRpc|XmlRpcInProc]: Architecture. Default is Native");
        }

        /// <summary>
        /// Copy of command-line arguments.
        /// Args[0] is program name.
        /// Args[1] is operation name.
        /// Args[2..=] are operation parameters.
        /// </summary>
        protected readonly string[] Args;

        /// <summary>
        /// This stays false unless ProcessArgs finds no operation or a help flag.
        /// </summary>
        private bool _showUsage;
    }
}
