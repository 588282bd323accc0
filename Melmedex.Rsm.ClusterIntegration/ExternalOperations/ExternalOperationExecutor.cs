using System.Collections.Generic;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// This object simplifies the use of an external command. It has the means
    /// to execute all external operations.
    /// </summary>
    internal class ExternalOperationExecutor
    {
        private readonly IExternalOperationRunnerFactory _externalOperationRunnerFactory;
        private readonly ITopLevelCommandCallbacks _callbacks;

        internal ExternalOperationExecutor(IExternalOperationRunnerFactory externalOperationRunnerFactory, ITopLevelCommandCallbacks callbacks)
        {
            _externalOperationRunnerFactory = externalOperationRunnerFactory;
            _callbacks = callbacks;
        }

        /// <summary>
        /// Run an External Operation
        /// </summary>
        /// <param name="jobHandle">The job Handle of the job that this operation is in</param>
        /// <param name="operationData">The command data</param>
        /// <param name="workingDirectory">Directory to start the operation in</param>
        /// <param name="variables">Variables to pass to the command</param>
        /// <returns>The handle to wait until the command is finished</returns>
        internal IExternalOperationResults RunExternalOperation(IJobHandle jobHandle, IExternalOperationData operationData, string workingDirectory, IDictionary<string, string> variables)
        {
            IExternalOperationRunner runHelper = _externalOperationRunnerFactory.CreateExternalOperationRunner(operationData.ExternalOperationType);

            // The wait handle is disposed after the results are built, so the results must not
            // depend on it.
            using (IExternalOperationWaitHandle wh = runHelper.Run(jobHandle, operationData, workingDirectory, variables, _callbacks))
            {
                return wh.WaitForFinish();
            }
        }
    }
}
