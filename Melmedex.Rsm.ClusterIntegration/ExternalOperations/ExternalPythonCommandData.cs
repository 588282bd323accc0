using System.Collections.Generic;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// IronPython Command that can fail over to a process if necessary. This prevents
    /// IronPython's limitation in converting variables to Unicode.
    /// </summary>
    internal class ExternalPythonCommandData : ExternalCommandData
    {
        /// <summary>
        /// Construct the Python Command
        /// </summary>
        /// <param name="name">name of the command - doesn't apply to anything on the execution host</param>
        /// <param name="modulePath">path to the python module</param>
        /// <param name="scriptArguments">arguments to that script</param>
        /// <param name="expectedOutputVariables">variables that we expect to be returned, could be empty</param>
        /// <param name="mustRemainLocal">true if it cannot be transferred to remote hosts.</param>
        /// <param name="alwaysRun">true if it should run, whether or not the job succeeds.</param>
        /// <param name="squelchErrors">Whether or not the job should squelch errors from the cluster</param>
        public ExternalPythonCommandData(string name, string modulePath, string scriptArguments, IEnumerable<string> expectedOutputVariables,
            bool mustRemainLocal, bool alwaysRun, bool squelchErrors)
            : base(name, "%RSM_PYTHON_EXE%", "-B -E \"" + modulePath + "\"" + HandleEmptyScriptArguments(scriptArguments),
                ExternalOperationType.Process, expectedOutputVariables, mustRemainLocal, alwaysRun, true, squelchErrors)
        {
        }

        private static string HandleEmptyScriptArguments(string scriptArguments)
        {
            // Null or empty arguments add nothing, so no trailing space follows the quoted path.
            if (string.IsNullOrEmpty(scriptArguments))
                return string.Empty;
            return " " + scriptArguments;
        }
    }
}
