namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Interface to access IWebResult
    /// </summary>
    public interface IWebResult
    {
        /// <summary>
        /// The outcome of the service call.
        /// </summary>
        ServiceCallOutcome Outcome { get; }

        /// <summary>
        /// If the Outcome is not Success, FailureMessage contains local language text.
        /// </summary>
        string FailureMessage { get; }

        /// <summary>
        /// If the Outcome is not Success, StackTrace contains the associated stack trace.
        /// </summary>
        string StackTrace { get; }
    }
}
