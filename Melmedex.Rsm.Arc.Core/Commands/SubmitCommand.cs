/*
 * Parses an ARC submit command line, turns it into a job entry with credentials, and sends it to
 * the ARC command port on the local host, returning a numeric exit code. ProcessRequest validates
 * the arguments against the static flag lists that the static constructor builds. It then hands
 * off to HandleServiceMode, which reads the parsed values back from those same flag objects.
 * HandleServiceMode resolves paths and resources, confirms the job is launched through RSM,
 * gathers environment variables and credentials, then sends the job, retrying once after a pause.
 * Validater is the response callback that prints the job id or the reason for failure.
 */
namespace Melmedex.Rsm.Arc.Core.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using Melmedex.Rsm.Arc.Core.Data;
    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Communication;
    using Melmedex.Rsm.Utilities.Credentials;
    using Melmedex.Rsm.Utilities.Databases;
    using Melmedex.Rsm.Utilities.Locale;
    using Utilities = Melmedex.Rsm.Arc.Core.Utilities;

    /// <summary>
    /// A command line parser for ARC submit
    /// </summary>
    public static class SubmitCommand
    {
        #region Constants

        /// <summary>
        /// Filled by Validater with the integer job id parsed from the service's reply.
        /// </summary>
        private const string SucessfulSubmitFormat = "Job was successfully submitted as <{0}>";

        // Flags
        private const string NumberCoresFlag = "-numberExecUnits";
        private const string QueuesFlag = "-queue";
        private const string AliasFlag = "-aliasName";
        private const string WorkdirFlag = "-workdir";
        private const string OutputFileFlag = "-outputFile";
        private const string ErrorFileFlag = "-errorFile";
        private const string DistributedFlag = "-distributed";
        private const string ResourseFlag = "-resource";
        private const string VariablesFlag = "-variables";
        private const string ExclusiveFlag = "-xclusive";

        // Arguments
        private const string ScriptNameArgument = "Script_Name";
        private const string ScriptArgsArgument = "Script_Args";
        #endregion Constants

        #region Data

        /// <summary>
        /// Named options shared by both positional layouts; after parsing, HandleServiceMode reads
        /// each value by its flag name, so every flag constant it looks up must have an entry here
        /// or First throws.
        /// </summary>
        private static readonly List<CommandLineFlag> CommonFlags;

        /// <summary>
        /// Two alternative positional layouts: index 0 takes the script after a "--" delimiter plus
        /// optional script arguments, index 1 takes only the script at the end of the line;
        /// HandleServiceMode tries index 0 first.
        /// </summary>
        private static readonly List<CommandLineFlag>[] ArgumentLists;

        // Default environment variables that provide user specific data or that cannot
        // be over written due to OS level issues, plus a few obsolete ones...
        private static readonly ReadOnlyCollection<string> EnvironmentVariableListToSkip;
        #endregion Data

        #region Printing usage

        /// <summary>
        /// Passed to CheckArgs as the callback for printing usage, together with both flag
        /// collections so every option and layout is described.
        /// </summary>
        private static void PrintUsage()
        {
            string command = PlatformHelper.IsOnWindows ? "ArcSubmit.cmd" : "arcsubmit";
            const string helpText = "Submit allows you to submit a job script to ARC.";
            CommandLineUtilities.PrintUsageGeneric(helpText, command, CommonFlags, ArgumentLists);
        }

        #endregion Printing usage

        #region Entry point and command processing

        /// <summary>
        /// Takes in a command line and executes it.
        /// </summary>
        /// <param name="args">Arguments for command execution.</param>
        /// <returns>0 if command succeeded, other value if error.</returns>
        public static int ProcessRequest(string[] args)
        {
            // main command execution
            if (!CommandLineUtilities.CheckArgs(args, CommonFlags, PrintUsage, ArgumentLists))
            {
                // A plain 1 is returned here, whereas the later paths return JobSubmissionState
                // values cast to int or the password step's result code.
                return 1; // usage error
            }

            // Determine whether to handle as if running on remote, and route the request.
            // Note: routing the request also prints appropriate messages and return codes.
            return HandleServiceMode(args);
        }

        /// <summary>
        /// Returns a JobSubmissionState value cast to int, or the result code from the password
        /// lookup; a malformed -resource value escapes as an ArgumentException instead of a code.
        /// </summary>
        private static int HandleServiceMode(string[] args)
        {
            // Special admin identities are refused before any values are read or any connection is
            // made.
            if (IdentityHelper.IsCurrentIdentitySpecialAdminAccount)
            {
                Console.WriteLine(SystemMessage.Format("System Admin accounts are not allowed to run jobs."));
                return (int)JobSubmissionState.ExceptionOccurred;
            }

            // Construct a job entry from the command line
            string queue = CommonFlags.First(x => x.Flag == QueuesFlag).GetValueOfType<string>();
            string alias = CommonFlags.First(x => x.Flag == AliasFlag).GetValueOfType<string>();
            string workDir = CommonFlags.First(x => x.Flag == WorkdirFlag).GetValueOfType<string>();
            string outputFile = CommonFlags.First(x => x.Flag == OutputFileFlag).GetValueOfType<string>();
            string errorFile = CommonFlags.First(x => x.Flag == ErrorFileFlag).GetValueOfType<string>();
            // Defaults to "d:0mb,m:0mb", meaning no disk or memory request.
            string resourceString = CommonFlags.First(x => x.Flag == ResourseFlag).GetValueOfType<string>();

            // Relative names are joined to the working directory, while rooted paths are kept
            // unchanged; for example, the default "#JobId.Output" with workdir /home/u/run becomes
            // /home/u/run/#JobId.Output.
            if (!Path.IsPathRooted(outputFile))
            {
                outputFile = Path.Combine(workDir, outputFile);
            }

            if (!Path.IsPathRooted(errorFile))
            {
                errorFile = Path.Combine(workDir, errorFile);
            }

            // Defaults to 1 core when -numberExecUnits is absent.
            int executionUnits = CommonFlags.First(x => x.Flag == NumberCoresFlag).GetValueOfType<int>();
            // The flag's default is a list holding one empty string, and no environment variable
            // name matches it, so in that case the loop below copies nothing.
            List<string> variables = CommonFlags.First(x => x.Flag == VariablesFlag).GetListOfType<string>();
            // -xclusive carries no value, so only whether it was given matters.
            bool exclusive = CommonFlags.First(x => x.Flag == ExclusiveFlag).Set;
            DistributionMode distribution = CommonFlags.First(x => x.Flag == DistributedFlag).GetValueOfType<DistributionMode>();

            ConvertibleList arguments = new ConvertibleList();
            string commandLine = null;
            // If the "--" layout supplied a script, its trailing arguments are used; otherwise the
            // script comes from the end-position layout and the argument list stays empty.
            CommandLineFlag verifyArgs = ArgumentLists[0].First(x => x.ValueName == ScriptNameArgument);
            if (verifyArgs.Set)
            {
                arguments = new ConvertibleList(ArgumentLists[0].First(x => x.ValueName == ScriptArgsArgument).GetListOfType<string>());
            }
            else
            {
                verifyArgs = ArgumentLists[1].First(x => x.ValueName == ScriptNameArgument);
            }

            // Holds only the script or executable name; its arguments travel separately in the job
            // entry.
            commandLine = verifyArgs.GetValueOfType<string>();

            // Parsed before the RSM check, so a malformed -resource throws even when the job would
            // be rejected afterwards.
            MachineResources machineResources = CreateMachineResourcesFromCommandLineArgs(resourceString, executionUnits, exclusive);

            if (!CheckIfRunningUnderRsm(commandLine))
            {
                return (int)JobSubmissionState.RunningOutsideOfRsm;
            }

            // The negation of this value is what is passed to the invalid-character check below.
            bool isOnWindows = !PlatformHelper.IsOnMono;
            ConvertibleDictionary environmentVariables = new ConvertibleDictionary();
            if (variables.Any())
            {
                // Only the first entry is tested, case-insensitively, so "-variables All,FOO"
                // behaves the same as "-variables all".
                bool wantAll = variables[0].Equals("all", StringComparison.InvariantCultureIgnoreCase);
                foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
                {
                    // If we're not using all, and this is one of the variables we're not
                    // willing to be overridden, don't post it.
                    if (wantAll && EnvironmentVariableListToSkip.Contains((string)variable.Key, StringComparer.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    // Bad variable, just skip it.
                    if (Utilities.CheckEnvironmentVariableContainsInvalidCharacters(variable, !isOnWindows, false))
                    {
                        continue;
                    }

                    // Explicit names are matched with List.Contains, which is case-sensitive;
                    // "-variables foo" does not pick up FOO.
                    if (wantAll || variables.Contains((string)variable.Key))
                    {
                        environmentVariables.DictionaryData.Add(
                            (string)variable.Key,
                            (string)variable.Value);
                    }
                }
            }

            JobEntry job = new JobEntry(queue, alias, commandLine, arguments, workDir, outputFile, errorFile, machineResources, distribution, environmentVariables);

            // Prepare the credentials for the call
            PasswordEntry entry = null;

            // When TryAutoStartArcServices returns true, a dummy password entry is sent; otherwise
            // the stored password database is consulted.
            bool serviceStarted = Utilities.TryAutoStartArcServices();
            if (serviceStarted)
            {
                entry = new PasswordEntry();
                entry.SetDummyEntry();
            }
            else
            {
                string arcDatabaseDirectory = ApplicationConfiguration.DetermineArcDatabaseDirectory(null, true, ApplicationConfiguration.EnableDevelopmentFunctionality, ApplicationConfiguration.VersionInfo.VersionString);
                IPasswordDatabaseInteractor db = new PasswordManager(Path.Combine(arcDatabaseDirectory, ConfigurationSettings.PwDatabaseName));
                int resultCode;
                // On failure the helper's result code becomes this method's exit code and nothing
                // is sent.
                if (!Utilities.TryGetPasswordWhenNeeded(db, ref entry, out resultCode))
                {
                    return resultCode;
                }
            }

            CredentialEntityInfo<JobEntry> jobInfo = new CredentialEntityInfo<JobEntry>(entry, job);

            Communicator<CredentialEntityInfo<JobEntry>, ConvertibleString> submitCommunicator;
            const string commandName = "arcSubmit";
            string commandSubType = "console job submission";
            // Validater interprets the service's reply; OnCommandCommunicationFailure is supplied
            // for failed communication.
            submitCommunicator = new Communicator<CredentialEntityInfo<JobEntry>, ConvertibleString>(Validater, Utilities.OnCommandCommunicationFailure);
            const byte commandMessageType = (byte)PacketType.CommData;
            const byte commandResponseMessageType = (byte)PacketType.CommandResponse;
            // Sends as a CommData packet and expects a CommandResponse packet, addressed to this
            // host's name on the configured command port.
            bool success = submitCommunicator.SendObjectToRemoteMachine(Utilities.GetHostName(), ConfigurationSettings.CommandPort, jobInfo, commandMessageType, commandResponseMessageType, commandName, commandSubType);

            // In case we just launched task manager, retry once...
            if (!success)
            {
                // Waits 10 seconds before the single retry, and tags the retry's subtype with "
                // retry".
                System.Threading.Thread.Sleep(10000);
                success = submitCommunicator.SendObjectToRemoteMachine(Utilities.GetHostName(), ConfigurationSettings.CommandPort, jobInfo, commandMessageType, commandResponseMessageType, commandName, commandSubType + " retry");
            }

            if (!success)
            {
                return (int)JobSubmissionState.NoMessageReceived;
            }

            return (int)JobSubmissionState.Success;
        }

        private static MachineResources CreateMachineResourcesFromCommandLineArgs(string resourceString, int executionUnits, bool exclusive)
        {
            // Execution units are always counted as cores.
            const ExecutionUnits executionUnitType = ExecutionUnits.Cores;
            DataUnits diskUnit;
            double diskAmount;
            DataUnits memoryUnit;
            double memoryAmount;

            // The parser reports units and amounts for both memory and disk from one string, such
            // as "d:30mb,m:40gb".
            bool success = Utilities.TryParseResources(resourceString, out memoryUnit, out memoryAmount, out diskUnit, out diskAmount);
            if (!success)
            {
                throw new ArgumentException(SystemMessage.Format("Malformed {0} argument, {1}", ResourseFlag, resourceString));
            }

            // Any amount that is not above zero is recorded as 0, so the default "d:0mb,m:0mb"
            // yields zero disk and memory.
            return new MachineResources(executionUnitType, executionUnits, memoryUnit, memoryAmount > 0 ? memoryAmount : 0, diskUnit, diskAmount > 0 ? diskAmount : 0, exclusive);
        }

        private static bool CheckIfRunningUnderRsm(string commandLine)
        {
            // Only HPC sets the RSM_HPC_VERSION variable
            if (Environment.GetEnvironmentVariable("RSM_HPC_VERSION") != null)
            {
                return true;
            }

            // For other platforms, check if the command-line has one of our known RSM launch scripts in it.
            if (commandLine.Contains("clusterjob.sh") || commandLine.Contains("clusterjob.bat"))
            {
                return true;
            }

            Console.WriteLine();
            Console.WriteLine("    Error: Melmedex RSM Cluster (ARC) is not a standalone product.  Please only use it via RSM.");
            Console.WriteLine();
            return false;
        }

        /// <summary>
        /// Prints the job id and returns true only when the communication result is not a failure
        /// string and the returned text parses as an integer; otherwise it prints a "Job not
        /// submitted" line with a reason.
        /// </summary>
        internal static bool Validater(CredentialEntityInfo<JobEntry> job, ConvertibleString returnedText, string communicationResult)
        {
            int outputJobId;
            if (!CommunicationStrings.IsFailureString(communicationResult) && int.TryParse(returnedText, out outputJobId))
            {
                Console.WriteLine(SystemMessage.Format(SucessfulSubmitFormat, outputJobId));
                return true;
            }

            bool success = false;
            // The raw reply is the reason unless one of the two known result codes below replaces
            // it.
            string reason = returnedText;
            if (communicationResult == "invalid_queue_name")
            {
                reason = SystemMessage.Format("Queue {0} was not found.", job.InternalObject.Queue);
                // Returns true for a missing queue even though the job was not submitted.
                success = true;
            }

            if (communicationResult == "user_not_authorized_for_queue")
            {
                // Also returns true; the user name comes from the credentials for the current
                // platform.
                reason = SystemMessage.Format("User {0} was not authorized to use queue {1}.", job.Credentials.GetUserNameForThisPlatform(), job.InternalObject.Queue);
                success = true;
            }

            Console.WriteLine();
            Console.WriteLine(SystemMessage.Format("Job not submitted. Error: {0}", reason));
            Console.WriteLine();

            return success;
        }

        #endregion Entry point and command processing

        /// <summary>Creates the command line arguments for the submit command</summary>
        static SubmitCommand()
        {
            // Defaults: 1 core, queue "default", empty alias, current directory, "#JobId" output
            // and error names, Fill distribution, and zero resources.
            CommonFlags = new List<CommandLineFlag>
            {
                new CommandLineFlag(NumberCoresFlag, string.Empty, false, "Number of cores to request", string.Empty, typeof(int), null, 1),
                new CommandLineFlag(QueuesFlag, string.Empty, false, "ARC queue name", string.Empty, typeof(string), null, "default"),
                new CommandLineFlag(AliasFlag, string.Empty, false, "Job name", string.Empty, typeof(string), null, string.Empty),
                new CommandLineFlag(WorkdirFlag, string.Empty, false, "Job working directory", string.Empty, typeof(string), null, Environment.CurrentDirectory),
                new CommandLineFlag(OutputFileFlag, string.Empty, false, "Job output file name", string.Empty, typeof(string), null, "#JobId.Output"),
                new CommandLineFlag(ErrorFileFlag, string.Empty, false, "Job Error file name", string.Empty, typeof(string), null, "#JobId.Error"),
                new CommandLineFlag(DistributedFlag, string.Empty, false, string.Join(" | ", Enum.GetNames(typeof(DistributionMode))), "Job node distribution type:\nNone: Do not distribute cores to multiple nodes\nFill: Fill one machine before assigning another\nSpan: Evenly distribute the core request to all available machines", typeof(DistributionMode), null, DistributionMode.Fill),
                new CommandLineFlag(ResourseFlag, string.Empty, false, "Request specific resource allocation", "m[emory]:25[b|kb|mb|gb|tb]\nd[isk]:30[b|kb|mb|gb|tb]\nd:30mb,m:40gb", typeof(string), null, "d:0mb,m:0mb"),
                new CommandLineFlag(VariablesFlag, string.Empty, false, "All | var1,var2,var3...", "Set variables for the job", typeof(List<string>), ',', new List<object> { string.Empty }),
                new CommandLineFlag(ExclusiveFlag, "Set the job to run in exclusive mode. Using only 1 job per node.")
            };

            // Both layouts declare a Script_Name argument, which lets HandleServiceMode look the
            // script up by the same name in either one.
            ArgumentLists = new[]
            {
                new List<CommandLineFlag>
                {
                    // Script_Name is required and sits at position 1 after "--"; Script_Args
                    // collects the remaining values into a list at position 2 and defaults to
                    // empty.
                    new CommandLineFlag(ScriptNameArgument, true, PositionRequirement.AfterDelimiter, "--", false, 1, "Executable or script file", string.Empty, typeof(string), null, null),
                    new CommandLineFlag(ScriptArgsArgument, false, PositionRequirement.AfterDelimiter, "--", true, 2, "Arguments for executable or script file", string.Empty, typeof(List<string>), null, new List<object>()), 
                },
                new List<CommandLineFlag>
                {
                    new CommandLineFlag(ScriptNameArgument, true, PositionRequirement.End, string.Empty, false, 0, "Executable or batch file", string.Empty, typeof(string), null, null),
                },
            };

            // Some older scripts and even some user scripts might actually use these variables to provide user or system specific
            // information, so if you override them it could break things.
            EnvironmentVariableListToSkip = new List<string>()
            {
                // Windows variables
                "ProgramFiles", "ProgramFiles(x86)", "CommonProgramFiles", "CommonProgramFiles(x86)", "ProgramW6432", "CommonProgramW6432",
                "ProgramData", "SystemRoot", "SystemDrive", "windir", "APPDATA", "HOMEPATH", "HOMEDRIVE", "USERDOMAIN", "USERDNSDOMAIN", "USERNAME", "USERPROFILE",
                "COMPUTERNAME", "ALLUSERSPROFILE", "LOGONSERVER", "NUMBER_OF_PROCESSORS", "PROCESSOR_LEVEL", "PROCESSOR_ARCHITECTURE", "PROCESSOR_REVISION", "PROCESSOR_IDENTIFIER", "OS",
                
                // Linux variables
                "PATH", "USER", "LOGNAME", "HOME", "HOST", "HOSTNAME", "GROUP", "CPU", "MACHTYPE", "HOSTTYPE", "SHELL", "REMOTEHOST", "DISPLAY", "SSH_CLIENT", "SSH_CONNECTION", "SSH_TTY", "PWD",
            }.AsReadOnly();
        }
    }
}
