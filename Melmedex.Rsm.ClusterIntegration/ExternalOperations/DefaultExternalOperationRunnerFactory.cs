using System;


namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Default external operation runner factory
    /// </summary>
    public class DefaultExternalOperationRunnerFactory : IExternalOperationRunnerFactory
    {
        /// <summary>
        /// Default instance of the factory
        /// </summary>
        public static readonly IExternalOperationRunnerFactory DefaultInstance = new DefaultExternalOperationRunnerFactory();

        /// <summary>
        /// Implements external operation runner creation
        /// </summary>
        public IExternalOperationRunner CreateExternalOperationRunner(ExternalOperationType operationType)
        {
            // Each call returns the shared Instance of a runner, not a new one.
            switch (operationType)
            {
                case ExternalOperationType.Process:
                    return ExternalCommandRunner.Instance;
                case ExternalOperationType.Python:
                    return ExternalIronPythonRunner.Instance;
                default:
                    // Any other enum value, including an undefined cast, throws with that value's
                    // name.
                    throw new NotSupportedException(operationType.ToString());
            }
        }

    }
}
