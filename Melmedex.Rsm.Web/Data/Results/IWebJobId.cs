namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Provides interface to externally get info on the WebJobId
    /// </summary>
    public interface IWebJobId
    {
        /// <summary>
        /// Service job id that is passed to the job calls.
        /// </summary>
        string JobId { get; }
        /// <summary>
        /// Extra data kept by the portal for this job.
        /// </summary>
        string WebData { get; }
    }
}
