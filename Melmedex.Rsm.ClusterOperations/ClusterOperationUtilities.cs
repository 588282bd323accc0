using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.PythonUtils;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.TopLevel;

namespace Melmedex.Rsm.ClusterOperations
{
    /// <summary>
    /// This class contains common methods and convenience methods for getting the parsing and output of commands to work.
    /// Common methods are used by all derived classes and convenience methods are used largely by the scenarios
    /// but also used by all classes that need to parse commands.
    /// </summary>
    internal class ClusterOperationUtilities
    {
        #region Convenience Methods

        /// <summary>
        /// Convenience method for working with external operations.
        /// This method calls GetRequiredVariableValueOrThrow and parses what is found for the known variable.
        /// This method always parses known variables.
        /// </summary>
        /// <typeparam name="T">The return type of the method.</typeparam>
        /// <param name="callback">Allows logging messages to the job log. Use NullLog.INSTANCE if you don't want to use this parameter.</param>
        /// <param name="friendlyOperationName">A friendly name that you want to print during exceptions if the operation could not complete.</param> 
        /// <param name="requiredOutputVariable">The var from the output that must be parsed to get the value.</param>
        /// <param name="defaultReturnValue">The default value to return if the value of the required output variable cannot be parsed.
        /// If the required variable is not found or is empty, then that will throw an exception.</param>
        /// <returns>The value in the requiredOutputVariable or the default value if that value could not be parsed.</returns>
        public static T ParseExternalOperation<T>(IClusterOperationsLogger callback, IDictionary<string, string> variablesFromPostParsingCommand, string friendlyOperationName, string requiredOutputVariable, T defaultReturnValue)
        {
            // REMARK: This method uses variablesFromPostParsingCommand instead of ConvertExternalDirectPythonOutputIntoXml().
            //         This allows easier use of RSM_HPC_PARSE without having to hack around the restructure of the python output.
            //         The ConvertExternalDirectPythonOutputIntoXml() method should still be used for python List or Dictionary output.

            var outputVariable = ClusterOperationUtilities.GetRequiredVariableValueOrThrow(callback, variablesFromPostParsingCommand, friendlyOperationName, requiredOutputVariable, false, true);

            Type resultType = typeof(T);

            // Strings are returned unparsed, so defaultReturnValue is never used for T = string.
            if (resultType == typeof(string))
            {
                return (T)((object)outputVariable);
            }

            // Only string, ClusterStatus and bool are supported. Any other T throws even when the
            // variable is present.
            if (resultType == typeof(ClusterStatus))
            {
                ClusterStatus status;
                // The parse ignores case. Enum.TryParse also accepts numeric strings, so a value
                // such as "7" would succeed even when no member has that value.
                if (Enum.TryParse(outputVariable, true, out status))
                {
                    // Enum.TryParse seems to work with string values so no need to try Integer types    

                    return (T)((object)status);
                }
            }
            else if (resultType == typeof(bool))
            {
                bool tempResult = false;
                if (Boolean.TryParse(outputVariable, out tempResult))
                {
                    return (T)((object)tempResult);
                }
            }
            else
            {
                //Requested an unknown type
                throw new InvalidOperationException("Invalid Type called for ParseExternalOperation");
            }

            // The default is returned only when the value exists and is non-empty but cannot be
            // parsed. A missing or blank variable has already thrown inside
            // GetRequiredVariableValueOrThrow.
            return defaultReturnValue;
        }

        /// <summary>
        /// Parses the unformatted output of an external command into something the caller can parse by variables after the fact.
        /// This method does not make any assumptions as to what the required parameters actually are.
        /// Therefore, this method can be used to find all known variables after the fact.
        /// </summary>
        /// <param name="callback">Allows logging messages to the job log. Use NullLog.INSTANCE if you don't want to use this parameter.</param>
        /// <param name="friendlyOperationName">A friendly name that you want to print during exceptions if the operation could not complete.</param>
        /// <param name="requiredOutputVariable">Name of output variable which contains python formatted output.</param>
        /// <param name="allowUnformattedOutput">True if the output for the command is not python but just formatted output, false if the inability
        /// to determine the output format into python String.listof.strings/String.dictof.strings is a failure.</param>
        /// <returns>The output as a string list.  Each string element is the output of each python list or dictionary.</returns>
        public static List<string> ConvertExternalDirectPythonOutputIntoXml(IClusterOperationsLogger callback, IDictionary<string, string> variablesFromPostParsingCommand, string friendlyOperationName, string requiredOutputVariable, bool allowUnformattedOutput)
        {
            // Passes false for allowEmptyValue, so by default an empty variable throws.
            return ConvertExternalDirectPythonOutputIntoXml(callback, variablesFromPostParsingCommand, friendlyOperationName, requiredOutputVariable, allowUnformattedOutput, false);
        }

        /// <summary>
        /// Parses the unformatted output of an external command into something the caller can parse by variables after the fact.
        /// This method does not make any assumptions as to what the required parameters actually are.
        /// Therefore, this method can be used to find all known variables after the fact.
        /// </summary>
        /// <param name="callback">Allows logging messages to the job log. Use NullLog.INSTANCE if you don't want to use this parameter.</param>
        /// <param name="friendlyOperationName">A friendly name that you want to print during exceptions if the operation could not complete.</param>
        /// <param name="requiredOutputVariable">Name of output variable which contains python formatted output.</param>
        /// <param name="allowUnformattedOutput">True if the output for the command is not python but just formatted output, false if the inability
        /// to determine the output format into python String.listof.strings/String.dictof.strings is a failure.</param>
        /// <param name="allowEmptyValue">True if an empty value for the required output variable is allowed.</param>
        /// <returns>The output as a string list.  Each string element is the output of each python list or dictionary.</returns>
        public static List<string> ConvertExternalDirectPythonOutputIntoXml(IClusterOperationsLogger callback, IDictionary<string, string> variablesFromPostParsingCommand, string friendlyOperationName, string requiredOutputVariable, bool allowUnformattedOutput, bool allowEmptyValue)
        {
            // Passes true for logErrors, so by default all parser variables are dumped to the log
            // on failure.
            return ConvertExternalDirectPythonOutputIntoXml(callback, variablesFromPostParsingCommand, friendlyOperationName, requiredOutputVariable, allowUnformattedOutput, allowEmptyValue, true);
        }

