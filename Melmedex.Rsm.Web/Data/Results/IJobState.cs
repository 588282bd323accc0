namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Provides interface to get external information on a JobState
    /// </summary>
    public interface IJobState
    {
        /// <summary>
        /// Settable, so results can be filled in after deserialization.
        /// </summary>
        JobStatus JobStatus { get; set; }
        /// <summary>
        /// A released job may still report status after a soft release.
        /// </summary>
        bool IsReleased  { get; set; }
    }
}
