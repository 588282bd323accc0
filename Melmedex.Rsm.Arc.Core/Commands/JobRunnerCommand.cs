/*
 * Runs one job command on Windows. It reads a working directory, output and error file names, and
 * a command with its arguments after "--", then starts the command through the external-operation
 * runner with a ProcessCallback that receives the job's output. It waits up to about 2.5 seconds
 * for first output or exit, then waits for completion and turns the outcome into an exit code. Any
 * exception during setup or running is written to a dump file instead of escaping, and the method
 * returns 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Core.Commands
{
    public static class JobRunnerCommand
    {
        private const string WorkingDirectoryFlag = "-w";
        private const string OutputFileFlag = "-o";
        private const string ErrorFileFlag = "-e";

        private const string ScriptNameArgument = "command";
        private const string ScriptArgsArgument = "args";

        /// <summary>
        /// CheckArgs fills these shared flag objects, and ProcessRequest then reads values back
        /// from them by flag or value name, so CheckArgs must succeed before any GetValueOfType
        /// call. The three option flags each take a value; the command and its arguments must
        /// follow the "--" delimiter, the command at position 1 and the rest gathered into a list
        /// that defaults to empty.
        /// </summary>
        private static readonly List<CommandLineFlag> CommonFlags = new List<CommandLineFlag>
        {
            new CommandLineFlag(
                    WorkingDirectoryFlag,
                    "",
                    true,
                    "Job working directory",
                    "",
                    typeof(string),
                    null,
                    ""),
            new CommandLineFlag(
                    OutputFileFlag,
                    "",
                    true,
                    "Job output file name",
                    "",
                    typeof(string),
                    null,
                    ""),
            new CommandLineFlag(
                    ErrorFileFlag,
                    "",
                    true,
                    "Job Error file name",
                    "",
                    typeof(string),
                    null,
                    ""),
            new CommandLineFlag(
                    ScriptNameArgument,
                    true,
                    PositionRequirement.AfterDelimiter,
                    "--",
                    false,
                    1,
                    "Executable or script file",
                    "",
                    typeof(string),
                    null,
                    null),
            new CommandLineFlag(
                    ScriptArgsArgument,
                    false,
                    PositionRequirement.AfterDelimiter,
                    "--",
                    true,
                    2,
                    "Arguments for executable or script file",
                    "",
                    typeof(List<string>),
                    null,
                    new List<object>())
        };

        private static void PrintUsage()
        {
            string appCommand = "ArcJobRunner.exe";
            string description = "Wrapper to allow windows jobs to submit as another user in the correct working directory.";
            CommandLineUtilities.PrintUsageGeneric(description, appCommand, CommonFlags);
        }

        public static int ProcessRequest(string[] args)
        {
            // Off Windows the wrapper refuses to run and returns 1, the same code as an argument
            // error.
            if (!PlatformHelper.IsOnWindows)
            {
                Console.Error.WriteLine("This wrapper can not be used on Linux platforms.");
                return 1;
            }

            // CheckArgs is given PrintUsage for showing help, and any argument failure returns 1.
            if (!CommandLineUtilities.CheckArgs(args, CommonFlags, PrintUsage))
            {
                return 1;
            }

            string workingDirectory = CommonFlags.First(x => x.Flag == WorkingDirectoryFlag).GetValueOfType<string>();
            string outputFile = CommonFlags.First(x => x.Flag == OutputFileFlag).GetValueOfType<string>();
            string errorFile = CommonFlags.First(x => x.Flag == ErrorFileFlag).GetValueOfType<string>();
            string application = CommonFlags.First(x => x.ValueName == ScriptNameArgument).GetValueOfType<string>();
            ConvertibleList arguments = new ConvertibleList(CommonFlags.First(x => x.ValueName == ScriptArgsArgument).GetListOfType<string>());

            //Make sure the output and Error file paths both start with the WorkingDirectory
            if (!Path.IsPathRooted(outputFile))
            {
                outputFile = Path.Combine(workingDirectory, outputFile);
            }
            if (!Path.IsPathRooted(errorFile))
            {
                errorFile = Path.Combine(workingDirectory, errorFile);
            }

            // Declared outside both try blocks so the catch handlers can pass it to
            // TryWriteDumpFile; it is still null there if the ProcessCallback constructor threw.
            ProcessCallback ci = null;

            try
            {
                ci = new ProcessCallback(outputFile, errorFile);
                // The outer handler covers failures before the callback exists, such as in the
                // ProcessCallback constructor, while this inner one covers everything after; both
                // write the same dump and return 2.
                try
                {
                    ci.DisplayDebugOutput(SystemMessage.Format("JobRunner Process ID {0} is starting.", Process.GetCurrentProcess().Id));

                    IExternalOperationRunner runner = DefaultExternalOperationRunnerFactory.DefaultInstance.CreateExternalOperationRunner(ExternalOperationType.Process);
                    // A relative command is joined to the working directory only when that file
                    // exists there; otherwise the name is passed on as given.
                    if (!Path.IsPathRooted(application) && File.Exists(Path.Combine(workingDirectory, application)))
                    {
                        application = Path.Combine(workingDirectory, application);
                    }
                    IExternalOperationData operation = new ExternalCommandData("ArcJob", application, (string)arguments);

                    // The event starts unsignalled and is wrapped as the job handle given to the
                    // runner; the using block disposes it after the results are read.
                    using (ManualResetEvent killHandle = new ManualResetEvent(initialState: false))
                    {
                        IJobHandle jobHandle = new JobKillHandle(killHandle);

                        //The RSM ARC software really wants to know there is no timeout while spooling up the job. Wait here first to make sure the job has started.
                        ci.DisplayDebugOutput("Starting the job...");
                        IExternalOperationResults results;
                        using (IExternalOperationWaitHandle resultsHandle = runner.Run(jobHandle, operation, workingDirectory, new Dictionary<string, string>(), ci))
                        {
                            //Wait to allow the first output of the job to start. Wait up to 2.5 seconds
                            for (int i = 0; i < 10; i++)
                            {
                                if (ci.AnyOutputRecieved || resultsHandle.WaitForFinish(250))
                                {
                                    ci.DisplayDebugOutput(SystemMessage.Format("Job {0} has been started.", Process.GetCurrentProcess().Id));
                                    break;
                                }
                            }

                            // After the start window, this call waits for the job to end with no
                            // time limit.
                            results = resultsHandle.WaitForFinish();
                        }

                        // Outcomes map to fixed exit codes: 5001 for no results, 5002 if never
                        // started, 5003 if killed and 5004 for a failure without a command exit
                        // code. Killed is tested before failed, so a killed job that is also
                        // marked failed reports 5003.
                        if (results == null)
                        {
                            ci.DisplayOutput("Process Couldn't Start. Null result.");
                            ci.DisplayError("Process Couldn't Start. Null result.");
                            return 5001;
                        }

                        if (!results.WasStarted)
                        {
                            ci.DisplayOutput("Process Couldn't Start.");
                            ci.DisplayError("Process Couldn't Start.");
                            return 5002;
                        }

                        if (results.WasKilled)
                        {
                            ci.DisplayOutput("Process Was Stopped");
                            ci.DisplayError("Process Was Stopped");
                            return 5003;
                        }
                        if (results.Failed)
                        {
                            ci.DisplayOutput("Process Failed");
                            ci.DisplayError("Process Failed");
                            //If not started or Canceled we should have a Exit Command.
                            if (results is IExternalCommandResults command && results.Failed)
                            {
                                return command.ExitCode;
                            }
                            return 5004;
                        }
                        ci.DisplayOutput("Process Exited Normally");
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    //If anything went wrong while the process was running, or we just couldn't setup the correct run time. Make sure to print a dump file.
                    TryWriteDumpFile(ci, workingDirectory, application, (string)arguments, outputFile, errorFile, "General Exception", ex);
                    return 2;
                }
            }
            catch (Exception ex)
            {
                TryWriteDumpFile(ci, workingDirectory, application, (string)arguments, outputFile, errorFile, "General Exception", ex);
                return 2;
            }
        }

        /// <summary>
        /// Write a dump file to the working Directory or the System temp directory.
        /// This function must never throw exceptions as it would report that the job failed to start from RSM.
        /// </summary>
        private static void TryWriteDumpFile(ITopLevelCommandCallbacks callbacks, string workingDirectory, string application, string arguments, string outputFile, string errorFile, string exitMessage, Exception ex)
        {
            //Add a timestamp to the file name.
            //Ensure that files aren't sorted incorrectly in file browser easily.
            DateTime time = DateTime.Now;
            // The year-to-second stamp makes dump names order by time in a plain name sort.
            string formattedDate = time.ToString("yyyy-MM-dd-HH-mm-ss");

            string fileName = SystemMessage.Format("arcdmp-{0}.log", formattedDate);
            // Null inputs are replaced by empty text so each field prints as empty, and a missing
            // exception is written as "No Exception".
            string dumpText = SystemMessage.Format(
                "WorkingDirectory: {0} \r\n application: {1} \r\n arguments: {2} \r\n OutputFile: {3} \r\n ErrorFile: {4} \r\n\r\n {5} \r\n\r\n {6}",
                 workingDirectory ?? "", application ?? "", arguments ?? "", outputFile ?? "", errorFile ?? "", exitMessage ?? "", (ex == null ? "No Exception" : ex.ToFullStackTrace()));

            try
            {
                try
                {
                    // The dump goes to the working directory, or to the process's current
                    // directory when none was given, since a bare file name resolves there. If
                    // that write throws, the temp directory is tried, and if that also fails a
                    // notice is printed.
                    string newFile = string.IsNullOrWhiteSpace(workingDirectory) ? fileName : Path.Combine(workingDirectory, fileName);
                    File.WriteAllText(newFile, dumpText);
                }
                catch
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), fileName), dumpText);
                    }
                    catch
                    {
                        callbacks?.DisplayOutput("Error writing SubmissionHost Dump File to Workdir or TempDir. \r\n");
                        Console.WriteLine("Error writing SubmissionHost Dump File to Workdir or TempDir. \r\n");
                    }
                }
            }
            finally
            {
                // The finally block shows the dump text through the callbacks whenever they exist,
                // whether or not any file was written.
                callbacks?.DisplayOutput(dumpText);
            }
        }
    }
}