        /// <summary>
        /// Parses the unformatted output of an external command into something the caller can parse by variables after the fact.
        /// This method does not make any assumptions as to what the required parameters actually are.
        /// Therefore, this method can be used to find all known variables after the fact.
        /// </summary>
        /// <param name="callback">Allows logging messages to the job log. Use NullLog.INSTANCE if you don't want to use this parameter.</param>
        /// <param name="friendlyOperationName">A friendly name that you want to print during exceptions if the operation could not complete.</param>
        /// <param name="requiredOutputVariable">Name of output variable which contains python formatted output.</param>
        /// <param name="allowUnformattedOutput">True if the output for the command is not python but just formatted output, false if the inability
        /// to determine the output format into python String.listof.strings/String.dictof.strings is a failure.</param>
        /// <param name="allowEmptyValue">True if an empty value for the required output variable is allowed.</param>
        /// <param name="logErrors">Whether to dump all variables to log if an error is encountered.</param>
        /// <returns>The output as a string list.  Each string element is the output of each python list or dictionary.</returns>
        public static List<string> ConvertExternalDirectPythonOutputIntoXml(IClusterOperationsLogger callback, IDictionary<string, string> variablesFromPostParsingCommand, string friendlyOperationName, string requiredOutputVariable, bool allowUnformattedOutput, bool allowEmptyValue, bool logErrors)
        {
            //The unformatted text (typically with newlines) is in the value of the requiredOutputVariable in the varFromPostParsingCommand
            //We need to create a pythonlist/dictionary/text that is later parsed by other processes
            //We will parse the requiredVariable value to find a List<string> that represents our output

            var outputVariable =
                ClusterOperationUtilities.GetRequiredVariableValueOrThrow(
                    callback, variablesFromPostParsingCommand, friendlyOperationName, requiredOutputVariable, allowEmptyValue, logErrors);
        
            //process the outputVariable to try converting the output into python text (i.e. a String.listof.strings/String.dictof.strings).

            //Split using any newline/carriage return
            string[] splitOn = { "\r\n", "\n" };
            //The var basic/linux field cmds outputs use a newline in each output
            string cmdsSplitOn = "/\\/\\/";
            // Output from the basic/linux commands joins its lines with this marker. When the
            // marker is present it replaces newline splitting entirely, so embedded newlines stay
            // inside one element.
            if (outputVariable.Contains(cmdsSplitOn))
            {
                splitOn = new string[] {cmdsSplitOn};
            }
            // StringSplitOptions.None keeps empty lines, so a trailing newline yields a trailing
            // empty element. In the unformatted case that element is returned as is.
            var pythonCleanedLines = outputVariable.Split(splitOn, StringSplitOptions.None).ToList();

            //Create a python container which is a wrapper/pythonItem for a list/dictionary/text python item
            var myContainer = new PythonContainer();

            //python output container
            List<String> outputString = new List<string>();

            bool overalMatched = false;

            // Every raw line is recorded before parsing is attempted, so the unformatted return
            // path holds all lines in their original order.
            foreach (var line in pythonCleanedLines)
            {
                //Store the original raw line as output regardless of whether we can parse it in a more structured way
                outputString.Add(line);

                //Attempt to match the whole line to FORMAT: ['FIRST','SECOND',...] - STRING FORMATTED LIST
                try
                {
                    myContainer.Add(new PythonList(PythonSyntaxHelper.ConvertStringToList(line)));
                    overalMatched = true;
                    // A line that parses as a list skips the dictionary attempt. The list format
                    // is therefore tried first and wins when both formats could match.
                    continue;
                }
                catch (FormatException)
                {
                    /* Not formatted as a python list. */
                }

                //Attempt to match the whole line to FORMAT: {'FIRST':value1},... - STRING FORMATTED DICTIONARY 
                try
                {
                    myContainer.Add(new PythonDictionary(PythonSyntaxHelper.ConvertStringToDictionary(line)));
                    overalMatched = true;
                }
                catch (FormatException ex)
                {
                    //use the text output for submit
                    if (!allowUnformattedOutput)
                    {
                        //If we failed to parse the String output as either a python list or dictionary then our command exit code wasn't correct.
                        throw new FormatException("Expected python List or Dictionary formatting from command output!", ex);
                    }
                    //otherwise no need to add to the container; the common text was added earlier
                }
            }

            // If no line parsed, the raw lines are returned one per element. If even one line
            // parsed, a single element is returned holding only the structured items, and any
            // unparsed text lines are dropped.
            if (!overalMatched)
            {
                return outputString;
            }

            //Now add to the return that the matched output
            //Use ToString to retrieve that output
            return new List<string> { myContainer.ToString() };
        }
        #endregion Convenience Methods

        #region Common Methods

