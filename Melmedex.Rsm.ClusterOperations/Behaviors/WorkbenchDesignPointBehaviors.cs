using System.Collections.Generic;


namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    /// <summary>
    /// Class for behaviors for WorkbenchDesignPoint
    /// </summary>
    class WorkbenchDesignPointBehaviors : GenericBehaviors
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="workingDirectory">The job's working directory</param>
        /// <param name="cluster">The cluster type for the job</param>
        /// <param name="inputFiles">The input files of the job</param>
        public WorkbenchDesignPointBehaviors(IClusterOperationsLogger logger, string workingDirectory, Rsm.Utilities.ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }

        /// <summary>
        /// Name of the intrrupt file 
        /// </summary>
        protected override string InterruptFileName
        {
            // The solver polls the working directory for this exact name, so it must not change
            // without the solver.
            get { return "update.ipt"; }
        }

        /// <summary>
        /// data to be written into the interrupt file
        /// </summary>
        protected override string InterruptFileData
        {
            // Written as the file's content; the solver reads it as the interrupt request.
            get { return "interrupt"; }
        }
    }
}
