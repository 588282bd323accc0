using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using IronPython.Hosting;
using IronPython.Runtime.Exceptions;
using Microsoft.Scripting.Hosting;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// A dictionary that allows access via 'get'
    /// </summary>
    /// <typeparam name="TKey">key</typeparam>
    /// <typeparam name="TValue">value</typeparam>
    [Serializable]
    public class PythonDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        /// <summary>
        /// Serializer
        /// </summary>
        /// <param name="info">Serialization Info</param>
        /// <param name="context">Serialization Context</param>
        protected PythonDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Creation
        /// </summary>
        /// <param name="inputDictionary">dictionary to construct from</param>
        internal PythonDictionary(IDictionary<TKey, TValue> inputDictionary)
            : base(inputDictionary)
        {
        }

        /// <summary>
        /// Allows to use the python term "get" for a value.
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>value associated with key</returns>
        public TValue get(TKey key) // Python Dictionaries use 'get'
        {
            // Unlike Python's dict.get, a missing key throws and does not return None.
            TValue value;

            if (TryGetValue(key, out value))
            {
                return value;
            }

            throw new InvalidOperationException("Dictionary Key not found: " + key);
        }
    }

    /// <summary>
    /// Runs IronPython commands
    /// </summary>
    internal sealed class ExternalIronPythonRunner : IExternalOperationRunner
    {
        private static volatile ExternalIronPythonRunner _instance;
        private static readonly object InstanceLockObject = new object();
        private const string IronPythonWorkingDirectoryVariable = "RSM_IRON_PYTHON_WORKDIR";

        /// <summary>
        /// Gets an instance of the process runner
        /// </summary>
        /// <returns>command runner</returns>
        public static ExternalIronPythonRunner Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                lock (InstanceLockObject)
                {
                    return _instance ?? (_instance = new ExternalIronPythonRunner());
                }
            }
        }

        /// <summary>
        /// Run an IronPython command
        /// </summary>
        /// <param name="jobHandle">The handle to the job to determine cancellation.</param>
        /// <param name="operationData">The command data to run</param>
        /// <param name="workingDirectory">The directory for the command</param>
        /// <param name="variables">The environment for the process</param>
        /// <param name="callbacks">The callbacks to use when the process executes.</param>
        /// <returns>completed process</returns>
        public IExternalOperationWaitHandle Run(IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory, IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks)
        {
            // Create an informational thread
            IronPythonMonitoringCallback ipyInfo = new IronPythonMonitoringCallback(filterOutputVariableDefinitionsFromOutput: true);
            // The script runs on its own thread so that the wait handle can poll for cancellation
            // and abort it.
            Thread pythonThread = new Thread(() => RunningSingleShotThread(jobHandle, operationData, workingDirectory, variables, callbacks, ipyInfo))
            {
                Name = "IpyRsmThread-" + operationData.DisplayName
            };
            pythonThread.Start();

            // The wait handle is returned at once, while the script is still running.
            return new ExternalIronPythonWaitHandle(jobHandle, pythonThread, ipyInfo, callbacks);
        }

        /// <summary>
        /// Running IronPython commands under other credentials is not supported.
        /// </summary>
        /// <param name="domainName">the domain name (will be local machine if blank)</param>
        /// <param name="userName">the user name</param>
        /// <param name="password">password to use</param>
        /// <param name="jobHandle">Handle to cancel with</param>
        /// <param name="command">data about the command to run</param>
        /// <param name="workingDirectory">working directory</param>
        /// <param name="variables">list of variables for the command</param>
        /// <param name="callbacks">callbacks to get output while running</param>
        /// <returns>a way to wait on finishing</returns>
        public IExternalOperationWaitHandle Run(string domainName, string userName, SecureStringWrapper password, IJobHandle jobHandle,
            IExternalOperationData command, string workingDirectory, IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks)
        {
            // The credential overload always throws, whatever the arguments.
            throw new NotSupportedException("Running IronPython commands under other credentials is not supported.");
        }

        // The Python scope is created within a different thread such that we are able to set special
        // variables inside of it before starting it. This is the main thread for single shot execution.
        // After the thread execution is started, we will wait for it
        // to finish while checking for job cancellation status.
        private static void RunningSingleShotThread(IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory,
            IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks, IronPythonMonitoringCallback ipyInformation)
        {
            // A new engine and scope are made for each run, so no state carries over between
            // scripts.
            ScriptEngine engine = Python.CreateEngine();
            ScriptScope scope = engine.CreateScope();
            try
            {
                SetupIronPythonScopeAndExecute(jobHandle, operationData, workingDirectory, variables, callbacks, ipyInformation, scope, engine);
            }
            catch (ThreadAbortException)
            {
                callbacks.DisplayOutput("Iron Python was Aborted");
                ipyInformation.Killed = true;
                // Rethrowing keeps the abort going; a ThreadAbortException would be raised again
                // at the end of the catch block anyway.
                throw; // another catch would cause the thread not to call this one.
            }
            catch (SystemExitException e)
            {
                object extraInfo;
                // sys.exit with a nonzero code marks the run failed; exit code 0 ends the run
                // normally.
                ipyInformation.ExitCode = e.GetExitCode(out extraInfo);
                if (ipyInformation.ExitCode != 0)
                {
                    ipyInformation.Failed = true;
                }
                callbacks.DisplayDebugOutput("Iron Python Command Exited with code :" + ipyInformation.ExitCode);
            }
            catch (Exception e) // Any Other Exception means that IronPython probably failed.
            {
                // Any other exception, including a compile error, marks the run as failed.
                ipyInformation.Failed = true;
                callbacks.DisplayOutput("Exception In IronPython");

                ExceptionOperations eo = engine.GetService<ExceptionOperations>();
                string error = eo.FormatException(e); // provide a detailed message... should be readable.
                callbacks.DisplayOutput(error);
            }
        }

        private static void SetupIronPythonScopeAndExecute(IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory,
            IDictionary<string, string> variables, ITopLevelCommandCallbacks callbacks, IronPythonMonitoringCallback ipyInformation,
            ScriptScope scope, ScriptEngine engine)
        {
            // Populate the main script name and arguments from the cluster command & expansion of variables, patterns, and environment variables.
            string scriptName;
            string scriptArguments;
            DetermineExpandedScriptNameAndArguments(operationData, variables, callbacks, out scriptName, out scriptArguments);

            // Make the ipy-specific callbacks go through to the cluster command callbacks so all output/errors goes the right
            // place. We give the data to the top level callbacks... so that monitoring also occurs.
            DisplayIronPythonCommandHeader(workingDirectory, variables, callbacks, scriptName, scriptArguments);
            // This adds a key to the caller's variables dictionary, so a second run with the same
            // dictionary throws on the duplicate key.
            SetSpecialIpyVariablesInScope(workingDirectory, variables, scriptArguments, scope);
            // Both streams must be redirected before the script runs, or its prints do not reach
            // the captured output.
            engine.Runtime.IO.SetOutput(ipyInformation.StdOutStream, new StreamWriter(ipyInformation.StdOutStream, Encoding.UTF8));
            engine.Runtime.IO.SetErrorOutput(ipyInformation.StdErrStream, new StreamWriter(ipyInformation.StdErrStream, Encoding.UTF8));

            string ironPythonHome = DetermineIronPythonHome(variables);
            ReadOnlyCollection<string> searchPaths = DetermineSearchPaths(workingDirectory, variables, engine, scriptName, ironPythonHome);

            engine.SetSearchPaths(searchPaths);

            // This is the last cancellation check before compiling; once Execute starts, only a
            // thread abort stops it.
            if (jobHandle.ShouldStop)
            {
                ipyInformation.Killed = true;
                return;
            }

            ScriptSource source = engine.CreateScriptSourceFromFile(scriptName);
            CompiledCode compiled = source.Compile();
            // Started is set only after compilation succeeds, so a compile error leaves Started
            // false.
            ipyInformation.Started = true;
            compiled.Execute(scope);
        }

        private static void SetSpecialIpyVariablesInScope(string workingDirectory, IDictionary<string, string> variables,
            string scriptArguments, ScriptScope scope)
        {
            // Split() with no arguments splits on any whitespace and keeps empty entries, so "a
            // b" gives "a", "", "b", and quoted arguments are not kept together.
            List<string> args = new List<string>(scriptArguments.Split());
            scope.SetVariable("ipyArgv", args);

            variables.Add(new KeyValuePair<string, string>(IronPythonWorkingDirectoryVariable, workingDirectory));
            // The script sees a copy taken here, so later changes to the variables do not reach
            // it.
            scope.SetVariable("ipyEnviron", new PythonDictionary<string, string>(variables));
        }

        private static IExternalCommandData DetermineExpandedScriptNameAndArguments(IExternalOperationData operationData, IDictionary<string, string> variables,
            ITopLevelCommandCallbacks callbacks, out string scriptName, out string scriptArguments)
        {
            // Other operation data types are logged and rejected.
            IExternalCommandData commandData = operationData as IExternalCommandData;
            if (commandData != null)
            {
                scriptName = PathHelper.ExpandOnlyVariablesInDictionary(commandData.Application, variables);
                scriptArguments = PathHelper.ExpandOnlyVariablesInDictionary(commandData.Arguments, variables);

                // Main path expansion. Not raise to the top level, since the ipy home is not known for example.
                scriptName = PathHelper.ExpandEnvironmentVariables(scriptName, true);
                scriptArguments = PathHelper.ExpandEnvironmentVariables(scriptArguments, true);
            }
            else
            {
                callbacks.DisplayDebugOutput("Broken IExternalCommandData");
                throw new InvalidOperationException("Couldn't convert operation data to command data");
            }
            return commandData;
        }

        private static void DisplayIronPythonCommandHeader(string workingDirectory, IEnumerable<KeyValuePair<string, string>> variables,
            ITopLevelCommandCallbacks callbacks, string scriptName, string scriptArguments)
        {
            callbacks.DisplayDebugOutput("---------------IronPython Command---------------");
            callbacks.DisplayDebugOutput("Expanded Script Name : " + scriptName);
            callbacks.DisplayDebugOutput("Expanded Script Arguments : " + scriptArguments);
            callbacks.DisplayDebugOutput("Working Directory : " + workingDirectory);
            callbacks.DisplayDebugOutput("----Variables----");
            foreach (var variable in variables)
                callbacks.DisplayDebugOutput(string.Format(CultureInfo.InvariantCulture, "{0}={1}", variable.Key, variable.Value));
            callbacks.DisplayDebugOutput("---------------------------------------------");
        }

        private static ReadOnlyCollection<string> DetermineSearchPaths(string workingDirectory, IDictionary<string, string> variables,
            ScriptEngine engine, string scriptName, string ironPythonHome)
        {
            // Setup the search Path so the script can find others files and presumably have access.
            // arguably it should be able to find all other files.
            List<string> searchPaths = engine.GetSearchPaths().ToList();


            // A bare file name has no directory, and then none is added.
            string scriptDirectory = Path.GetDirectoryName(scriptName);
            if (!string.IsNullOrWhiteSpace(scriptDirectory))
            {
                // Added after the engine's default paths, so modules in the default paths take
                // precedence over those in the script's directory.
                searchPaths.Add(scriptDirectory);
            }

            searchPaths.Add(workingDirectory);

            // The local scripts directory holds most IronPython helpers.
            string scriptsLocalDirectory;
            if (variables.TryGetValue("RSM_HPC_SCRIPTS_DIRECTORY_LOCAL", out scriptsLocalDirectory))
            {
                searchPaths.Add(scriptsLocalDirectory);
            }

            searchPaths.Add(Path.Combine(ironPythonHome, "Lib"));

            return searchPaths.AsReadOnly();
        }

        private static string DetermineIronPythonHome(IDictionary<string, string> variables)
        {
            // The process environment takes precedence over the job variables.
            string environmentIpyHome = Environment.GetEnvironmentVariable("RSM_IRON_PYTHON_HOME");

            if (string.IsNullOrEmpty(environmentIpyHome))
            {
                if (variables.ContainsKey("RSM_IRON_PYTHON_HOME") && !string.IsNullOrEmpty(variables["RSM_IRON_PYTHON_HOME"]))
                    environmentIpyHome = variables["RSM_IRON_PYTHON_HOME"];
                else
                    throw new InvalidOperationException("RSM_IRON_PYTHON_HOME is not defined");
            }

            return environmentIpyHome;
        }
    }
}
