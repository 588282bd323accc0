using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using Melmedex.Rsm.ClusterIntegration.ProcessSupport;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Runs external commands, whether those are simple windows executable paths
    /// or IronPython based paths.
    /// </summary>
    internal sealed class ExternalCommandRunner : IExternalOperationRunner
    {
        // double check locking.
        private static volatile ExternalCommandRunner _instance;

        /// <summary>
        /// Gets an instance of the external command runner
        /// </summary>
        /// <returns>command runner</returns>
        public static ExternalCommandRunner Instance
        {
            get
            {
                // Checks without the lock first, so that calls after the first creation skip the
                // lock.
                if (_instance != null)
                    return _instance;

                lock (LockObject)
                {
                    // Checks again under the lock, since another thread may have created the
                    // instance between the first check and taking the lock.
                    return _instance ?? (_instance = new ExternalCommandRunner());
                }
            }
        }

        /// <summary>
        /// Run an executable under the current credentials.
        /// </summary>
        /// <param name="jobHandle">The handle to the job to determine cancellation.</param>
        /// <param name="operationData">The data associated with the operation</param>
        /// <param name="workingDirectory">The directory for the process</param>
        /// <param name="variables">The process variables</param>
        /// <param name="callbacks">Callbacks for monitoring</param>
        /// <returns>A way of waiting on the job to finish</returns>
        public IExternalOperationWaitHandle Run(IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory, IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks)
        {
            // Safety Net Verification on working Directory
            if (!string.IsNullOrWhiteSpace(workingDirectory))
            {
                // A null or blank directory skips this check, and the process then starts in the
                // current directory.
                if (!Directory.Exists(workingDirectory))
                    throw new DirectoryNotFoundException(workingDirectory);
            }

            // Throws InvalidCastException unless the operation data also implements
            // IExternalCommandData.
            IExternalCommandData commandData = (IExternalCommandData)operationData;
            Tuple<string, string> finalApplicationAndArgs = GetFinalApplicationAndArguments(commandData, variables);

            // Create process instance for regular mode
            ProcessStartInfo processStartInfo = new ProcessStartInfo(finalApplicationAndArgs.Item1, finalApplicationAndArgs.Item2)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
            };

            // Cancellation is checked only after the start info is built, so a bad directory still
            // throws even for a stopped job.
            if (jobHandle.ShouldStop)
            {
                return new StoppedBeforeRanProcessWaitHandle();
            }

            // Show command in debug mode
            callbacks.DisplayDebugOutput("");
            string templateMessage = "External cluster command: " + operationData.DisplayName + " ---------------------------------------";
            callbacks.DisplayDebugOutput(templateMessage);

            callbacks.DisplayDebugOutput("    Cluster command before expansion: " + commandData.Application + " " + commandData.Arguments);
            callbacks.DisplayDebugOutput("    Final cluster command: " + finalApplicationAndArgs.Item1 + " " + finalApplicationAndArgs.Item2);
            callbacks.DisplayDebugOutput("    Working directory : " + processStartInfo.WorkingDirectory);
            callbacks.DisplayDebugOutput("    Variables:");
            foreach (KeyValuePair<string, string> pair in variables)
            {
                callbacks.DisplayDebugOutput(string.Format(CultureInfo.InvariantCulture, "        {0}={1}", pair.Key, pair.Value));
                // Job variables override any inherited environment variable with the same name.
                if (!processStartInfo.EnvironmentVariables.ContainsKey(pair.Key))
                {
                    processStartInfo.EnvironmentVariables.Add(pair.Key, pair.Value);
                }
                else
                {
                    processStartInfo.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            callbacks.DisplayDebugOutput(new string('-', templateMessage.Length));
            callbacks.DisplayDebugOutput("");

            Process process = new Process
            {
                StartInfo = processStartInfo
            };
            // The monitor is created before Start and begins capture only after it, because output
            // can only be read once the process is running.
            ProcessMonitor processMonitor = new ProcessMonitor(process, callbacks);
            process.Start();
            processMonitor.BeginCapture();
            return new ExternalCommandWaitHandle(jobHandle, process, processMonitor);
        }

        /// <summary>
        /// Runs the external operation using a specified username and password
        /// </summary>
        /// <param name="domainName">the domain name (will be local machine if blank)</param>
        /// <param name="userName">the user name</param>
        /// <param name="password">password to use</param>
        /// <param name="jobHandle">Handle to cancel with</param>
        /// <param name="operationData">data about the command to run</param>
        /// <param name="workingDirectory">working directory</param>
        /// <param name="variables">list of variables for the command</param>
        /// <param name="callbacks">callbacks to get output while running</param>
        /// <returns>a way to wait on finishing</returns>
        public IExternalOperationWaitHandle Run(string domainName, string userName, SecureStringWrapper password, IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory,
            IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks)
        {
            // Safety Net Verification on working Directory
            if (!string.IsNullOrWhiteSpace(workingDirectory))
            {
                // This check runs before the platform and password checks, so a missing directory
                // is reported first.
                if (!Directory.Exists(workingDirectory))
                    throw new DirectoryNotFoundException(workingDirectory);
            }

            if (!PlatformHelper.IsOnWindows)
            {
                throw new NotSupportedException("The Run method using credential login is only valid on Windows Systems.");
            }

            // The process start info accepts only a System SecureString as a password.
            if (password.UnderlyingSecureString == null)
            {
                throw new ArgumentException($"Can not start a Windows process without using the System {nameof(SecureString)} version of {nameof(SecureStringWrapper)}.");
            }

            // A null directory falls back to the writeable data directory, because the batch
            // script below must be written somewhere; an empty or blank string does not fall back.
            workingDirectory = workingDirectory ?? ApplicationConfiguration.WriteableDataDirectoryPath;
            IExternalCommandData commandData = (IExternalCommandData)operationData;
            Tuple<string, string> finalApplicationAndArgs = GetFinalApplicationAndArguments(commandData, variables);


            // Create script call file. We call a script instead of the command directly to avoid a strange behavior:
            // when using the ProcessWindowStyle.Hidden combined with an extended stack size (in
            // external task monitoring or post process monitoring process), the launched process
            // appears to be launched as a 64-bit process, while still launching the 32-bit mpiexec.
            string arcJobId;
            variables.TryGetValue("ARC_JOBID", out arcJobId);
            string batchScriptToRun = Path.Combine(workingDirectory, SystemMessage.Format("arcScript{0}.cmd", arcJobId ?? ""));

            var processStartInfo = new ProcessStartInfo(batchScriptToRun)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Domain = domainName,
                UserName = userName,
                Password = password.UnderlyingSecureString,
                Verb = "runas",
            };

            // Show command in debug mode
            callbacks.DisplayDebugOutput("");
            string templateMessage = "External cluster command: " + operationData.DisplayName + " ---------------------------------------";
            callbacks.DisplayDebugOutput(templateMessage);

            callbacks.DisplayDebugOutput("    Command name : " + operationData.DisplayName);
            callbacks.DisplayDebugOutput("    Cluster command before expansion: " + commandData.Application + " " + commandData.Arguments);
            callbacks.DisplayDebugOutput("    Final cluster command: " + finalApplicationAndArgs.Item1 + " " + finalApplicationAndArgs.Item2);
            callbacks.DisplayDebugOutput("    Working directory : " + processStartInfo.WorkingDirectory);
            callbacks.DisplayDebugOutput("    Domain Name : " + domainName);
            callbacks.DisplayDebugOutput("    User Name : " + userName);
            callbacks.DisplayDebugOutput("    Variables:");

            // The script is written before the cancellation check, so a cancelled job still leaves
            // it in the working directory.
            using (StreamWriter streamWriter = new StreamWriter(batchScriptToRun))
            {
                streamWriter.WriteLine("@echo off");
                foreach (KeyValuePair<string, string> pair in variables)
                {
                    callbacks.DisplayDebugOutput(SystemMessage.Format("        {0}={1}", pair.Key, pair.Value));
                    // Keys and values are escaped so that batch metacharacters are set literally
                    // and not run as commands.
                    streamWriter.WriteLine("set {0}={1}", EscapeForBatchScript(pair.Key), EscapeForBatchScript(pair.Value));
                }

                // The application and arguments are written without escaping, so they are read as
                // batch syntax; "/b /wait" keeps the run in the same console and waits for it to
                // end.
                streamWriter.WriteLine("start /b /wait cmd.exe /c {0} {1}", finalApplicationAndArgs.Item1, finalApplicationAndArgs.Item2);
                streamWriter.Flush();
            }

            callbacks.DisplayDebugOutput(new string('-', templateMessage.Length));
            callbacks.DisplayDebugOutput("");

            if (jobHandle.ShouldStop)
            {
                callbacks.DisplayDebugOutput("Job Cancelled");
                return new StoppedBeforeRanProcessWaitHandle();
            }

            Process process = new Process
            {
                StartInfo = processStartInfo
            };
            ProcessMonitor processMonitor = new ProcessMonitor(process, callbacks);
            process.Start();
            processMonitor.BeginCapture();
            return new ExternalCommandWaitHandle(jobHandle, process, processMonitor);
        }

        /// <summary>
        /// Expansion happens only when the command data asks for it; the results are always
        /// trimmed.
        /// </summary>
        internal static Tuple<string, string> GetFinalApplicationAndArguments(IExternalCommandData commandData, IDictionary<string, string> variables)
        {
            string finalApplicationName = commandData.Application;
            string finalArguments = commandData.Arguments;
            if (commandData.ExpansionNeeded)
            {
                finalApplicationName = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(finalApplicationName, variables);
                finalArguments = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(finalArguments, variables);
            }

            // Due to the python path possibly breaking Path.Combine on Windows, trim any start or end that should not be there.
            finalApplicationName = finalApplicationName.TrimStart().TrimEnd();
            finalArguments = finalArguments.TrimStart().TrimEnd();
            return new Tuple<string, string>(finalApplicationName, finalArguments);
        }

        // Makes a value literal inside a "set" line of a batch script.
        private static string EscapeForBatchScript(string value)
        {
            // Null and empty values are returned as they are.
            if (string.IsNullOrEmpty(value))
                return value;

            // "^" has to be doubled first; escaping it later would double the carets that the
            // other replacements add. Line breaks are removed so that a value cannot start a new
            // script line.
            return value.Replace("\r", string.Empty).Replace("\n", string.Empty)
                .Replace("^", "^^").Replace("%", "%%").Replace("&", "^&")
                .Replace("|", "^|").Replace("<", "^<").Replace(">", "^>");
        }

        private static readonly object LockObject = new object();
    }
}
