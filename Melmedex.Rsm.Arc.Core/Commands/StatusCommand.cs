/*
 * Asks the ARC command service on the host from Utilities.GetHostName for job status and prints
 * the reply. With no arguments a DataStore is sent and all jobs are listed as a table; with one
 * integer argument a JobEntry is sent for that job alone. Each request goes through a Communicator
 * built with AllJobValidater or SingleJobValidater, which receive the reply text and a result
 * string and print them, and with Utilities.OnCommandCommunicationFailure as the failure handler.
 * Replies carry their fields joined by the "/\/\/" delimiter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;

namespace Melmedex.Rsm.Arc.Core.Commands
{
    /// <summary>
    ///     Contains the entry point and all of the methods for the status command line application.
    /// </summary>
    public static class StatusCommand
    {
        /// <summary>
        ///     Print the usage of the command
        /// </summary>
        private static void PrintUsage()
        {
            string filename = PlatformHelper.IsOnWindows ? "ArcStatus.cmd" : "arcstatus";

            string shortDescription =
                "ArcStatus allows you to get the current status of jobs running on ARC.";

            string[] syntaxModels =
                {
                    filename +
                    " [-help] [JobId]"
                };

            // JobId is a positional argument, so it has no value name, only a description.
            var definitions = new List<Tuple<string, string, string>>
                              {
                                  new Tuple<string, string, string>
                                  ("JobId",
                                   "", "If specified, Detail a single job")
                              };

            const string infoPost = "No arguments will display a list of all job information";
            CommandLineUtilities.PrintUsageGeneric(shortDescription, syntaxModels, definitions, infoPost);
        }

        /// <summary>
        ///     Process the request.
        /// </summary>
        /// <param name="args">The args of the command</param>
        /// <returns>Result Value</returns>
        public static int ProcessRequest(string[] args)
        {
            if (args.Any())
            {
                if (CommandLineUtilities.CheckForHelpArgument(args, 0, PrintUsage))
                {
                    return 4;
                }

                // Extra arguments print this message and the usage, yet processing still
                // continues, and only args[0] is used as the job id.
                if (args.Length > 1)
                {
                    Console.WriteLine("Too many arguments were provided.");
                    PrintUsage();
                }
            }
            return HandleServiceMode(args);
        }

        /// <summary>
        ///     Process the single job request option
        /// </summary>
        /// <param name="job">Job number to query for</param>
        /// <returns>the value for the process return</returns>
        internal static bool SingleJobValidater(JobEntry job, ConvertibleString returnedText, string communicationResult)
        {
            // Only the exact result "success" counts as a reply. The text is split on the
            // delimiter with empty pieces dropped; the first piece is the status and each further
            // piece is an error. For job 7 with "Running/\/\/Disk full" it prints "Status of Job
            // <7> is <Running>", then "Errors Found!" and "<1> : Disk full".
            if (communicationResult == "success")
            {
                string[] messages = ((string) returnedText).Split(new[] {"/\\/\\/"},StringSplitOptions.RemoveEmptyEntries);
                Console.WriteLine(StatusOutputFormat, job.JobNumber, messages[0]);
                if (messages.Length > 1)
                {
                    Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("Errors Found!"));
                    Console.WriteLine();
                    for (int i = 1; i < messages.Length; i++)
                    {
                        Console.WriteLine("<{0}> : {1}", i, messages[i]);
                        Console.WriteLine();
                    }
                }
                return true;
            }
            // Any other result prints both the reply text and the result string and returns false.
            Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("Job Not Status'd.  Error: {0} : {1}", returnedText, communicationResult));
            return false;
        }

        /// <summary>
        ///     Process the multiple job request option
        /// </summary>
        /// <returns>the value for the process return</returns>
        internal static bool AllJobValidater(DataStore data, ConvertibleString returnedText, string communicationResult)
        {
            // The title bar is printed before the result is checked, so the headers appear even
            // when no rows follow.
            CommandLineUtilities.PrintTitleBar(FieldHeaders, FieldWidths, FieldSeperationDistance);

            if (communicationResult == "success")
            {
                // Unlike the single-job case, empty pieces are kept here, so a blank field still
                // fills its column and the fields stay aligned with the headers.
                var splitString = ((string)returnedText).Split(new[] { "/\\/\\/" }, StringSplitOptions.None);

                int i = 0;

                // Each pass prints one row of FieldHeaders.Length fields, and the do-while prints
                // at least one row; a reply of 14 fields prints two rows of seven.
                do
                {
                    for (int h = 0; h < FieldHeaders.Length; h++)
                    {
                        Console.Write(CommandLineUtilities.PadCentered(splitString[i++], FieldWidths[h], FieldSeperationDistance, false, false));
                    }

                    Console.WriteLine("");
                } while (i < splitString.Length);

                //End the list line
                Console.WriteLine("\n");
                return true;
            }

            // "no_response" is reported as an empty job list rather than as an error.
            if (communicationResult == "no_response")
            {
                Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("No jobs to display"));
                return false;
            }
            Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("Jobs Not Status'd.  Error: {0} : {1}", returnedText,communicationResult));
            return false;
        }

        /// <summary>
        ///     The service mode.
        /// </summary>
        /// <returns>the value for the process return</returns>
        private static int HandleServiceMode(IList<string> args)
        {
            // With no arguments all jobs are queried; otherwise args[0] is used as the job number.
            if (args.Count == 0)
            {
                //Get the data store
                var data = new DataStore();
                // The target and command bytes select a job status query on the data store, and
                // the two strings label the request; a false result gives exit code 2.
                var com = new Communicator<DataStore, ConvertibleString>(AllJobValidater, Utilities.OnCommandCommunicationFailure);
                var result = com.SendObjectToRemoteMachine(Utilities.GetHostName(),
                                                     ConfigurationSettings.CommandPort, data,
                                                     (byte)CommandTargets.DataStore,
                                                     (byte)DataCommands.JobStatus, "status", "get all job status");
                if (!result)
                {
                    return 2;
                }
            }
            else
            {
                int jobnum;
                // A job id that is not an integer returns 1 without contacting the service.
                if (int.TryParse(args[0], out jobnum))
                {
                    // Only the job number is set on the JobEntry that is sent.
                    var job = new JobEntry(jobnum);
                    var com = new Communicator<JobEntry, ConvertibleString>(SingleJobValidater, Utilities.OnCommandCommunicationFailure);
                    var result = com.SendObjectToRemoteMachine(Utilities.GetHostName(),
                                                        ConfigurationSettings.CommandPort, job,
                                                        (byte)CommandTargets.Job,
                                                        (byte)JobCommands.JobStatus, "status", "get single job status");
                    if (!result)
                    {
                        return 2;
                    }
                }
                else
                {
                    return 1; //Need 1st arg to be an integer
                }
            }
            return 0;
        }

        /// <summary>
        /// Column widths pair index by index with FieldHeaders. Both hold seven entries, and that
        /// count also sets how many reply fields make up one row.
        /// </summary>
        private static readonly int[] FieldWidths = { 9, 12, 15, 7, 24, 36, 12 };
        private static readonly string[] FieldHeaders = { "JobNumber", "Status", "UserName", "Cores", "Submit Time", "Assigned Machines", "Info" };
        /// <summary>
        /// {0} is the job number and {1} is the status text from the first reply piece.
        /// </summary>
        private const string StatusOutputFormat = "Status of Job <{0}> is <{1}>";
        /// <summary>
        /// Passed as the gap between columns to both PrintTitleBar and PadCentered, so the headers
        /// and the rows line up.
        /// </summary>
        private const int FieldSeperationDistance = 1;
    }
}
