namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    /// <summary>
    /// A handle used for cancling async processing, which is processing running in a thread or 
    /// by polling, not at the same time as the requester.
    /// Returned by methods which perform async processing, to be passed as an input argument when
    /// it is desired to cancel the async processing.
    /// </summary>
    public interface ICancelHandle
    {
        /// <summary>
        /// A flag which can be set in the interface implementer to indicate by property when cancellation
        /// of async processing is requested.  The same implementer must provide a method which actually cancels
        /// the async processing, then can also set this flag by property.
        /// </summary>
        bool CancelRequested { get; }        
    }
}
