using System.Collections.Generic;

namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    /// <summary>
    /// Class for behaviors for TestingAddin
    /// </summary>
    class WorkbenchTestingBehaviors : GenericBehaviors
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="workingDirectory">The job's working directory</param>
        /// <param name="cluster">The cluster type for the job</param>
        /// <param name="inputFiles">The input files of the job</param>
        public WorkbenchTestingBehaviors(IClusterOperationsLogger logger, string workingDirectory, Rsm.Utilities.ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }

        /// <summary>
        /// name of the interrupt file
        /// </summary>
        protected override string InterruptFileName
        {
            // The solver polls the working directory for this exact name.
            get { return "testingaddin.ipt"; }
        }

        /// <summary>
        /// data that should be written into the interrupt file
        /// </summary>
        protected override string InterruptFileData
        {
            // Content the solver expects to read from the interrupt file.
            get { return "interrupt"; }
        }
    }
}
