using System.Collections.Generic;

namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    /// <summary>
    /// Class for behaviors for MechanicalAutodyn
    /// </summary>
    class MechanicalAutodynBehaviors : GenericBehaviors
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="workingDirectory">The job's working directory</param>
        /// <param name="cluster">The cluster type for the job</param>
        /// <param name="inputFiles">The input files of the job</param>
        public MechanicalAutodynBehaviors(IClusterOperationsLogger logger, string workingDirectory, Rsm.Utilities.ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }

        /// <summary>
        /// Name for the interrupt file
        /// </summary>
        protected override string InterruptFileName
        {
            // The solver watches for this exact file name, so renaming it means the interrupt is
            // never picked up.
            get { return "endbat.dat"; }
        }

        /// <summary>
        /// data that should be written into the interrupt file
        /// </summary>
        protected override string InterruptFileData
        {
            // Only the file's presence appears to matter here; the single character keeps the file
            // non-empty.
            get { return "."; }
        }
    }
}
