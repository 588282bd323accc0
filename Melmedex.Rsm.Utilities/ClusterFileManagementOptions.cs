namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Chooses where job files live on a cluster host, either the shared submission directory or
    /// local scratch.
    /// </summary>
    public enum ClusterFileManagementOptions
    {
        /// <summary>
        /// Reuse the job submission directory that is shared among client and possibly HPC hosts
        /// </summary>
        ReuseSharedDirectory,

        /// <summary>
        /// Use the scratch directory on an HPC host
        /// </summary>
        UseLocalScratch,

        /// <summary>
        /// Typically RPC clients will use a custom approach
        /// </summary>
        CustomHandling
    }
}