        /// <summary>
        /// Read and parse the exit code and output a cluster status depending on the exit code and jobs exit code delegate.
        /// </summary>
        internal static ClusterStatus ReadAndParseExitCodeFromFile(IClusterOperationsLogger logger, IJobHandle handle, ClusterStatus parsedClusterStatus, string workingDirectory,
            ExitCodeValidator commandsExitCodeDelegate, int exitCodeFileWaitTime, int exitCodeFileRetries, bool failOnNotFound)
        {
            int exitCode;

            bool jobWasMarkedForCancellation = false;
            // The job writes this fixed file name into its working directory. The commands reader
            // waits on a separate commands file in the same place.
            string exitCodeFile = Path.Combine(workingDirectory, "exitcode.rsmout");

            //It's possible that we are already cancelled so check for the cancel file.
            if (ClusterOperationUtilities.CancelFileExists(workingDirectory))
            {
                jobWasMarkedForCancellation = true;
            }

            IClusterOperationsLogger existCodeLogger = logger;

            //Note: only set retries to 0 and exitCodeFile to 1 if cancel file existed or we were cancelled.
            if (jobWasMarkedForCancellation)
            {
                //Just do a quick test for if the exit code file exists
                existCodeLogger = new NoLogger();
                // With zero retries no sleeps are taken, so a job that is already cancelled does
                // not wait the full timeout for an exit code it may never write.
                exitCodeFileRetries = 0;
                // A wait time of 1 rather than 0 keeps the check a single quick look. With zero
                // retries the loop never runs and only the initial refresh and final check happen.
                exitCodeFileWaitTime = 1; //Don't use zero because then no attempt will be made to refresh a stale NFS and see if the file exists.

                logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 0,
                    "Job was marked for cancellation, checking for possible ExitCode.");
            }

            if (!ClusterOperationUtilities.WaitForFileToExist(existCodeLogger, exitCodeFile, exitCodeFileWaitTime, exitCodeFileRetries, handle))
            {
                //There is a chance that the exit code file does not exist because the job was cancelled.
                //The key is we need to make sure the cancel file is still there and was not removed. 
                //This is because it is possible the job was running and produced the exit code file, not knowing the job had been cancelled
                //However, even in this scenario, the cancel file is being written. To make sure the files wasn't removed, we check it now.
                if (jobWasMarkedForCancellation || handle.ShouldStop || parsedClusterStatus == ClusterStatus.Cancelled)
                {
                    return ClusterStatus.Cancelled;
                }

                //Probably didn't go but we cannot be sure.
                if (failOnNotFound)
                {
                    //Now there was an issue with running the job
                    ClusterOperationUtilities.HandleJobRuntimeError(logger, 1010);

                    return ClusterStatus.Failed;
                }

                return ClusterStatus.Unknown;
            }

            // An unreadable or non-numeric exit code file gives Unknown rather than Failed, since
            // the content may simply not have been flushed yet.
            if (!ClusterOperationUtilities.TryGetExitCodeFromFile(logger, exitCodeFile, out exitCode))
            {
                return ClusterStatus.Unknown;
            }

            bool exitCodeIsValid = ClusterOperationUtilities.ClusterJobsExitCodeValidator(logger, exitCode);

            logger.AddMessage(
                    exitCodeIsValid ? LogMessageType.RSM_HPC_INFO : LogMessageType.RSM_HPC_ERROR, 
                    LogMessageSource.ClusterOperations, 
                    exitCodeIsValid ? 30005 : 30001, 
                    Message.Format("ClusterJobs Command Exit Code: {0}", exitCode));
                
            // A job finishes only when the code is below the RSM error range of 1000 and above,
            // and the command-specific delegate also accepts it. Either check failing gives
            // Failed, or Cancelled if the cancel file was seen.
            if (exitCodeIsValid && commandsExitCodeDelegate(exitCode))
            {
                return ClusterStatus.Finished;
            }

            return (!jobWasMarkedForCancellation) ? ClusterStatus.Failed : ClusterStatus.Cancelled;
        }

