using System.Collections.Generic;

using Melmedex.Rsm.Utilities;


namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    /// <summary>
    /// Class for behaviors for ServerTest
    /// </summary>
    class ServerTestBehaviors : GenericBehaviors
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="workingDirectory">The job's working directory</param>
        /// <param name="cluster">The cluster type for the job</param>
        /// <param name="inputFiles">The input files of the job</param>
        public ServerTestBehaviors(IClusterOperationsLogger logger, string workingDirectory, Rsm.Utilities.ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }

        /// <summary>
        /// Called to provide behaviours prior to execution of the job
        /// </summary>
        /// <returns>True if the job has been handled, false to continue with the default prerun behaviour</returns>
        public override bool PreRun()
        {
            // Always call the base
            if (!base.PreRun())
            {
                // A false base result ends pre-run at once, so the input file checks below never
                // run.
                return false;
            }
            
            // Each input file is checked in turn; an empty list passes with no checks.
            foreach (string inputFileName in InputFiles)
            {
                // The result is discarded, so a missing file does not stop the loop or change the
                // return value.
                FileExists(Logger, WorkingDirectory, inputFileName);
            }

            return true;
        }

        /// <summary>
        /// Called to preform cancellation prior to killing the process
        /// </summary>
        /// <param name="immediate">Is the cancellation request immediate</param>
        /// <returns>How the cancellation was handled</returns>
        public override CancelResult PreCancel(bool immediate)
        {
            // A non-immediate request is answered with Ignored, so the base graceful path is
            // skipped for this test.
            if (!immediate)
            {
                Logger.AddMessage(Melmedex.Rsm.Utilities.Locale.Message.Format("Gracefully cancelling test"));
                return CancelResult.Ignored;
            }
            // Immediate requests fall through to the base handling.
            return base.PreCancel(immediate);
        }
    }
}
