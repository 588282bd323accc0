namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Possible web service call outcomes.
    /// </summary>
    public enum ServiceCallOutcome
    {
        /// <summary>
        /// Only Success means the data is usable; every other value carries a failure message.
        /// </summary>
        Success,
        Failure,
        Cancelled,
        Exception,
        SecurityException
    }
}
