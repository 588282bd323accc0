/*
 * Turns a command description into operation data, choosing the concrete type from the operation
 * type in appInfo.Item2. Three boolean flags are read from the properties dictionary first, each
 * false when its key is absent. Process commands always become process-typed ExternalCommandData.
 * Python commands run in-process as IronPython only when the EnableIronPython setting allows it;
 * otherwise they are wrapped to run through the Python executable as a process.
 */
using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Factory to create the data object that represents an external command
    /// </summary>
    internal static class ExternalOperationDataFactory
    {
        private const string HpcCommandsPropertyMustRemainLocal = "MustRemainLocal";
        private const string HpcCommandsPropertyAlwaysRunCommand = "AlwaysRunCommand";
        private const string HpcCommandsSquelchErrors = "SquelchErrors";

        internal static IExternalOperationData CreateExternalOperation(string name, Tuple<string, ExternalOperationType> appInfo, string arguments, bool needsTransformation,
            IEnumerable<string> expectedOutputVariables, IDictionary<string, string> properties)
        {
            bool mustRemainLocal = GetProperty(properties, HpcCommandsPropertyMustRemainLocal, false);
            bool alwaysRun = GetProperty(properties, HpcCommandsPropertyAlwaysRunCommand, false);
            bool squelchErrors = GetProperty(properties, HpcCommandsSquelchErrors, false);

            switch (appInfo.Item2)
            {
                case ExternalOperationType.Process:
                    return new ExternalCommandData(name, appInfo.Item1, arguments, ExternalOperationType.Process, expectedOutputVariables, mustRemainLocal, alwaysRun, true, squelchErrors);
                case ExternalOperationType.Python:
                    // Use IronPython only if it's enabled and the command must remain local or needs no transformation.
                    // Otherwise run it as a process.
                    bool enableIronPython = Melmedex.Rsm.Utilities.ApplicationConfiguration.AppSettingsConfiguration.JobScriptSettings.Get<bool>("EnableIronPython");
                    if (enableIronPython)
                    {
                        // Example: with IronPython enabled, mustRemainLocal false and
                        // needsTransformation true, this test fails and control falls through to
                        // the process-based wrapper below.
                        if (mustRemainLocal || !needsTransformation)
                        {
                            return new ExternalCommandData(name, appInfo.Item1, arguments, ExternalOperationType.Python, expectedOutputVariables, mustRemainLocal,
                                alwaysRun, true, squelchErrors);
                        }
                    }
                    // Reached when IronPython is disabled or the command must be transformed; the
                    // resulting data is typed as Process, so it is run by the process runner and
                    // not by IronPython.
                    return new ExternalPythonCommandData(name, appInfo.Item1, arguments, expectedOutputVariables, mustRemainLocal, alwaysRun, squelchErrors);
                default:
                    // Any operation type other than Process or Python is rejected.
                    throw new NotSupportedException(appInfo.Item2.ToString());
            }
        }

        private static bool GetProperty(IDictionary<string, string> properties, string propertyName, bool defaultValue)
        {
            if (!properties.ContainsKey(propertyName))
            {
                return defaultValue;
            }

            // Boolean.Parse accepts only "true" or "false" (any case), so any other stored text
            // throws FormatException.
            return Boolean.Parse(properties[propertyName]);
        }
    }
}
