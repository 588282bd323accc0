using System.Collections.Generic;


namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    /// <summary>
    /// Class for behaviors for Mechanical
    /// </summary>
    class MechanicalMelmedexBehaviors : GenericBehaviors
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="workingDirectory">The job's working directory</param>
        /// <param name="cluster">The cluster type for the job</param>
        /// <param name="inputFiles">The input files of the job</param>
        public MechanicalMelmedexBehaviors(IClusterOperationsLogger logger, string workingDirectory, Rsm.Utilities.ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }

        /// <summary>
        /// name of the interrupt file
        /// </summary>
        protected override string InterruptFileName
        {
            // The solver watches for this exact file name in the working directory, so the name
            // must match what the solver polls for or the interrupt is never seen.
            get { return "file.abt"; }
        }

        /// <summary>
        /// data to be written into the interrupt file
        /// </summary>
        protected override string InterruptFileData
        {
            // Written as the file's content; this value must match what the solver expects to read
            // from the interrupt file.
            get { return "nonlinear"; }
        }
    }
}
