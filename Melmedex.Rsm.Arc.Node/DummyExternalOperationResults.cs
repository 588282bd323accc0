using System.Collections.Generic;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;

namespace Melmedex.Rsm.Arc.Node
{
    /// <summary>
    /// Dummy external operation results.
    /// </summary>
    internal class DummyExternalOperationResults : IExternalOperationResults
    {
        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="DummyExternalOperationResults"/> class.
        /// </summary>
        public DummyExternalOperationResults()
        {
            WasKilled = false;
            WasStarted = false;
            Failed = false;
            // Starts with an empty dictionary so callers can add entries without a null check.
            OutputVariables = new Dictionary<string, string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DummyExternalOperationResults"/> class.
        /// </summary>
        /// <param name="results">The results.</param>
        public DummyExternalOperationResults(IExternalOperationResults results)
        {
            // A null results argument throws NullReferenceException here.
            WasKilled = results.WasKilled;
            WasStarted = results.WasStarted;
            Failed = results.Failed;
            // The source's dictionary is assigned by reference, not copied, so adding or removing
            // output variables here also changes the source results, and the reverse.
            OutputVariables = results.OutputVariables;
        }

        #endregion

        #region IExternalOperationResults interface
        public bool WasKilled { get; set; }
        public bool WasStarted { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// The private setter stops callers from swapping the dictionary after construction.
        /// </summary>
        public IDictionary<string, string> OutputVariables { get; private set; }
        #endregion
    }
}
