/*
 * Runs a named cluster command through the cluster's RunNoJobClusterCommand and turns its output
 * into a read-only list of strings held in Result. DoExecute first asks the cluster whether the
 * command is defined. If it is not, it logs that, fills Result with a default and returns Ignored.
 * After a run, a killed handle gives Cancelled. Otherwise the RSM_HPC_OUTPUT_GENERIC variable is
 * converted, and for commands expected to give output a failed conversion falls back to the
 * primary stdout and stderr variables. The static helpers log those primary variables line by line
 * as warnings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.PythonUtils;

namespace Melmedex.Rsm.ClusterOperations.Operations
{
    /// <summary>
    /// This operation will test for the presence of a generic cluster command and
    /// run it, collecting its output as the result.
    /// </summary>
    internal sealed class GenericOperation : AbstractClusterOperation
    {
        #region Constructors

        /// <summary>
        /// Helper constructor for class GenericOperation with specified cluster instance
        /// creator and operation name.
        /// </summary>
        /// <param name="clusterFactory">The cluster instance creator.</param>
        /// <param name="logger">The logging agent from the calling job</param>
        /// <param name="operationName">Name of the operation to run.</param>
        internal GenericOperation(ClusterInstanceCreator clusterFactory, IClusterOperationsLogger logger, string operationName)
            : base(clusterFactory, logger)
        {
            OperationName = operationName;
        }

        /// <summary>
        /// Result is assigned only on the Ignored and Success paths, so after Cancelled or an
        /// exception it keeps whatever value it had before this call.
        /// </summary>
        protected override ClusterOperationResult DoExecute(IClusterOperationsLogger logger, ClusterInfo jobInfo, IJobHandle handle)
        {
            // Only getAllStatus and getAllQueues count as commands that may give no output. This
            // flag picks the default Result for an undefined command, feeds the first conversion,
            // and decides whether a failed conversion is rethrown.
            bool expectOutputFromOp = (OperationName != "getAllStatus" && OperationName != "getAllQueues");
            ITopLevelCommandResults topLevelCommandResults;
            try
            {
                if (Cluster.IsGenericCommandDefined(OperationName))
                {
                    // topLevelCommandResults is assigned only here, and the else branch always
                    // returns, so the code after the try can rely on it.
                    topLevelCommandResults = Cluster.RunNoJobClusterCommand(handle, jobInfo.WorkingDirectory, OperationName, this);
                }
                else
                {
                    logger.AddMessage(Message.Format("'{0}' command is not defined", OperationName));
                    if (!expectOutputFromOp)
                    {
                        // For getAllStatus the container holds one dictionary parsed from {}, and
                        // for getAllQueues one list parsed from []. Its string form becomes the
                        // single entry of Result, whereas other undefined commands get an empty
                        // Result.
                        PythonContainer container = new PythonContainer();
                        if (OperationName == "getAllStatus")
                        {
                            container.Add(new PythonDictionary("{}"));
                        }
                        else
                        {
                            container.Add(new PythonList("[]"));
                        }
                        Result = new List<string> { container.ToString() }.AsReadOnly();
                    }
                    else
                    {
                        Result = new List<string>().AsReadOnly();
                    }
                    // An undefined command is reported as Ignored, not Failed; the message logged
                    // above is the only trace of it.
                    return ClusterOperationResult.Ignored;
                }
            }
            catch (DirectoryNotFoundException e)
            {
                // Only DirectoryNotFoundException is translated here, with the operation name and
                // the original message; other exceptions from the run propagate unchanged.
                throw new GenericClusterException(
                    SystemMessage.Format("Operation '{0}' is missing a required working directory: {1}",
                    OperationName, e.Message));
            }

            // This is checked only after the command returns, so a kill during the run still leads
            // here and returns Cancelled without touching Result.
            if (handle.HasBeenKilled)
            {
                logger.AddMessage(LogMessageType.Debug, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, SystemMessage.Format("Job handle called for a cancel of {0}.", OperationName));
                return ClusterOperationResult.Cancelled;
            }

            List<string> resultList;
            const bool showParsingErrors = true;
            try
            {
                // The three booleans passed are expectOutputFromOp, false and its negation, so for
                // getAllStatus and getAllQueues the first and last flip together.
                resultList = ClusterOperationUtilities.ConvertExternalDirectPythonOutputIntoXml(logger, topLevelCommandResults.FinalPreAndPostVariables,
                                                                                                 OperationName, "RSM_HPC_OUTPUT_GENERIC",
                                                                                                 expectOutputFromOp, false, !expectOutputFromOp);
            }
            catch (Exception)
            {
                // For getAllStatus and getAllQueues a conversion failure is rethrown; every other
                // command falls back to the raw primary output variables.
                if (!expectOutputFromOp) throw;
                resultList = ClusterOperationUtilities.ConvertExternalDirectPythonOutputIntoXml(logger, topLevelCommandResults.FinalPreAndPostVariables,
                                                                                                 OperationName, "RSM_HPC_PRIMARY_STDOUT",
                                                                                                 true, showParsingErrors);
                // Stderr entries are appended after the stdout entries, so Result lists stdout
                // lines first.
                resultList.AddRange(ClusterOperationUtilities.ConvertExternalDirectPythonOutputIntoXml(logger, topLevelCommandResults.FinalPreAndPostVariables,
                                                                                                        OperationName, "RSM_HPC_PRIMARY_STDERR",
                                                                                                        true, showParsingErrors));
            }
            Result = resultList.AsReadOnly();
            return ClusterOperationResult.Success;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Name of the operation to run.
        /// </summary>
        internal string OperationName { get; private set; }

        /// <summary>
        /// Result of the operation (its parsed output).
        /// </summary>
        internal ReadOnlyCollection<string> Result { get; private set; }
        #endregion

        #region Static Methods

        /// <summary>
        /// Logs the primary stdout variable, then the stderr variable, each under its own display
        /// name; StatusOperation holds an equivalent copy that logs under
        /// RemoteCommandLogging.EventId.
        /// </summary>
        internal static void PrintPrimaryCommandStdOutAndErrAsWarnings(
            IClusterOperationsLogger logger, ITopLevelCommandResults topLevelCommandResults)
        {
            PrintValidatedVariableValueByLine(logger, topLevelCommandResults.FinalPreAndPostVariables,
                                              "RSM_HPC_PRIMARY_STDOUT", "StdOutput");
            PrintValidatedVariableValueByLine(logger, topLevelCommandResults.FinalPreAndPostVariables,
                                              "RSM_HPC_PRIMARY_STDERR", "StdError");
        }

        /// <summary>
        /// A missing key logs "No ... Variable found", and a null, empty or whitespace value logs
        /// "... is Empty". Otherwise the value is split on CR and LF with empty pieces dropped, and
        /// each piece becomes one warning, so "a\r\n\r\nb" gives two warnings, a and b.
        /// </summary>
        internal static void PrintValidatedVariableValueByLine(
                IClusterOperationsLogger logger, IDictionary<string, string> variableDictionary, string variableName, string displayNameForVariable)
        {
            if (variableDictionary.TryGetValue(variableName, out string valueToPrint))
            {
                if (string.IsNullOrWhiteSpace(valueToPrint))
                {
                    logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, MachineCommandLogging.EventId,
                        Message.Format("{0} is Empty", displayNameForVariable));
                }
                else
                {
                    DisplayOutput(LogMessageType.Warning, LogMessageSource.RsmFramework, MachineCommandLogging.EventId, logger, valueToPrint.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList().AsReadOnly());
                }
            }
            else
            {
                logger.AddMessage(LogMessageType.Warning, LogMessageSource.RsmFramework, MachineCommandLogging.EventId,
                    Message.Format("No {0} Variable found for Display", displayNameForVariable));
            }
        }

        /// <summary>
        /// Logs each entry as a separate message with the given type, source and id, in collection
        /// order; an empty collection logs nothing.
        /// </summary>
        internal static void DisplayOutput(LogMessageType type, LogMessageSource source, int id,
            IClusterOperationsLogger logger, ReadOnlyCollection<string> stdOutputs)
        {
            foreach (string standardOutput in stdOutputs)
            {
                logger.AddMessage(type, source, id, standardOutput);
            }
        }
        #endregion
    }
}
