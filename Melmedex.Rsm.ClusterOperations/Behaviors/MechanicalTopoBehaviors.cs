using System.Collections.Generic;

namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    /// <summary>
    /// Class for behaviors for MecahnicalTope
    /// </summary>
    class MechanicalTopoBehaviors : GenericBehaviors
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logging utility</param>
        /// <param name="workingDirectory">The job's working directory</param>
        /// <param name="cluster">The cluster type for the job</param>
        /// <param name="inputFiles">The input files of the job</param>
        public MechanicalTopoBehaviors(IClusterOperationsLogger logger, string workingDirectory, Rsm.Utilities.ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }

        /// <summary>
        /// Name of the interrupt file
        /// </summary>
        protected override string InterruptFileName
        {
            // Same interrupt file name as the Mechanical behaviors; the solver polls the working
            // directory for it.
            get { return "file.abt"; }
        }

        /// <summary>
        /// Data that should be written into the interrupt file
        /// </summary>
        protected override string InterruptFileData
        {
            // Content the solver reads from the interrupt file; it must match the value the solver
            // expects.
            get { return "nonlinear"; }
        }
    }
}
