/*
 * Decides whether a job should be rerouted through SEC and, when it should, rewrites the job's
 * files and definition to do so. PerformSecPreprocessing first checks the commands file in the
 * client directory for an existing SEC call. If there is none, it picks conversion behaviors from
 * the job type and applies the conversion mode and architecture rule. Conversion reads the
 * commands file for both Windows and Linux, rejects content it cannot convert, and overwrites that
 * file on disk with an SEC commands file. It also writes an SEC input file and returns a new
 * definition with extra input/output files and environment variables. Converted jobs, and
 * optionally jobs already using SEC, then get the SEC interrupt file listed as an input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Client.CommandsXml;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Sec.ConversionBehaviors;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// Provides behavior for redirecting a job to use SEC
    /// </summary>
    internal static class SecJobPreprocessor
    {
        /// <summary>
        /// Bundles the parsed Windows and Linux command sets with the CommandsXmlFile rebuilt from
        /// them. They stay usable after the commands file on disk has been deleted and replaced.
        /// </summary>
        private class CommandsXmlData : System.Tuple<GenericCommands,GenericCommands,CommandsXmlFile>
        {
            public CommandsXmlData(GenericCommands windowsCommands, GenericCommands linuxCommands, CommandsXmlFile commandsXmlFile)
                : base(windowsCommands, linuxCommands, commandsXmlFile)
            {
                
            }

            public GenericCommands WindowsCommands
            {
                get { return this.Item1; }
            }

            public GenericCommands LinuxCommands
            {
                get { return this.Item2; }
            }

            public CommandsXmlFile CommandsXmlFile
            {
                get { return this.Item3; }
            }
        }

        /// <summary>
        /// Entry point. It may rewrite files in the client directory as a side effect. `converted`
        /// is true only when this call turned a non-SEC job into an SEC job, and the input
        /// definition comes back unchanged when no standard data is added.
        /// </summary>
        internal static FullJobDefinition PerformSecPreprocessing(FullJobDefinition jobDefinition, SecPreprocessorOptions options, out bool converted)
        {
            bool alreadyUsingSec;
            var resultingJobdefinition = ProcessSecConversion(jobDefinition, options, out converted, out alreadyUsingSec);

            // Freshly converted jobs always get the standard data. Jobs already using SEC get it
            // only when the option asks for it, and unconverted non-SEC jobs never get it.
            if (converted || (alreadyUsingSec && options.AddStandardSecJobDataToJobsThatAlreadyUseSec))
                return AddStandardInformation(resultingJobdefinition);
            else
                return resultingJobdefinition;
        }

        /// <summary>
        /// Adds the standard sec information into the job to insure monitoring and aborting work.
        /// </summary>
        /// <param name="jobDefinition">The job definition.</param>
        internal static FullJobDefinition AddStandardInformation(FullJobDefinition jobDefinition)
        {
            // Copying into new sets leaves the definition's own lists untouched and collapses
            // duplicates. The Contains test below depends on how JobFileDefinition defines
            // equality.
            var inputFiles = new HashSet<JobFileDefinition>(jobDefinition.FileHandling.InputFiles);
            var outputFiles = new HashSet<JobFileDefinition>(jobDefinition.FileHandling.OutputFiles);
            // Names the same file that SecUtilities.InvokeInterrupt creates in the working
            // directory, with "cancel" as the second argument.
            var secInterruptFile = new JobFileDefinition(SecUtilities.SecInterruptFileName, @"cancel");
            if (!inputFiles.Contains(secInterruptFile))
                inputFiles.Add(secInterruptFile);
            var updatedFileDefinition = jobDefinition.FileHandling.Clone(inputFiles, outputFiles);
            return jobDefinition.Clone(updatedFileDefinition);
        }

        /// <summary>
        /// alreadyUsingSec is decided first; conversion behaviors are only created for jobs that do
        /// not already call SEC.
        /// </summary>
        private static FullJobDefinition ProcessSecConversion(FullJobDefinition jobDefinition, SecPreprocessorOptions options, out bool converted, out bool alreadyUsingSec)
        {
            alreadyUsingSec = IsUsingSec(jobDefinition);
            if (alreadyUsingSec)
            {
                converted = false;
                return jobDefinition;
            }

            // The behaviors serve two purposes: they feed the Local-mode decision and, if the job
            // converts, they shape the generated files.
            var conversionBehaviors = CreateConversionHandlerForJobType(jobDefinition.Data.JobType);
            if (ShouldNonSecJobBeConverted(options.Architecture, options.ConversionMode, conversionBehaviors))
            {
                converted = true;
                return ConvertJobToAJobThatUsesSec(jobDefinition, options, conversionBehaviors);
            }

            converted = false;
            return jobDefinition;
        }

        /// <summary>
        /// The order matters. The commands file is loaded before
        /// ReplaceCommandsXmlWithSecCommandsXml deletes it, and the support check throws before
        /// anything is written. An unsupported file therefore leaves the directory as it was.
        /// </summary>
        private static FullJobDefinition ConvertJobToAJobThatUsesSec(FullJobDefinition jobDefinition, SecPreprocessorOptions options, ISecConversionBehaviors conversionBehaviors)
        {
            var commandData = LoadCommandsXmlFile(jobDefinition.Data.ClientDirectory, jobDefinition.CommandsXmlFileName);
            CheckCommandDataForNotImplementedOrSupportedFunctionality(commandData);
            
            ReplaceCommandsXmlWithSecCommandsXml(jobDefinition.Data.ClientDirectory, jobDefinition.CommandsXmlFileName, commandData.CommandsXmlFile, conversionBehaviors);
            GenerateSecInputFile(jobDefinition, options, commandData, conversionBehaviors);
            
            // Destination, Data, JobSettings and the commands file name carry over unchanged,
            // because the SEC commands file is saved under the original name.
            var updatedFileHandlingDefinition = UpdateFileHandlingDefinition(jobDefinition.FileHandling);
            var updatedEnvironment = UpdateWithNonRecordedEnvironmentVariables(jobDefinition.EnvironmentVariables);
            var updatedJobDefinition = new FullJobDefinition(jobDefinition.Destination, jobDefinition.Data, updatedFileHandlingDefinition, jobDefinition.JobSettings, updatedEnvironment, jobDefinition.CommandsXmlFileName);

            return updatedJobDefinition;
        }

        /// <summary>
        /// Copies the three SEC variables from the current process environment into the given
        /// dictionary, which is modified in place and then returned.
        /// </summary>
        private static IDictionary<string, string> UpdateWithNonRecordedEnvironmentVariables( IDictionary<string, string> environmentVariables)
        {
            // These variables are never written to the actual job definition, so they must be copied to the
            // new job definition or they will be lost when we deep copy
            EnvironmentVariableUtilities.AddVariableToDictionaryIfDefined(SecUtilities.CustomSecLocationEnvironmentVariable, environmentVariables, false, true);
            EnvironmentVariableUtilities.AddVariableToDictionaryIfDefined(SecUtilities.OperationModeEnvironmentVariable, environmentVariables, false, true);
            EnvironmentVariableUtilities.AddVariableToDictionaryIfDefined(SecUtilities.DisableAaSEnvironmentVariable, environmentVariables, false, true);

            return environmentVariables;
        }

        internal static bool IsUsingSec(FullJobDefinition jobDefinition)
        {
            return IsUsingSec(jobDefinition.Data.ClientDirectory, jobDefinition.CommandsXmlFileName);
        }

        /// <summary>
        /// A plain text scan: the first line containing "runsec" (case-sensitive substring) returns
        /// true. A line naming runsec.bat counts, and so does any other mention. A missing commands
        /// file counts as not using SEC.
        /// </summary>
        internal static bool IsUsingSec(string clientDirectory, string commandsXmlFileName)
        {
            var fileName = Path.Combine(clientDirectory, commandsXmlFileName);
            if (!File.Exists(fileName))
                return false;

            using (var reader = new StreamReader(fileName))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    if (line.Contains(@"runsec"))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// ForceAll converts regardless of architecture, None never converts, and Local lets the
        /// behaviors decide per architecture. Any other mode value throws.
        /// </summary>
        internal static bool ShouldNonSecJobBeConverted(ClientArchitecture architecture, SecConversionMode mode, ISecConversionBehaviors conversionBehaviors)
        {
            // Zero-ith check - if we should force convert...don't check local mode
            if(mode == SecConversionMode.ForceAll)
                return true;

            // 1st check 
            if(mode == SecConversionMode.None)
                return false;

            // 3rd check - arch vs convert type
            if (mode == SecConversionMode.Local)
                return conversionBehaviors.ShouldConvertToSecByDefault(architecture);

            throw new InvalidOperationException("Unhandled SecConversionMode : " + mode);
        }


        /// <summary>
        /// The same file is read twice, once per platform. The application and argument lists end
        /// up with one Windows entry followed by one Linux entry, each tagged with its platform
        /// list. Name, cores, memory and environment come from the Windows set only.
        /// </summary>
        private static CommandsXmlData LoadCommandsXmlFile(string workingDirectory, string commandsXmlFileName)
        {
            var commandsFilePath = Path.Combine(workingDirectory, commandsXmlFileName);
            var windowsCommands = CommandsXmlReader.LoadCommandsFile(commandsFilePath, string.Empty, CommandPlatform.Windows);
            var linuxCommands = CommandsXmlReader.LoadCommandsFile(commandsFilePath, string.Empty, CommandPlatform.Linux);

            var applications = new List<Client.CommandsXml.Application>();
            var arguments = new List<Argument>();
            var environmentVariables = new List<EnvironmentVariable>();

            // Get application and arguments
            PopulateAppsAndArgsForGenericCommand(windowsCommands, Platforms.AllWindows.ToList(), applications, arguments);
            PopulateAppsAndArgsForGenericCommand(linuxCommands, Platforms.AllLinux.ToList(), applications, arguments);
            
            // Get environment
            foreach (var kvp in windowsCommands.Environment)
            {
                environmentVariables.Add(new EnvironmentVariable(kvp.Key, kvp.Value));
            }

            var originalCommandsXmlFile = new CommandsXmlFile(windowsCommands.Name, windowsCommands.Cores,
                windowsCommands.Distributed, windowsCommands.NodeExclusive, windowsCommands.Memory, applications,
                arguments, environmentVariables);
            return new CommandsXmlData(windowsCommands, linuxCommands, originalCommandsXmlFile);
        }

        /// <summary>
        /// Only a single command per platform is accepted; for example, two commands in either set
        /// raise NotSupportedException. The redirect-file and NativeSettings checks look at the
        /// Windows set only.
        /// </summary>
        private static void CheckCommandDataForNotImplementedOrSupportedFunctionality(CommandsXmlData commandData)
        {
            if (commandData.WindowsCommands.Commands.Count > 1 || commandData.LinuxCommands.Commands.Count > 1)
                throw new NotSupportedException("Conversion of a commands.xml file with multiple <commands> is not supported");

            if (!string.IsNullOrEmpty(commandData.WindowsCommands.Commands[0].RedirectFile))
                throw new NotImplementedException("Support for conversion of redirect file information has not be implemented");

            if (!string.IsNullOrEmpty(commandData.WindowsCommands.NativeSettings))
                throw new NotImplementedException("Support for conversion of NativeSettings has not be implemented");
        }

        /// <summary>
        /// Only the first command is used, which matches the single-command limit enforced before
        /// conversion.
        /// </summary>
        private static void PopulateAppsAndArgsForGenericCommand(Utilities.CommandsXml.GenericCommands genericCommands, List<string> platformFilers, List<Client.CommandsXml.Application> applications, List<Argument> arguments)
        {
            var command = genericCommands.Commands[0];

            applications.Add(new Client.CommandsXml.Application(command.Application,
                platformFilers));
            arguments.Add(new Argument(command.Arguments, platformFilers));
        }

        /// <summary>
        /// The SEC commands file handles the application and arguments itself only when the
        /// behaviors do not leave them to the input writer command, hence the negations.
        /// </summary>
        private static void ReplaceCommandsXmlWithSecCommandsXml(string workingDirectory,
            string commandsXmlFileName, CommandsXmlFile originalCommandsXmlFile, ISecConversionBehaviors conversionBehaviors)
        {

            // Save new/revised commands.xml file
            var secCommandsXmlFile = new SecCommandsXmlFile(originalCommandsXmlFile, !conversionBehaviors.UseInputWriterCommandToHandleApplication, !conversionBehaviors.UseInputWriterCommandToHandleArguments);
            
            File.Delete(Path.Combine(workingDirectory, commandsXmlFileName));
            secCommandsXmlFile.SaveToDirectory(workingDirectory, commandsXmlFileName);
        }

        /// <summary>
        /// Only the exact type Workbench_DESIGNPOINT gets Workbench behaviors; every other value,
        /// null included, falls to the default case.
        /// </summary>
        private static ISecConversionBehaviors CreateConversionHandlerForJobType(string jobType)
        {
            switch (jobType)
            {
                case @"Workbench_DESIGNPOINT":
                    return new WorkbenchConversionBehaviors();
                default:
                    return new GenericConversionBehaviors();
            }
        }

        /// <summary>
        /// Resource requests are taken from the Windows command set only.
        /// </summary>
        private static JobResourceDefinition CreateResourceDefintionFromCommandData(CommandsXmlData originalCommandsXmlData)
        {
            var resourceDefinition = new JobResourceDefinition(originalCommandsXmlData.WindowsCommands.Cores,
                originalCommandsXmlData.WindowsCommands.Distributed,
                originalCommandsXmlData.WindowsCommands.NodeExclusive, originalCommandsXmlData.WindowsCommands.Memory,
                originalCommandsXmlData.WindowsCommands.AllowLocalScratchOnWindows);

            return resourceDefinition;
        }

        /// <summary>
        /// Builds the SEC input file with the writer factory from the options. When arguments are
        /// written directly, the Windows and Linux values must match exactly; for example, "-b x"
        /// against "-b y" throws. The direct write happens before PopulateInputBuilder, so the
        /// behaviors can still overwrite the "Arguments" entry.
        /// </summary>
        private static void GenerateSecInputFile(FullJobDefinition jobDefinition, SecPreprocessorOptions options, CommandsXmlData originalCommandsXmlData, ISecConversionBehaviors conversionBehaviors)
        {
            var resourceDefinition = CreateResourceDefintionFromCommandData(originalCommandsXmlData);
            var inputFileBuilder = new SecInputBuilder(resourceDefinition, options.InputWriterFactory);

            // Work around for the rsmcluster.exe -part bridge that is used by Workbench
            // There are times when that puts ALL of the arguments into a single string...we lost data in the cleanup WB uses for the analysis job.
            // But, rsmcluster puts the arguments back in where they belong for its internal runs.
            // Unfortunately, we can't do that...since SEC does not have expected calling arguments
            // ...so we are going to try to write them directly to SEC to get the same behaviors
            // Also note...we really cannot test this behavior because the var is overridden through some steps that we cannot affect...but we do it correctly for when it is possible
            if (conversionBehaviors.WriteArgumentsDirectlyToInputFile)
            {
                if (originalCommandsXmlData.WindowsCommands.Commands[0].Arguments !=
                    originalCommandsXmlData.LinuxCommands.Commands[0].Arguments)
                {
                    throw new InvalidOperationException(
                        SystemMessage.Format(
                            "WriteArgumentsDirectlyToInputFile ability should not be used when the arguments for Windows and Linux differ. \n Win: '{0}' \n Lin: '{1}'",
                            originalCommandsXmlData.WindowsCommands.Commands[0].Arguments,
                            originalCommandsXmlData.LinuxCommands.Commands[0].Arguments));
                }

                inputFileBuilder.InputDataDictionary["Arguments"] = originalCommandsXmlData.WindowsCommands.Commands[0].Arguments;
            }
            
            conversionBehaviors.PopulateInputBuilder(inputFileBuilder);

            inputFileBuilder.GenerateInputFile(jobDefinition.Data.ClientDirectory);
        }

        /// <summary>
        /// Adds one input file and the debug log three times as output: untagged, tagged "failure"
        /// and tagged "cancel". The automatic input/output flags are kept as they were.
        /// </summary>
        private static JobFileHandlingDefinition UpdateFileHandlingDefinition(JobFileHandlingDefinition fileHandlingDefinition)
        {
            var inputFiles = new List<JobFileDefinition>(fileHandlingDefinition.InputFiles);
            var outputFiles = new List<JobFileDefinition>(fileHandlingDefinition.OutputFiles);

            // input
            inputFiles.Add(new JobFileDefinition(@"SecInput.txt"));

            // output
            outputFiles.Add(new JobFileDefinition(@"SecDebugLog.txt"));
            outputFiles.Add(new JobFileDefinition(@"SecDebugLog.txt", @"failure"));
            outputFiles.Add(new JobFileDefinition(@"SecDebugLog.txt", @"cancel"));

            return new JobFileHandlingDefinition(fileHandlingDefinition.AutomaticInputs, fileHandlingDefinition.AutomaticOutputs, inputFiles, outputFiles);
        }
    }
}