        /// <summary>
        /// Try and read the job exit code from the exit code file.
        /// </summary>
        private static bool TryGetExitCodeFromFile(IClusterOperationsLogger logger, string exitCodeFile, out int exitCode)
        {
            // exitCode is -1 whenever false is returned, even when TryParse has already zeroed it.
            exitCode = -1;

            string exitCodeAsString;
            if (!ClusterOperationUtilities.TryReadFileLine(logger, exitCodeFile, out exitCodeAsString))
            {
                return false;
            }

            if (!int.TryParse(exitCodeAsString, out exitCode))
            {
                logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 30000, SystemMessage.Format("Exit-code file found, but couldn't determine exit code: {0}", exitCodeAsString ?? string.Empty));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Read the job exit code and all the command exit codes as an array from the cluster job commands file.
        /// </summary>
        internal static ReadOnlyCollection<int> ReadAndParseExitCodeCommandsFromFile(IClusterOperationsLogger logger, IJobHandle handle, string workingDirectory,
            int exitCodeFileWaitTime, int exitCodeFileRetries)
        {
            List<int> exitCodeCommands = new List<int>();

            bool jobWasMarkedForCancellation = false;

            //Track the existence of two files the exitcode file and the cluster job commands file
            string exitCodeCommandsFile = Path.Combine(workingDirectory, "exitcodeCommands.rsmout");
            string exitCodeFile = Path.Combine(workingDirectory, "exitcode.rsmout");

            //It's possible that we are already cancelled so check for the cancel file.
            if (ClusterOperationUtilities.CancelFileExists(workingDirectory))
            {
                jobWasMarkedForCancellation = true;
            }

            IClusterOperationsLogger existCodeLogger = logger;
            string exitCode;

            //Note: only set retries to 0 and exitCodeFile to 1 if cancel file existed or we were cancelled.
            if (jobWasMarkedForCancellation)
            {
                //Just do a quick test for if the exit code file exists
                existCodeLogger = new NoLogger();
                exitCodeFileRetries = 0;
                exitCodeFileWaitTime = 1; //Don't use zero because then no attempt will be made to refresh a stale NFS 

                logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 0,
                    "Cancel file detected.  Job was marked for cancellation, checking for possible ExitCodes.");
            }

            // Here the wait is on the commands file and not on exitcode.rsmout. If the commands
            // file is missing, the single exit code is used only to log a more precise error.
            if (!ClusterOperationUtilities.WaitForFileToExist(existCodeLogger, exitCodeCommandsFile, exitCodeFileWaitTime, exitCodeFileRetries, handle))
            {
                //There is a chance that the exit code file does not exist because the job was cancelled.
                //The key is we need to make sure the cancel file is still there and was not removed. 
                //This is because it is possible the job was running and produced the exit code file, not knowing the job had been cancelled
                //However, even in this scenario, the cancel file is being written. To make sure the files wasn't removed, we check it now.
                if (jobWasMarkedForCancellation || handle.ShouldStop)
                {
                    // Every early exit returns the list as read so far, which may be empty. An
                    // empty result therefore cannot tell cancellation apart from a missing or
                    // empty file.
                    return exitCodeCommands.AsReadOnly();
                }

                //Probably didn't go but we cannot be sure.
                //Now there was an issue with running the job. 
                //Retrieve the exit code and ignore the commands, however something must of happened b/c the command file should always exist.
                int value;

                // If exitcode.rsmout holds an RSM code, its specific message is logged. Otherwise
                // the generic 1010 "not run" message is used.
                if (File.Exists(exitCodeFile) && TryGetExitCodeFromFile(logger, exitCodeFile, out value))
                {
                    ClusterOperationUtilities.HandleJobRuntimeError(logger, value);
                }
                else
                {
                    ClusterOperationUtilities.HandleJobRuntimeError(logger, 1010);
                }
                return exitCodeCommands.AsReadOnly();
            }

            // ReadLine returns null for an empty file, so null is treated as "no codes" to avoid a
            // NullReferenceException on Trim.
            if (!ClusterOperationUtilities.TryReadFileLine(logger, exitCodeCommandsFile, out exitCode) || exitCode == null)
            {
                return exitCodeCommands.AsReadOnly();
            }
            // Only the leading and trailing brackets are stripped, so a line like "[0, 1, 2]"
            // splits into "0", " 1" and " 2". int.TryParse accepts the surrounding spaces.
            string exitCodeCommandsStrip = exitCode.Trim('[', ']'); //Remove the ends of the array brackets if they exist [..,..,]
            foreach (string code in exitCodeCommandsStrip.Split(','))
            {
                int value;
                // A "None" or "notRun" entry stops parsing, so the list holds only the codes of
                // the commands that came before the first one that did not run. For example,
                // "[0,0,None,0]" gives [0,0].
                if(code.Contains("notRun") || code.Contains("None"))
                {
                    //for failing jobs, python will write "None" or "notRun" for the exit code for the job  
                    return exitCodeCommands.AsReadOnly();
                }
                if (int.TryParse(code, out value))
                {
                    exitCodeCommands.Add(value);
                }
                else
                {
                    logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 30000, SystemMessage.Format("Exit-code file found, but couldn't determine command exit codes list: {0}", exitCode));
                    return exitCodeCommands.AsReadOnly();
                }
            }
            return exitCodeCommands.AsReadOnly();
        }

        /// <summary>
        /// Try and open and read the file line.
        /// </summary>
        internal static bool TryReadFileLine(IClusterOperationsLogger logger, string fileName, out string line)
        {
            // Only the first line is read, and a trailing newline written by the job does not
            // affect parsing. Only IOException is caught, so UnauthorizedAccessException and
            // others propagate.
            line = string.Empty;
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    line = reader.ReadLine();
                }
            }
            catch (IOException ex)
            {
                logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30000, ex.Message);
                // An IO failure reading the file is also reported as code 1010, "job was not run".
                HandleJobRuntimeError(logger, 1010);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Simple method that handles the basic RSM error codes.  Works for both job commands and submit.
        /// </summary>
        internal static bool ClusterJobsExitCodeValidator(IClusterOperationsLogger logger, int exitCode)
        {
            //Exit codes of 1000 and above are RSM cluster job error codes
            if (exitCode >= 1000)
            {
                HandleJobRuntimeError(logger, exitCode);
                return false;
            } 
            return true;
        }
        /// <summary>
        /// Check if the cancel file exists or not.
        /// </summary>
        internal static bool CancelFileExists(string workingDirectory)
        {
            string cancelFile = Path.Combine(workingDirectory, "cancel.rsmout");
            return File.Exists(cancelFile);
        }

        /// <summary>
        /// Process the exit code and print out a meaningful error in the job log, if any.
        /// </summary>
        internal static void HandleJobRuntimeError(IClusterOperationsLogger logger, int exitCode)
        {
            // Each known RSM exit code is mapped to its own log message id. Unlisted codes,
            // including ordinary application exit codes, are silently ignored, so this method is
            // safe to call with any value.
            switch (exitCode)
            {
                case 1000:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30009,
                        Message.Format("{0} is not set on cluster compute node.", ApplicationConfiguration.AwpRootEnvironmentVariableName));
                    break;
                case 1001:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30010,
                        Message.Format("Failed to get node array. Invalid cluster type found when running job from cluster."));
                    break;
                case 1002:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30013,
                        Message.Format("Cluster nodes were not found/assigned to run the job. Check cluster has been set up properly."));
                    break;
                case 1003:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30014,
                        Message.Format("Failed to create working directory locally on job execution node."));
                    break;
                case 1004:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30015,
                        Message.Format("Failed to create working directory on execution nodes via node share/mount."));
                    break;
                case 1005:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30016,
                        Message.Format("Failed to locate cluster job share directory. Please make sure the Shared Cluster Directory has been created or mounted on all nodes and has write permission."));
                    break;
                case 1006:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30017,
                        Message.Format("Error reading cluster job control file."));
                    break;
                case 1007:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30018,
                        Message.Format("Failed to find Python executable from WB install on execution node."));
                    break;
                case 1008:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30031,
                        Message.Format("Cluster shared directory is not found on execution node, make sure it is shared/mounted and can be accessed from every compute node."));
                    break;
                case 1009:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30032,
                        Message.Format("{0} directory does not exist from execution node.", ApplicationConfiguration.AwpRootEnvironmentVariableName));
                    break;
                case 1010:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30033,
                        Message.Format("Job was not run on the cluster.  Check the cluster logs and check if the cluster is configured properly."));
                    break;
                case 9999:
                    logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 30027,
                        Message.Format("Fatal error running cluster job commands and no exit code found from command."));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Waits for file to exist.  
        /// This is simply a convenience method and just calls WaitForFileToExist with the last parameters set to null.
        /// </summary>
        internal static bool WaitForFileToExist(string filePath, int timeoutInMS, int numberOfRetries)
        {
            return WaitForFileToExist(null, filePath, timeoutInMS, numberOfRetries);
        }

        /// <summary>
        /// Calls WaitForFileToExist with the last parameters set to null.
        /// </summary>
        internal static bool WaitForFileToExist(IClusterOperationsLogger logger, string filePath, int timeoutInMS, int numberOfRetries)
        {
            return WaitForFileToExist(logger, filePath, timeoutInMS, numberOfRetries, null);
        }

        /// <summary>
        /// Waits for a file to exist.
        /// </summary>
        /// <param name="logger">Allows logging messages to the job log. Use NullLog.INSTANCE if you don't want to use this parameter.</param>
        /// <param name="filePath">File to check for existence.</param>
        /// <param name="timeoutInMS">The total time to wait for this file's existence in milliseconds.</param>
        /// <param name="numberOfRetries">This parameter will be used to refresh any potential cached knowledge of the target file or directory out of the NFS client to ensure the refreshed knowledge is stored.</param>
        internal static bool WaitForFileToExist(IClusterOperationsLogger logger, string filePath, int timeoutInMS, int numberOfRetries, IJobHandle handle)
        {
            //Check for paths that could have been specified as "root\file.txt" and would result in a directory null or blank ""
            //Normally, is this wasn't a root folder, if would be only file name and it would have the path of the current directory
            string directoryFilePath = Path.GetDirectoryName(filePath);
            // Only rooted paths are accepted, because a relative name would be resolved against
            // the process's current directory rather than the job's working directory, and its
            // directory could not be refreshed.
            if (string.IsNullOrEmpty(directoryFilePath) || !Path.IsPathRooted(directoryFilePath))
            {
                throw new InvalidOperationException(Message.Format("File name '{0}' does not have a full path.  File name must not be relative.", filePath));
            }

            // The parent directory is refreshed before the first check so that a stale NFS client
            // cache does not hide a file that already exists on the share.
            RefreshDirectoryAndReturnInfo(logger, directoryFilePath);            

            //How far the time out should be multiplied by each retry
            int timeoutTighteningRateForExitCodeRetries = 2;

            // Spread timeoutInMS over a doubling series of sleeps: the first sleep is timeoutInMS
            // / (2^n - 1), so the n sleeps sum to roughly timeoutInMS. Example: 15000 ms with 4
            // retries gives stepOffTime 1000 and sleeps of 1000, 2000, 4000 and 8000 ms. With zero
            // retries no sleeps happen and only the final existence check runs.
            int stepOffTime = (numberOfRetries > 0) ? Convert.ToInt32(timeoutInMS / ((1 - Math.Pow(timeoutTighteningRateForExitCodeRetries, numberOfRetries)) / (1 - (timeoutTighteningRateForExitCodeRetries)))) : 0;

            // Each pass checks first and sleeps last, so a file that already exists returns at
            // once without waiting.
            for (int i = 0; i < numberOfRetries; ++i)
            {
                if (File.Exists(filePath))
                {
                    return true;
                }
                else if (i == numberOfRetries - 1)
                {
                    // On the last pass the directory is refreshed again so that the final
                    // File.Exists after the last sleep sees fresh NFS attributes rather than a
                    // cached "not found".
                    RefreshDirectoryAndReturnInfo(logger, directoryFilePath);
                }


                // A stop request ends the wait early and reports the file as missing, so callers
                // must check ShouldStop themselves to tell cancellation from a real timeout.
                if (handle != null && handle.ShouldStop)
                {
                    return false;
                }

                // The retry notice is logged once, on the third pass, so short waits stay quiet
                // and long waits don't flood the log.
                if (i == 2 && logger != null)
                {
                    logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 30000, Message.Format("ExitCode file was not found. Possible slow network share or the job has failed.  Retrying..."));
                }

                //Wait for a longer and longer period of time until eventually we tell the user that the job was not able to get files.
                Thread.Sleep(Convert.ToInt32(stepOffTime * Math.Pow(timeoutTighteningRateForExitCodeRetries, i)));
            }

            //Final check after the last wait
            if (File.Exists(filePath))
            {
                return true;
            }

            if (logger != null)
            {
                logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.RSM, 10000, SystemMessage.Format("File '{0}' was not found before timeout: {1}ms", filePath, timeoutInMS));
            }

            return false;
        }

        /// <summary>
        /// Try and upload a file name collection from the submit host to the cluster nodes.
        /// </summary>
        internal static bool TryUploadFileNameCollection(ICluster clusterApi, IJobHandle handle, IEnumerable<string> fileNames, string excludesAsString, string context, string directoryId, string workingDirectory,
            bool showOutput, string squelchId, ITopLevelCommandCallbacks callback, bool dontTransfer, out CommandExitStatus commandExitStatus, out IDictionary<string,string> commandVariables)
        {
            return TryTransferFileNameCollection(clusterApi, handle, fileNames, excludesAsString, "UPLOAD", context, directoryId, workingDirectory, showOutput, squelchId, callback, dontTransfer, out commandExitStatus, out commandVariables);
        }

        /// <summary>
        /// Try and download a file name collection from the cluster nodes to the client submit host.
        /// </summary>
        internal static bool TryDownloadFileNameCollection(ICluster clusterApi, IJobHandle handle, IEnumerable<string> fileNames, string excludesAsString, string context, string directoryId, string workingDirectory,
            bool showOutput, string squelchId, ITopLevelCommandCallbacks callback, bool dontTransfer, out CommandExitStatus commandExitStatus, out IDictionary<string, string> commandVariables)
        {
            return TryTransferFileNameCollection(clusterApi, handle, fileNames, excludesAsString, "DOWNLOAD", context, directoryId, workingDirectory, showOutput, squelchId, callback, dontTransfer, out commandExitStatus, out commandVariables);
        }

        /// <summary>
        /// Try and transfer a file name collection.
        /// </summary>
        internal static bool TryTransferFileNameCollection(ICluster clusterApi, IJobHandle handle, IEnumerable<string> fileNames, IEnumerable<string> excludes, string direction, string context,
            string directoryId, string workingDirectory, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback,
            bool dontTransfer, out CommandExitStatus commandExitStatus, out IDictionary<string, string> commandVariables)
        {
            return TryTransferFileNameCollection(clusterApi, handle, fileNames, FileNameListToStringFormat(excludes), direction, context, directoryId, workingDirectory, showOutput, squelchId, callback, dontTransfer, out commandExitStatus, out commandVariables);
        }

        /// <summary>
        /// Try and transfer a file name collection.
        /// </summary>
        internal static bool TryTransferFileNameCollection(ICluster clusterApi, IJobHandle handle, IEnumerable<string> fileNames, string excludesAsString, string direction, string context,
           string directoryId, string workingDirectory, bool showOutput, string squelchId, ITopLevelCommandCallbacks callback,
            bool dontTransfer, out CommandExitStatus commandExitStatus, out IDictionary<string, string> commandOutputVariables)
        {
            // The out dictionary is set before any return, so callers always get a non-null
            // dictionary, and it stays empty when no transfer runs.
            commandOutputVariables = new Dictionary<string, string>(); //return empty dictionary when errors occurred.
            // dontTransfer is checked before UsesTransfer, so a skipped transfer reports success
            // even for clusters that have no transfer command.
            if (dontTransfer)
            {
                commandExitStatus = CommandExitStatus.NotRequired;
                return true;
            }
            // Clusters without a transfer command return false with NotRun. True means only that a
            // transfer was attempted, and commandExitStatus gives the outcome.
            if (clusterApi.UsesTransfer())
            {
                IDictionary<string, string> transferVars = new Dictionary<string, string>();

                transferVars.Add("RSM_HPC_FILELIST", FileNameListToStringFormat(fileNames));
                transferVars.Add("RSM_HPC_FILEDIRECTION", direction);
                transferVars.Add("RSM_HPC_FILEMARKER", directoryId);
                transferVars.Add("RSM_HPC_FILECONTEXT", context);
                // Exclusions use the same semicolon-joined format as the file list.
                transferVars.Add("RSM_HPC_FILEEXCLUDE", excludesAsString);

                ITopLevelCommandResults results = clusterApi.Transfer(handle, workingDirectory, transferVars, showOutput, squelchId, callback);
                commandOutputVariables = results.FinalPreAndPostVariables;
                string sawUploadSharedOutputDirectoryValue;
                bool outputDirectoryWasShared;
                // If the command reports the output directory as shared, no copy was needed, and
                // this overrides even a failed or stopped result. A value that is missing or not a
                // boolean falls through to the normal status checks.
                if (results.FinalPrimaryVariables.TryGetValue("RSM_HPC_OUTPUT_DIRECTORY_SHARED", out sawUploadSharedOutputDirectoryValue) && Boolean.TryParse(sawUploadSharedOutputDirectoryValue, out outputDirectoryWasShared))
                {
                    if (outputDirectoryWasShared)
                    {
                        commandExitStatus = CommandExitStatus.NotRequired;
                        return true;
                    }
                }
                // Stopped is checked before failure, so a killed transfer is reported as Killed
                // even if it also failed.
                if (results.WasStopped)
                {
                    commandExitStatus = CommandExitStatus.Killed;
                }
                else if (results.FailureOccurred)
                {
                    commandExitStatus = CommandExitStatus.Failure;
                }
                else if (results.RanToSuccessfulCompletion)
                {
                    commandExitStatus = CommandExitStatus.Success;
                }
                else
                {
                    // also possible here:
                    // errors before running the transfer (e.g. validation issues, other file system issues)
                    // timeouts waiting for output
                    throw new InvalidOperationException(Message.Format("Unhandled result case of running the transfer command"));
                }
                return true;
            }
            commandExitStatus = CommandExitStatus.NotRun;
            return false;
        }

        /// <summary>
        /// WorkbenchApp expects ; to separate the iterative list
        /// </summary>
        internal static string FileNameListToStringFormat(IEnumerable<string> fileNames)
        {
            // A null list gives an empty string, the same as an empty list.
            if (fileNames == null)
            {
                return string.Empty;
            }

            string result = string.Empty;

            foreach (string fileName in fileNames)
            {
                result += fileName + ";";
            }

            // Only the trailing separator is trimmed. An empty name in the list still produces an
            // empty entry, so ["a","","b"] becomes "a;;b".
            return result.TrimEnd(';');
        }

        /// <summary>
        /// Get a specific parse variable output by requiredOutputVariable.
        /// </summary>
        internal static string GetRequiredVariableValueOrThrow(IClusterOperationsLogger callback, IDictionary<string, string> variablesFromPostParsingCommand, string friendlyOperationName, string requiredOutputVariable, bool allowEmptyValue, bool logErrors)
        {
            // A null logger is replaced so that the throw helper can always log.
            if (callback == null)
            {
                callback = new NoLogger();
            }

            string requiredVariableValue;

            // The throw helper always throws, so the code after each check runs only when that
            // check has passed.
            if (!variablesFromPostParsingCommand.TryGetValue(requiredOutputVariable, out requiredVariableValue))
            {
                ClusterOperationUtilities.ThrowAndLogExceptionViaCallbackWithCommandOutputInfo(
                    callback, variablesFromPostParsingCommand,
                    Message.Format("Problem during {0}. The parser was unable to parse the output and did not output the variable: {1}.",
                                        friendlyOperationName, requiredOutputVariable), logErrors);
            }

            // Whitespace-only counts as empty. When allowEmptyValue is true, the returned value
            // may be empty or whitespace.
            if (string.IsNullOrWhiteSpace(requiredVariableValue) && !allowEmptyValue)
            {
                ClusterOperationUtilities.ThrowAndLogExceptionViaCallbackWithCommandOutputInfo(
                    callback, variablesFromPostParsingCommand,
                    Message.Format("Problem during {0}. The parser found the variable but it was empty: {1}.",
                                        friendlyOperationName, requiredOutputVariable), logErrors);
            }

            return requiredVariableValue;
        }

        /// <summary>
        /// Throws an exception with a title and with detailed setup helper information.
        /// </summary>
        /// <param name="callback">Where to print messages about the error.</param>
        /// <param name="titleMessage">Usually what went wrong or what wasn't parsed properly.</param>
        /// <param name="logErrors">Whether to dump all variables to log if an error is encountered.  The default is true.</param>
        internal static void ThrowAndLogExceptionViaCallbackWithCommandOutputInfo(IClusterOperationsLogger callback, IDictionary<string, string> variablesFromPostParsingCommand, string titleMessage, bool logErrors = true)
        {
            string stdOutPrimary = string.Empty;
            string stdErrPrimary = string.Empty;
            if (variablesFromPostParsingCommand.ContainsKey("RSM_HPC_PRIMARY_STDERR"))
            {
                stdErrPrimary = variablesFromPostParsingCommand["RSM_HPC_PRIMARY_STDERR"];
            }
            if (variablesFromPostParsingCommand.ContainsKey("RSM_HPC_PRIMARY_STDOUT"))
            {
                stdOutPrimary = variablesFromPostParsingCommand["RSM_HPC_PRIMARY_STDOUT"];
            }
            string errorMessageOutput = Message.Format("Error: {0}", stdErrPrimary);
            string msgOutput = Message.Format("Output: {0}", stdOutPrimary);

            if (logErrors)
            {

                callback.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 0,
                                            SystemMessage.Format("Variables found from parser."));
                // Every variable is dumped, including the full primary stdout and stderr, which
                // are also added to the exception text.
                foreach (var variable in variablesFromPostParsingCommand)
                {
                    callback.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 0,
                        SystemMessage.Format("{0} = {1}", variable.Key, variable.Value));
                }
            }
            
            // stderr comes before stdout in the exception message, and either may be empty when
            // the variable was absent.
            throw new GenericClusterException(titleMessage + "\n" + errorMessageOutput + "\n" + msgOutput);
        }

        /// <summary>
        /// Print the output and error of a submit command if one exists and in the specified required format.
        /// </summary>
        internal static void PrintProminentOutputAndErrorFromCommandToLog(IClusterOperationsLogger logger, ITopLevelCommandResults submitResults)
        {
            string stdOutPrimary = string.Empty;
            string stdErrPrimary = string.Empty;
            if (submitResults.FinalPreAndPostVariables.ContainsKey("RSM_HPC_PRIMARY_STDERR"))
            {
                stdErrPrimary = submitResults.FinalPreAndPostVariables["RSM_HPC_PRIMARY_STDERR"];
            }
            if (submitResults.FinalPreAndPostVariables.ContainsKey("RSM_HPC_PRIMARY_STDOUT"))
            {
                stdOutPrimary = submitResults.FinalPreAndPostVariables["RSM_HPC_PRIMARY_STDOUT"];
            }

            if (!string.IsNullOrWhiteSpace(stdOutPrimary))
            {
                logger.AddMessage(LogMessageType.RSM_HPC_OUTPUT, LogMessageSource.ClusterOperations, 0, stdOutPrimary);
            }
            if (!string.IsNullOrWhiteSpace(stdErrPrimary))
            {
                logger.AddMessage(LogMessageType.RSM_HPC_ERROR, LogMessageSource.ClusterOperations, 60016, stdErrPrimary);
            }
        }

        /// <summary>
        /// Send a log message from the SSH server or something else.  Do not use this call with Plugin, Server, or RSM.
        /// Logs must be prefixed like so RSM_HPC_INFO= or RSM_HPC_DEBUG= or the defaultType will be used to log to.
        /// For example: RSM_HPC_DEBUG=hello would cause hello to be logged to the rsm solver debug file
        /// However, if hello didn't prefix with such, then the logMessage would choose that defaultType and that is the only
        /// reason the defaultType exists.
        /// </summary>
        internal static void LogMessage(IClusterOperationsLogger logger, LogMessageType defaultType, LogMessageSource source, int messageId, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            if (logger == null)
            {
                return;
            }

            //REMARK: Since all messages are being routed through Commands from SSH, they should be prefixed
            //if not then we log with the defaultType.  Defaults are logged in their respective classes (e.g. Commands).
            IDictionary<string, LogMessageType> mapToLogType = new Dictionary<string, LogMessageType>()
            {
                { "RSM_HPC_INFO", LogMessageType.RSM_HPC_INFO},
                {"RSM_HPC_DEBUG", LogMessageType.RSM_HPC_DEBUG},
                {"RSM_HPC_FILE", LogMessageType.RSM_HPC_FILE},
                {"RSM_HPC_FILEDEBUG", LogMessageType.RSM_HPC_FILEDEBUG},
                {"RSM_HPC_DEVDEBUG", LogMessageType.RSM_HPC_DEVDEBUG},
                {"RSM_HPC_FILEDEVDEBUG", LogMessageType.RSM_HPC_FILEDEVDEBUG},
                {"RSM_HPC_WARN", LogMessageType.RSM_HPC_WARN},
                {"RSM_HPC_ERROR", LogMessageType.RSM_HPC_ERROR},                
                {"RSM_HPC_CLUSTER", defaultType},
            };

            //We want the default log level to be used for the default return (otherwise cluster would log things too low in some cases).
            LogMessageType logLevelToUse = defaultType;

            //We want to cut off the marker for the logging level
            int startOfMessageTrim = 0;

            //Since this is a set design, the RSM_HPC_SOMETHIGN string cannot exist twice, and only one value will be the startswith.
            if (message.StartsWith("RSM_HPC_", StringComparison.Ordinal))
            {
                var matchingItem = mapToLogType.FirstOrDefault(x => message.StartsWith(x.Key + "=", StringComparison.Ordinal));

                //if we could match the level from the output.
                if (!matchingItem.Equals(default(KeyValuePair<string, LogMessageType>)))
                {
                    logLevelToUse = matchingItem.Value;
                    // For example, "RSM_HPC_WARN=disk low" has a key of 12 characters plus "=", so
                    // trimming 13 characters leaves "disk low".
                    startOfMessageTrim = matchingItem.Key.Length + 1;
                    //the above is just the length of the start of the message + "=" len.
                }
            }
            
            //Remove the section that was the logging startswith so that when the text is logged it appears meaningful
            string messageToUse = message.Substring(startOfMessageTrim);

            //No sense trying to log empty text
            if (string.IsNullOrEmpty(messageToUse))
            {
                return;
            }

            logger.AddMessage(logLevelToUse, source, messageId, messageToUse);
        }

        /// <summary>
        /// Try and delete a file suppressing any exceptions that show up.
        /// </summary>
        internal static void TryToDeleteFile(IClusterOperationsLogger logger, string path, bool debug)
        {
            try
            {
                // A missing path or file is not an error.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                //If on the JobHost, we do not want to care if a file cannot be deleted, just don't crash and let the job run.

                if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    //These are both okay exceptions to have a cleanup problem with, but still want to log it
                    if (logger != null)
                    {
                        //Print the exception message and callstack the log
                        logger.AddMessage(ex.Message);

                        if (debug)
                        {
                            logger.AddMessage(ex.StackTrace);
                        }
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Refresh directory information.
        /// </summary>
        /// <param name="logger">Allows logging messages to the job log. Use NullLog.INSTANCE if you don't want to use this parameter.</param>
        /// <returns>DirectoryInfo</returns>
        internal static DirectoryInfo RefreshDirectoryAndReturnInfo(IClusterOperationsLogger logger, string directoryName)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryName);
            try
            {
                //Other ways of refreshing the directory (enumerating entries, reading write times) perform unacceptably on network shares.
                directoryInfo.Refresh();
            }
            catch (IOException ex)
            {
                //This could be, although rarely, as a result of a network error, so handle it if we refresh the proxyPath path.
                if (logger != null)
                {
                    logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 30000,
                        SystemMessage.Format("Refresh proxyPath path failed: {0}", ex.Message));
                }
            }
            return directoryInfo;
        }

        /// <summary>
        /// This is just code to show a file to the log if it exists, from either client, or job side for debugging.
        /// It uses all the data structures and things and is only to be used as a debug method, not for actual transfers.
        /// </summary>
        internal static void ShowFileToLog(IClusterOperationsLogger logger, LogMessageType messageType, LogMessageSource messageSource, string filePath, string description, bool showMessageWhenNotFound)
        {
            //Unlimited amount of data in the contents of this file being extracted and put into the log

            if (description == null)
            {
                description = "";
            }
            string desciptionMessage;
            if (File.Exists(filePath))
            {
                try
                {
                    // Zero-length files get a short note instead of empty header and footer lines.
                    if ((new FileInfo(filePath)).Length > 0)
                    {
                        desciptionMessage = Message.Format("--------------- {0} file: {1} ---------------", description, filePath);
                        logger.AddMessage(messageType, messageSource, 30000, desciptionMessage);

                        using (StreamReader reader = new StreamReader(filePath))
                        {
                            // Peek returns -1 at end of stream, so each loop reads one line until
                            // the file is exhausted, with no limit on size.
                            while (reader.Peek() >= 0) // if there are more
                            {
                                logger.AddMessage(messageType, messageSource, 30000, SystemMessage.Format("    {0}", reader.ReadLine()));
                            }
                            reader.Close();
                        }

                        desciptionMessage = Message.Format("--------------- {0} file END ---------------", description);
                        logger.AddMessage(messageType, messageSource, 30000, desciptionMessage);
                    }
                    else
                    {
                        logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 30000, 
                            SystemMessage.Format("*** {0} file has no content.", description));
                    }
                }
                catch (IOException ex)
                {
                    logger.AddMessage(messageType, messageSource, 30000, Message.Format("Error showing file {0} to log: {1}", filePath, ex.Message));
                    logger.AddMessage(messageType, messageSource, 30000, ex.StackTrace);
                }
            }
            else if(showMessageWhenNotFound)
            {
                logger.AddMessage(LogMessageType.RSM_HPC_DEBUG, LogMessageSource.ClusterOperations, 30000, 
                    SystemMessage.Format("{0} doesn't exist to show in log", filePath));
            }
        }

        #endregion Common Methods
    }
}
